/*
 * Holds one string Key and Value under a string Id, with no checks and no uniqueness rule on Key.
 */
namespace valranix.Entities
{
    public class Property
    {
        private string _Id;
        private string _Key;
        private string _Value;

        public string Id { get => _Id; set => _Id = value; }
        public string Key { get => _Key; set => _Key = value; }
        public string Value { get => _Value; set => _Value = value; }
    }
}
