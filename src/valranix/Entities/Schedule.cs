using ValraNix.API.Entities;

namespace valranix.Entities
{
    /// <summary>
    /// Sync states of a group (Group.SyncStatus), as ConfigurationController compares and sets them while it marks
    /// groups for a new sync and refuses a full sync when a group is syncing. The sync engine writes the others
    /// through api/configurations/syncdone/{groupId}.
    /// Not the backup schedule entity ValraNix.API.Entities.Schedule.
    /// </summary>
    public class Schedule
    {
        /// <summary>A sync of the group is running (the same value InProgressCheckerJob watches).</summary>
        public const string SYNC_STATUS_IN_PROGRESS = Group.SYNC_STATUS_IN_PROGRESS;

        /// <summary>The group's last sync ended with errors (the same value InProgressCheckerJob sets); matched with Contains.</summary>
        public const string SYNC_STATUS_SYNC_TO_TLD_ERRORS = Group.SYNC_STATUS_ERROR;

        /// <summary>The group waits in the queue for its sync.</summary>
        public const string SYNC_STATUS_WAINTING = "Waiting";

        /// <summary>A sync of the group is being started.</summary>
        public const string SYNC_STATUS_INIT = "Initializing";

        /// <summary>The users of the group are being synced.</summary>
        public const string SYNC_STATUS_SYNCHING = "Synchronizing";

        /// <summary>The group is to be synced to the top level directory.</summary>
        public const string SYNC_STATUS_SYNC_TO_TLD_TOBESYNCH = "TLD to be synced";

        /// <summary>The group's voice settings are to be synced (set when the CUCM settings of its configuration change).</summary>
        public const string SYNC_STATUS_TBS = "Voice to be synced";

        /// <summary>The group is to be synced (set when the CUCM settings of its configuration change).</summary>
        public const string SYNC_STATUS_TOBESYNCH = "To be synced";

        /// <summary>Part of every finished-sync state ("In sync", the Configuration default, and its variants).</summary>
        public const string SYNC_STATUS_SYNC = "In sync";

        /// <summary>Finished: all users synced.</summary>
        public const string SYNC_STATUS_AS = "All synced";

        /// <summary>Finished: the group's users are up to date.</summary>
        public const string SYNC_STATUS_UDS = "Up to date";

        /// <summary>Finished: users up to date, call forwarding settings included.</summary>
        public const string SYNC_STATUS_CFUUDS = "Call forward up to date";
    }
}
