namespace valranix.Entities
{
    /// <summary>
    /// Body of an HL7 feed answer that reports a problem (Hl7FeedController): a short code and a message.
    /// </summary>
    public class FeedResponse
    {
        private string _code;
        private string _message;

        public string code { get => _code; set => _code = value; }
        public string message { get => _message; set => _message = value; }
    }
}
