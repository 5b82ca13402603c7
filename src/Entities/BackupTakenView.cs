/*
 * Extends BackupTaken with the FTP address and status as text, so one object carries the backup
 * and its FTP details.
 */
using System.ComponentModel.DataAnnotations;

namespace ValraNix.API.Entities
{
    public class BackupTakenView : BackupTaken
    {
        private string _ftpAddress;
        private string _ftpStatus;

        public string FtpAddress { get => _ftpAddress; set => _ftpAddress = value; }
        public string FtpStatus { get => _ftpStatus; set => _ftpStatus = value; }
    }
}
