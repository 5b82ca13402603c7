/*
 * Shifts a given hour by the machine's current UTC offset and expresses it in 12-hour form. It
 * returns the hour under "hh" and a period label under "am".
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ValraNix.API.Services
{
    public class TimeService
    {
        public static Dictionary<string, string> CentralToLocal(string hour, string type)
        {
            TimeSpan offset= TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            // Only the hours part of the offset is used, so minutes are dropped: +05:30 counts as
            // 5, and "-05:00:00" parses to -5.
            string[] offsetParts = offset.ToString().Split(':');
            double offsetHours= double.Parse(offsetParts[0]);
            // A non-numeric hour makes int.Parse throw FormatException.
            double hh = int.Parse(hour) + offsetHours;
            Dictionary<string, string> ret = new Dictionary<string, string>();
            string am_pm="";

            // Example: hour 3 with offset -5 gives -2, which becomes 10. The label is "a.m." when
            // type is "gmt"; for any other type it is "gmt".
            if (hh< 1)
            {
                am_pm = (type == "gmt") ? "a.m." : "gmt"; 
                ret.Add("am",am_pm);
                ret.Add("hh", ( 12 + hh).ToString());                
            }
            else if (hh>12)
            {
                am_pm = (type == "gmt") ? "p.m." : "gmt";
                ret.Add("am", am_pm);
                ret.Add("hh", (hh- 12).ToString());                
            }
            else
            {
                // Hours from 1 to 12 are kept as they are, and the label is the type argument
                // itself.
                ret.Add("hh", hh.ToString());
                ret.Add("am", type);
            }
            return ret;
        }
    }
}
