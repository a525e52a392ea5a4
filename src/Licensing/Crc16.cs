namespace Licensing
{
    /// <summary>
    /// Functions for computing CRC16 values using a lookup table
    /// The lookup table is what makes the algorithm so fast as
    /// it dramatically reduces the amount of branching needed 
    /// and economizes on the arithmetic calculations required.
    /// </summary>
    public static class Crc16
    {
        /// <summary>
        /// Reversed polynomial 0x8005 represented as a ushort
        /// </summary>
        const ushort polynomial = 0xA001;
        /// <summary>
        /// Step through all possible input values initialize
        /// each array index as a ushort
        /// </summary>
        static readonly ushort[] table = new ushort[256];
        /// <summary>
        /// Computes an array of bytes of unknown size and returns a
        /// two byte response code.
        /// </summary>
        /// <param name="bytes">The input buffer.</param>
        /// <returns>The checksum</returns>
        public static ushort ComputeChecksum(byte[] bytes)
        {
            // The starting value is 0 with the reflected polynomial, so an empty array returns 0.
            ushort crc = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The low byte of the running CRC, mixed with the input byte, selects one of 256
                // precomputed entries. This replaces eight bit steps per byte.
                byte index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }

        /// <summary>
        /// Static constructor that creates the lookup
        /// table for calculations.
        /// </summary>
        static Crc16()
        {
            // Each entry is the CRC of one byte value after eight shift rounds. For example, entry
            // 0 is 0 and entry 1 works out to 0xC0C1.
            for (ushort i = 0; i < table.Length; ++i)
            {
                ushort value = 0;
                ushort temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (ushort)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }

                table[i] = value;
            }
        }
    }
}
