using System;

namespace ValraNix.API.Entities
{
    public class Migration : BaseEntity
    {
        private DateTime _dateTime;

        /// <summary>
        /// The only field of its own. When unset it reads as DateTime.MinValue.
        /// </summary>
        public DateTime DateTime { get => _dateTime; set => _dateTime = value; }
    }
}
