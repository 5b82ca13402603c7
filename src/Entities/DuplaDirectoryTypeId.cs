namespace ValraNix.API.Entities
{
    /// <summary>
    /// A directory source of a group, as sent to the console and the sync engine (ProvidersController):
    /// its id and its type name (DirectorySourceType.ToString()).
    /// </summary>
    public class DuplaDirectoryTypeId
    {
        private string _directorySourceId;
        private string _directorySourceType;

        public string DirectorySourceId { get => _directorySourceId; set => _directorySourceId = value; }
        /// <summary>
        /// A string rather than the enum: it holds the ToString() name, so comparisons are by exact
        /// name and case.
        /// </summary>
        public string DirectorySourceType { get => _directorySourceType; set => _directorySourceType = value; }
    }
}
