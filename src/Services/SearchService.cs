/*
 * Turns user search text into a case-insensitive regex that matches any string containing the
 * pattern. The rewritten pattern is also handed back to the caller through the ref parameter.
 */
using log4net;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;

namespace ValraNix.API.Services
{
    public class SearchService
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A null query throws at the first Contains call.
        /// </summary>
        public static Regex TuneUpSearchString(ref string query)
        {
            if (query.Contains(".") == true)
            {
                // Only the dot is escaped; every other regex metacharacter keeps its special
                // meaning.
                query = query.Replace(".", "\\.");
            }
            if (query.Contains("^") == true)
            {
                // Each "^" is replaced by an opening parenthesis, so the query itself must supply
                // any matching ")".
                query = query.Replace("^", "(");
            }
            if (query.Contains("%and%") == true)
            {
                // The and-markers are removed, so the terms on either side are joined directly
                // into one sequence.
                query = query.Replace("%and%", "");
            }
            if (query.Contains("%AND%") == true)
            {
                query = query.Replace("%AND%", "");
            }
            if (query.Contains("%And%") == true)
            {
                query = query.Replace("%And%", "");
            }
            if (query.Contains("%or%") == true)
            {
                // The or-markers become regex alternation.
                query = query.Replace("%or%", "|");
            }
            if (query.Contains("%OR%") == true)
            {
                query = query.Replace("%OR%", "|");
            }
            if (query.Contains("%Or%") == true)
            {
                query = query.Replace("%Or%", "|");
            }
            // Example: "a.b%or%c" becomes "a\.b|c", giving the pattern ".*a\.b|c.*".
            return new Regex(".*" + query + ".*", RegexOptions.IgnoreCase);

        }
    }
}
