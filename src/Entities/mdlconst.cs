namespace ValraNix.API.Entities
{
    /// <summary>
    /// Licence feature names checked by the request guard (AuthenticationHandlerMiddleware) for the routes it
    /// gates, and the query key that marks a login made with the core API token.
    /// </summary>
    public static class mdlconst
    {
        // Licence feature names (LicenseService.isFeatureEnabled); lower case like the other features
        // ("branding", "hl7", "multidir"). Also shown in the refusal: "<feature> has been disabled by admin...".
        public const string FEATURE_PROCESS_BANKFILTER = "bankfilter";   // /api/bankfilter/list/entity
        /// <summary>
        /// One feature gates both routes, so disabling it refuses either route.
        /// </summary>
        public const string FEATURE_PROCESS_MONITOR = "processmonitor";  // /api/progresswatcher, /api/download/file/json
        public const string FEATURE_PROCESS_SCREENING = "screening";     // /api/screening
        /// <summary>
        /// Changing a value changes which licence feature is checked and the name shown in the
        /// refusal.
        /// </summary>
        public const string FEATURE_JOB = "job";                         // /api/job

        // Query-string key of a login made with the core API token; such a login is licence-checked.
        public const string API_CORE_TOKEN = "api_core_token";
    }
}
