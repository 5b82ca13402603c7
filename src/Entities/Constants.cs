namespace ValraNix.API.Entities
{
    /// <summary>
    /// All members are const, so their values are copied into every calling assembly at build time;
    /// changing one needs those callers rebuilt.
    /// </summary>
    public static class Constants
    {
        // Call states stored in ConsoleEvent.Status and ConsoleEventWeb.Status (ReportServiceBase filters).
        public const CallStatus CALL_STATUS_INCOMING_CALL_INIT = CallStatus.INCOMING_CALL_INIT;
        /// <summary>
        /// Named without the CALL_STATUS_ prefix the other call states carry; it maps to
        /// CallStatus.CALL_BY_OPERATOR all the same.
        /// </summary>
        public const CallStatus CALL_BY_OPERATOR = CallStatus.CALL_BY_OPERATOR;
        public const CallStatus CALL_STATUS_INCOMING_CALL_ANSWERED_FROM_OTHER = CallStatus.INCOMING_CALL_ANSWERED_FROM_OTHER;
        public const CallStatus CALL_STATUS_INCOMING_CALL_RING_FROM_OTHER = CallStatus.INCOMING_CALL_RING_FROM_OTHER;
        public const CallStatus CALL_STATUS_INCOMING_CALL_RING_FROM_CLIENT = CallStatus.INCOMING_CALL_RING_FROM_CLIENT;
        public const CallStatus CALL_STATUS_INCOMING_CALL_CLOSED = CallStatus.INCOMING_CALL_CLOSED;

        // Value of ConsoleEventWeb.EC for an emergency call.
        public const bool EC_EMERGENGY_CALL = true;

        // Name recorded by ConfigsToGroupsMigration.MigrateMultiDirectory, the migration Startup runs when it is absent.
        public const string MULTI_DIRECTORY_MIGRATION_ID = "MultiDirectoryMigration";

        // Command run once at start through SOProcessExecutor (Startup): prints the working directory.
        public const string SO_COMMAND = "sh";
        public const string PWD = "-c pwd";

        // Selvedex web address told that the licence changed (same as CheckLicenseStatusJob).
        public const string LICENSE_MODIFIED = "<<WebSync>>/api/license/update";
    }
}
