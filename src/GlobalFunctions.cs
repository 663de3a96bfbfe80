using System;

namespace Server
{
    public static class GlobalFunctions
    {
        /// <summary> Sum of the first length - 1 bytes; length counts the checksum byte itself </summary>
        public static byte Check_sum(byte[] data, int length)
        {
            byte sum = 0;
            for (int i = 0; i < length - 1; i++)
                sum += data[i];
            return sum;
        }

        public static ushort Convert_byte_array_to_ushort_value(byte[] data, int offset)
        {
            return (ushort)(data[offset] | (data[offset + 1] << 8));
        }
    }
}
