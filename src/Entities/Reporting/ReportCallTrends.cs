/*
 * Holds one row of a call trend report: per-period counts of calls, parked, held, transferred and
 * consult-transferred calls, plus an average hold value, all as plain settable properties. Nothing
 * is computed from the counts here, so callers fill every value. CompareTo reads only the period
 * label in time, so a List of these rows can be ordered with Sort.
 */
using System;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportCallTrends : IComparable<ReportCallTrends>
    {
        /// <summary>
        /// Period label, and the only value CompareTo reads; its text decides which comparison
        /// branch runs and whether parsing throws.
        /// </summary>
        private string _time;
        private int _amountOfCalls;
        private int _amountOfParked;
        private int _amountOfHold;
        private double _avgHold;
        private int _amountOfTransferred;
        private int _amountOfConsultTransferred;
        public string time 
        {
            get { return _time; }
            set { _time = value; }
        }
        public int  AmountOfCalls
        {
            get { return _amountOfCalls; }
            set { _amountOfCalls = value; }
        }
        public int AmountOfParked
        {
            get { return _amountOfParked; }
            set { _amountOfParked = value; }
        }
        public int AmountOfHold
        {
            get { return _amountOfHold; }
            set { _amountOfHold = value; }
        }
        public double AvgHold
        {
            get { return _avgHold; }
            set { _avgHold = value; }
        }
        public int AmountOfTransferred
        {
            get { return _amountOfTransferred; }
            set { _amountOfTransferred = value; }
        }
        public int AmountOfConsultTransferred
        {
            get { return _amountOfConsultTransferred; }
            set { _amountOfConsultTransferred = value; }
        }

        /// <summary>
        /// Orders rows by their period label. A null label on either row throws, and a label the
        /// chosen branch cannot parse throws FormatException instead of sorting to one end.
        /// </summary>
        public int CompareTo(ReportCallTrends that)
        {
            // The branch is picked from this row's label alone; the other row's label is then
            // parsed the same way even if it is formatted differently.
            if (this.time.Contains(":")) //Compare for hours hh:mm format
            {
                var thisTimes = this.time.Split('-');
                // Only the text before the first '-' is read as the hour, and only the first two
                // '/' pieces after it are read as start and end minutes; any further pieces are
                // ignored.
                int thisEndHour = int.Parse(thisTimes[0]);
                int thisStartMinute;
                int thisEndMinute;
                var thisMinutes = thisTimes[1].Split('/');
                thisStartMinute = int.Parse(thisMinutes[0].Trim());
                thisEndMinute = int.Parse(thisMinutes[1].Trim());

                var thatTimes = that.time.Split('-');
                int thatEndHour = int.Parse(thatTimes[0]);
                int thatStartMinute;
                int thatEndMinute;
                var thatMinutes = thatTimes[1].Split('/');
                thatStartMinute = int.Parse(thatMinutes[0].Trim());
                thatEndMinute = int.Parse(thatMinutes[1].Trim());

                // Ordering is hour first, then start minute, then end minute: hours 9 and 10 give
                // -1, equal hours with start minutes 0 and 30 give -1, and all three equal give 0.
                if (thisEndHour > thatEndHour)
                {
                    return 1;
                }
                else if (thisEndHour == thatEndHour) //For entries with the same hour, compare the start minute and then the end minute
                {
                    if (thisStartMinute > thatStartMinute)
                    {
                        return 1;
                    }
                    else if (thisStartMinute == thatStartMinute)
                    {
                        if (thisEndMinute > thatEndMinute)
                        {
                            return 1;
                        }
                        else if (thisEndMinute == thatEndMinute)
                        {
                            return 0;
                        }
                        else
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    return -1;
                }
            }
            else if (DateTime.Parse(this.time) > DateTime.Parse(that.time))//Compare for day formatted Date
            {
                return 1;
            }
            else if (DateTime.Parse(this.time) == DateTime.Parse(that.time))//Compare for day formatted Date
            {
                return 0;
            }
            else
            {
                return -1;
            }

        }
    }
}
