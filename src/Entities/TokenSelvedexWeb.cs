namespace ValraNix.API.Entities
{
    /// <summary>
    /// Wraps a single token string in one get/set property.
    /// </summary>
    public class TokenSelvedexWeb
    {
        private string _token;

        public string Token { get => _token; set => _token = value; }
    }
}
