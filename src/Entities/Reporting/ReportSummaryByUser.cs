/*
 * Collects one user's report summary: name, id, extensions, three lists of per-extension figures
 * for all, inbound and outbound calls, and transfer and hold counters. The constructor gives each
 * list an empty instance so callers can add to it at once. The setters can still replace any list
 * with another list or with null.
 */
using System.Collections.Generic;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportSummaryByUser
    {
        private string _userName;
        private string _userId;
        private List<string> _extensions;
        private List<NumberByExtension> _generalSummary;
        private List<NumberByExtension> _inboundSummary;
        private List<NumberByExtension> _outboundSummary;
        private int _transferIn;
        private int _transferOut;
        private int _hold;
        private double _holdAvg;
        /// <summary>
        /// The lists start empty rather than null, so a user with no calls can still be iterated or
        /// added to without null checks.
        /// </summary>
        public ReportSummaryByUser()
        {
            Extensions = new List<string>();
            GeneralSummary = new List<NumberByExtension>();
            InboundSummary = new List<NumberByExtension>();
            OutboundSummary = new List<NumberByExtension>();
        }

        public string UserName 
        {
            get { return _userName; }
            
            set { _userName = value; }
        }
        public string UserId
        {
            get { return _userId; }

            set { _userId = value; }
        }
        public List<string> Extensions
        {
            get { return _extensions; }

            set { _extensions = value; }
        }
        public List<NumberByExtension> GeneralSummary
        {
            get { return _generalSummary; }

            set { _generalSummary = value; }
        }
        public List<NumberByExtension> InboundSummary
        {
            get { return _inboundSummary; }

            set { _inboundSummary = value; }
        }
        public List<NumberByExtension> OutboundSummary
        {
            get { return _outboundSummary; }

            set { _outboundSummary = value; }
        }
        /// <summary>
        /// Transfer counts are plain integers that default to zero and are filled by the caller.
        /// </summary>
        public int TransferIn
        {
            get { return _transferIn; }
            set { _transferIn = value; }
        }
        public int TransferOut
        {
            get { return _transferOut; }
            set { _transferOut = value; }
        }
        /// <summary>
        /// Hold and HoldAvg are separate stored values. Nothing here derives the average from the
        /// count, so the caller must keep the two consistent.
        /// </summary>
        public int Hold
        {
            get { return _hold; }
            set { _hold = value; }
        }
        public double HoldAvg
        {
            get { return _holdAvg; }
            set { _holdAvg = value; }
        }


    }
}
