// Stands in for part of the HL7-dotnetcore library (not served here): the delimiters of one HL7 v2 message,
// read from its MSH segment, and the decoding of HL7 escape sequences. Used by Message.
using System;
using System.Globalization;
using System.Text;

namespace HL7.Dotnetcore
{
    internal sealed class HL7Encoding
    {
        internal char FieldDelimiter { get; private set; }
        internal char ComponentDelimiter { get; private set; }
        internal char RepeatDelimiter { get; private set; }
        internal char EscapeCharacter { get; private set; }
        internal char SubComponentDelimiter { get; private set; }

        /// <summary>MSH-2 as written (component, repetition, escape, subcomponent [, truncation]).</summary>
        internal string EncodingCharacters { get; private set; }

        /// <summary>True when MSH-18 names UTF-8, so \X..\ hex data is UTF-8; otherwise it is read as ISO 8859-1.</summary>
        internal bool HexIsUtf8 { get; set; }

        /// <summary>
        /// Reads the delimiters from the MSH segment: the field separator is the character after "MSH",
        /// MSH-2 holds the component, repetition, escape and subcomponent characters (a fifth, the v2.7
        /// truncation character, is allowed). All must be distinct and none a letter, digit or space.
        /// </summary>
        internal static bool TryRead(string mshSegment, out HL7Encoding encoding)
        {
            encoding = null;
            if (mshSegment == null || mshSegment.Length < 8 || !mshSegment.StartsWith("MSH", StringComparison.Ordinal))
                return false;

            var fieldDelimiter = mshSegment[3];
            var end = mshSegment.IndexOf(fieldDelimiter, 4);
            var encodingCharacters = end < 0 ? mshSegment.Substring(4) : mshSegment.Substring(4, end - 4);
            if (encodingCharacters.Length < 4 || encodingCharacters.Length > 5)
                return false;

            var all = fieldDelimiter + encodingCharacters;
            for (var i = 0; i < all.Length; i++)
            {
                if (char.IsLetterOrDigit(all[i]) || char.IsWhiteSpace(all[i]))
                    return false;
                if (all.IndexOf(all[i], i + 1) >= 0)
                    return false;
            }

            encoding = new HL7Encoding
            {
                FieldDelimiter = fieldDelimiter,
                ComponentDelimiter = encodingCharacters[0],
                RepeatDelimiter = encodingCharacters[1],
                EscapeCharacter = encodingCharacters[2],
                SubComponentDelimiter = encodingCharacters[3],
                EncodingCharacters = encodingCharacters
            };
            return true;
        }

        /// <summary>
        /// Decodes the HL7 escape sequences of a leaf value: \F\ \S\ \T\ \R\ \E\ give the delimiters back,
        /// \Xhh..\ hexadecimal data, \.br\ and \.sp\ a line break; the other formatting commands (\.fi\, \.nf\,
        /// \.in\, \.ti\, \.sk\, \.ce\) and highlighting (\H\, \N\) are dropped. Unknown or unterminated
        /// sequences stay as written.
        /// </summary>
        internal string Decode(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf(EscapeCharacter) < 0)
                return value;

            var sb = new StringBuilder(value.Length);
            var i = 0;
            while (i < value.Length)
            {
                var c = value[i];
                if (c != EscapeCharacter)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }

                var end = value.IndexOf(EscapeCharacter, i + 1);
                if (end < 0)
                {
                    sb.Append(value, i, value.Length - i);
                    break;
                }

                var sequence = value.Substring(i + 1, end - i - 1);
                var decoded = DecodeSequence(sequence);
                sb.Append(decoded ?? value.Substring(i, end - i + 1));
                i = end + 1;
            }

            return sb.ToString();
        }

        private string DecodeSequence(string sequence)
        {
            switch (sequence)
            {
                case "F": return FieldDelimiter.ToString();
                case "S": return ComponentDelimiter.ToString();
                case "T": return SubComponentDelimiter.ToString();
                case "R": return RepeatDelimiter.ToString();
                case "E": return EscapeCharacter.ToString();
                case "H":
                case "N":
                    return string.Empty;
            }

            if (sequence.StartsWith(".", StringComparison.Ordinal))
            {
                var command = sequence.Length >= 3 ? sequence.Substring(1, 2) : string.Empty;
                switch (command)
                {
                    case "br":
                        return "\n";
                    case "sp":
                        var count = 1;
                        if (sequence.Length > 3 && int.TryParse(sequence.Substring(3).Trim().TrimStart('+'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0)
                            count = n;
                        return new string('\n', count);
                    case "fi":
                    case "nf":
                    case "in":
                    case "ti":
                    case "sk":
                    case "ce":
                        return string.Empty;
                }
                return null;
            }

            if (sequence.Length > 1 && sequence[0] == 'X' && (sequence.Length - 1) % 2 == 0)
            {
                var bytes = new byte[(sequence.Length - 1) / 2];
                for (var b = 0; b < bytes.Length; b++)
                {
                    if (!byte.TryParse(sequence.Substring(1 + b * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[b]))
                        return null;
                }
                return HexIsUtf8 ? Encoding.UTF8.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            }

            return null;
        }
    }
}
