/*
 * User account record: login name, email, first and last name, phone, password, role, user type,
 * auth token, LDAP config, tenant name, managed tenants, accessibility type, device, group and
 * several flags. It also keeps LastModified and Version, and every member is a plain get/set pair
 * with no checks or side effects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


namespace ValraNix.API.Entities
{
	public class User : BaseEntity
	{
		private string _username;
		private string _email;
		private string _firstname;
		private string _lastname;
		private string _phone;
		private string _password;
		/// <summary>
		/// Stays DateTime.MinValue until a caller sets it; the setters elsewhere in the class do
		/// not update it.
		/// </summary>
		private DateTime _lastmodified;
		private Role _role;
		private string _usertype;
		private string _authtoken;
		private string _ldapconfig;
		/// <summary>
		/// A plain flag; setting it leaves the object and every other field as they are.
		/// </summary>
		private bool _deleted;
		private string _version;
		private string _tenantname;
		/// <summary>
		/// Starts null, so a caller must assign a list before adding to it. Entries are strings
		/// here, while UserView carries Tenant objects.
		/// </summary>
		private List<string> _managedtenantlist;
		private string _useraccesibillitytype;
		private string _device;
		private string _groupid;
		private bool _extensionmobility;
		private bool _licensesystemconfigured;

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
		/// DataAnnotations validation treats a null, empty or whitespace-only Email as invalid; it
		/// checks presence only, not format. It is the only member of the class so marked.
		/// </summary>
		[Required]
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

		public string Phone
		{
			get
			{
				return _phone;
			}
			set
			{
				_phone = value;
			}
		}

		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				_password = value;
			}
		}

		public DateTime LastModified
		{
			get
			{
				return _lastmodified;
			}
			set
			{
				_lastmodified = value;
			}
		}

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

		public string AuthToken
		{
			get
			{
				return _authtoken;
			}
			set
			{
				_authtoken = value;
			}
		}

		public string LdapConfig
		{
			get
			{
				return _ldapconfig;
			}
			set
			{
				_ldapconfig = value;
			}
		}
		public bool Deleted
		{
			get
			{
				return _deleted;
			}
			set
			{
				_deleted = value;
			}
		}
		public string Version
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value;
			}
		}

		public string TenantName
		{
			get
			{
				return _tenantname;
			}
			set
			{
				_tenantname = value;
			}
		}

		public List<string> ManagedTenantList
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

		public string Device
		{
			get
			{
				return _device;
			}
			set
			{
				_device = value;
			}
		}

		public string GroupId
		{
			get
			{
				return _groupid;
			}
			set
			{
				_groupid = value;
			}
		}

		public bool ExtensionMobility
		{
			get
			{
				return _extensionmobility;
			}
			set
			{
				_extensionmobility = value;
			}
		}
        public bool LicenseSystemConfigured
        {
            get
            {
                return _licensesystemconfigured;
            }
            set
            {
                _licensesystemconfigured = value;
            }
        }
    }
}
