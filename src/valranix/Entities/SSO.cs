/*
 * Holds one configuration as plain get/set properties over private fields, on top of whatever
 * BaseEntity supplies. IDP-side values (host, entity ID, endpoints, three certificate strings) and
 * SP-side values (entity ID, metadata, assertion-consumer and logout URLs) are stored as raw
 * strings. Nothing here parses or validates them, so consumers must check their format.
 */
using ValraNix.API.Entities;
using System;
using System.Collections.Generic;

namespace valranix.Entities
{
    public class SSO : BaseEntity
    {
        /// <summary>
        /// Defaults to false, so a new instance stays disabled until Enabled is set.
        /// </summary>
        private bool _Enabled;
        private string _TypeConfiguration;

        private string _Type;
        private string _IDPHost;
        private string _IDPEntityID;
        private string _IDPEndPoint;
        private string _IDPLogoutEndPoint;
        private string _CertificateX509;
        private string _CertificateX509Signing;
        private string _CertificateX509Encrytion;
        private string _SPEntityID;
        private string _SPMetadaURL;
        private string _SPAssertionConsumerURL;
        private string _SPSingleLogoutURL;

        /// <summary>
        /// Defaults to DateTime.MinValue, and nothing here updates it when other properties change,
        /// so callers must set it.
        /// </summary>
        private DateTime _LastModified;
        private string _Path;
        /// <summary>
        /// Null until assigned, so reading Groups on a new instance returns null rather than an
        /// empty list.
        /// </summary>
        private List<String> _Groups;

        /// <summary>
        /// NotMapped tells Entity Framework to leave this public field out of the database mapping,
        /// so its value is not stored with the entity.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public String test;

        public bool Enabled { get => _Enabled; set => _Enabled = value; }
        public string TypeConfiguration { get => _TypeConfiguration; set => _TypeConfiguration = value; }
        public string Type { get => _Type; set => _Type = value; }
        public string IDPHost { get => _IDPHost; set => _IDPHost = value; }
        public string IDPEntityID { get => _IDPEntityID; set => _IDPEntityID = value; }
        public string IDPEndPoint { get => _IDPEndPoint; set => _IDPEndPoint = value; }
        public string IDPLogoutEndPoint { get => _IDPLogoutEndPoint; set => _IDPLogoutEndPoint = value; }
        public string CertificateX509 { get => _CertificateX509; set => _CertificateX509 = value; }
        public string CertificateX509Signing { get => _CertificateX509Signing; set => _CertificateX509Signing = value; }
        public string CertificateX509Encrytion { get => _CertificateX509Encrytion; set => _CertificateX509Encrytion = value; }
        public string SPEntityID { get => _SPEntityID; set => _SPEntityID = value; }
        public string SPMetadaURL { get => _SPMetadaURL; set => _SPMetadaURL = value; }
        public string SPAssertionConsumerURL { get => _SPAssertionConsumerURL; set => _SPAssertionConsumerURL = value; }
        public string SPSingleLogoutURL { get => _SPSingleLogoutURL; set => _SPSingleLogoutURL = value; }
        public DateTime LastModified { get => _LastModified; set => _LastModified = value; }
        public string Path { get => _Path; set => _Path = value; }
        public List<string> Groups { get => _Groups; set => _Groups = value; }
    }
}
