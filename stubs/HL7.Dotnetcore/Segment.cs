// Stands in for HL7.Dotnetcore.Segment of the HL7-dotnetcore library (not served here): one segment of a
// parsed HL7 v2 message, as Message.Segments() lists them (the feed keeps the list; values are read
// through Message.GetValue).
using System.Collections.Generic;

namespace HL7.Dotnetcore
{
    public class Segment
    {
        private readonly string _name;
        private readonly string _value;
        private readonly List<string> _fields;

        /// <param name="name">segment id, e.g. "PID"</param>
        /// <param name="value">the segment as written</param>
        /// <param name="fields">fields by number: [0] the segment id, [n] field n as written (for MSH, [1] is the
        /// field separator and [2] the encoding characters)</param>
        internal Segment(string name, string value, List<string> fields)
        {
            _name = name;
            _value = value;
            _fields = fields;
        }

        /// <summary>Segment id, e.g. "MSH", "PID".</summary>
        public string Name => _name;

        /// <summary>The segment as written in the message.</summary>
        public string Value => _value;

        /// <summary>Number of fields held, counting the segment id as field 0.</summary>
        internal int FieldCount => _fields.Count;

        /// <summary>Field number n as written (delimiters and escapes untouched); "" when the segment has no such field.</summary>
        internal string Field(int number)
        {
            return number >= 0 && number < _fields.Count ? _fields[number] : string.Empty;
        }
    }
}
