/*
 * Builds Intel HEX text in memory and checks where FirmwareObject and BLEObject put the data and
 * how they size the area to send. Type 4 records set the upper 16 address bits, type 0 records
 * carry data, and Hex appends the type 1 end record.
 */
using System.IO;
using System.Linq;
using System.Text;
using Voyager;
using Xunit;

namespace Voyager.Tests
{
    public class HexParserTests
    {
        // One Intel HEX record with its checksum
        internal static string Record(int nType, int nAddress, params byte[] abData)
        {
            // Record layout: byte count, address high and low, type, then data.
            byte[] abRecord = new byte[] { (byte)abData.Length, (byte)(nAddress >> 8), (byte)nAddress, (byte)nType }.Concat(abData).ToArray();
            // Two's complement, so all bytes sum to zero mod 256; e.g. Record(1, 0) is 00 00 00
            // 01, whose sum is 1, giving checksum FF and ":00000001FF".
            byte bChecksum = (byte)(-abRecord.Sum(b => b));
            return ":" + string.Concat(abRecord.Concat(new[] { bChecksum }).Select(b => b.ToString("X2"))) + "\n";
        }

        internal static Stream Hex(params string[] astrRecords)
        {
            return new MemoryStream(Encoding.ASCII.GetBytes(string.Concat(astrRecords) + Record(1, 0)));
        }

        static byte[] Bytes(int nStart, int nCount)
        {
            // Bytes(1, 16) gives 1..16; the cast wraps values past 255.
            return Enumerable.Range(nStart, nCount).Select(n => (byte)n).ToArray();
        }

        [Fact]
        public void FirmwareLandsAtItsAddressesAndLengthIsWholePages()
        {
            FirmwareObject fo = new FirmwareObject();

            // Upper bits 0 plus 0x2000 is address 0x2000; upper bits 1 plus 0x0000 is linear
            // address 0x10000.
            Assert.True(fo.TryParse(Hex(Record(4, 0, 0, 0), Record(0, 0x2000, Bytes(1, 16)),
                Record(4, 0, 0, 1), Record(0, 0x0000, Bytes(100, 4)))));

            Assert.Equal(Bytes(1, 16), fo.m_acHex_Vu.Skip(0x2000).Take(16));
            Assert.Equal(Bytes(100, 4), fo.m_acHex_Vu.Skip(0x10000).Take(4));
            // The byte right after the first record stays at 0xFF.
            Assert.Equal(0xFF, fo.m_acHex_Vu[0x2010]);
            // The last byte is at 0x10003, the end rounds up to 0x10040, and the length is counted
            // from 0x2000.
            Assert.Equal(0x10040 - 0x2000, fo.GetLength());
        }

        [Fact]
        public void BluetoothKeepsAppDataSkipsConfigAndRoundsLength()
        {
            BLEObject bo = new BLEObject();

            // Upper bits 0x1D00 put the data at 0x1D000000 and up, and upper bits 0x1FC0 put the
            // last record at 0x1FC017C4.
            Assert.True(bo.TryParse(Hex(Record(4, 0, 0x1D, 0x00), Record(0, 0x0800, Bytes(9, 16)),
                Record(0, 0x1000, Bytes(1, 16)), Record(0, 0x1020, Bytes(50, 4)),
                Record(4, 0, 0x1F, 0xC0), Record(0, 0x17C4, Bytes(7, 4)))));

            Assert.Equal(Bytes(1, 16), bo.m_acMemory.Skip(0x1000).Take(16));
            Assert.Equal(Bytes(50, 4), bo.m_acMemory.Skip(0x1020).Take(4));
            // The 16 bytes at 0x0800 are dropped, so everything below 0x1000 stays 0xFF.
            Assert.All(bo.m_acMemory.Take(0x1000), b => Assert.Equal(0xFF, b));
            bo.GetUsableArea(out uint uOffset, out uint uLength, out uint uStartAddress);
            Assert.Equal(0x1000u, uOffset);
            // The last kept byte is at 0x1023, and the area from 0x1000 rounds up to 0x1100,
            // giving length 0x100.
            Assert.Equal(0x100u, uLength);
            Assert.Equal(0x1D000000u, uStartAddress);

            // A last byte at a page's first address takes in that whole page
            BLEObject boPageStart = new BLEObject();
            Assert.True(boPageStart.TryParse(Hex(Record(4, 0, 0x1D, 0x00), Record(0, 0x1100, 0xAB))));
            boPageStart.GetUsableArea(out uOffset, out uLength, out uStartAddress);
            // A last byte at 0x1100 makes the end 0x1200, so the length is 0x200 rather than
            // 0x100.
            Assert.Equal(0x200u, uLength);

            // A 17-byte data record at 0x1000 makes TryParse return false.
            Assert.False(new BLEObject().TryParse(Hex(Record(4, 0, 0x1D, 0x00), Record(0, 0x1000, Bytes(1, 17)))));
        }
    }
}
