using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace Licensing
{
    /// <summary>
    /// Code class represents an abstraction of
    /// a license string. It is just an encrypted
    /// byte array that contains the expiration date
    /// and some special options in bit mask format.
    /// 
    /// The code can be MachineLocked and use a key and
    /// machine modifier to encode values in the code.
    /// In order to process the code both the key and the
    /// machine modifier, if the code is machine locked must
    /// be available to decode the code so the exact same key
    /// and modifier is required.
    /// </summary>
    public class TCode
    {
        /// <summary>
        /// The minimum size of a code
        /// </summary>
        const int MinSize = 10;
        /// <summary>
        /// Holds an encrypted byte array
        /// </summary>
        private byte[] _Data;
        /// <summary>
        /// Public access to the code byte array
        /// </summary>
        public byte[] Data
        {
            get { return _Data; }
        }
        /// <summary>
        /// The ExpirationDate. When this date
        /// expires the client should fail and enter
        /// requires a new license code
        /// 
        /// The ExpirationDate is stored in the first four bytes
        /// of the code as: month, day, low byte and high byte of the year
        /// </summary>
        public DateTime ExpirationDate
        {
            get
            {
                try
                {
                    // The year is stored low byte first in bytes 2 and 3. For example, year 2000
                    // (0x07D0) is read back from 0xD0 and 0x07.
                    int year = Data[3] << 8;
                    year = year + Data[2];
                    return new DateTime(year, Data[0], Data[1]);
                }
                catch (Exception ex) { Trace.WriteLine(ex.ToString()); }
                // An impossible stored date, such as month 0 on a cleared code, makes the DateTime
                // constructor throw. Yesterday is returned so the code reads as expired.
                return DateTime.Now.AddDays(-1);
            }
            set
            {
                // Each write recomputes the checksum, so IsCodeValid stays true after the date is
                // changed.
                Data[0] = (byte)value.Month; //MM
                Data[1] = (byte)value.Day; //dd
                Data[2] = (byte)(value.Year & 0x00ff); //first part of yyyy
                Data[3] = (byte)((value.Year >> 8) & 0x00ff); //second part of yyyy
                //update the checksum
                CalculateChecksum();
            }
        }
        /// <summary>
        /// A special code that is 4 bytes long.
        /// This can be decoded via bit level operations
        /// to emulate something like flags.
        /// </summary>
        public uint SpecialCode
        {
            get
            {
                // Only the low 16 bits are returned, although the setter writes all four bytes 4
                // to 7 in machine byte order.
                return (BitConverter.ToUInt32(Data, 4) & 0x0000ffff);
            }
            set
            {
                byte[] bytes = BitConverter.GetBytes(value);
                for (int x = 0; x < bytes.Length; x++)
                    Data[x + 4] = bytes[x];

                CalculateChecksum();
            }
        }
        /// <summary>
        /// A bit indexer to be used on the special code section
        /// It is very easy to check which options are turned on 
        /// using this bit indexer. See an example:
        /// 
        /// bool enableSomething = code[0];
        /// 
        /// where 0 == the bit index within the special code
        /// ie: SpecialCode & 0000 0001
        /// this would return true if the first bit was 1 otherwise false
        /// 
        /// bool enableSomething = code[1];
        /// 
        /// where 1 == the bit index within the special code
        /// ie: SpecialCode & 0000 0010
        /// this would return true if the second bit was 1 otherwise false
        /// 
        /// This is useful for turning on a feature that you don't want to document
        /// in the product, or if the product can offer different feature sets,
        /// this can easily be applied.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool this[int index]
        {
            get
            {
                // C# masks a uint shift count to five bits, so index 32 tests bit 0. With the
                // 16-bit SpecialCode, indices 16 to 31 always return false.
                uint bit = (uint)1 << index;
                return (this.SpecialCode & bit) == bit;
            }
        }
        /// <summary>
        /// Holds the key this object is using. The key is passed
        /// in in the constructor or is null if not required.
        /// </summary>
        private TKey key = null;
        /// <summary>
        /// Constructor for the TCode requires the chosen TKey and TMachineModifier
        /// because any requests to change values in the code will cause the checksum
        /// to update by using the TKey and TMachineModifier values.
        /// 
        /// When the user sends the code string back, the methodology reverses
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Modifier"></param>
        public TCode(TKey Key, TMachineModifier Modifier)
        {
            // Each constructor derives its own key instance. A null Key throws here before any
            // data is allocated.
            key = Key.ApplyModifier(Modifier);
            _Data = new byte[MinSize];
            Clear();
        }
        /// <summary>
        /// Constructor for the TCode requires the chosen TKey and TMachineModifier
        /// because any requests to change values in the code will cause the checksum
        /// to update by using the TKey and TMachineModifier values.
        /// 
        /// When the user sends the code string back, the methodology reverses
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Modifier"></param>
        public TCode(int Size, TKey Key, TMachineModifier Modifier)
        {
            key = Key.ApplyModifier(Modifier);
            // Sizes below 10 are raised to 10, since the date, special code and checksum occupy
            // bytes 0 to 9. With a larger size the checksum moves to the last two bytes, and the
            // bytes in between are not covered by it.
            if (Size < MinSize)
                _Data = new byte[MinSize];
            else
                _Data = new byte[Size];

            Clear();
        }
        /// <summary>
        /// Constructor for the TCode requires the chosen TKey and TMachineModifier
        /// because any requests to change values in the code will cause the checksum
        /// to update by using the TKey and TMachineModifier values.
        /// 
        /// When the user sends the code string back, the methodology reverses
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Modifier"></param>
        public TCode(string Code, TKey Key, TMachineModifier Modifier)
        {
            key = Key.ApplyModifier(Modifier);
            // Clear allocates a 10-byte buffer here, which Parse then replaces with the decoded
            // length.
            Clear();
            Parse(Code);
        }
        /// <summary>
        /// Sets all values in the TCode to zero
        /// </summary>
        public void Clear()
        {
            // Only the string constructor reaches this point with no buffer.
            if (_Data == null)
                _Data = new byte[MinSize];

            for (int x = 0; x < _Data.Length; x++)
                Data[x] = 0;
        }
        private void CalculateChecksum()
        {
            // The checksum covers bytes 0 to 7 only and is stored low byte first in the final two
            // bytes. A buffer shorter than 8 bytes makes Array.Copy throw.
            byte[] subset = new byte[8];
            Array.Copy(Data, subset, 8);
            ushort crc = Crc16.ComputeChecksum(subset);
            Data[Data.Length - 2] = (byte)(crc & 0x00ff);
            Data[Data.Length - 1] = (byte)((crc >> 8) & 0x00ff);
        }
        public bool IsCodeExpired()
        {
            DateTime exp = ExpirationDate;
            // Stored dates have no time part, so a code counts as expired from the first moment of
            // its expiration day, measured in local time.
            if (DateTime.Now > ExpirationDate)
                return true;
            return false;
        }
        /// <summary>
        /// Compares the checksum in the code stored with a calculated
        /// checksum based on the first 8 bytes of the code.
        /// If these checksums are the same this is a valid code.
        /// Returns true if valid.
        /// </summary>
        /// <returns></returns>
        public bool IsCodeValid()
        {
            byte[] subset = new byte[8];
            Array.Copy(Data, subset, 8);
            ushort crc = Crc16.ComputeChecksum(subset);
            byte chk1 = (byte)(crc & 0x00ff);
            byte chk2 = (byte)((crc >> 8) & 0x00ff);
            // A cleared code passes this check, because eight zero bytes give a CRC of 0, which
            // matches the zeroed checksum bytes.
            return (chk1 == Data[Data.Length - 2] && chk2 == Data[Data.Length - 1]);
        }
        /// <summary>
        /// Accepts a code string and decodes this into the TCode object
        /// </summary>

        public void Parse(string Text)
        {
            if (string.IsNullOrEmpty(Text))
                throw new Exception("Text cannot be empty.");

            // Each pair of hex digits, in either case, becomes one byte. An odd-length string
            // makes Substring throw, and non-hex digits make Convert.ToByte throw FormatException.
            var _key = (from x in Enumerable.Range(0, Text.Length)
                        where x % 2 == 0
                        select Convert.ToByte(Text.Substring(x, 2), 16)).ToArray();

            // The decoded length follows the text, so fewer than 20 hex digits yield a buffer
            // shorter than MinSize.
            _Data = Decrypt(_key);
        }
        /// <summary>
        /// The Key and Modifier are used to decode the key back to the byte array
        /// which can be used. The byte array should be 10 bytes long. If this is
        /// not the case, the systems arguments should be modified. You should also
        /// modify the byte array in your system to be at least 10 bytes long.
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        private byte[] Decrypt(byte[] Value)
        {
            // The value is XORed with the key, repeating the key from its start. Encrypt does the
            // same, so applying either one twice restores the input. A key with no bytes throws on
            // the first index.
            byte[] RetVal = new byte[Value.Length];

            int keyIndex = 0;
            for (int x = 0; x < Value.Length; x++)
            {
                byte k = key.Data[keyIndex];
                byte v = Value[x];
                RetVal[x] = (byte)(k ^ v);
                keyIndex++;
                if (keyIndex >= key.Data.Length)
                    keyIndex = 0;
            }
            return RetVal;
        }
        /// <summary>
        /// The Key and Modifier are used together to encode the Byte Array
        /// into another form for passing back in string format.
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        private byte[] Encrypt(byte[] Value)
        {
            byte[] RetVal = new byte[Value.Length];

            int keyIndex = 0;
            for (int x = 0; x < Value.Length; x++)
            {
                byte k = key.Data[keyIndex];
                byte v = Value[x];
                RetVal[x] = (byte)(k ^ v);
                keyIndex++;
                if (keyIndex >= key.Data.Length)
                    keyIndex = 0;
            }
            return RetVal;
        }

        public override string ToString()
        {
            if (Data == null) return base.ToString();
            // The output is uppercase hex, two digits per byte, which Parse reads back.
            byte[] Value = Encrypt(Data);
            var sb = new StringBuilder();

            for (int x = 0; x < Value.Length; x++)
                sb.Append(Value[x].ToString("x2"));

            return sb.ToString().ToUpper();
        }

    }
}
