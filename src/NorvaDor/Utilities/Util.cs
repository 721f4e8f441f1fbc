using System;

namespace NorvaDor.Utilities
{
    public static class Util
    {
        /// <summary>
        /// Hex digits of the bytes.
        /// </summary>
        public static string ByteToString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }
    }
}
