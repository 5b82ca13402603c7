using System.Net.Http;
using Newtonsoft.Json.Linq;
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using Xunit;
using static ValraNix.API.Tests.Admin.AdminTestServers;

namespace ValraNix.API.Tests.Admin
{
    public class FtpLocationTests
    {
        [Fact]
        public void FtpLocationIsSavedAfterItsConnectionTestWithItsPasswordEncryptedOnce()
        {
            TestHost.Start();
            string name = NewName("ftp");
            string id = SavedFtpId(FtpLocation(name));
            FTP stored = FTPModel.GetInstance().GetFTP(id);
            Assert.Equal("valranix", EncryptProxy.Decrypt(stored.Password));
            // The path is stored with a trailing slash added.
            Assert.Equal("//backups/", stored.Path);

            // The page sends the stored (encrypted) password back when it is not changed, the typed one when it is.
            var changed = new { Id = id, Name = name, stored.HostName, stored.UserName, stored.Password, stored.Port, stored.Path };
            Assert.Equal(200, Send(HttpMethod.Put, "api/ftp/" + id, changed).status);
            // The encrypted password sent back is kept as it is, not encrypted a second time.
            Assert.Equal("valranix", EncryptProxy.Decrypt(FTPModel.GetInstance().GetFTP(id).Password));
            Assert.Equal(200, Send(HttpMethod.Put, "api/ftp/" + id, FtpLocation(name)).status);
            // A plain password is encrypted once.
            Assert.Equal("valranix", EncryptProxy.Decrypt(FTPModel.GetInstance().GetFTP(id).Password));

            Assert.Contains(JArray.Parse(Send(HttpMethod.Get, "api/ftp").body), f => (string)f["Id"] == id);
            // A second location with the same name is refused.
            Assert.Equal(400, Send(HttpMethod.Post, "api/ftp", FtpLocation(name)).status);
            Assert.Equal(200, Send(HttpMethod.Delete, "api/ftp/" + id).status);
            Assert.Equal(400, Send(HttpMethod.Delete, "api/ftp/" + id).status);
        }

        [Fact]
        public void SftpLocationIsSavedWhenItsHostKeyAndLoginAreAccepted()
        {
            TestHost.Start();
            string id = SavedFtpId(SftpLocation(NewName("sftp"), SftpFingerprint));
            Assert.True(FTPModel.GetInstance().GetFTP(id).IsSecure);

            // This fingerprint has the right shape but does not match the host key: the OpenSSH
            // SHA256 form is 43 base64 characters without padding.
            Assert.Equal(400, Send(HttpMethod.Post, "api/ftp", SftpLocation(NewName("sftp"), "SHA256:" + new string('A', 43))).status);
        }

        [Fact]
        public void BadLoginMissingFolderOrMissingSftpPortIsRefused()
        {
            TestHost.Start();
            var (status, body) = Send(HttpMethod.Post, "api/ftp", FtpLocation(NewName("ftp"), password: "wrong"));
            // The messages are compared exactly as the server sends them, letter for letter.
            Assert.Equal((400, "Unable to connect FTP with given connection details"), (status, body));
            Assert.Equal((400, "Invalid FTP details (incorrect filename)"),
                Send(HttpMethod.Post, "api/ftp", FtpLocation(NewName("ftp"), path: "//not-there")));
            Assert.Equal((400, "Unable to connect SFTP with given connection details"),
                Send(HttpMethod.Post, "api/ftp", SftpLocation(NewName("sftp"), null, password: "wrong")));
            Assert.Equal((400, "Port number is mandatory for SFPT"),
                Send(HttpMethod.Post, "api/ftp", SftpLocation(NewName("sftp"), null, port: 0)));
        }
    }
}
