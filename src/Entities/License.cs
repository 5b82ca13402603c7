using System;
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class License : BaseEntity
    {
        private DateTime _lastModified;
        private string _hid;
        private int _expirationDays;
        private int _expirationDaysCurrent;
        private string _personLicensed;
        private string _volumeLicenseKey;
        /// <summary>
        /// Null until assigned. Indexing a missing key throws KeyNotFoundException, so readers
        /// should use TryGetValue.
        /// </summary>
        private Dictionary<string, string> _licenseInformation;

        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }
        public string Hid { get => _hid; set => _hid = value; }
        /// <summary>
        /// ExpirationDays and ExpirationDaysCurrent are separate numbers. Nothing here ties one to
        /// the other.
        /// </summary>
        public int ExpirationDays { get => _expirationDays; set => _expirationDays = value; }
        public int ExpirationDaysCurrent { get => _expirationDaysCurrent; set => _expirationDaysCurrent = value; }
        public string PersonLicensed { get => _personLicensed; set => _personLicensed = value; }
        public string VolumeLicenseKey { get => _volumeLicenseKey; set => _volumeLicenseKey = value; }

        // purchaserFirstName, purchaserLastName, purchaserEmail, purchaserCompany (LicenseController).
        public Dictionary<string, string> LicenseInformation { get => _licenseInformation; set => _licenseInformation = value; }
    }
}
