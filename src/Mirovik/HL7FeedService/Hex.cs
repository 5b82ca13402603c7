/*
 * Extension methods that turn a byte array into lowercase hex text and hex text back into bytes,
 * two characters per byte.
 */
using System.Linq;
using System.Text;

namespace Mirovik.HL7FeedService
{
    internal static class Hex
    {
        /// <summary>
        /// Each byte becomes two lowercase digits, so {0x0A, 0xFF} gives "0aff" and an empty array
        /// gives "".
        /// </summary>
        internal static string ToHex(this byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            for (int iterator = 0; iterator < bytes.Length; iterator += 1)
            {
                builder.Append(bytes[iterator].ToString("x2"));
            }

            return builder.ToString();
        }

        internal static byte[] ToBytes(this string hexString)
        {
            if (hexString.Length == 0)
            {
                // Empty input returns a one-byte array holding 0, not an empty array.
                return new byte[1];
            }

            if ((hexString.Length % 2) == 1)
            {
                // Odd lengths are padded on the left, so "abc" becomes "0abc" and parses to {0x0A,
                // 0xBC}.
                hexString = "0" + hexString;
            }

            byte[] buffer = new byte[hexString.Length / 2];
            for (int i = 0; i < (hexString.Length / 2); i += 1)
            {
                // Accepts upper or lower case digits; a non-hex pair or a "0x" prefix makes
                // byte.Parse throw FormatException.
                buffer[i] = byte.Parse(hexString.Substring(2 * i, 2),
                    System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return buffer;
        }
    }
}
