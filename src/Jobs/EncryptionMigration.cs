/*
 * Re-encrypts stored passwords by decrypting them with a phrase and encrypting them again through
 * EncryptProxy, and sets up the generator key that is placed in EncryptProxy.ProviderKey.
 * CheckReEncryptionOnStartUp runs the seven reencrypt methods once, guarded by a record named
 * "encryption" in the migrations store. CheckReEncryptionFromRestore runs them again, decrypting
 * with a phrase the caller supplies. Each reencrypt method reads all records of one kind, converts
 * every non-empty password using the phrase from getCurrentPhrase, and saves each changed record.
 * loadGeneratorKey reads or creates an AES key file named in the app settings and uses that key to
 * decrypt, or to create and store, the generator key.
 */
using System;
using System.Configuration;
using valranix.Entities;
using ValraNix.API.Entities;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ValraNix.API.Models;
using MongoDB.Bson;
using System.Collections.Generic;
using ValraNix.API.Services.security;
using log4net;
using System.Reflection;
using valranix.Services.security;

namespace ValraNix.API.Jobs
{
    /// <summary>
    /// All members are static, so formerPhrase is shared by every method here and lasts for the
    /// life of the process.
    /// </summary>
    public class EncryptionMigration
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// getCurrentPhrase falls back to this phrase whenever formerPhrase is null, which is the
        /// case on the startup path unless a restore call has already run in the same process.
        /// </summary>
        private static string newPhrase = "<ENCRYPTION_PHRASE>";
        /// <summary>
        /// Stays null until CheckReEncryptionFromRestore sets it. Nothing here resets it, so after
        /// a restore call every later reencrypt run in the process decrypts with that former
        /// phrase.
        /// </summary>
        private static string formerPhrase = null;

        /// <summary>
        /// Runs the full migration only when the migrations store has no record named "encryption".
        /// It decrypts with newPhrase unless a restore call has already set formerPhrase.
        /// </summary>
        public static void CheckReEncryptionOnStartUp()
        {
            //Getting migration with name "encryption". IT MUST HAVE THIS NAME IN MIGRATIONS TABLE.
            Migration encryption = MigrationsModel.GetInstance().GetMigrationByName("encryption");
            // A missing record means the migration has not run yet. Once the record is added
            // below, later startups skip this whole block.
            if (encryption == null)
            {
                // Each reencrypt method catches its own exceptions and reports through its
                // returned flag. This catch therefore covers failures in creating or storing the
                // migration record.
                try
                {
                    //Try to Reencrypt Users
                    reencryptUsers();

                    //Reencrypt LDAP CONFIGS
                    reencryptLdapConfigs();

                    //Reencrypt GROUPS
                    reencryptGroups();

                    //Reencrypt FTPS
                    reencryptFTPs();

                    //Reencrypt EMAIL_CONFIGS
                    reencryptEmailConfigs();

                    //Reencrypt DIRECTORY_SOURCES
                    reencryptDirectorySource();

                    //Try to Reencrypt configurations
                    reencryptConfigurations();

                    // Recording the migration under exactly the name looked up above is what stops
                    // it from running again on every startup.
                    encryption = new Migration();
                    encryption.Name = "encryption";

                    MigrationsModel.GetInstance().Add(encryption);
                }
                catch (Exception e)
                {
                    log.Error("DB Reencryption was not successful: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Re-encrypts the same data as the startup path, but decrypts with beforePhrase, which
        /// remains in formerPhrase for the rest of the process. It runs with no check of the
        /// migrations store, so each call converts the data again.
        /// </summary>
        public static void CheckReEncryptionFromRestore(string beforePhrase, string newPhrase)
        {
            Migration encryption;

            //Try to Reencrypt Users
            formerPhrase = beforePhrase;

            // formerPhrase must be set before the first reencrypt call, because each method reads
            // getCurrentPhrase once at its start.
            try
            {
                reencryptUsers();

                //Reencrypt LDAP CONFIGS
                reencryptLdapConfigs();

                //Reencrypt GROUPS
                reencryptGroups();

                //Reencrypt FTPS
                reencryptFTPs();

                //Reencrypt EMAIL_CONFIGS
                reencryptEmailConfigs();

                //Reencrypt DIRECTORY_SOURCES
                reencryptDirectorySource();

                //Try to Reencrypt configurations
                reencryptConfigurations();

                //Create Migration
                encryption = new Migration();
                // This name differs from the startup record, so this entry does not satisfy the
                // startup lookup for "encryption".
                encryption.Name = "encryptionLoad";

                MigrationsModel.GetInstance().Add(encryption);
            }
            catch (Exception e)
            {
                log.Error("DB Reencryption was not successful: " + e.ToString());
            }
        }

        /// <summary>
        /// Produces the plaintext generator key and adds it to EncryptProxy.ProviderKey. It uses
        /// the AES key from the file to decrypt the stored property, or it creates and stores a new
        /// generator key. Errors are logged instead of thrown.
        /// </summary>
        public static void loadGeneratorKey()
        {
            try
            {
                // Load generator key
                Property generatorKeySetting = PropertyModel.GetInstance().Get("generatorKey");

                AESKey generatorKey = null;
                // LoadKey logs its own errors and returns null. This catch also turns any
                // exception that escapes into null, so a new file key will be created.
                try
                {
                    // Load key for decrypt 
                    generatorKey = LoadKey();
                }
                catch (Exception)
                {
                    generatorKey = null;
                }

                // Example: with no key file, LoadKey returns null, so CreateKey writes a new file.
                // The stored generatorKey setting is then dropped, and a fresh generator key is
                // made under the new file key.
                AESKey key = generatorKey == null ? CreateKey() : generatorKey;

                if (generatorKey == null)
                {
                    // A newly created private key cannot decrypt a previously stored generator key
                    generatorKeySetting = null;
                }

                // Only reached when CreateKey also failed, since a loaded key is never null at
                // this point.
                if (key == null)
                {
                    log.Error("Private key not found .");
                }
                else
                {
                    // Null either because the property store has no generatorKey or because a new
                    // file key was just created.
                    if (generatorKeySetting == null)
                    {
                        log.Debug("First time execution, generatoryKey not found, generating... ");

                        // Delete previous generator key config
                        try
                        {
                            // Removes any existing entry first, so that an entry encrypted under a
                            // replaced file key does not sit beside the new one. A failed delete
                            // is logged and generation continues.
                            PropertyModel.GetInstance().Delete("generatorKey");
                            log.Debug("previous generatoryKey deleted ");

                        }
                        catch (Exception)
                        {
                            log.Error("Cannot delete previous generatoryKey");
                        }

                        //Constant setting
                        string generatedKey = ObjectId.GenerateNewId().ToString() + RandomString(40);
                        // generatedKey is the 24 hex characters of a new ObjectId followed by 40
                        // random letters and digits, 64 characters in all. Only its AES-encrypted
                        // form is passed to the property store.
                        generatorKeySetting = new Property()
                        {
                            Key = "generatorKey",
                            Value = EncryptProvider.AESEncrypt(generatedKey, key.Key, key.IV)
                        };

                        PropertyModel.GetInstance().Add(generatorKeySetting);
                        // Value is switched to the plaintext so that, as in the decrypt branch,
                        // the object registered below carries the usable key.
                        generatorKeySetting.Value = generatedKey;
                        log.Debug("generatoryKey generated ");
                    }
                    else
                    {
                        // The key is stored in the database encrypted with Aes and the private key
                        string generatedKey = EncryptProvider.AESDecrypt(generatorKeySetting.Value, key.Key, key.IV);
                        // Same result as the new-key branch: the property that gets registered
                        // holds the plaintext generator key.
                        generatorKeySetting.Value = generatedKey;
                    }

                    // Reached only when a file key exists and every step above succeeded. Any
                    // exception before this point leaves ProviderKey without the entry.
                    EncryptProxy.ProviderKey.Add("generatorKey", generatorKeySetting);
                }
            }
            catch (Exception e)
            {
                log.Error("Loading generatoryKey failed: " + e.ToString());
            }
        }

        /*
         * User Passwords Migration
         */
        private static bool reencryptUsers()
        {
            // The phrase is read once, so every user in this pass is decrypted with the same
            // phrase.
            string decryptPhrase = getCurrentPhrase();
            bool failOnProcess = false;

            try
            {
                // An exception anywhere in the loop, including a decrypt failure, ends the pass
                // and returns false. Users already updated keep their new values, and later users
                // are left as they were.
                IList<User> users = UserModel.GetInstance().GetAllUsers();
                foreach (var user in users)
                {
                    bool correctDecrypt = false;
                    String password = user.Password;
                    // Null or empty passwords are left untouched, and the user is not written
                    // back.
                    if (!string.IsNullOrEmpty(password))
                    {
                        // The value is decrypted with the phrase and then passed through
                        // EncryptProxy.Encrypt, so the stored form changes from phrase-based to
                        // the EncryptProxy form.
                        password = EncryptService.Decrypt(user.Password, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        user.Password = password;
                        correctDecrypt = true;
                    }
                    if (correctDecrypt)
                    {
                        bool result = UserModel.GetInstance().UpdateUserFromMigration(user.Id, user);
                        // A failed update is logged and marks the pass as failed, but the loop
                        // continues with the remaining users.
                        if (!result)
                        {
                            log.Error("Reencryption on " + user.Email + " failed .");
                            failOnProcess = true;
                        }
                    }
                }

                // True only when every attempted update succeeded. An empty list, or one where no
                // user has a password, also yields true.
                return !failOnProcess;

            }
            catch (Exception e)
            {
                log.Error("Reencryption on Users failed at: " + e.Message);
                return false;
            }
        }



        /*
         * Directory Source Passwords Migration
         */
        private static bool reencryptDirectorySource()
        {
            // Same pattern as reencryptUsers, applied to the Password of each directory source.
            // Failures are logged by the source's Name.
            string decryptPhrase = getCurrentPhrase();
            bool failOnProcess = false;

            try
            {
                List<DirectorySource> directorySources = DirectorySourceModel.GetInstance().GetDirectorySources();
                foreach (var directorySource in directorySources)
                {
                    bool correctDecrypt = false;
                    String password = directorySource.Password;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(directorySource.Password, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        directorySource.Password = password;
                        correctDecrypt = true;
                    }
                    if (correctDecrypt)
                    {
                        bool result = DirectorySourceModel.GetInstance().UpdateDirectorySourceFromMigration(directorySource.Id, directorySource);
                        if (!result)
                        {
                            log.Error("Reencryption on " + directorySource.Name + " failed.");
                            failOnProcess = true;
                        }
                    }
                }
                return !failOnProcess;
            }
            catch (Exception e)
            {
                log.Error("Reencryption on Directory Source failed at: " + e.Message);
                return false;
            }
        }


        /*
         * Email Configs Passwords Migration
         */
        private static bool reencryptEmailConfigs()
        {
            // Same pattern for the MailPassword of each email configuration. Failures are logged
            // by MailName.
            string decryptPhrase = getCurrentPhrase();
            bool failOnProcess = false;

            try
            {
                List<selveDexConfigs> emailConfigs = EmailConfigModel.GetInstance().GetEmailConfigs();
                foreach (var emailConfig in emailConfigs)
                {
                    bool correctDecrypt = false;
                    String password = emailConfig.MailPassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(emailConfig.MailPassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        emailConfig.MailPassword = password;
                        correctDecrypt = true;
                    }
                    if (correctDecrypt)
                    {
                        bool result = EmailConfigModel.GetInstance().UpdateEmailConfigFromMigration(emailConfig.Id, emailConfig);
                        if (!result)
                        {
                            log.Error("Reencryption on " + emailConfig.MailName + " failed .");
                            failOnProcess = true;
                        }
                    }
                }

                return !failOnProcess;
            }
            catch (Exception e)
            {
                log.Error("Reencryption on Email Configs failed at: " + e.Message);
                return false;
            }
        }


        /*
        * LDAP Configs Passwords Migration
        */
        private static bool reencryptLdapConfigs()
        {
            // Same pattern for the ldappassword of each LDAP configuration. Failures are logged by
            // ldapserver.
            string decryptPhrase = getCurrentPhrase();
            bool failOnProcess = false;

            try
            {
                IList<LdapConfig> ldapConfigs = LdapConfigModel.GetInstance().GetLdapConfigs();
                foreach (var ldapConfig in ldapConfigs)
                {
                    bool correctDecrypt = false;
                    String password = ldapConfig.ldappassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(ldapConfig.ldappassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        ldapConfig.ldappassword = password;
                        correctDecrypt = true;
                    }
                    if (correctDecrypt)
                    {
                        bool result = LdapConfigModel.GetInstance().UpdateLdapConfigFromMigration(ldapConfig.Id, ldapConfig);
                        if (!result)
                        {
                            log.Error("Reencryption on " + ldapConfig.ldapserver + " failed .");
                            failOnProcess = true;
                        }
                    }
                }

                return !failOnProcess;
            }
            catch (Exception e)
            {
                log.Error("Reencryption on LDAP Configs failed at: " + e.Message);
                return false;
            }
        }

        /*
        * FTP Servers Passwords Migration
        */
        private static bool reencryptFTPs()
        {
            // Same pattern for the Password of each FTP entry. Only the entries that GetNormalFTPs
            // returns are converted.
            string decryptPhrase = getCurrentPhrase();
            bool failOnProcess = false;

            try
            {
                List<FTP> ftps = FTPModel.GetInstance().GetNormalFTPs();
                foreach (var ftp in ftps)
                {
                    bool correctDecrypt = false;
                    String password = ftp.Password;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(ftp.Password, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        ftp.Password = password;
                        correctDecrypt = true;
                    }
                    if (correctDecrypt)
                    {
                        bool result = FTPModel.GetInstance().UpdateFTPFromMigration(ftp.Id, ftp);
                        if (!result)
                        {
                            log.Error("Reencryption on " + ftp.HostName + " failed .");
                            failOnProcess = true;
                        }
                    }
                }

                return !failOnProcess;

            }
            catch (Exception e)
            {
                log.Error("Reencryption on FTPs failed at: " + e.Message);
                return false;
            }

        }

        /*
         * Groups Passwords Migration
         */
        private static bool reencryptGroups()
        {
            // Two fields per group reuse one password variable, and the group is saved once if
            // either field was non-empty.
            string decryptPhrase = getCurrentPhrase();
            string password;
            bool failOnProcess = false;

            try
            {
                IList<Group> groups = GroupModel.GetInstance().GetGroups();
                foreach (var group in groups)
                {
                    bool correctDecrypt = false;
                    password = group.ExchangePassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(group.ExchangePassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        group.ExchangePassword = password;
                        correctDecrypt = true;
                    }

                    // Checked independently of ExchangePassword, so a group with only
                    // QueuePassword set is still converted and saved.
                    password = group.QueuePassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(group.QueuePassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        group.QueuePassword = password;
                        correctDecrypt = true;
                    }

                    // Example: with ExchangePassword empty and QueuePassword set, ExchangePassword
                    // stays as it is, QueuePassword is converted, and exactly one update is made.
                    if (correctDecrypt)
                    {
                        bool result = GroupModel.GetInstance().UpdateGroupFromMigration(group.Id, group);
                        if (!result)
                        {
                            log.Error("Reencryption on " + group.Name + " failed .");
                            failOnProcess = true;
                        }
                    }
                }

                return !failOnProcess;
            }
            catch (Exception e)
            {
                log.Error("Reencryption on Groups failed at: " + e.Message);
                return false;
            }

        }



        /*
         * Configuration Passwords Migration
         */
        private static bool reencryptConfigurations()
        {
            // Five top-level password fields, plus the LDAP password of each nested
            // ConfigurationDS, are converted. Any one non-empty value causes a single save of the
            // whole configuration.
            string decryptPhrase = getCurrentPhrase();
            string password;
            bool failOnProcess = false;

            try
            {
                IList<ValraNix.API.Entities.Configuration> configurations = ConfigurationModel.GetInstance().GetAllConfigurations();
                foreach (var conf in configurations)
                {
                    bool correctDecrypt = false;
                    password = conf.CucmApplicationPassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(conf.CucmApplicationPassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        conf.CucmApplicationPassword = password;
                        correctDecrypt = true;
                    }

                    password = conf.AxlServicePassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(conf.AxlServicePassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        conf.AxlServicePassword = password;
                        correctDecrypt = true;
                    }

                    password = conf.ExchangePassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(conf.ExchangePassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        conf.ExchangePassword = password;
                        correctDecrypt = true;
                    }

                    password = conf.QueuePassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(conf.QueuePassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        conf.QueuePassword = password;
                        correctDecrypt = true;
                    }

                    password = conf.SettingsNewPassword;
                    if (!string.IsNullOrEmpty(password))
                    {
                        password = EncryptService.Decrypt(conf.SettingsNewPassword, decryptPhrase);
                        password = EncryptProxy.Encrypt(password);
                        conf.SettingsNewPassword = password;
                        correctDecrypt = true;
                    }

                    // A null list is skipped. Nested entries are changed in place and are
                    // persisted only through the parent configuration's update below.
                    if (conf.listConfigurationDS != null)
                    {
                        foreach (ConfigurationDS confDS in conf.listConfigurationDS)
                        {
                            password = confDS.DirectorySourceLDAPPassword;
                            if (!string.IsNullOrEmpty(password))
                            {
                                password = EncryptService.Decrypt(confDS.DirectorySourceLDAPPassword, decryptPhrase);
                                password = EncryptProxy.Encrypt(password);
                                confDS.DirectorySourceLDAPPassword = password;
                                correctDecrypt = true;
                            }
                        }
                    }

                    if (correctDecrypt)
                    {
                        bool result = ConfigurationModel.GetInstance().UpdateConfigurationFromMigration(conf.Id, conf);
                        if (!result)
                        {
                            // A failed save is logged by the configuration's Name, and the
                            // remaining configurations are still processed.
                            log.Error("Reencryption on " + conf.Name + " failed .");
                            failOnProcess = true;
                        }
                    }
                }

                return !failOnProcess;
            }
            catch (Exception e)
            {
                log.Error("Reencryption on Configurations failed at: " + e.Message);
                return false;
            }

        }



        /**
         * Encryption base
         */
        private static AESKey GetOrCreateKey()
        {
            // The same load-or-create fallback that loadGeneratorKey performs inline, but without
            // touching the stored generator key.
            AESKey key = null;

            try
            {
                key = LoadKey();
            }
            catch (Exception)
            {
                key = null;
            }

            if (key == null)
            {
                key = CreateKey();
            }

            return key;
        }

        /// <summary>
        /// Reads the file path from the rijndaelConfig app setting. A missing file yields null, and
        /// nothing is created.
        /// </summary>
        private static AESKey LoadKey()
        {
            AESKey key = null;

            try
            {
                string configPath = ConfigurationManager.AppSettings["rijndaelConfig"];

                if (File.Exists(configPath))
                {
                    using (StreamReader reader = File.OpenText(configPath))
                    {
                        string line = "";
                        // Every line that starts with Key= is parsed, so when several such lines
                        // are present the last one wins.
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.StartsWith("Key="))
                            {
                                // For a line Key=abc IV=xyz, splitting on Key= gives an empty
                                // string and "abc IV=xyz". Splitting that second part on " IV="
                                // then gives abc and xyz.
                                string[] keyParts = line.Split("Key=", StringSplitOptions.None);
                                string[] keyAndIv = keyParts[1].Split(" IV=", StringSplitOptions.None);
                                key = new AESKey();
                                key.Key = keyAndIv[0];
                                key.IV = keyAndIv[1];
                            }
                        }
                    }
                }
            }

            catch (Exception e)
            {
                log.Error("EncryptProvider.RijndaelOptions: ", e);
            }

            return key;
        }


        /// <summary>
        /// Writes a new AES key to the rijndaelConfig path, in the single-line Key= IV= format that
        /// LoadKey parses.
        /// </summary>
        private static AESKey CreateKey()
        {
            AESKey result = null;

            try
            {
                string configPath = ConfigurationManager.AppSettings["rijndaelConfig"];
                string dir = ConfigurationManager.AppSettings["rijndaelConfigDir"];
                // The rijndaelConfigDir directory is created only when the key file is absent.
                // Directory.CreateDirectory does nothing if the directory already exists.
                bool exists = File.Exists(configPath);
                if (!exists)
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                result = EncryptProvider.CreateAesKey();
                // File.CreateText truncates an existing file. The previous key is then lost, and
                // anything encrypted under it, such as a stored generator key, can no longer be
                // decrypted with the file key.
                using (StreamWriter sw = File.CreateText(configPath))
                {
                    sw.WriteLine("Key=" + result.Key + " IV=" + result.IV);
                }
            }

            catch (Exception e)
            {
                log.Error("EncryptProvider.RijndaelOptions: ", e);
            }

            return result;
        }

        /// <summary>
        /// Draws each character independently from the 62 letters and digits using
        /// RandomNumberGenerator.GetInt32. RandomString(40) returns 40 such characters.
        /// </summary>
        private static string RandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }


        /// <summary>
        /// Returns formerPhrase once a restore call has set it, otherwise newPhrase. Each reencrypt
        /// method calls it once at its start, so a pass never mixes phrases.
        /// </summary>
        public static string getCurrentPhrase()
        {
            if (formerPhrase != null)
            {
                return formerPhrase;
            }
            else
            {
                return newPhrase;
            }
        }

    }

}
