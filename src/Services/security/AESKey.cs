/*
 * Holds a key string and an IV string as plain get/set properties, with no validation or
 * conversion on either value.
 */
namespace ValraNix.API.Services.security
{
    public class AESKey
    {
        private string _key;
        private string _iv;

        public string Key {
            get {
                return _key;
            }
            set {
                _key = value;
            }
        }

        public string IV
        {
            get {
                return _iv;
            }
            set
            {
                _iv = value;
            }
        }
    }
}
