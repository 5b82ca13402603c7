namespace ValraNix.API.Entities
{
    public class GenericEnvironmentConfiguration : BaseEntity
    {
        private bool _isTomcatRunning;

        /// <summary>
        /// A bool, so a document without it reads as false.
        /// </summary>
        public bool IsTomcatRunning { get => _isTomcatRunning; set => _isTomcatRunning = value; }
    }
}
