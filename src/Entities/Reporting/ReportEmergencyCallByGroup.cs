/*
 * Describes one emergency call tied to a group, with its start time, the called and calling
 * numbers and a direction string, on top of what BaseEntity supplies.
 */
using System;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportEmergencyCallByGroup : BaseEntity
    {
        private string _groupId;
        private DateTime _startAtTime;
        private string _called;
        private string _calling;
        private string _direction;
        public string groupId 
        {
            get { return _groupId; }
            set { _groupId = value; }
        }
        /// <summary>
        /// A DateTime value type, so an unfilled start time reads as DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime StartAtTime
        {
            get { return _startAtTime; }
            set { _startAtTime = value; }
        }

        public string Called
        {
            get { return _called; }
            set { _called = value; }
        }  
        public string Calling
        {
            get { return _calling; }
            set { _calling = value; }
        }
        public string Direction
        {
            get { return  _direction; }
            set {  _direction = value; }
        }
    }
}
