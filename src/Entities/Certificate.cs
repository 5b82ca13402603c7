/*
 * Holds the subject details of a certificate as plain mutable text fields, plus a list of
 * alternative names, on top of whatever BaseEntity supplies. No property validates or transforms
 * its value, so every field stays null until a caller assigns it.
 */
using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class Certificate : BaseEntity
    {
        private string _commonName;
        private string _country;
        private string _state;
        private string _city;
        private string _organization;
        private string _company;
        private string _organizationUnit;
        private string _email;
        private List<string> _alternativeNames;

        public string CommonName
        {
            get => _commonName;
            set => _commonName = value;
        }

        public string Country
        {
            get => _country;
            set => _country = value;
        }

        public string State
        {
            get => _state;
            set => _state = value;
        }

        public string City
        {
            get => _city;
            set => _city = value;
        }

        public string Organization
        {
            get => _organization;
            set => _organization = value;
        }

        public string Company
        {
            get => _company;
            set => _company = value;
        }

        public string OrganizationUnit
        {
            get => _organizationUnit;
            set => _organizationUnit = value;
        }

        public string Email
        {
            get => _email;
            set => _email = value;
        }

        /// <summary>
        /// The getter hands out the stored list itself, so callers that add or remove names change
        /// this entity directly, and assigning a new list replaces it outright.
        /// </summary>
        public List<string> AlternativeNames
        {
            get => _alternativeNames;
            set => _alternativeNames = value;
        }
    }
}
