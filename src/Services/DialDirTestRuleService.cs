using System;
using System.Reflection;
using System.Text;
using log4net;
using ValraNix.API.Entities;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Applies one dial rule or directory lookup rule to a number, as CUCM applies its application dial rules:
    /// the rule applies when the number begins with numberBeginsWith (empty: any number) and has numberOfDigits
    /// digits (null or 0: any length); then digitsToBeRemoved leading digits are removed and prefixPattern is put in
    /// front of what remains. A number the rule does not apply to stays as it is.
    /// Used by POST api/configurations/testRule to show an administrator what a rule makes of a number.
    /// </summary>
    public class DialDirTestRuleService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly DialDirRule _rule;

        public DialDirTestRuleService(DialDirRule rule)
        {
            _rule = rule ?? throw new ArgumentNullException(nameof(rule));
        }

        /// <summary>
        /// The number as the rule makes it. Spaces, dashes, dots and brackets written to make a number readable are
        /// dropped first ("+1 (555) 010-2000" is "+15550102000"); a null number gives "".
        /// </summary>
        public string TransformNumber(string number)
        {
            string digits = Compact(number);
            string begins = Compact(_rule.numberBeginsWith);
            int length = _rule.numberOfDigits.GetValueOrDefault();
            int remove = Math.Max(0, _rule.digitsToBeRemoved.GetValueOrDefault());
            string prefix = Compact(_rule.prefixPattern);

            if (!begins.Equals("") && !digits.StartsWith(begins, StringComparison.Ordinal))
            {
                log.Debug("DialDirTestRuleService->TransformNumber>> '" + digits + "' does not begin with '" + begins + "'; unchanged");
                return digits;
            }
            if (length > 0 && digits.Length != length)
            {
                log.Debug("DialDirTestRuleService->TransformNumber>> '" + digits + "' has " + digits.Length + " digits, not " + length + "; unchanged");
                return digits;
            }

            string result = prefix + (remove >= digits.Length ? "" : digits.Substring(remove));
            log.Debug("DialDirTestRuleService->TransformNumber>> '" + digits + "' -> '" + result + "'");
            return result;
        }

        private static string Compact(string value)
        {
            if (value == null)
            {
                return "";
            }
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c) && c != '-' && c != '.' && c != '(' && c != ')')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
