/*
 * Checks UIN, a 64-bit identifier written as 16 hex digits. MD5-based values from text, a file and
 * a byte array must agree. LoadFromString must read each text form it accepts. Conversions to
 * bytes and to Guid, and the + operator, must keep the value.
 */
using System;
using System.IO;
using GServer;
using Xunit;

namespace GServer.Tests
{
    public class UINTests
    {
        [Fact]
        public void MD5OfTextAndFileAgree()
        {
            Assert.Equal("B04FD23C98500190", UIN.MD5String("abc").ToString());
            Assert.Equal("762A4BBC2A40415D", UIN.MD5String("hello").ToString());
            // Empty text hashes to EmptyUin, not to a digest.
            Assert.Equal(UIN.EmptyUin, UIN.MD5String(""));
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "abc");
                // The file holds the same three ASCII bytes, 97, 98 and 99, as the text and the
                // array.
                Assert.Equal(UIN.MD5String("abc"), UIN.MD5File(file));
                Assert.Equal(UIN.MD5String("abc"), UIN.MD5Array(new byte[] { 97, 98, 99 }));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LoadFromStringReadsEachTextForm()
        {
            UIN full = UIN.LoadFromString("423E997EDCE38DE3");
            // The eight bytes read back as a UInt64 equal the hex text's value.
            Assert.Equal(0x423E997EDCE38DE3UL, BitConverter.ToUInt64(full.GetBytes(), 0));
            Assert.Equal("423E997EDCE38DE3", full.ToString());
            // Short hex text is padded on the left to 16 digits.
            Assert.Equal("00000000000ABCDE", UIN.LoadFromString("ABCDE").ToString());
            // All-digit short text is read as decimal: "12345" gives 12345, not 0x12345.
            Assert.Equal(12345UL, BitConverter.ToUInt64(UIN.LoadFromString("12345").GetBytes(), 0));
            // From GUID text only the first 16 hex digits are kept.
            Assert.Equal("1A2B3C4D5E6F7081", UIN.LoadFromString("{1A2B3C4D-5E6F-7081-92A3-B4C5D6E7F809}").ToString());
            Assert.Equal(UIN.EmptyUin, UIN.LoadFromString("0"));
            UIN digits = (UIN)0x0000000000012345L;
            // Sixteen-digit text is read as hex even when every character is a digit, so ToString
            // output loads back to 0x12345.
            Assert.Equal(digits, UIN.LoadFromString(digits.ToString()));
            // Dashes are ignored, so "AB-CD-EF" reads as ABCDEF.
            Assert.Equal("0000000000ABCDEF", UIN.LoadFromString("AB-CD-EF").ToString());
        }

        [Fact]
        public void BytesGuidsAndXorKeepTheValue()
        {
            UIN a = UIN.NewUin;
            UIN b = UIN.NewUin;
            Assert.NotEqual(a, b);
            Assert.Equal(a, new UIN((byte[])a));
            Assert.Equal(a, (UIN)(Guid)a);
            // + acts as exclusive or: order does not matter, adding b twice restores a, and a + a
            // is empty.
            Assert.Equal(b + a, a + b);
            Assert.Equal(a, a + b + b);
            Assert.Equal(UIN.EmptyUin, a + a);
        }
    }
}
