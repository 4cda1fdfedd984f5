using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Voyager {
    /// <summary>
    /// One bitmap font, read from a BDF file embedded in this assembly, that hands out its glyphs as
    /// vertical slices: one byte per column for each 8 rows, top row in bit 0.
    /// </summary>
    public class FontObject {
        public enum FontType {
            Internal,   // No file: codes 0-31 are empty glyphs
            ISO,        // Glyphs are numbered by the byte of the descriptor's encoding
            Unicode     // Glyphs are numbered by their code point
        }

        // The control codes the internal font answers for
        private const int m_INTERNAL_LAST_CODE = 31;

        private string m_strName;
        private FontType m_ftType;
        private Encoding m_encoding;
        /// <summary>
        /// Keyed by the font file's own ENCODING number. Each glyph is its columns, left to right,
        /// with cell row r in bit r.
        /// </summary>
        private Dictionary<int, uint[]> m_dictGlyphs;

        public FontObject(string strName, FontType ftType, Encoding encoding) {
            m_strName = strName;
            m_ftType = ftType;
            m_encoding = encoding;
            m_dictGlyphs = new Dictionary<int, uint[]>();
        }

        /// <summary>
        /// Loads the font from the resource whose name holds m_strName, compared case-insensitively.
        /// Returns false when there is no such resource or it is not a BDF font.
        /// </summary>
        public bool ReadIn() {
            if (m_ftType == FontType.Internal) {
                return true;
            }
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string strResource in asm.GetManifestResourceNames()) {
                if (strResource.ToUpper().Contains(m_strName.ToUpper())) {
                    using (StreamReader r = new StreamReader(asm.GetManifestResourceStream(strResource))) {
                        return TryParseBdf(r);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads every glyph into the font's bounding box: a glyph's BBX offsets place it relative
        /// to the box's origin, and the cell is as high as the box and as wide as DWIDTH.
        /// </summary>
        private bool TryParseBdf(StreamReader r) {
            int nCellHeight = 0;
            int nCellAscent = 0;
            int nCellX = 0;
            int nEncoding = -1;
            int nWidth = 0;
            int[] anBbx = null;
            string strLine;
            while ((strLine = r.ReadLine()) != null) {
                string[] astrWords = strLine.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (astrWords.Length == 0) {
                    continue;
                }
                switch (astrWords[0]) {
                    case "FONTBOUNDINGBOX":
                        nCellHeight = int.Parse(astrWords[2]);
                        nCellX = int.Parse(astrWords[3]);
                        nCellAscent = nCellHeight + int.Parse(astrWords[4]);
                        break;
                    case "ENCODING":
                        nEncoding = int.Parse(astrWords[1]);
                        break;
                    case "DWIDTH":
                        nWidth = int.Parse(astrWords[1]);
                        break;
                    case "BBX":
                        anBbx = new int[4];
                        for (int i = 0; i < 4; i++) {
                            anBbx[i] = int.Parse(astrWords[i + 1]);
                        }
                        break;
                    case "BITMAP":
                        if (nCellHeight == 0 || anBbx == null) {
                            return false;
                        }
                        uint[] auColumns = new uint[Math.Max(nWidth, 0)];
                        // The glyph's top row sits (its y offset + its height) above the baseline
                        int nTopRow = nCellAscent - (anBbx[3] + anBbx[1]);
                        for (int nRow = 0; nRow < anBbx[1]; nRow++) {
                            string strHex = r.ReadLine().Trim();
                            int nCellRow = nTopRow + nRow;
                            // Hex digits hold the row's pixels from the left, most significant bit first
                            for (int nColumn = 0; nColumn < anBbx[0]; nColumn++) {
                                int nCellColumn = anBbx[2] - nCellX + nColumn;
                                int nDigit = Convert.ToInt32(strHex.Substring(nColumn / 4, 1), 16);
                                if (((nDigit >> (3 - nColumn % 4)) & 1) != 0 &&
                                    nCellRow >= 0 && nCellRow < 32 &&
                                    nCellColumn >= 0 && nCellColumn < auColumns.Length) {
                                    auColumns[nCellColumn] |= 1u << nCellRow;
                                }
                            }
                        }
                        if (nEncoding >= 0) {
                            m_dictGlyphs[nEncoding] = auColumns;
                        }
                        nEncoding = -1;
                        anBbx = null;
                        break;
                }
            }
            return m_dictGlyphs.Count > 0;
        }

        /// <summary>
        /// Finds the glyph for a code point, or null where the font has none. An ISO font is asked
        /// for the byte that its encoding gives the character, and has none where the encoding
        /// cannot hold it.
        /// </summary>
        private uint[] FindGlyph(int nCode) {
            uint[] auColumns;
            if (m_ftType == FontType.Internal) {
                return (nCode >= 0 && nCode <= m_INTERNAL_LAST_CODE) ? new uint[0] : null;
            }
            if (m_ftType == FontType.ISO) {
                string strCharacter = ((char)nCode).ToString();
                byte[] abEncoded = m_encoding.GetBytes(strCharacter);
                if (abEncoded.Length != 1 || m_encoding.GetString(abEncoded) != strCharacter) {
                    return null;
                }
                nCode = abEncoded[0];
            }
            return m_dictGlyphs.TryGetValue(nCode, out auColumns) ? auColumns : null;
        }

        /// <summary>
        /// Rows 0-7 of the glyph's columns go to abStore[0..], and nSliceCount is the glyph's width,
        /// at most abStore.Length.
        /// </summary>
        public bool GetVuMapping8(int nCode, out int nSliceCount, ref byte[] abStore) {
            uint[] auColumns = FindGlyph(nCode);
            nSliceCount = 0;
            if (auColumns == null) {
                return false;
            }
            nSliceCount = Math.Min(auColumns.Length, abStore.Length);
            for (int i = 0; i < nSliceCount; i++) {
                abStore[i] = (byte)(auColumns[i] & 0xFF);
            }
            return true;
        }

        /// <summary>
        /// Rows 0-7 go to abStore[0..15] and rows 8-15 to abStore[16..31], at most 16 columns.
        /// </summary>
        public bool GetVuMapping16(int nCode, out int nSliceCount, ref byte[] abStore) {
            uint[] auColumns = FindGlyph(nCode);
            nSliceCount = 0;
            if (auColumns == null) {
                return false;
            }
            nSliceCount = Math.Min(auColumns.Length, 16);
            for (int i = 0; i < nSliceCount; i++) {
                abStore[i] = (byte)(auColumns[i] & 0xFF);
                abStore[i + 16] = (byte)((auColumns[i] >> 8) & 0xFF);
            }
            return true;
        }
    }
}
