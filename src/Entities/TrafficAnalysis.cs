using System;

namespace ValraNix.API.Entities
{
    public class TrafficAnalysis : IComparable<TrafficAnalysis>
    {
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


        public int CompareTo(TrafficAnalysis that)
        {
            // Periods the reports write as dates, hours or weeks ("yyyy-M-d", "yyyy/M/d Hh", "yyyy-M-weekN", ...) compare by the period they name.
            if (!System.Text.RegularExpressions.Regex.IsMatch(Date, @"^\d+\s*-\s*\d+\s*/\s*\d+$")) return new valranix.Entities.Reporting.NumberOfCallsByTime { Time = Date }.CompareTo(new valranix.Entities.Reporting.NumberOfCallsByTime { Time = that.Date });
            int iy, ix, ibig, @is;

            if(Date.Contains("-"))
            {
                string[] xt = Date.Split(new Char[] { '-' });
                iy = Int32.Parse(xt[0]);
                string[] part = xt[1].Split(new Char[] { '/' });
                ibig = Int32.Parse(part[0].Trim());
                @is = Int32.Parse(part[1].Trim());
                string[] buddy = that.Date.Split(new Char[] { '-' });
                ix = Int32.Parse(buddy[0]);
                string[] partt = buddy[1].Split(new Char[] { '/' });
                int iss = Int32.Parse(partt[0].Trim());
                int issi = Int32.Parse(partt[1].Trim());
                if(iy > ix)
                    return 1;
                else if(iy == ix)
                {
                    if(ibig > iss)
                        return 1;
                    else if(ibig == iss)
                    {
                        if(@is > issi)
                            return 1;
                        else if (@is == issi)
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
