/*
 * Builds integers from bytes stored most significant first, by shifting each byte into place. The
 * signed readers reinterpret the unsigned bits, and no reader checks the offset, so reading past
 * the array end throws IndexOutOfRangeException.
 */
namespace Norvitro
{
    /// <summary>
    /// Reads big-endian (network order) numbers from a byte array at an offset.
    /// </summary>
    public static class ByteExtensions
    {
        public static uint GetUInt32BigE(this byte[] bytes, int offset)
        {
            // Example: the bytes 01 02 03 04 give 0x01020304 = 16909060.
            return (uint)(bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3]);
        }

        public static int GetInt32BigE(this byte[] bytes, int offset)
        {
            return (int)bytes.GetUInt32BigE(offset);
        }

        public static ushort GetUInt16BigE(this byte[] bytes, int offset)
        {
            return (ushort)(bytes[offset] << 8 | bytes[offset + 1]);
        }

        public static short GetInt16BigE(this byte[] bytes, int offset)
        {
            // The cast keeps the bits, so FF FF gives 65535 unsigned and -1 here.
            return (short)bytes.GetUInt16BigE(offset);
        }
    }
}
