using System.Collections.Generic;
using valranix.Entities;
using ValraNix.API.Services.security;

namespace valranix.Services.security
{
    // Encrypts the stored secrets with the generator key that EncryptionMigration.loadGeneratorKey loads at start.
    public class EncryptProxy
    {
        private const string GENERATOR_KEY = "generatorKey";

        public static Dictionary<string, Property> ProviderKey = new Dictionary<string, Property>();

        public static string Encrypt(string value)
        {
            return EncryptService.Encrypt(value, ProviderKey[GENERATOR_KEY].Value);
        }

        public static string Decrypt(string value)
        {
            return EncryptService.Decrypt(value, ProviderKey[GENERATOR_KEY].Value);
        }
    }
}
