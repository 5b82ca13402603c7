using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace valranix.Entities.Reporting
{
    /// <summary>
    /// Call counts of one period (Time) of a call-trends report.
    /// Ordered by the period its Time names. Time is written in several ways by the report code:
    /// desktop "yyyy-M", "yyyy-M-d", "yyyy-M-d:Hh", "yyyy-M-weekN" (ReportHelper.CallDateBaseOnGranularity),
    /// web "yyyy/M", "yyyy/M/d", "yyyy/M/d Hh", "yyyy/M/weekN" (CallDateBaseOnGranularityWeb),
    /// stored counts "d.M.yyyy", "d.M.yyyy-H:00", "W - M - yyyy", "M.yyyy" (NumberOfCallsDoneModel),
    /// and the "H-m/m" hour format of ReportCallTrends. The same period written in two ways compares equal.
    /// </summary>
    public class NumberOfCallsByTime : IComparable<NumberOfCallsByTime>
    {
        private const int KIND_DATE = 0;
        private const int KIND_WEEK = 1;
        private const int KIND_HOUR_MINUTES = 2;
        private const int KIND_OTHER = 3;

        private static readonly Regex DesktopOrWebDate = new Regex(@"^(\d{4})[-/](\d{1,2})(?:[-/](\d{1,2})(?:[: ](\d{1,2})h)?)?$");
        private static readonly Regex DesktopOrWebWeek = new Regex(@"^(\d{4})[-/](\d{1,2})[-/]week(\d{1,2})$");
        private static readonly Regex StoredDay = new Regex(@"^(\d{1,2})\.(\d{1,2})\.(\d{4})(?:-(\d{1,2}):00)?$");
        private static readonly Regex StoredMonth = new Regex(@"^(\d{1,2})\.(\d{4})$");
        private static readonly Regex StoredWeek = new Regex(@"^(\d{1,2})\s*-\s*(\d{1,2})\s*-\s*(\d{4})$");
        private static readonly Regex HourMinutes = new Regex(@"^(\d{1,2})\s*-\s*(\d{1,2})\s*/\s*(\d{1,2})$");

        private string _time;
        private int _amountOfCalls;
        private int _amountOfParked;
        private int _amountOfHold;
        private double _avgHold;
        private int _amountOfTransferred;
        private int _amountOfConsultTransferred;

        public string Time
        {
            get { return _time; }
            set { _time = value; }
        }
        public int AmountOfCalls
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

        public int CompareTo(NumberOfCallsByTime that)
        {
            if (that == null)
            {
                return 1;
            }

            int[] thisKey = SortKey(this.Time);
            int[] thatKey = SortKey(that.Time);
            for (int i = 0; i < thisKey.Length; i++)
            {
                int c = thisKey[i].CompareTo(thatKey[i]);
                if (c != 0)
                {
                    return c;
                }
            }

            if (thisKey[0] == KIND_OTHER)
            {
                return string.CompareOrdinal(this.Time ?? "", that.Time ?? "");
            }
            return 0;
        }

        // { kind, then up to five numbers from the most to the least significant }
        private static int[] SortKey(string time)
        {
            string t = time == null ? "" : time.Trim();
            Match m;

            m = DesktopOrWebDate.Match(t);
            if (m.Success)
            {
                return new[] { KIND_DATE, Num(m, 1), Num(m, 2), Num(m, 3), Num(m, 4), -1 };
            }
            m = StoredDay.Match(t);
            if (m.Success)
            {
                return new[] { KIND_DATE, Num(m, 3), Num(m, 2), Num(m, 1), Num(m, 4), -1 };
            }
            m = StoredMonth.Match(t);
            if (m.Success)
            {
                return new[] { KIND_DATE, Num(m, 2), Num(m, 1), -1, -1, -1 };
            }
            m = DesktopOrWebWeek.Match(t);
            if (m.Success)
            {
                return new[] { KIND_WEEK, Num(m, 1), Num(m, 3), -1, -1, -1 };
            }
            m = StoredWeek.Match(t);
            if (m.Success)
            {
                return new[] { KIND_WEEK, Num(m, 3), Num(m, 1), -1, -1, -1 };
            }
            m = HourMinutes.Match(t);
            if (m.Success)
            {
                return new[] { KIND_HOUR_MINUTES, Num(m, 1), Num(m, 2), Num(m, 3), -1, -1 };
            }

            DateTime parsed;
            if (DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return new[] { KIND_DATE, parsed.Year, parsed.Month, parsed.Day, parsed.Hour, parsed.Minute };
            }
            return new[] { KIND_OTHER, -1, -1, -1, -1, -1 };
        }

        // value of a matched group, -1 when the group did not take part in the match
        private static int Num(Match m, int group)
        {
            return m.Groups[group].Success ? int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture) : -1;
        }
    }
}
