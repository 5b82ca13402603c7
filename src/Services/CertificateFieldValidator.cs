using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;

namespace ValraNix.API.Services
{
    public class CertificateFieldValidator
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static bool Validate(string commonName, string country, string state, string city, string organization,
            string organizationUnit, string email, List<string> alternativeNames)
        {
            log.Debug("validating certificate");
            // Each Check method returns true for a bad field, so the negated || chain means all
            // fields passed, and it stops at the first bad one. Email is the only field skipped
            // when null; a null in any other field reaches Regex.IsMatch, which throws
            // ArgumentNullException.
            var valid = !(CheckCommonName(commonName) || CheckCountry(country) || CheckState(state) ||
                          CheckCity(city) || CheckOrganization(organization) || CheckOrganizationUnit(organizationUnit) ||
                          (email != null && (CheckFieldForSpecialChars(email) || CheckIfFieldArrayContainsURI(email))));
            if (!valid) return false;
            // An empty list adds no checks and keeps the result true. A null list throws when
            // enumerated, and the loop stops at the first bad name.
            foreach (var alternativeName in alternativeNames)
            {
                if (CheckFieldForSpecialChars(alternativeName) || CheckIfFieldArrayContainsURI(alternativeName))
                {
                    valid = false;
                    break;
                }
            }

            return valid;
        }

        private static bool CheckFieldForSpecialChars(string value)
        {
            // A single listed character anywhere marks the value bad, so "Acme, Inc." fails on its
            // comma. An empty string matches nothing and passes.
            var regex = new Regex(@"[<>\/;\|\`&\^’”:?!\\ß%~•,\""$()\{\}\=]");

            return regex.IsMatch(value);
        }

        private static bool CheckIfFieldArrayContainsURI(string value)
        {
            var uri = new[] {"http://", "https://"};

            return uri.Any(s => value.Contains(s));
        }

        /// <summary>
        /// Returns true when the field is invalid, the reverse of what Validate returns.
        /// </summary>
        private static bool CheckCommonName(string commonName)
        {
            var isInvalid = false;
            if (CheckFieldForSpecialChars(commonName))
                isInvalid = true;
            if (CheckIfFieldArrayContainsURI(commonName))
                isInvalid = true;

            return isInvalid;
        }

        /// <summary>
        /// Country goes through the same two checks as every other field, with no length or
        /// code-format test.
        /// </summary>
        private static bool CheckCountry(string country)
        {
            var isInvalid = false;
            if (CheckFieldForSpecialChars(country))
                isInvalid = true;
            if (CheckIfFieldArrayContainsURI(country))
                isInvalid = true;

            return isInvalid;
        }

        private static bool CheckState(string state)
        {
            var isInvalid = false;
            if (CheckFieldForSpecialChars(state))
                isInvalid = true;
            if (CheckIfFieldArrayContainsURI(state))
                isInvalid = true;

            return isInvalid;
        }

        private static bool CheckCity(string city)
        {
            var isInvalid = false;
            if (CheckFieldForSpecialChars(city))
                isInvalid = true;
            if (CheckIfFieldArrayContainsURI(city))
                isInvalid = true;

            return isInvalid;
        }

        private static bool CheckOrganization(string organization)
        {
            var isInvalid = false;
            if (CheckFieldForSpecialChars(organization))
                isInvalid = true;
            if (CheckIfFieldArrayContainsURI(organization))
                isInvalid = true;

            return isInvalid;
        }

        private static bool CheckOrganizationUnit(string organizationUnit)
        {
            var isInvalid = false;
            if (CheckFieldForSpecialChars(organizationUnit))
                isInvalid = true;
            if (CheckIfFieldArrayContainsURI(organizationUnit))
                isInvalid = true;

            return isInvalid;
        }
    }
}
