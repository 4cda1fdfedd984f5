/*
 * Checks the byte image LanguageObject builds: glyph tables filled by the constructor, then a
 * language header, string pointers and sensor tables filled by TryParse and FinaliseStructure. The
 * constants give the image layout these tests rely on, and Pointer and Utf16 read it back.
 */
using System.IO;
using System.Linq;
using System.Text;
using Voyager;
using Xunit;

namespace Voyager.Tests
{
    public class LanguageObjectTests
    {
        /// <summary>
        /// Single-high glyphs take 7 bytes per code point from offset 0, and double-high glyphs
        /// take 33 bytes from 0x70000.
        /// </summary>
        const int m_nSingleBase = 0;
        const int m_nDoubleBase = 0x70000;
        const int m_nLanguage = 0x280400;
        /// <summary>
        /// After the 16-byte language header come 1024 three-byte string pointers, so the sensor
        /// slots start at 0x280400 + 16 + 3072 = 0x281010.
        /// </summary>
        const int m_nSensorSlots = m_nLanguage + 16 + 1024 * 3;

        internal const string m_strLanguage =
            "C A comment\nD0 \"Off\"\nD1 \",\"\nD2 \"On\"\nD3 \"US\"\nD4 \"On\"\nD5 \"Off\"\nD6 \"On\"\nD7 \"Off\"\nD8 \"On\"\n" +
            "L0 \"Hi\"\nL5 \"Log {0}\"\n";
        internal const string m_strOverride =
            "; A comment\nExcludeSensorID=7\nNewSensor=Temperature,1\nCaltable=10,Temp,C\n" +
            "NewSensor=Light,2\nCaltable=20,Light,lx\nCaltable=21,Light,klx\nGeneralString=Light\nRange=0-1000\nRange=0-100000\n";

        static Stream Text(string str)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(str));
        }

        static int Pointer(byte[] abData, int nAddress)
        {
            // Three-byte little-endian address; e.g. 00 04 28 reads as 0x280400.
            return abData[nAddress] + abData[nAddress + 1] * 0x100 + abData[nAddress + 2] * 0x10000;
        }

        static string Utf16(byte[] abData, int nAddress)
        {
            StringBuilder sb = new StringBuilder();
            // Reads little-endian UTF-16 code units until a 00 00 pair.
            for (int n = nAddress; abData[n] != 0 || abData[n + 1] != 0; n += 2)
            {
                sb.Append((char)(abData[n] + abData[n + 1] * 0x100));
            }
            return sb.ToString();
        }

        [Fact]
        public void ConstructorPutsGlyphsInTheirSlots()
        {
            byte[] abData = new LanguageObject().m_abData;

            // 'A' from the ISO-8859-1 6x8 font: columns top row in bit 0
            Assert.Equal(new byte[] { 5, 0x7C, 0x12, 0x12, 0x7C, 0x00, 0xFF }, abData.Skip(m_nSingleBase + 'A' * 7).Take(7));
            // U+0410 is byte 0xB0 of ISO-8859-5; no earlier font may claim it
            Assert.Equal(new byte[] { 5, 0x7C, 0x12, 0x12, 0x7C, 0x00 }, abData.Skip(m_nSingleBase + 0x410 * 7).Take(6));
            // Control code 1 takes no room, and a code no font holds stays blank
            Assert.Equal(0, abData[m_nSingleBase + 1 * 7]);
            // 0x4E00 is a code no font holds, so its width byte keeps the 0xFF fill.
            Assert.Equal(0xFF, abData[m_nSingleBase + 0x4E00 * 7]);

            // 'A' from the 16-high font: top halves at +1, bottom halves at +17
            int nDouble = m_nDoubleBase + 'A' * 33;
            // Width 8; the 8-byte top and bottom halves sit in 16-byte fields at +1 and +17,
            // giving 1 + 16 + 16 = 33 bytes per slot.
            Assert.Equal(8, abData[nDouble]);
            Assert.Equal(new byte[] { 0x00, 0xE0, 0x1C, 0x02, 0x1C, 0xE0, 0x00, 0x00 }, abData.Skip(nDouble + 1).Take(8));
            Assert.Equal(new byte[] { 0x3C, 0x23, 0x02, 0x02, 0x02, 0x23, 0x3C, 0x00 }, abData.Skip(nDouble + 17).Take(8));
            Assert.Equal(0, abData[m_nDoubleBase + 1 * 33]);
            // In the double-high table, a code no font holds has width byte 16 instead.
            Assert.Equal(16, abData[m_nDoubleBase + 0x4E00 * 33]);
        }

        [Fact]
        public void OneLanguageWithOverridesFillsItsStructure()
        {
            LanguageObject lo = new LanguageObject();
            Assert.True(lo.TryParse(Text(m_strLanguage), Text(m_strOverride)));
            Assert.True(lo.FinaliseStructure());
            byte[] abData = lo.m_abData;

            int nHeader = LanguageObject.m_LANG_AREA_BASE;
            Assert.Equal(new byte[] { 0x00, 1 }, abData.Skip(nHeader).Take(2));
            // The pointer after the two header bytes leads to the one language block.
            Assert.Equal(m_nLanguage, Pointer(abData, nHeader + 2));

            // These ten bytes come from the D0 to D8 lines of the language text.
            Assert.Equal(new byte[] { 0x00, 1, 0xFF, 1, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x80 }, abData.Skip(m_nLanguage).Take(10));
            Assert.Equal("Hi", Utf16(abData, Pointer(abData, m_nLanguage + 16)));
            // The {0} placeholder in "Log {0}" is stored as the single character U+0080.
            Assert.Equal("Log \x80", Utf16(abData, Pointer(abData, m_nLanguage + 16 + 5 * 3)));
            // String 1 has no L line, so its pointer leads to an empty string.
            Assert.Equal("", Utf16(abData, Pointer(abData, m_nLanguage + 16 + 1 * 3)));

            // Single range: type 0, name, unit
            int nSingle = Pointer(abData, m_nSensorSlots + 10 * 3);
            Assert.Equal(0x00, abData[nSingle]);
            Assert.Equal("Temp", Utf16(abData, Pointer(abData, nSingle + 1)));
            Assert.Equal("C", Utf16(abData, Pointer(abData, nSingle + 4)));

            // Multi range, one register: type 1, range count, table (general string, ranges), name, unit
            int nMulti = Pointer(abData, m_nSensorSlots + 21 * 3);
            Assert.Equal(new byte[] { 0x01, 2 }, abData.Skip(nMulti).Take(2));
            int nTable = Pointer(abData, nMulti + 2);
            Assert.Equal("Light", Utf16(abData, Pointer(abData, nTable)));
            // Table entries are 3-byte pointers: the general string at +0, then ranges at +3 and
            // +6, so +6 is the second range.
            Assert.Equal("0-100000", Utf16(abData, Pointer(abData, nTable + 6)));
            Assert.Equal("klx", Utf16(abData, Pointer(abData, nMulti + 8)));
            // ExcludeSensorID=7 leaves sensor 7's slot pointer at 0xFFFFFF.
            Assert.Equal(0xFFFFFF, Pointer(abData, m_nSensorSlots + 7 * 3));

            // The same language from files gives the same image
            string strLanguage = Path.GetTempFileName();
            string strOverride = Path.GetTempFileName();
            File.WriteAllText(strLanguage, m_strLanguage);
            File.WriteAllText(strOverride, m_strOverride);
            LanguageObject loFiles = new LanguageObject();
            Assert.True(loFiles.TryParse(strLanguage, strOverride));
            Assert.True(loFiles.FinaliseStructure());
            Assert.Equal(lo.GetLength(), loFiles.GetLength());
            // Reading from file paths must produce the same length and every byte of the image the
            // stream overload produced.
            Assert.True(abData.SequenceEqual(loFiles.m_abData));
            File.Delete(strLanguage);
            File.Delete(strOverride);
        }
    }
}
