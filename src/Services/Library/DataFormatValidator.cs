using System;
using System.Text;

namespace Esigner.Services.Library
{
    // Helper methods for validating formats
    public static class DataFormatValidator
    {
        // checks whether a given string is a valid Base64 string
        public static bool IsBase64String(string input)
        {
            // Null and blank input are rejected before decoding.
            if (string.IsNullOrWhiteSpace(input)) return false;

            // The buffer is as long as the input, which always exceeds the decoded size. A false
            // result therefore means bad format, never lack of space.
            Span<byte> buffer = new Span<byte>(new byte[input.Length]);
            return Convert.TryFromBase64String(input, buffer, out _);
        }

        // Checks if the input can be encoded as a non-empty UTF-8 byte sequence
        public static bool IsByteString(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            try
            {
                // Encoding.UTF8 replaces invalid characters instead of throwing, so this is true
                // for any non-blank string.
                var bytes = Encoding.UTF8.GetBytes(input);
                return bytes.Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }

}
