/*
 * Builds a byte image for a 4 MB language chip. The constructor fills the image with 0xFF and
 * writes single-width glyphs at address 0 and double-width glyphs at 0x070000, read through
 * FontObject. It then sets a write cursor to the language data start. Each successful TryParse
 * reads one language file and an optional sensor override file into a LanguageArea, then writes a
 * defaults block, a string pointer table, a sensor pointer table, UTF-16 strings and sensor
 * records behind that cursor, and records the language's base in the header table.
 * FinaliseStructure writes the language count and programmed flag, and GetLength gives the used
 * size.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace Voyager {
    /// <summary>
    /// The image lives in m_abData, and m_nData_NextFree is the single cursor every writer
    /// advances, so languages are laid end to end in the order TryParse succeeds. Every address
    /// stored in the image is three bytes, least significant first.
    /// </summary>
    public class LanguageObject {
        // == Constant Values ==
        // Total size of the language chip
        private const int m_LANG_CHIPSIZE = 4194304;
        // Location of the single pixel width fonts In Memory
        private const int m_LANG_FONT_SINGLE_BASE = 0;
        /// <summary>
        /// Each single-width character takes one slice-count byte followed by up to six slice
        /// bytes; 65536 characters times 7 bytes is 0x70000, which ends exactly where the
        /// double-width font base begins.
        /// </summary>
        private const int m_LANG_FONT_SINGLE_SIZE = 7;           // Bytes per font character
        private const int m_LANG_FONT_SINGLE_MAXSLICE = 6;   // The maximum number of slices in a font character
        /// <summary>
        /// An inclusive range of character codes taken from one font; the loops write both nStart
        /// and nEnd.
        /// </summary>
        private class FontRangeUse {
            public int nStart;
            public int nEnd;
            public FontRangeUse(int nStart, int nEnd) {
                this.nStart = nStart;
                this.nEnd = nEnd;
            }
        };
        /// <summary>
        /// Names a font for FontObject together with its type, its encoding and the code ranges
        /// copied from it into the image.
        /// </summary>
        private class FontDescriptor {
            public string strFilename;
            public FontObject.FontType nFontType;
            public Encoding encoding;
            public FontRangeUse[] aFontRanges;
            public FontDescriptor(string strFilename, FontObject.FontType nFontType, Encoding encoding, FontRangeUse[] aFontRanges) {
                this.strFilename = strFilename;
                this.nFontType = nFontType;
                this.encoding = encoding;
                this.aFontRanges = aFontRanges;
            }
        };
        /// <summary>
        /// Order matters: a character slot is filled only while its count byte is still 0xFF, so
        /// earlier descriptors win and the final all-characters font only fills the slots nothing
        /// before it supplied.
        /// </summary>
        private FontDescriptor[] m_fdSingle = {
            new FontDescriptor(null, FontObject.FontType.Internal,
                System.Text.Encoding.Unicode, new FontRangeUse[] {
                new FontRangeUse(0,31),     // Control Character Plane for ASCII characters 0-31
            }),
            new FontDescriptor("ISO8859_I-1-WE_WE6x8", FontObject.FontType.ISO,
                System.Text.Encoding.GetEncoding("ISO-8859-1"), new FontRangeUse[] {
                new FontRangeUse(32,255),
            }),
            new FontDescriptor("ISO8859_I-5-CYR_Cy6x8", FontObject.FontType.ISO,
                System.Text.Encoding.GetEncoding("ISO-8859-5"), new FontRangeUse[] {
                new FontRangeUse(1024,1279),
            }),
            new FontDescriptor("ISO8859_I-7-GRE_Gr6x8", FontObject.FontType.ISO,
                System.Text.Encoding.GetEncoding("ISO-8859-7"), new FontRangeUse[] {
                new FontRangeUse(880,1023),
            }),
            new FontDescriptor("UNICODE_LATGRCY_e5x8", FontObject.FontType.Unicode,
                System.Text.Encoding.Unicode, new FontRangeUse[] {
                new FontRangeUse(0,65535),     // All Characters
            })
        };

        // Location of the double pixel width fonts in Memory
        private const int m_LANG_FONT_DOUBLE_BASE = 0x070000;
        /// <summary>
        /// Each double-width character is a count byte, then 16 bytes for the first half of every
        /// slice and 16 for the second half; 65536 times 33 is 0x210000, so this area ends at
        /// 0x280000, the language area base.
        /// </summary>
        private const int m_LANG_FONT_DOUBLE_SIZE = 33;        // Bytes per font character
        private const int m_LANG_FONT_DOUBLE_MAXSLICE = 16;   // The maximum number of slices in a font character

        /// <summary>
        /// The same first-wins rule applies here, so the wide-coverage font at the end only
        /// supplies characters that none of the earlier descriptors produced.
        /// </summary>
        private FontDescriptor[] m_fdDouble = {
            new FontDescriptor(null, FontObject.FontType.Internal,
                System.Text.Encoding.Unicode, new FontRangeUse[] {
                new FontRangeUse(0,31),     // Control Character Plane for ASCII characters 0-31
            }),
            new FontDescriptor("dotfactory16x16", FontObject.FontType.Unicode,
                System.Text.Encoding.Unicode, new FontRangeUse[] {
                new FontRangeUse(32,127), 
                new FontRangeUse(128,255), 
                new FontRangeUse(256,383), 
                new FontRangeUse(384,591), 
                }),
            new FontDescriptor("cjkuni_16x16_modified", FontObject.FontType.Unicode,
                System.Text.Encoding.Unicode, new FontRangeUse[] {
                new FontRangeUse(768,879), // Combining Diactricals
                new FontRangeUse(880,1023), // Greek
                new FontRangeUse(1424,1535), // Hebrew
                new FontRangeUse(1536,1791), // Arabic
                new FontRangeUse(7680,7935), // Latin Extended Additional
                new FontRangeUse(0x3040,0x309F), // Hiragana
                new FontRangeUse(0x30A0,0x30FF), // Katakana
                new FontRangeUse(0x4E00,0x9FCF),   // CJK Extended
                new FontRangeUse(0xAC00,0xD7AF), // Hangul Syllables
                new FontRangeUse(0xFF00,0xFFEF), // Fullwidth Forms
                }),
            new FontDescriptor("UNICODE_EUROMIDEASTEXTENDED_c16x16", FontObject.FontType.Unicode,
                System.Text.Encoding.Unicode, new FontRangeUse[] {
                new FontRangeUse(1024,1279), // Cyrillic
                new FontRangeUse(11360,11391), // Glagolitic
                }),                
            new FontDescriptor("UNICODE_LATGRCY_e9x15", FontObject.FontType.Unicode,
                System.Text.Encoding.Unicode, new FontRangeUse[] {
                new FontRangeUse(0,65535),     // All Characters
            }),
        };

        // Location of the language string memory, where the double-width fonts end (0x280000)
        public const int m_LANG_AREA_BASE = 2621440;
        /// <summary>
        /// Header at the start of the language area: a programmed flag byte, a language count byte,
        /// then one three-byte pointer per language base. The flag stays 0xFF until
        /// FinaliseStructure runs.
        /// </summary>
        private const int m_LANG_CHIP_PROGRAMMED = 0 + m_LANG_AREA_BASE;
        private const int m_LANG_CHIP_NUM_LANGUAGES = 1 + m_LANG_AREA_BASE;       // Number of Languages on the Chip
        /// <summary>
        /// The pointer table runs from here up to m_LANG_AREA_DATA_START, 1022 bytes, which is room
        /// for 340 three-byte pointers.
        /// </summary>
        private const int m_LANG_CHIP_LANGPTR_BASE = 2 + m_LANG_AREA_BASE;        // Pointer to the language data structure

        // Database for a language based structure
        private const int m_LANG_AREA_DATA_START = 2622464; // = Base of language data
        /// <summary>
        /// Each language starts with this many default bytes; only the first nine are filled from D
        /// lines, and the rest are written as 0x80.
        /// </summary>
        private const int m_LANG_AREA_DEFAULTS_SIZE = 16;    
        private const int m_LANG_AREA_DEFAULTS_USED = 9;    

        // In each language section
        // 1024 3 bytes of pointers to the strings in this data area
        // * 3 = a pointer to the string value
        // 2049 3 bytes of pointers to the sensor data
        private const int m_LANG_AREA_STRING_SIZE = 1024;
        /// <summary>
        /// Sensor IDs 0 to 2048 each get a three-byte slot after the string pointer table; the
        /// override parser rejects IDs outside that range.
        /// </summary>
        private const int m_LANG_AREA_SENSORID_SIZE = 2049;

        /// <summary>
        /// One language as parsed, held apart from the image so that a parse failure changes
        /// nothing in m_abData.
        /// </summary>
        private class LanguageArea {
            public byte[] m_abDefaults;
            public string[] m_astrLangStrings;  // The strings being built up
            public ArrayList m_alSensorOverrideDetails;
            /// <summary>
            /// Excluded sensor IDs are checked during validation so that no override block defines
            /// one of them.
            /// </summary>
            public ArrayList m_alnExcludedIDs;
            public LanguageArea() {
                // 0x80 marks a default as unset; it cannot be confused with a parsed value, since
                // D lines only produce 0x00, 0x01 or 0xFF, and TryParseLanguageStrings fails if
                // any of the first nine is still 0x80.
                m_abDefaults = new byte[m_LANG_AREA_DEFAULTS_SIZE];
                for (int i = 0; i < m_abDefaults.Length; i++) {
                    m_abDefaults[i] = 0x80; // Not Used
                }

                // A null slot means no L line supplied that index; AddLanguageStrings points such
                // slots at a shared empty string.
                m_astrLangStrings = new string[m_LANG_AREA_STRING_SIZE];
                for (int i = 0; i < m_astrLangStrings.Length; i++) {
                    m_astrLangStrings[i] = null;
                }

                m_alSensorOverrideDetails = new ArrayList();
                m_alnExcludedIDs = new ArrayList();
            }
        }

        /// <summary>
        /// One NewSensor block from the override file. The name, unit and ID lists grow together,
        /// one entry per Caltable line, so index k in each belongs to the same line.
        /// </summary>
        private class SensorOverrideDetails {
            /// <summary>
            /// Taken from the NewSensor line; 1 selects the single-range layout and any other value
            /// the multi-range layout.
            /// </summary>
            public int m_nNumRanges;
            public ArrayList m_alstrNameStrings;
            public ArrayList m_alstrUnitStrings;
            public ArrayList m_alnSensorIDs;
            public string m_strGeneralString;
            public ArrayList m_alstrRangestrings;
            public SensorOverrideDetails() {
                m_nNumRanges = 0;
                m_alstrNameStrings = new ArrayList();
                m_alstrUnitStrings = new ArrayList();
                m_alnSensorIDs = new ArrayList();
                m_strGeneralString = null;
                m_alstrRangestrings = new ArrayList();
            }
        }

        /// <summary>
        /// Sized 10 KB past the chip so that writes running beyond m_LANG_CHIPSIZE land in spare
        /// bytes and are caught by the size check in TryParse.
        /// </summary>
        public byte[] m_abData;
        /// <summary>
        /// Next unused byte; it sits at m_LANG_AREA_DATA_START until a language is added, and it is
        /// moved back to a failed language's base so that the space is reused.
        /// </summary>
        private int m_nData_NextFree;

        /// <summary>
        /// Base of the language being written; both writers compute every pointer-table offset from
        /// it.
        /// </summary>
        private int m_nData_LanguageBase;
        /// <summary>
        /// Languages accepted so far; it selects the next header pointer slot and becomes the count
        /// byte in FinaliseStructure.
        /// </summary>
        private int m_nNumLanguages;

        /// <summary>
        /// Each descriptor gets a FontObject and a ReadIn call, so constructing this object loads
        /// every listed font. Afterwards the cursor points at the language data start with no
        /// languages recorded.
        /// </summary>
        public LanguageObject() {
            m_abData = new byte[m_LANG_CHIPSIZE + 10 * 1024];   // Extra room to overflow
            m_nData_NextFree = 0;

            // Set all the program values to blank = 0xFF
            for (int i = 0; i < m_LANG_CHIPSIZE; i++) {
                m_abData[i] = 0xFF;
            }
            int nSliceCount;

            // Create the Single Pixel Font
            byte[] abCharacterStore = new byte[m_LANG_FONT_SINGLE_MAXSLICE];
            foreach (FontDescriptor fd in m_fdSingle) {
                // Import the font
                FontObject f = new FontObject(fd.strFilename, fd.nFontType, fd.encoding);
                // A failed read shows a message, and the descriptor's ranges are still walked with
                // the same FontObject.
                if (!f.ReadIn()) {
                    MessageBox.Show("Error reading font" + fd.strFilename);
                }
                foreach (FontRangeUse fr in fd.aFontRanges) {
                    for (int i = fr.nStart; i <= fr.nEnd; i++) {
                        // For character 65 the record starts at 65 * 7 = 455: byte 455 takes the
                        // slice count and bytes 456 onward take the slices.
                        int nOffset = m_LANG_FONT_SINGLE_BASE + i * m_LANG_FONT_SINGLE_SIZE;
                        // The && short-circuits, so GetVuMapping8 is not called for a slot an
                        // earlier descriptor filled; if it returns false the slot stays 0xFF and a
                        // later descriptor can still supply it.
                        if ((m_abData[nOffset] == 0xFF) && 
                            (f.GetVuMapping8(i, out nSliceCount, ref abCharacterStore))) {
                            // Slice bytes beyond nSliceCount keep their 0xFF.
                            m_abData[nOffset] = (byte)nSliceCount;
                            for (int j = 0; j < nSliceCount; j++) {
                                m_abData[nOffset + j + 1] = abCharacterStore[j];
                            }
                        }
                    }
                }
            }

            // Create the Double Pixel Font
            abCharacterStore = new byte[m_LANG_FONT_DOUBLE_MAXSLICE * 2];
            foreach (FontDescriptor fd in m_fdDouble) {
                // Import the font
                FontObject f = new FontObject(fd.strFilename, fd.nFontType, fd.encoding);
                if (!f.ReadIn()) {
                    MessageBox.Show("Error reading font" + fd.strFilename);
                }
                foreach (FontRangeUse fr in fd.aFontRanges) {
                    for (int i = fr.nStart; i <= fr.nEnd; i++) {
                        // Character 65 lands at 0x070000 + 65 * 33 = 0x070861.
                        int nOffset = m_LANG_FONT_DOUBLE_BASE + i * m_LANG_FONT_DOUBLE_SIZE;
                        if ((m_abData[nOffset] == 0xFF) && 
                            (f.GetVuMapping16(i, out nSliceCount, ref abCharacterStore))) {
                            m_abData[nOffset] = (byte)nSliceCount;
                            for (int j = 0; j < nSliceCount; j++) {
                                m_abData[nOffset + j + 1] = abCharacterStore[j];
                                // The store holds first halves in 0 to 15 and second halves in 16
                                // to 31; they go to record bytes 1 to 16 and 17 to 32, so the two
                                // bytes of slice j are 16 apart.
                                m_abData[nOffset + j + 1 + m_LANG_FONT_DOUBLE_MAXSLICE] = abCharacterStore[j + m_LANG_FONT_DOUBLE_MAXSLICE];
                            }
                        }
                    }
                }
            }

            // Set up the next free pointer
            m_nData_NextFree = m_LANG_AREA_DATA_START;
            
            // Set up the number of languages
            m_nNumLanguages = 0;
        }

        /// <summary>
        /// Opens both files, passes them on and disposes them whatever the outcome. A missing file
        /// throws from the FileStream constructor rather than returning false; if the override file
        /// fails to open, the finally block still disposes the language file.
        /// </summary>
        public bool TryParse(string strFileName, string strOverride) {
            FileStream fsLanguage = new FileStream(strFileName, FileMode.Open);
            FileStream fsOverride = null;
            try {
                if (strOverride != null) {
                    fsOverride = new FileStream(strOverride, FileMode.Open);
                }

                // The StreamReaders in the parsers close these streams when they finish, so the
                // Dispose calls here only repeat the close.
                return TryParse(fsLanguage, fsOverride);
            }
            finally {
                fsLanguage.Dispose();
                if (fsOverride != null) {
                    fsOverride.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Adds one language. Both files are parsed into a fresh LanguageArea first, so a parse
        /// failure returns false before the image changes. On success the language is written at
        /// the cursor and its base is recorded in the next header slot. If writing overflows the
        /// chip, the cursor rolls back and false is returned. The bytes written for that language
        /// stay in the image until the next language overwrites them.
        /// </summary>
        public bool TryParse(Stream streamResource, Stream streamResourceOverride) {
            LanguageArea la = new LanguageArea();
            if (!TryParseLanguageStrings(streamResource, ref la)) {
                return false;
            }
            // The override file is optional; without it no sensor records are written and the
            // language's sensor slots keep their earlier bytes.
            if (streamResourceOverride != null) {
                if (!TryParseOverrideStrings(streamResourceOverride, ref la)) {
                    return false;
                }
            }

            // The base must be captured before AddLanguageStrings moves the cursor, since both
            // writers compute table offsets from it and the rollback returns to it.
            m_nData_LanguageBase = m_nData_NextFree;

            try {
                // Order matters: AddLanguageStrings reserves the defaults block and both pointer
                // tables and moves the cursor past them; AddSensorOverrideStructures then appends
                // records and fills sensor slots inside that reserved region.
                AddLanguageStrings(ref la);

                AddSensorOverrideStructures(ref la);
            }
            catch (IndexOutOfRangeException) {
                // Past the spare bytes too: the memory is as full as the check below finds it
                m_nData_NextFree = m_LANG_CHIPSIZE;
            }

            // Checked after writing. The spare bytes beyond the chip size absorb the overrun, and
            // a failure here leaves this language out of the pointer table and its space free.
            if (m_nData_NextFree >= m_LANG_CHIPSIZE) {
                MessageBox.Show("The memory is full");
                // Rolling back makes the next language start at this same address.
                m_nData_NextFree = m_nData_LanguageBase;
                return false;
            }

            // Update the number of languages
            m_abData[m_LANG_CHIP_LANGPTR_BASE + m_nNumLanguages * 3] = (byte)(m_nData_LanguageBase % 0x100);
            m_abData[m_LANG_CHIP_LANGPTR_BASE + m_nNumLanguages * 3 + 1] = (byte)((m_nData_LanguageBase / 0x100) % 0x100);
            m_abData[m_LANG_CHIP_LANGPTR_BASE + m_nNumLanguages * 3 + 2] = (byte)((m_nData_LanguageBase / 0x10000) % 0x100);

            m_nNumLanguages++;

            return true;
        }

        /// <summary>
        /// Reads L (string) and D (default) lines; lines starting with C or with any other
        /// character are skipped. It returns false on a non-numeric index, a missing quote, or any
        /// of the first nine defaults left unset. Out-of-range and repeated L indices only show a
        /// message and skip the line. Disposing the reader closes the stream passed in.
        /// </summary>
        private bool TryParseLanguageStrings(Stream streamResource, ref LanguageArea la) {
            using (StreamReader r = new StreamReader(streamResource)) {
                while (r.Peek() >= 0) {
                    string strLine = r.ReadLine();
                    // Trimming allows leading spaces before the L or D.
                    strLine = strLine.Trim();
                    if (!string.IsNullOrEmpty(strLine)) {
                        if (strLine[0] != 'C') {
                            if (strLine[0] == 'L' || strLine[0] == 'D') {
                                string strValue;
                                int nIndex;
                                int nSpace = strLine.IndexOf(' ');
                                // The index is the text between the leading letter and the first
                                // space. For `L12 "Hi"` this gives "12"; with no space it is empty.
                                strValue = nSpace < 0 ? "" : strLine.Substring(1, nSpace - 1);
                                // A non-numeric or missing index, such as in `Lx "Hi"`, ends the
                                // whole parse with false.
                                if (!int.TryParse(strValue, out nIndex)) {
                                    MessageBox.Show("There is an error in the language file\n" + strLine);
                                    return false;
                                }
                                int nQuote0 = strLine.IndexOf('"');
                                int nQuote1 = strLine.LastIndexOf('"');
                                // With one quote or none, IndexOf and LastIndexOf agree (both -1
                                // when there is none), so the line is rejected; text between the
                                // first and last quote may itself contain quotes.
                                if (nQuote0 == nQuote1) {
                                    MessageBox.Show("There is an error in the language file\n" + strLine);
                                    return false;
                                }
                                // An empty value changes nothing: an L index then gets the shared
                                // empty string, and a D index stays 0x80 unless another line sets
                                // it.
                                if (nQuote0 + 1 == nQuote1) {
                                    // Empty string - continue
                                    continue;
                                }
                                strValue = strLine.Substring(nQuote0 + 1, nQuote1 - nQuote0 - 1);
                                // Look for and insert Control Characters
                                strValue = strValue.Replace("\\x01", "\x01");
                                strValue = strValue.Replace("\\x02", "\x02");
                                strValue = strValue.Replace("{0}", "\x80");  // Substitution character #1
                                strValue = strValue.Replace("{1}", "\x81");  // Substitution character #2

                                if (strLine[0] == 'D') {
                                    // D lines end here and skip the repetition check, so a later
                                    // valid D line for the same index overwrites the earlier one.
                                    // Indices outside 0 to 8 match no case and are ignored. An
                                    // unrecognised value shows a message and leaves the byte as it
                                    // was, so an index with no valid line fails the check after
                                    // reading.
                                    switch (nIndex) {
                                        case 0: // RTL Status
                                            // string.Compare with true ignores case, so "on" and
                                            // "ON" both match.
                                            if (0 == string.Compare(strValue, "On", true)) {
                                                la.m_abDefaults[(nIndex)] = 0xFF;
                                            }
                                            else if (0 == string.Compare(strValue, "Off", true)) {
                                                la.m_abDefaults[(nIndex)] = 0x00;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not On or Off", strLine));
                                            }
                                            break;
                                        case 1: // Decimal Format Status
                                            if (0 == string.Compare(strValue, ".", true)) {
                                                la.m_abDefaults[(nIndex)] = 0;
                                            }
                                            else if (0 == string.Compare(strValue, ",", true)) {
                                                la.m_abDefaults[(nIndex)] = 1;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not . or ,", strLine));
                                            }
                                            break;
                                        case 2: // Decimal Status
                                            if (0 == string.Compare(strValue, "On", true)) {
                                                la.m_abDefaults[(nIndex)] = 0xFF;
                                            }
                                            else if (0 == string.Compare(strValue, "Off", true)) {
                                                la.m_abDefaults[(nIndex)] = 0x00;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not On or Off", strLine));
                                            }
                                            break;
                                        case 3: // Date Format Tyoe
                                            if (0 == string.Compare(strValue, "UK", true)) {
                                                la.m_abDefaults[(nIndex)] = 0;
                                            }
                                            else if (0 == string.Compare(strValue, "US", true)) {
                                                la.m_abDefaults[(nIndex)] = 1;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not UK or US", strLine));
                                            }
                                            break;
                                        case 4: // On/off IS0
                                            if (0 == string.Compare(strValue, "On", true)) {
                                                la.m_abDefaults[(nIndex)] = 0xFF;
                                            }
                                            else if (0 == string.Compare(strValue, "Off", true)) {
                                                la.m_abDefaults[(nIndex)] = 0x00;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not On or Off", strLine));
                                            }
                                            break;
                                        case 5: // On/off IS1
                                            if (0 == string.Compare(strValue, "On", true)) {
                                                la.m_abDefaults[(nIndex)] = 0xFF;
                                            }
                                            else if (0 == string.Compare(strValue, "Off", true)) {
                                                la.m_abDefaults[(nIndex)] = 0x00;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not On or Off", strLine));
                                            }
                                            break;
                                        case 6: // On/off IS2
                                            if (0 == string.Compare(strValue, "On", true)) {
                                                la.m_abDefaults[(nIndex)] = 0xFF;
                                            }
                                            else if (0 == string.Compare(strValue, "Off", true)) {
                                                la.m_abDefaults[(nIndex)] = 0x00;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not On or Off", strLine));
                                            }
                                            break;
                                        case 7: // On/off IS3
                                            if (0 == string.Compare(strValue, "On", true)) {
                                                la.m_abDefaults[(nIndex)] = 0xFF;
                                            }
                                            else if (0 == string.Compare(strValue, "Off", true)) {
                                                la.m_abDefaults[(nIndex)] = 0x00;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not On or Off", strLine));
                                            }
                                            break;
                                        case 8: // On/off Double height meter
                                            if (0 == string.Compare(strValue, "On", true)) {
                                                la.m_abDefaults[(nIndex)] = 0xFF;
                                            }
                                            else if (0 == string.Compare(strValue, "Off", true)) {
                                                la.m_abDefaults[(nIndex)] = 0x00;
                                            }
                                            else {
                                                MessageBox.Show(string.Format("Error in string {0}. It is not On or Off", strLine));
                                            }
                                            break;
                                    }
                                    continue;
                                }
                                else if (strLine[0] == 'L') {
                                    // Check values are in range
                                    if (nIndex < 0 || nIndex >= m_LANG_AREA_STRING_SIZE) {
                                        MessageBox.Show(string.Format("Index of {0} is out of the range {1} to {2}",
                                            strLine, 0, m_LANG_AREA_STRING_SIZE - 1));
                                        continue;
                                    }
                                }

                                // Check for repetitions
                                if (la.m_astrLangStrings[nIndex] != null) {
                                    MessageBox.Show(string.Format("Index of {0} has been used before", strLine));
                                    continue;
                                }
                                
                                // Add the string
                                la.m_astrLangStrings[nIndex] = strValue;
                            }
                        }
                    }
                }
            }

            // Only the first missing default is reported, because the method returns after its
            // message.
            for (int i = 0; i < m_LANG_AREA_DEFAULTS_USED; i++) {
                if (la.m_abDefaults[i] == 0x80) {
                    switch (i) {
                        case 0:
                            MessageBox.Show("The RTL on/off default (parameter D0) was not specified");
                            break;
                        case 1:
                            MessageBox.Show("The Decimal Format default (parameter D1) was not specified");
                            break;
                        case 2:
                            MessageBox.Show("The Decimal on/off default (parameter D2) was not specified");
                            break;
                        case 3:
                            MessageBox.Show("The Date format default (parameter D3) was not specified");
                            break;
                        case 4:
                            MessageBox.Show("The Internal Sensor 0 (sound) default (parameter D4) was not specified");
                            break;
                        case 5:
                            MessageBox.Show("The Internal Sensor 1 (Light) default (parameter D5) was not specified");
                            break;
                        case 6:
                            MessageBox.Show("The Internal Sensor 2 (Pressure) default (parameter D6) was not specified");
                            break;
                        case 7:
                            MessageBox.Show("The Internal Sensor 3 (Humidity) default (parameter D7) was not specified");
                            break;
                        case 8:
                            MessageBox.Show("The Meter double height default (parameter D8) was not specified");
                            break;
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Parses the override file into SensorOverrideDetails blocks, then validates them. Lines
        /// have the form `Command=value`; empty lines, lines starting with ';', lines without '='
        /// and unknown commands are skipped. Command names are compared ignoring case but are not
        /// trimmed, so a space before '=' leaves the command unrecognised. Returns false on the
        /// first malformed line or failed check.
        /// </summary>
        private bool TryParseOverrideStrings(Stream streamResource, ref LanguageArea la) {
            // Read through the file and get all the strings
            SensorOverrideDetails sod = null;
            using (StreamReader r = new StreamReader(streamResource)) {
                while (r.Peek() >= 0) {
                    string strLine = r.ReadLine();
                    strLine = strLine.Trim();
                    if (!string.IsNullOrEmpty(strLine)) {
                        if (strLine[0] != ';') {
                            int nEqual = strLine.IndexOf('=');
                            if (nEqual >= 0) {
                                // Commas are searched only after '='. For `Caltable=12,Speed,km/h`
                                // this gives nEqual 8, nComma0 11 and nComma1 17; nComma1 stays -1
                                // when there is no first comma.
                                int nComma0 = strLine.IndexOf(',', nEqual+1);
                                int nComma1;
                                if (nComma0 < 0) {
                                    nComma1 = -1;
                                }
                                else {
                                    nComma1 = strLine.IndexOf(',', nComma0+1);
                                }
                                int nNumber;
                                string strCommand;
                                strCommand = strLine.Substring(0, nEqual);
                                if (0 == string.Compare(strCommand, "ExcludeSensorID", true)) {
                                    // The whole text after '=' must parse as the number.
                                    if (!int.TryParse(strLine.Substring(nEqual+1), out nNumber)) {
                                        MessageBox.Show("There is an error in the SensorID file\n" + strLine);
                                        return false;
                                    }
                                    la.m_alnExcludedIDs.Add(nNumber);
                                }
                                else if (0 == string.Compare(strCommand, "NewSensor", true)) {
                                    // A NewSensor line closes the current block before starting
                                    // the next one.
                                    if (sod != null) {
                                        la.m_alSensorOverrideDetails.Add(sod);
                                    }
                                    if (nComma0 < 0) {
                                        MessageBox.Show("There is an error in the SensorID file\n" + strLine);
                                        return false;
                                    }
                                    // Only the text after the first comma is read, as the range
                                    // count, so `NewSensor=x,3` starts a three-range block and the
                                    // text before the comma is not used.
                                    if (!int.TryParse(strLine.Substring(nComma0+1), out nNumber)) {
                                        MessageBox.Show("There is an error in the SensorID file\n" + strLine);
                                        return false;
                                    }
                                    sod = new SensorOverrideDetails();
                                    sod.m_nNumRanges = nNumber;
                                }
                                else if (sod == null && (0 == string.Compare(strCommand, "Caltable", true)
                                    || 0 == string.Compare(strCommand, "GeneralString", true)
                                    || 0 == string.Compare(strCommand, "Range", true))) {
                                    MessageBox.Show("There is an error in the SensorID file\n" + strLine);
                                    return false;
                                }
                                else if (0 == string.Compare(strCommand, "Caltable", true)) {
                                    if (nComma0 < 0 || nComma1 < 0) {
                                        MessageBox.Show("There is an error in the SensorID file\n" + strLine);
                                        return false;
                                    }
                                    string strSensorID = strLine.Substring(nEqual+1, nComma0-nEqual-1);
                                    string strSensorName = strLine.Substring(nComma0+1, nComma1-nComma0-1);
                                    // The unit is everything after the second comma, so it may
                                    // contain more commas; the example above gives ID "12", name
                                    // "Speed" and unit "km/h".
                                    string strSensorUnit = strLine.Substring(nComma1+1);
                                    if (!int.TryParse(strSensorID, out nNumber)) {
                                        MessageBox.Show("There is an error in the SensorID file\n" + strLine);
                                        return false;
                                    }
                                    // IDs must fit the 2049 slots of the sensor pointer table.
                                    if (nNumber < 0 || nNumber >= m_LANG_AREA_SENSORID_SIZE) {
                                        MessageBox.Show("There is an error in the SensorID file\n" + strLine
                                            + "\nSensor IDs cannot be below 0 or above " + (m_LANG_AREA_SENSORID_SIZE - 1).ToString());
                                        return false;
                                    }
                                    sod.m_alnSensorIDs.Add(nNumber);
                                    sod.m_alstrNameStrings.Add(strSensorName);
                                    sod.m_alstrUnitStrings.Add(strSensorUnit);
                                }
                                else if (0 == string.Compare(strCommand, "GeneralString", true)) {
                                    // A repeated GeneralString replaces the earlier one, while
                                    // Range lines append in file order, which is the order their
                                    // pointers are written later.
                                    sod.m_strGeneralString = strLine.Substring(nEqual+1);
                                }
                                else if (0 == string.Compare(strCommand, "Range", true)) {
                                    sod.m_alstrRangestrings.Add(strLine.Substring(nEqual+1));
                                }
                            }
                        }
                    }
                }
            }
            // Store the last one
            if (sod != null) {
                // The last block has no following NewSensor to close it.
                la.m_alSensorOverrideDetails.Add(sod);
            }

            // Check the data is valid
            ArrayList alTestExclude = new ArrayList();
            // alTestExclude collects only the IDs of blocks already checked, so an ID may repeat
            // inside one block, which produces a multi-register record, but not across two blocks
            // or in the excluded list.
            foreach (SensorOverrideDetails sodTemp in la.m_alSensorOverrideDetails) {
                // A block without Caltable lines has no ID to name in the messages
                string strID = sodTemp.m_alnSensorIDs.Count == 0 ? "no ID"
                    : "the ID " + ((int)sodTemp.m_alnSensorIDs[0]).ToString();
                // A single-range block needs exactly one Caltable line; any Range or GeneralString
                // lines in it are accepted but never written.
                if (sodTemp.m_nNumRanges == 1) {
                    if (sodTemp.m_alstrNameStrings.Count != 1 ||
                        sodTemp.m_alstrUnitStrings.Count != 1 ||
                        sodTemp.m_alnSensorIDs.Count != 1) {
                        MessageBox.Show("There definition in the SensorID file containing "
                            + strID
                             + " has ranges set to 1 but not 1 name and unit string");
                        return false;
                    }
                }
                else {
                    // Every other range count needs that many Caltable and Range lines plus a
                    // non-empty GeneralString. Each Caltable adds one ID, name and unit together,
                    // so the ID list has the same length.
                    if (sodTemp.m_alstrNameStrings.Count != sodTemp.m_nNumRanges ||
                        sodTemp.m_alstrUnitStrings.Count != sodTemp.m_nNumRanges ||
                        sodTemp.m_alstrRangestrings.Count != sodTemp.m_nNumRanges) {
                        MessageBox.Show("There definition in the SensorID file containing "
                            + strID
                             + " doesn't have the same number of strings as the defined number of ranges");
                        return false;
                    }
                    if (string.IsNullOrEmpty(sodTemp.m_strGeneralString)) {
                        MessageBox.Show("The definition in the SensorID file containing "
                            + strID
                             + " doesn't have the General String defined");
                        return false;
                    }
                }
                foreach (int n in sodTemp.m_alnSensorIDs) {
                    if (la.m_alnExcludedIDs.Contains(n)) {
                        MessageBox.Show("The definition for the SensorID " + n.ToString() 
                            + " is the same as an excluded sensor");
                        return false;
                    }
                    if (alTestExclude.Contains(n)) {
                        MessageBox.Show("The definition for the SensorID " + n.ToString() 
                            + " is repeated");
                        return false;
                    }
                }
                foreach (int n in sodTemp.m_alnSensorIDs) {
                    alTestExclude.Add(n);
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the 16 default bytes at the language base and reserves 16 + 1024 * 3 + 2049 * 3 =
        /// 9235 bytes of header before any string. Sensor slots are not written here; any not
        /// claimed by AddSensorOverrideStructures keep their earlier bytes, 0xFF in an untouched
        /// image.
        /// </summary>
        private void AddLanguageStrings(ref LanguageArea la) {
            for (int i = 0; i < m_LANG_AREA_DEFAULTS_SIZE; i++) {
                m_abData[m_nData_LanguageBase + i] = la.m_abDefaults[i];
            }

            m_nData_NextFree = m_nData_LanguageBase 
                + m_LANG_AREA_DEFAULTS_SIZE 
                + m_LANG_AREA_STRING_SIZE * 3 
                + m_LANG_AREA_SENSORID_SIZE * 3;

            // Add a NULL string
            int nSpaceStringAddress = AddStringToMemoryAndRetPtr("");

            // Add the strings
            for (int i = 0; i < m_LANG_AREA_STRING_SIZE; i++) {
                // Slot i sits at base + 16 + 3i, so with base 0x280400 slot 5 is at 0x28041F. The
                // pointer is taken from the cursor just before the string is written, so it
                // addresses the string's first byte; null slots share the empty string written
                // right after the tables.
                if (la.m_astrLangStrings[i] != null) {
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + i * 3] 
                        = (byte)(m_nData_NextFree % 0x100);
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + i * 3 + 1] 
                        = (byte)((m_nData_NextFree / 0x100) % 0x100);
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + i * 3 + 2]
                        = (byte)((m_nData_NextFree / 0x10000) % 0x100);
                    AddStringToMemoryAndRetPtr(la.m_astrLangStrings[i]);
                }
                else {
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + i * 3] 
                        = (byte)(nSpaceStringAddress % 0x100);
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + i * 3 + 1] 
                        = (byte)((nSpaceStringAddress / 0x100) % 0x100);
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + i * 3 + 2]
                        = (byte)((nSpaceStringAddress / 0x10000) % 0x100);
                }
            }
        }

        /// <summary>
        /// Writes each override block's strings and records and points the sensor slot of each ID
        /// at its record. Multi-range blocks first get a table holding the general string pointer
        /// followed by one pointer per range string, and every record of the block points to that
        /// table. This must run after AddLanguageStrings, which reserves the slots it fills.
        /// </summary>
        private void AddSensorOverrideStructures(ref LanguageArea la) {
            foreach (SensorOverrideDetails sod in la.m_alSensorOverrideDetails) {
                // Stays 0 for single-range blocks, which never use it.
                int nTableStart = 0;
                if (sod.m_nNumRanges > 1) {
                    // Create the string and reference positions in memory
                    int nGeneralStringPointer;
                    int[] anRangeStringPointer;

                    nGeneralStringPointer = AddStringToMemoryAndRetPtr(sod.m_strGeneralString);
                    anRangeStringPointer = new int[sod.m_nNumRanges];
                    for (int i = 0; i < sod.m_nNumRanges; i++) {
                        anRangeStringPointer[i] = AddStringToMemoryAndRetPtr((string)(sod.m_alstrRangestrings[i]));
                    }

                    // Create the data structures in memory
                    nTableStart = m_nData_NextFree;
                    AddPointerToMemory(nGeneralStringPointer);
                    for (int i = 0; i < sod.m_nNumRanges; i++) {
                        AddPointerToMemory(anRangeStringPointer[i]);
                    }
                }
                if (sod.m_nNumRanges == 1) {
                    // Create the name and unit strings in memory
                    int nNameStringPointer;
                    int nUnitStringPointer;
                    int nSensorID;
                    int nStart;

                    nNameStringPointer = AddStringToMemoryAndRetPtr((string)(sod.m_alstrNameStrings[0]));
                    nUnitStringPointer = AddStringToMemoryAndRetPtr((string)(sod.m_alstrUnitStrings[0]));
                    nSensorID = (int)(sod.m_alnSensorIDs[0]);

                    // Create the data structures in memory
                    nStart = m_nData_NextFree;
                    // A single-range record is 7 bytes: type byte 0x00, then the name and unit
                    // pointers.
                    m_abData[m_nData_NextFree++] = 0x00;    // Single Range Sensor
                    AddPointerToMemory(nNameStringPointer);
                    AddPointerToMemory(nUnitStringPointer);

                    // Sensor slot n sits at base + 16 + 3072 + 3n; with base 0x280400, the slot
                    // for ID 2 is at 0x281016.
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + m_LANG_AREA_STRING_SIZE * 3
                        + nSensorID * 3] = (byte)(nStart % 0x100);
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + m_LANG_AREA_STRING_SIZE * 3
                        + nSensorID * 3 + 1] = (byte)((nStart / 0x100) % 0x100);
                    m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + m_LANG_AREA_STRING_SIZE * 3
                        + nSensorID * 3 + 2] = (byte)((nStart / 0x10000) % 0x100);
                }
                else {
                    // Create the name and unit strings in memory
                    int[] anNameStringPointer = new int[sod.m_nNumRanges];
                    int[] anUnitStringPointer = new int[sod.m_nNumRanges];
                    for (int i = 0; i < sod.m_nNumRanges; i++) {
                        anNameStringPointer[i] = AddStringToMemoryAndRetPtr((string)(sod.m_alstrNameStrings[i]));
                        anUnitStringPointer[i] = AddStringToMemoryAndRetPtr((string)(sod.m_alstrUnitStrings[i]));
                    }

                    // Check how many sensors each entry applies to
                    ArrayList alSensorIDs = new ArrayList();
                    ArrayList alNumSensors = new ArrayList();
                    foreach (int n in sod.m_alnSensorIDs) {
                        int nIndex = alSensorIDs.IndexOf(n);
                        if (nIndex >= 0) {
                            alNumSensors[nIndex] = (int)alNumSensors[nIndex] + 1;
                        }
                        else {
                            alSensorIDs.Add(n);
                            alNumSensors.Add(1);
                        }
                    }

                    // Now write the structures to memory
                    for (int i = 0; i < alSensorIDs.Count; i++) {
                        int n = (int)alSensorIDs[i];
                        // nStart is taken before the type byte, so the slot points at the start of
                        // the record.
                        int nStart = m_nData_NextFree;
                        // An ID used by one Caltable line gets an 11-byte 0x01 record with its own
                        // line's name and unit, found with IndexOf. An ID used by several lines
                        // gets a 0x02 record with the name and unit of every range in the block,
                        // in file order: with three ranges that is 2 + 3 + 3 * 6 = 23 bytes.
                        if ((int)alNumSensors[i] == 1) {
                            int nIndex = sod.m_alnSensorIDs.IndexOf(n);

                            m_abData[m_nData_NextFree++] = 0x01;        // Multi-Range Sensor, Single Register
                            m_abData[m_nData_NextFree++] = (byte)(sod.m_nNumRanges);
                            AddPointerToMemory(nTableStart);
                            AddPointerToMemory(anNameStringPointer[nIndex]);
                            AddPointerToMemory(anUnitStringPointer[nIndex]);
                        }
                        else {
                            m_abData[m_nData_NextFree++] = 0x02;        // Multi-Range Sensor, Multi-Register
                            m_abData[m_nData_NextFree++] = (byte)(sod.m_nNumRanges);
                            AddPointerToMemory(nTableStart);
                            for (int j = 0; j < sod.m_nNumRanges; j++) {
                                AddPointerToMemory(anNameStringPointer[j]);
                                AddPointerToMemory(anUnitStringPointer[j]);
                            }
                        }
                        m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + m_LANG_AREA_STRING_SIZE * 3
                            + n * 3] = (byte)(nStart % 0x100);
                        m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + m_LANG_AREA_STRING_SIZE * 3
                            + n * 3 + 1] = (byte)((nStart / 0x100) % 0x100);
                        m_abData[m_nData_LanguageBase + m_LANG_AREA_DEFAULTS_SIZE + m_LANG_AREA_STRING_SIZE * 3
                            + n * 3 + 2] = (byte)((nStart / 0x10000) % 0x100);
                    }
                }
            }
        }
        /// <summary>
        /// Writes each UTF-16 code unit low byte first, then two zero bytes, and returns the start
        /// address; "Hi" takes 6 bytes: 48 00 69 00 00 00, and "" takes just the two-byte
        /// terminator.
        /// </summary>
        private int AddStringToMemoryAndRetPtr(string str) {
            int nReturn = m_nData_NextFree;
            for (int i = 0; i < str.Length; i++) {
                ushort usCode = str[i];
                m_abData[m_nData_NextFree++] = (byte)(usCode % 0x100);
                m_abData[m_nData_NextFree++] = (byte)(usCode / 0x100);
            }
            m_abData[m_nData_NextFree++] = 0x00;    // Null terminator
            m_abData[m_nData_NextFree++] = 0x00;    // Null terminator
            return nReturn;
        }

        /// <summary>
        /// Writes the low 24 bits of nPtr, least significant first, and advances the cursor by
        /// three; every chip address up to 0x3FFFFF fits.
        /// </summary>
        private void AddPointerToMemory(int nPtr) {
            m_abData[m_nData_NextFree++] = (byte)(nPtr % 0x100);
            m_abData[m_nData_NextFree++] = (byte)((nPtr / 0x100) % 0x100);
            m_abData[m_nData_NextFree++] = (byte)((nPtr / 0x10000) % 0x100);
        }

        /// <summary>
        /// Call after the last language is added: writes the count byte and changes the programmed
        /// flag from 0xFF to 0x00. With no languages it leaves the header blank and returns false.
        /// A language added afterwards is not counted until this runs again.
        /// </summary>
        public bool FinaliseStructure() {
            if (m_nNumLanguages == 0) {
                MessageBox.Show("No languages read in.");
                return false;
            }
            // Update the number of languages
            m_abData[m_LANG_CHIP_NUM_LANGUAGES] = (byte)m_nNumLanguages;

            // Update the programmed flag
            m_abData[m_LANG_CHIP_PROGRAMMED] = 0x00;    // 0xFF = Not Programmed, 0x00 = Programmed

            return true;
        }

        /// <summary>
        /// Length counted from address 0, so it includes both font areas: a cursor at 0x281235
        /// gives 0x281300, and an image with no languages gives 0x280400.
        /// </summary>
        public int GetLength() {
            // Round the length to the next 256 byte page
            return ((m_nData_NextFree + 255) / 256) * 256;
        }

    }
}
