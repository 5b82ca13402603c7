/*
 * Row of incoming-call traffic figures for one period: call count and average, peak hour and calls
 * in it, and minimum, average and maximum call duration. Rows sort by their Date string through
 * CompareTo. That method handles an hour-and-minute-range form itself and hands every other period
 * text to NumberOfCallsByTime's comparison.
 */
using System;

namespace ValraNix.API.Entities
{
    public class TrafficAnalysis : IComparable<TrafficAnalysis>
    {
        /// <summary>
        /// Holds the period label as text, in one of the several forms CompareTo accepts; it is not
        /// a DateTime.
        /// </summary>
        private string _date;
        private int _incomingcalls;
        private double _incomingcallsavg;
        private string _incomingpeakhour;
        private int _incomingcallsinpeak;
        private double _incomingcallsdurationavg;
        private double _incomingcallsdurationmin;
        private double _incomingcallsdurationmax;

        public string Date
        {
            get
            {
                return _date;
            }
            set
            {
                _date = value;
            }
        }

        public int IncomingCalls
        {
            get
            {
                return _incomingcalls;
            }
            set
            {
                _incomingcalls = value;
            }
        }

        public double IncomingCallsAvg
        {
            get
            {
                return _incomingcallsavg;
            }
            set
            {
                _incomingcallsavg = value;
            }
        }

        public string IncomingPeakHour
        {
            get
            {
                return _incomingpeakhour;
            }
            set
            {
                _incomingpeakhour = value;
            }
        }

        public int IncomingCallsInPeak
        {
            get
            {
                return _incomingcallsinpeak;
            }
            set
            {
                _incomingcallsinpeak = value;
            }
        }

        public double IncomingCallDurationAvg
        {
            get
            {
                return _incomingcallsdurationavg;
            }
            set
            {
                _incomingcallsdurationavg = value;
            }
        }

        public double IncomingCallDurationMin
        {
            get
            {
                return _incomingcallsdurationmin;
            }
            set
            {
                _incomingcallsdurationmin = value;
            }
        }

        public double IncomingCallDurationMax
        {
            get
            {
                return _incomingcallsdurationmax;
            }
            set
            {
                _incomingcallsdurationmax = value;
            }
        }


        /// <summary>
        /// Orders rows by period for sorting; in the minute-range branch it returns only -1, 0 or
        /// 1. A null Date makes Regex.IsMatch throw.
        /// </summary>
        public int CompareTo(TrafficAnalysis that)
        {
            // Periods the reports write as dates, hours or weeks ("yyyy-M-d", "yyyy/M/d Hh", "yyyy-M-weekN", ...) compare by the period they name.
            if (!System.Text.RegularExpressions.Regex.IsMatch(Date, @"^\d+\s*-\s*\d+\s*/\s*\d+$")) return new valranix.Entities.Reporting.NumberOfCallsByTime { Time = Date }.CompareTo(new valranix.Entities.Reporting.NumberOfCallsByTime { Time = that.Date });
            int thisHour, thatHour, thisStartMinute, thisEndMinute;

            if(Date.Contains("-"))
            {
                // For "9-0/15", splitting on '-' gives "9" and "0/15", then '/' gives start minute
                // 0 and end minute 15. Int32.Parse accepts leading and trailing spaces, so "9 - 0
                // / 15" parses the same.
                string[] thisTimes = Date.Split(new Char[] { '-' });
                thisHour = Int32.Parse(thisTimes[0]);
                string[] thisMinutes = thisTimes[1].Split(new Char[] { '/' });
                thisStartMinute = Int32.Parse(thisMinutes[0].Trim());
                thisEndMinute = Int32.Parse(thisMinutes[1].Trim());
                // Only this row's Date was checked against the pattern, so that.Date must have the
                // same hour-minute/minute form, or the splits and Int32.Parse throw.
                string[] thatTimes = that.Date.Split(new Char[] { '-' });
                thatHour = Int32.Parse(thatTimes[0]);
                string[] thatMinutes = thatTimes[1].Split(new Char[] { '/' });
                int thatStartMinute = Int32.Parse(thatMinutes[0].Trim());
                int thatEndMinute = Int32.Parse(thatMinutes[1].Trim());
                // Compares hour first, then start minute, then end minute. For example, "9-0/15"
                // against "9-15/30" has equal hours and start minutes 0 < 15, so it returns -1,
                // and "10-0/15" sorts after both.
                if(thisHour > thatHour)
                    return 1;
                else if(thisHour == thatHour)
                {
                    if(thisStartMinute > thatStartMinute)
                        return 1;
                    else if(thisStartMinute == thatStartMinute)
                    {
                        if(thisEndMinute > thatEndMinute)
                            return 1;
                        else if (thisEndMinute == thatEndMinute)
                            return 0;
                        else
                            return -1;
                    }
                    else
                        return -1;
                }
                else
                    return -1;
            }
            else
            {
                if (DateTime.Parse(Date) > DateTime.Parse(that.Date))
                    return 1;
                else if (DateTime.Parse(Date) == DateTime.Parse(that.Date))
                    return 0;
                else
                    return -1;
            }
        }
    }
}
