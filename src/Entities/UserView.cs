/*
 * Narrower view of a user with names, email, role, user type, accessibility type and managed
 * tenants. It leaves out password, auth token, phone, LDAP config, tenant name, device, group and
 * the flags.
 */
using System.Collections.Generic;


namespace ValraNix.API.Entities
{
    public class UserView : BaseEntity
    {
        private string _username;
        private string _email;
        private string _firstname;
        private string _lastname;
        private Role _role;
        private string _usertype;
        /// <summary>
        /// Holds full Tenant objects where User holds strings. Nothing in these classes converts
        /// one to the other, so whoever builds a UserView must resolve each entry.
        /// </summary>
        private List<Tenant> _managedtenantlist;
        private string _useraccesibillitytype;

        public string UserName
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
            }
        }

        /// <summary>
        /// Email carries no Required attribute here, so DataAnnotations validation of a UserView
        /// accepts a missing value.
        /// </summary>
        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }

        public string FirstName
        {
            get
            {
                return _firstname;
            }
            set
            {
                _firstname = value;
            }
        }

        public string LastName
        {
            get
            {
                return _lastname;
            }
            set
            {
                _lastname = value;
            }
        }

        /// <summary>
        /// Same Role type as User.Role, so assigning it shares the reference rather than copying
        /// the object.
        /// </summary>
        public Role Role
        {
            get
            {
                return _role;
            }
            set
            {
                _role = value;
            }
        }

        public string UserType
        {
            get
            {
                return _usertype;
            }
            set
            {
                _usertype = value;
            }
        }

        public List<Tenant> ManagedTenantList
        {
            get
            {
                return _managedtenantlist;
            }
            set
            {
                _managedtenantlist = value;
            }
        }

        public string UserAccesibilityType
        {
            get
            {
                return _useraccesibillitytype;
            }
            set
            {
                _useraccesibillitytype = value;
            }
        }
    }
}
