using System;
using System.Linq;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// Creates a machine modifier by extracting data from the system
    /// and creating byte arrays that can be used to "lock" codes to
    /// a specific machine.
    /// </summary>
    public class TMachineModifier
    {
        /// <summary>
        /// The machine modifier array is not public accessible
		/// because we don't want this to be modified easily.
        /// </summary>
        private byte[] _Data;
        /// <summary>
        /// Public access to the modifier byte array
        /// </summary>
        public byte[] Data
        {
            get { return _Data; }
        }
        /// <summary>
        /// UseMacAddress allows you to specify if the mac address
        /// is used to "lock" a code to a certain machine.
        /// 
        /// Change this value before calling CreateMachineModifier()
        /// this is set to true by default.
        /// </summary>
        public bool UseMacAddress { get; set; }
        /// <summary>
        /// The default constructor.
        /// </summary>
        public TMachineModifier()
        {
            UseMacAddress = true;
        }
        /// <summary>
        /// Accepts a string that contains the bytes that make up the "machine".
        /// and populates the Data array with this information.
        /// </summary>
        public TMachineModifier(string Value)
        {
            UseMacAddress = true;
            Parse(Value);
        }

        public override string ToString()
        {
            // A modifier without data is built from this machine the first time it is turned into
            // a string.
            if (Data == null)
                CreateMachineModifier();

            // i.e. someone else passed this object in to something, but hasn't set the Data property
            // so we'll create it now

            var modifier = new StringBuilder();

            for (int x = 0; x < Data.Length; x++)
                modifier.Append(Data[x].ToString("x2"));

            return modifier.ToString();
        }

        /// <summary>
        /// Private helper method
        /// </summary>
        /// <param name="nic"></param>
        /// <returns></returns>
        private bool SkipNIC(System.Net.NetworkInformation.NetworkInterface nic)
        {
            // Only these three types are skipped. Adding or removing any other adapter changes the
            // concatenated string and so the modifier.
            if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.GenericModem ||
                nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Unknown)
                return true;
            return false;

        }

        /// <summary>
        /// Private helper method that returns
        /// a string representing the
        /// MACAddresses of all NICs on this computer.
        /// </summary>
        /// <returns></returns>
        private string GetMacAddress()
        {
            string macAddress = string.Empty;

            System.Net.NetworkInformation.NetworkInterface[] n =
                System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            // Adapters are concatenated in the order the system lists them, so a different order
            // or set of adapters gives a different modifier.
            foreach (System.Net.NetworkInformation.NetworkInterface nic in n)
            {
                // we don't want loopback, RAS and Unknown adapters.
                if (SkipNIC(nic))
                    continue;

                // append the mac address of each interface
                macAddress += nic.GetPhysicalAddress().ToString();
            }
            return macAddress;
        }
        /// <summary>
        /// Accumulates data from the system in creation of the
        /// 16 byte machine modifier array which is useful in
        /// "Locking" codes to a certain machine. The mac address
        /// is currently used, but you can easily add additional
        /// data provided they all return consistently.
        /// </summary>
        public void CreateMachineModifier()
        {
            // The 0x55 base is what remains when there are no usable adapters or UseMacAddress is
            // false. Both cases give the same 16 bytes on every machine.
            byte[] mModifier = Enumerable.Repeat((byte)0x55, 16).ToArray();

            if (UseMacAddress)
            {
                string mac = GetMacAddress();
                var _mac = (from x in Enumerable.Range(0, mac.Length)
                            where x % 2 == 0
                            select Convert.ToByte(mac.Substring(x, 2), 16)).ToArray();

                // More than 16 MAC bytes wrap and XOR onto earlier positions. For example, a first
                // byte of 0x0F turns 0x55 into 0x5A.
                int keyOffset = 0;
                foreach (byte b in _mac)
                {
                    mModifier[keyOffset] = (byte)(mModifier[keyOffset] ^ b);
                    keyOffset++;
                    if (keyOffset >= mModifier.Length) keyOffset = 0;
                }
            }

            _Data = mModifier;
        }

        /// <summary>
        /// This is used to convert the string Data.ToString()
        /// back to a byte array
        /// </summary>
        public void Parse(string Text)
        {
            if (string.IsNullOrEmpty(Text))
                throw new Exception("Text cannot be empty.");

            // Two hex digits per byte. The length comes from the text and is not fixed at 16.
            _Data = (from x in Enumerable.Range(0, Text.Length)
                     where x % 2 == 0
                     select Convert.ToByte(Text.Substring(x, 2), 16)).ToArray();
        }
    }
}
