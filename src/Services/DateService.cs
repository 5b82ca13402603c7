using System;
using System.Globalization;

namespace ValraNix.API.Services
{
    // Tells whether a search text is a date, and reads it, for the models' searches.
    public class DateService
    {
        private static readonly string[] FORMATS =
        {
            "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "d.M.yyyy",
            "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-MM-ddTHH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss"
        };

        public static bool isDate(string value)
        {
            return DateTime.TryParseExact(value, FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        public static DateTime string2DateTime(string value)
        {
            return DateTime.ParseExact(value, FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
