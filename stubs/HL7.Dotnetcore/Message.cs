// Stands in for HL7.Dotnetcore.Message of the HL7-dotnetcore library (not served here): a small HL7 v2
// parser with the members the ValraNix HL7 feed (Hl7FeedController) calls: Message(string), ParseMessage(),
// Segments(), MessageControlID, MessageStructure, MessageDate and GetValue(path).
// Segments are split on CR or LF, fields on the field separator given in MSH, then repetitions, components
// and subcomponents on the MSH-2 encoding characters; leaf values have their escape sequences decoded.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HL7.Dotnetcore
{
    public class Message
    {
        private readonly string _hl7Message;
        private HL7Encoding _encoding;
        private List<Segment> _segments = new List<Segment>();
        private string _messageControlID;
        private string _messageStructure;
        private string _messageDate;

        /// <param name="strMessage">the message as received (MLLP framing characters are allowed)</param>
        public Message(string strMessage)
        {
            _hl7Message = strMessage;
        }

        /// <summary>MSH-10, the message control id. Set by ParseMessage.</summary>
        public string MessageControlID => _messageControlID;

        /// <summary>
        /// The message structure, as the library reads MSH-9: its third component when given (ADT^A08^ADT_A01 gives
        /// "ADT_A01"), "ACK" for an acknowledgement, else type and trigger event joined with "_" (ADT^A08 gives
        /// "ADT_A08"). Set by ParseMessage.
        /// </summary>
        public string MessageStructure => _messageStructure;

        /// <summary>MSH-7, the date/time of the message as written (e.g. "20240517103000"). Set by ParseMessage.</summary>
        public string MessageDate => _messageDate;

        /// <summary>
        /// Parses the message. False when it is not an HL7 v2 message: empty, not starting with an MSH segment,
        /// with bad delimiters in MSH-1/MSH-2, a segment whose id is not three capital letters or digits, or
        /// without the required MSH-9 (message type with a trigger event or structure, or ACK), MSH-10 (control id)
        /// or MSH-12 (version).
        /// </summary>
        public bool ParseMessage()
        {
            _encoding = null;
            _segments = new List<Segment>();
            _messageControlID = null;
            _messageStructure = null;
            _messageDate = null;

            if (string.IsNullOrWhiteSpace(_hl7Message))
                return false;

            // MLLP framing: <VT> message <FS><CR>
            var text = _hl7Message.Trim('\u000B', '\u001C', '\uFEFF', ' ', '\t', '\r', '\n');
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !HL7Encoding.TryRead(lines[0], out var encoding))
                return false;

            var segments = new List<Segment>();
            foreach (var rawLine in lines)
            {
                var line = rawLine.TrimEnd(' ', '\t');
                if (line.Trim().Length == 0)
                    continue;
                if (line.Length < 3 || (line.Length > 3 && line[3] != encoding.FieldDelimiter))
                    return false;

                var name = line.Substring(0, 3);
                foreach (var ch in name)
                {
                    if (!((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')))
                        return false;
                }

                var parts = line.Split(encoding.FieldDelimiter);
                var fields = new List<string>(parts.Length + 1);
                if (name == "MSH")
                {
                    // MSH-1 is the field separator itself, so MSH-n is parts[n-1]
                    fields.Add(name);
                    fields.Add(encoding.FieldDelimiter.ToString());
                    for (var i = 1; i < parts.Length; i++)
                        fields.Add(parts[i]);
                }
                else
                {
                    fields.AddRange(parts);
                }

                segments.Add(new Segment(name, line, fields));
            }

            if (segments.Count == 0 || segments[0].Name != "MSH")
                return false;

            _encoding = encoding;
            _segments = segments;

            var charset = segments[0].Field(18);
            encoding.HexIsUtf8 = charset.IndexOf("UTF-8", StringComparison.OrdinalIgnoreCase) >= 0
                                 || charset.IndexOf("UTF8", StringComparison.OrdinalIgnoreCase) >= 0;

            var typeComponents = segments[0].Field(9).Split(encoding.ComponentDelimiter);
            var messageType = typeComponents[0];
            var triggerEvent = typeComponents.Length > 1 ? typeComponents[1] : string.Empty;
            var structure = typeComponents.Length > 2 ? typeComponents[2] : string.Empty;
            var controlId = segments[0].Field(10);
            var version = segments[0].Field(12).Split(encoding.ComponentDelimiter)[0];
            if (string.IsNullOrEmpty(messageType) || string.IsNullOrEmpty(controlId) || string.IsNullOrEmpty(version)
                || (structure.Length == 0 && messageType != "ACK" && triggerEvent.Length == 0))
            {
                _encoding = null;
                _segments = new List<Segment>();
                return false;
            }

            _messageControlID = controlId;
            _messageStructure = structure.Length > 0 ? structure : messageType == "ACK" ? "ACK" : messageType + "_" + triggerEvent;
            _messageDate = GetValue("MSH.7.1");
            return true;
        }

        /// <summary>The segments of the parsed message, in message order (empty before a successful ParseMessage).</summary>
        public List<Segment> Segments()
        {
            return new List<Segment>(_segments);
        }

        /// <summary>
        /// The value at a path SEGMENT[.FIELD[.COMPONENT[.SUBCOMPONENT]]], numbers from 1, parts separated by
        /// "." or "/" (e.g. "PID.5.2", "PID/5/2", "PID/3.1"; the library itself takes "." only, the feed writes
        /// "/"). A segment or field part may name a repetition,
        /// e.g. "OBX(2).5" or "PID.3(2).1"; without one the first is taken. A part the message does not
        /// hold is an error, as in the library: a segment the message lacks, a field past the segment's last one,
        /// a component or subcomponent past the last one written (an empty field has one empty component).
        /// A leaf value comes back with its escape sequences decoded; a field or component that still has
        /// components or subcomponents comes back as written.
        /// </summary>
        /// <exception cref="InvalidOperationException">the message has not been parsed successfully</exception>
        /// <exception cref="ArgumentException">the path is not of that form, or names a part the message does not hold</exception>
        public string GetValue(string strValueFormat)
        {
            if (_encoding == null)
                throw new InvalidOperationException("The HL7 message has not been parsed (call ParseMessage first).");
            if (string.IsNullOrWhiteSpace(strValueFormat))
                throw new ArgumentException("Empty HL7 value path.", nameof(strValueFormat));

            var parts = strValueFormat.Trim().Split('.', '/');
            if (parts.Length > 4)
                throw new ArgumentException("Invalid HL7 value path '" + strValueFormat + "'.", nameof(strValueFormat));

            ReadPart(parts[0], strValueFormat, true, out var segmentName, out var segmentRepetition);
            var segment = FindSegment(segmentName, segmentRepetition);
            var fieldNumber = 0;
            var fieldRepetition = 1;
            var componentNumber = 0;
            var subComponentNumber = 0;
            if (parts.Length > 1)
                ReadNumber(parts[1], strValueFormat, true, out fieldNumber, out fieldRepetition);
            if (parts.Length > 2)
                ReadNumber(parts[2], strValueFormat, false, out componentNumber, out _);
            if (parts.Length > 3)
                ReadNumber(parts[3], strValueFormat, false, out subComponentNumber, out _);

            if (segment == null)
                throw new ArgumentException("Segment name not available: " + strValueFormat, nameof(strValueFormat));
            if (parts.Length == 1)
                return segment.Value;

            if (segment.Name == "MSH" && (fieldNumber == 1 || fieldNumber == 2))
            {
                // the delimiters themselves: no further structure
                if (parts.Length > 2 && !(componentNumber == 1 && (parts.Length == 3 || subComponentNumber == 1)))
                    return string.Empty;
                return fieldNumber == 1 ? _encoding.FieldDelimiter.ToString() : _encoding.EncodingCharacters;
            }

            if (fieldNumber >= segment.FieldCount)
                throw new ArgumentException("Field not available - " + strValueFormat, nameof(strValueFormat));
            var repetitions = segment.Field(fieldNumber).Split(_encoding.RepeatDelimiter);
            if (fieldRepetition > repetitions.Length)
                throw new ArgumentException("Field not available - " + strValueFormat, nameof(strValueFormat));
            var field = repetitions[fieldRepetition - 1];
            if (parts.Length == 2)
                return HasStructure(field, true) ? field : _encoding.Decode(field);

            var components = field.Split(_encoding.ComponentDelimiter);
            if (componentNumber > components.Length)
                throw new ArgumentException("Component not available - " + strValueFormat, nameof(strValueFormat));
            var component = components[componentNumber - 1];
            if (parts.Length == 3)
                return HasStructure(component, false) ? component : _encoding.Decode(component);

            var subComponents = component.Split(_encoding.SubComponentDelimiter);
            if (subComponentNumber > subComponents.Length)
                throw new ArgumentException("SubComponent not available - " + strValueFormat, nameof(strValueFormat));
            var subComponent = subComponents[subComponentNumber - 1];
            return _encoding.Decode(subComponent);
        }

        private Segment FindSegment(string name, int repetition)
        {
            var seen = 0;
            foreach (var segment in _segments)
            {
                if (segment.Name != name)
                    continue;
                seen++;
                if (seen == repetition)
                    return segment;
            }
            return null;
        }

        private bool HasStructure(string value, bool checkComponents)
        {
            return (checkComponents && value.IndexOf(_encoding.ComponentDelimiter) >= 0)
                   || value.IndexOf(_encoding.SubComponentDelimiter) >= 0;
        }

        // "PID" or "OBX(2)": a segment id of three capital letters or digits, with an optional repetition
        private static void ReadPart(string part, string path, bool isSegment, out string name, out int repetition)
        {
            name = part.Trim();
            repetition = 1;
            var open = name.IndexOf('(');
            if (open >= 0)
            {
                if (!name.EndsWith(")", StringComparison.Ordinal)
                    || !int.TryParse(name.Substring(open + 1, name.Length - open - 2), NumberStyles.None, CultureInfo.InvariantCulture, out repetition)
                    || repetition < 1)
                    throw new ArgumentException("Invalid repetition in HL7 value path '" + path + "'.", nameof(path));
                name = name.Substring(0, open).Trim();
            }

            if (isSegment)
            {
                name = name.ToUpperInvariant();
                var valid = name.Length == 3;
                foreach (var ch in name)
                    valid &= (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9');
                if (!valid)
                    throw new ArgumentException("Invalid segment name in HL7 value path '" + path + "'.", nameof(path));
            }
        }

        // "5" or "3(2)": a number from 1, with an optional repetition where allowed
        private static void ReadNumber(string part, string path, bool allowRepetition, out int number, out int repetition)
        {
            ReadPart(part, path, false, out var digits, out repetition);
            if (!allowRepetition && part.IndexOf('(') >= 0)
                throw new ArgumentException("Only segments and fields repeat in HL7 value path '" + path + "'.", nameof(path));
            if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1)
                throw new ArgumentException("Invalid number in HL7 value path '" + path + "'.", nameof(path));
        }
    }
}
