/*
 * Records one backup: the FTP id it is linked to and the time it was taken.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ValraNix.API.Entities
{
    public class BackupTaken : BaseEntity
    {
        private string _ftpId;
        private DateTime _takenOn;

        public string FtpId { get => _ftpId; set => _ftpId = value; }
        public DateTime TakenOn { get => _takenOn; set => _takenOn = value; }
    }
}
