/*
 * Builds a flattened, string-only copy of a User, with timestamp and role reduced to text, and is
 * constructed only from an existing User. Unlike the sibling entities, it does not derive from
 * BaseEntity. After construction, each property can still be reassigned independently of the
 * source user.
 */
using System;
using System.Globalization;

namespace ValraNix.API.Entities
{
    public class ClientUser
    {
        private string _id;
        private string _userName;
        private string _email;
        private string _firstName;
        private string _lastName;
        private string _phone;
        private string _password;
        private string _lastModified;
        private string _userType;
        private string _authToken;
        private string _version;
        private string _role;

        public string Id
        {
            get => _id;
            set => _id = value;
        }

        public string UserName
        {
            get => _userName;
            set => _userName = value;
        }

        public string Email
        {
            get => _email;
            set => _email = value;
        }

        public string FirstName
        {
            get => _firstName;
            set => _firstName = value;
        }

        public string LastName
        {
            get => _lastName;
            set => _lastName = value;
        }

        public string Phone
        {
            get => _phone;
            set => _phone = value;
        }

        public string Password
        {
            get => _password;
            set => _password = value;
        }

        public string LastModified
        {
            get => _lastModified;
            set => _lastModified = value;
        }

        public string UserType
        {
            get => _userType;
            set => _userType = value;
        }

        public string AuthToken
        {
            get => _authToken;
            set => _authToken = value;
        }

        public string Version
        {
            get => _version;
            set => _version = value;
        }

        public string Role
        {
            get => _role;
            set => _role = value;
        }

        /// <summary>
        /// Copies each value once at construction, so later changes to the source user are not
        /// reflected here. Passing a null user throws a NullReferenceException at the first member
        /// access.
        /// </summary>
        public ClientUser(User user)
        {
            this.Id = user.Id;
            this.UserName = user.UserName;
            this.Email = user.Email;
            this.FirstName = user.FirstName;
            this.LastName = user.LastName;
            this.Phone = user.Phone;
            this.Password = user.Password;

            // Formatting with the invariant culture keeps the resulting text the same regardless
            // of the server's current culture settings.
            this.LastModified = user.LastModified.ToString(CultureInfo.InvariantCulture);
            this.UserType = user.UserType;
            this.AuthToken = user.AuthToken;
            this.Version = user.Version;
            // Keeps only the role's Authority value, converted to text. This throws if the user's
            // Role is null, and it leaves out any other members the role may have.
            this.Role = user.Role.Authority.ToString();
        }
    }
}
