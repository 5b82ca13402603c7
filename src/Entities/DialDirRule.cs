namespace ValraNix.API.Entities
{
    /// <summary>
    /// A dial rule or directory lookup rule of a configuration or group (Configuration.DialRules/DirRules,
    /// Group.DirRules), sent to the console with the providers, and the body of POST api/configurations/testRule.
    /// The code shows only numberToTest and testResult; the rule itself is described as CUCM describes its
    /// application dial rules and directory lookup rules (what the number begins with, how many digits it has,
    /// how many leading digits to remove, what to prefix, the priority), which is what
    /// DialDirTestRuleService.TransformNumber applies.
    /// </summary>
    public class DialDirRule
    {
        /// <summary>
        /// One class serves both a stored rule and the testRule body, which carries the rule fields
        /// together with numberToTest.
        /// </summary>
        private string _name;
        private string _description;
        private string _numberBeginsWith;
        private int? _numberOfDigits;
        private int? _digitsToBeRemoved;
        /// <summary>
        /// In the CUCM reading, a rule that begins with "9", needs 5 digits, removes 1 and prefixes
        /// "0" turns "91234" into "1234" and then "01234".
        /// </summary>
        private string _prefixPattern;
        private int? _priority;
        private string _numberToTest;
        private string _testResult;

        public string name { get => _name; set => _name = value; }
        public string description { get => _description; set => _description = value; }

        /// <summary>Leading digits a number must have for the rule to apply (empty: any).</summary>
        public string numberBeginsWith { get => _numberBeginsWith; set => _numberBeginsWith = value; }

        /// <summary>Length a number must have for the rule to apply (null or 0: any). Nullable so that a form's empty field ("") binds.</summary>
        public int? numberOfDigits { get => _numberOfDigits; set => _numberOfDigits = value; }

        /// <summary>How many leading digits the rule removes (null: none).</summary>
        public int? digitsToBeRemoved { get => _digitsToBeRemoved; set => _digitsToBeRemoved = value; }

        /// <summary>Digits the rule puts in front of what remains.</summary>
        public string prefixPattern { get => _prefixPattern; set => _prefixPattern = value; }

        /// <summary>Order among the rules of a list (lower first); not used by TransformNumber, which applies one rule.</summary>
        public int? priority { get => _priority; set => _priority = value; }

        /// <summary>testRule: the number to transform.</summary>
        public string numberToTest { get => _numberToTest; set => _numberToTest = value; }

        /// <summary>testRule: the transformed number.</summary>
        public string testResult { get => _testResult; set => _testResult = value; }
    }
}
