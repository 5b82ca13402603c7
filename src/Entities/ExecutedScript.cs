using System;

namespace ValraNix.API.Entities
{
    public class ExecutedScript : BaseEntity
    {
        private DateTime _when;

        /// <summary>
        /// Not nullable: an unset When holds DateTime.MinValue.
        /// </summary>
        public DateTime When { get => _when; set => _when = value; }
    }
}
