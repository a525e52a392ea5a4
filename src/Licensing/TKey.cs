using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Licensing
{
    public class TKey
    {
        /// <summary>
        /// The key byte array is not public accessible
		/// because we don't want this to be modified easily.
        /// </summary>
        private byte[] _Data;
        /// <summary>
        /// Public access to the key byte array
        /// </summary>
        public byte[] Data
        {
            get { return _Data; }
        }
        /// <summary>
        /// Gets the KeyType applied to this instance
        /// </summary>
        public KeyTypes KeyType { get; protected set; }
		/// <summary>
        /// Random Constructor
        /// </summary>
        public TKey()
        {
            // This creates a random 16-byte key. ApplyModifier also goes through this constructor
            // and then overwrites the random bytes.
            Initialize(16, KeyTypes.RandomKey, null);
        }
        /// <summary>
        /// Parse Constructor
        /// </summary>
        public TKey(string Text)
        {
            // KeyType keeps its default here, since Parse sets only the bytes.
            Parse(Text);
        }
		/// <summary>
        /// Outputs this.Data as string
        /// </summary>
        public override string ToString()
        {
            if (Data == null) return base.ToString();

            var key = new StringBuilder();

            for (int x = 0; x < Data.Length; x++)
                key.Append(Data[x].ToString("x2"));

            return key.ToString();
        }
        /// <summary>
        /// Do not run this from anything other than the TKey
        /// constructor, otherwise the key byte array may lose
        /// its uniqueness.
        /// </summary>
        /// <param name="Size"></param>
        /// <param name="KeyType"></param>
        /// <param name="KeyString"></param>
        protected virtual void Initialize(int Size, KeyTypes KeyType, string KeyString)
        {
            // Size only holds for random and cleared keys. An MD5 key's array is replaced by the
            // 16-byte hash.
            _Data = new byte[Size];
            switch (KeyType)
            {
                case KeyTypes.RandomKey:
                    GenerateRandomKey();
                    break;
                case KeyTypes.MD5Key:
                    GenerateMD5Key(KeyString);
                    break;
                default:
                    Clear();
                    break;
            }
        }
        /// <summary>
        /// Zero's out the key
        /// </summary>
        public void Clear()
        {
            for (int x = 0; x < _Data.Length; x++)
                Data[x] = 0;
        }
        /// <summary>
        /// Generates a random key
        /// </summary>
        public void GenerateRandomKey()
        {
            using (RandomNumberGenerator Rnd = RandomNumberGenerator.Create())
                Rnd.GetBytes(Data);
            KeyType = KeyTypes.RandomKey;
        }
        /// <summary>
        /// Generates an MD5 Key from a specified string
        /// </summary>
        public void GenerateMD5Key(string KeyString)
        {
            if (string.IsNullOrEmpty(KeyString))
                throw new Exception("Key string cannot be empty.");

            KeyType = KeyTypes.MD5Key;
            MD5 md5 = MD5.Create();

            try
            {
                // The hash is taken over the UTF-8 bytes, so the same text always gives the same
                // 16 bytes.
                _Data = md5.ComputeHash(new UTF8Encoding().GetBytes(KeyString));
            }
            finally
            {
                md5.Dispose();
            }
        }

        /// <summary>
        /// This is used to convert the string Data.ToString()
        /// back to a byte array
        /// </summary>
        public void Parse(string Text)
        {
            if (string.IsNullOrEmpty(Text))
                throw new Exception("Text cannot be empty.");

            // Two hex digits per byte, in either case. An odd length or non-hex digits throw.
            _Data = (from x in Enumerable.Range(0, Text.Length)
                     where x % 2 == 0
                     select Convert.ToByte(Text.Substring(x, 2), 16)).ToArray();
        }
		/// <summary>
        /// This method applies the passed Modifier's Data to a new instance of the TKey
        /// which is returned.
        /// </summary>
        public TKey ApplyModifier(TMachineModifier Modifier)
        {
            if (Modifier == null)
            {
                // Without a modifier, the returned key shares this key's byte array, so Clear on
                // one zeroes both.
                TKey key = new TKey();
                key.KeyType = this.KeyType;
                key._Data = this._Data;
                return key;
            }
            else
                return ApplyModifier(Modifier.Data);
        }
        /// <summary>
        /// This method applies the passed Modifier array to a new instance of the TKey
        /// which is returned.
        /// </summary>
        public TKey ApplyModifier(byte[] Modifier)
        {
            // Unlike the overload above, an empty modifier returns this same instance.
            if ((Modifier == null) || (Modifier.Length < 1))
                return this;

            TKey key = new TKey();
            key.KeyType = KeyType;
            // The bytes are copied first so the source key is left unchanged.
            key._Data = Data.ToArray();
            if ((Modifier != null) && (Modifier.Length >= 1) && (Data != null) && (Data.Length >= 1))
            {               
                int keyOffset = 0;
                // Modifier bytes wrap around the key. With a 16-byte key, the modifier byte at
                // index 16 lands on key byte 0 again, on top of that byte's earlier change.
                for (int x = 0; x < Modifier.Length; x++)
                {
                    key._Data[keyOffset] = (byte)(key._Data[keyOffset] ^ Modifier[x]);
                    keyOffset++;
                    if (keyOffset >= key._Data.Length)
                        keyOffset = 0;
                }
            }
            return key;
        }
    }
}
