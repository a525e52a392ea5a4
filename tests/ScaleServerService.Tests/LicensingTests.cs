/*
 * Checks licence codes three ways: a code round-trips through its text form, a changed character
 * or another machine modifier makes it invalid, and the CRC-16 gives the common check value.
 */
using System;
using System.Text;
using Licensing;
using Xunit;

namespace ScaleServerService.Tests
{
    /// <summary>
    /// Licence codes with keys and modifiers of the tests' own, never the program's key
    /// </summary>
    public class LicensingTests
    {
        static readonly TKey Key = new TKey("0f1e2d3c4b5a69788796a5b4c3d2e1f0");
        static readonly TMachineModifier Modifier = new TMachineModifier("a1b2c3d4e5f60718293a4b5c6d7e8f90");

        static TCode NewCode()
        {
            TCode code = new TCode(Key, Modifier);
            code.ExpirationDate = new DateTime(2031, 5, 17);
            // 0x5 is binary 101, so the indexer should read bit 0 and bit 2 as set and bit 1 as
            // clear, as asserted below.
            code.SpecialCode = 0x5;
            return code;
        }

        [Fact]
        public void CodeParsesBackWithItsExpiryAndSpecialBits()
        {
            TCode parsed = new TCode(NewCode().ToString(), Key, Modifier);

            Assert.True(parsed.IsCodeValid());
            Assert.False(parsed.IsCodeExpired());
            Assert.Equal(new DateTime(2031, 5, 17), parsed.ExpirationDate);
            Assert.True(parsed[0]);
            Assert.False(parsed[1]);
            Assert.True(parsed[2]);
        }

        [Fact]
        public void ChangedCharacterOrOtherMachineMakesTheCodeInvalid()
        {
            string text = NewCode().ToString();
            char[] changed = text.ToCharArray();
            // The character is swapped between 'A' and 'B', so it always differs from the
            // original.
            changed[3] = changed[3] == 'A' ? 'B' : 'A';

            Assert.False(new TCode(new string(changed), Key, Modifier).IsCodeValid());
            // The unchanged text checked against another modifier must also fail, which binds a
            // code to its machine modifier.
            Assert.False(new TCode(text, Key, new TMachineModifier("00112233445566778899aabbccddeeff")).IsCodeValid());
        }

        [Fact]
        public void Crc16OfTheCheckStringIsBB3D()
        {
            // "123456789" is the usual CRC check string; 0xBB3D is its check value for CRC-16/ARC.
            Assert.Equal(0xBB3D, Crc16.ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
