/*
 * Pairs a report period label with its answered-versus-abandoned summary, and makes these entries
 * sortable by that period. CompareTo first checks whether Date is an hour range of the form
 * hour-start/end minutes. If it is not, both labels are wrapped in NumberOfCallsByTime objects and
 * that class's CompareTo decides the order. Hour ranges are ordered by hour, then start minute,
 * then end minute, so a List of these can be put in order with Sort.
 */
using System;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportOverallAnsweredVsAbandoned : IComparable<ReportOverallAnsweredVsAbandoned>
    {
        private string _date;
        private SummaryAnswdVsAband _summaryAnswdVsAband;
        public string Date
        {
            get { return _date; }
            set { _date = value; }
        }
        public SummaryAnswdVsAband SummaryAnswdVsAband
        {
            get { return _summaryAnswdVsAband; }
            set { _summaryAnswdVsAband = value; }
        }


        /// <summary>
        /// A null Date on this entry makes Regex.IsMatch throw ArgumentNullException. The pattern
        /// is checked only against this entry, so the other entry's label must split and parse the
        /// same way or int.Parse throws FormatException.
        /// </summary>
        public int CompareTo(ReportOverallAnsweredVsAbandoned that)
        {
            // Periods the reports write as dates, hours or weeks ("yyyy-M-d", "yyyy/M/d Hh", "yyyy-M-weekN", ...) compare by the period they name.
            if (!System.Text.RegularExpressions.Regex.IsMatch(this.Date, @"^\d+\s*-\s*\d+\s*/\s*\d+$")) return new valranix.Entities.Reporting.NumberOfCallsByTime { Time = this.Date }.CompareTo(new valranix.Entities.Reporting.NumberOfCallsByTime { Time = that.Date });
            if (this.Date.Contains("/")) //Compare for hour ranges, H-m/m format
            {
                var thisDates = this.Date.Split('-');
                // Example: "9-0/30" against "9-30/45" gives equal hours of 9, then start minutes 0
                // and 30, so the result is -1. "10-0/15" against either one gives 1 on the hour
                // alone.
                int thisEndHour = int.Parse(thisDates[0]);
                int thisStartMinute;
                int thisEndMinute;
                var thisMinutes = thisDates[1].Split('/');
                thisStartMinute = int.Parse(thisMinutes[0].Trim());
                thisEndMinute = int.Parse(thisMinutes[1].Trim());

                var thatDates = that.Date.Split('-');
                int thatEndHour = int.Parse(thatDates[0]);
                int thatStartMinute;
                int thatEndMinute;
                var thatMinutes = thatDates[1].Split('/');
                thatStartMinute = int.Parse(thatMinutes[0].Trim());
                thatEndMinute = int.Parse(thatMinutes[1].Trim());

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
            else if (DateTime.Parse(this.Date) > DateTime.Parse(that.Date))//Compare for day formatted Date
            {
                return 1;
            }
            else if (DateTime.Parse(this.Date) == DateTime.Parse(that.Date))//Compare for day formatted Date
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
