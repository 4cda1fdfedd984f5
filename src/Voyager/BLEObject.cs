/*
 * Loads an Intel HEX text stream into a byte image of program flash starting at 0x1D000000, then
 * reports which part of that image holds the main application. TryParse must run before
 * GetUsableArea, since it fills m_acMemory and sets m_uMaxAddress, the end that GetUsableArea
 * measures to. Lines are decoded one at a time. Extended address records set the upper 16 address
 * bits for later data records, and only data from the application offset up to the flash end is
 * stored.
 */
using System;
using System.IO;

namespace Voyager
{
   public class BLEObject
   {
      private const UInt32 m_uProgramFlashBase      = 0x1D000000;  // Start of Mem
      private const UInt32 m_uMainAppOffset         = 0x00001000;  // 4096 Bytes
      private const UInt32 m_uProgramFlashEnd       = 0x1D007800;  // End of Mem
      private const UInt32 m_uConfigAddr0           = 0x1FC017C4;  // Skip Bytes from config addresses
      private const UInt32 m_uConfigAddr1           = 0x1FC017C8;
      private const UInt32 m_uConfigAddr2           = 0x1FC017CC;
      private const UInt32 m_uConfigAddr3           = 0x1FC017D0;
      private const UInt32 m_uConfigAddr4           = 0x1FC017D4;
      private const UInt32 m_uConfigAddr5           = 0x1FC017D8;
      private const UInt32 m_uDbgExcption0          = 0x1FC00480;  // Skip Bytes from Debugger addresses
      private const UInt32 m_uDbgExcption1          = 0x1FC00490;
      private const UInt32 m_uDbgExcption2          = 0x1FC004A0;

      /// <summary>
      /// Image of flash where index 0 is address 0x1D000000; its 0x7800 bytes span
      /// m_uProgramFlashBase up to m_uProgramFlashEnd.
      /// </summary>
      public Byte[] m_acMemory;
      /// <summary>
      /// Absolute address, not an image index.
      /// </summary>
      UInt32 m_uMaxAddress;

      public BLEObject()
      {
         m_acMemory = new Byte[0x7800];
         // Bytes that no data record writes keep the value 0xFF.
         for (int i = 0; i < m_acMemory.Length; ++i ) m_acMemory[i] = 0xFF;
      }

      public Boolean TryParse( Stream streamResource)
      {
         Byte[] acBuffer = new Byte[16];
         UInt32 uMemoryAddress = 0;
         // Reset so a second parse does not keep the previous file's end; the image itself is not
         // cleared.
         m_uMaxAddress = 0;

         using ( StreamReader sr = new StreamReader( streamResource))
         {
            while (sr.Peek() >= 0)
            {
               char[] c = sr.ReadLine().ToUpper().ToCharArray();
               Byte[] b = new Byte[c.Length];
               // Index 0 holds the record's start character and is skipped, so b[k] is the nibble
               // of character k+1. Digits map through minus 48, and upper-cased letters take a
               // further minus 7, so 'A' (65) gives 10.
               for( int i=1; i<c.Length; ++i ) 
               {
                  int nValue = c[i];
                  nValue -= 48;
                  if( nValue > 9 ) nValue -= 7;
                  b[i-1] = (Byte)(nValue);
               }

               // Nine characters cover the start character, two count digits, four address digits
               // and two type digits; checksum digits are not required.
               if( c.Length < 9 ) return false;

               int nDataFieldByteCount = b[0] * 16 + b[1];
               // acBuffer holds 16 bytes, so longer records fail the parse.
               if( nDataFieldByteCount < 0 || nDataFieldByteCount > acBuffer.Length ) return false;
               if( c.Length < 9 + nDataFieldByteCount * 2 ) return false;

               UInt32 uDataFieldAddress =  (UInt32)(b[2] * 16 * 16 * 16 + 
                  b[3] * 16 * 16 + 
                  b[4] * 16 + 
                  b[5]);
               uDataFieldAddress = uMemoryAddress + uDataFieldAddress;
               int nDataRecordType = b[6] * 16 + b[7];

               // Data nibbles begin at b[8], two per byte.
               for( int i=0; i<nDataFieldByteCount; ++i ) acBuffer[i] = (Byte)(b[8+i*2] * 16 + b[8+i*2+1]);

               switch( nDataRecordType )
               {
                  case 0:  // Data record
                  {
                     switch( uDataFieldAddress )
                     {
                        case m_uConfigAddr0: 
                        case m_uConfigAddr1:
                        case m_uConfigAddr2:
                        case m_uConfigAddr3:
                        case m_uConfigAddr4:
                        case m_uConfigAddr5:
                            // continue moves on to the next line of the stream, so these addresses
                            // never reach the image.
                            continue;
                        case m_uDbgExcption0: 
                        case m_uDbgExcption1:
                        case m_uDbgExcption2:
                            continue;
                     }

                     if( uDataFieldAddress == m_uProgramFlashEnd ) break; // End Of File
                     // Only data from m_uMainAppOffset above the base is kept, so the first 0x1000
                     // bytes of the image stay 0xFF.
                     if( uDataFieldAddress < 0x1D001000 ) break;          // Below bottom of Pmem
                     if( uDataFieldAddress < m_uProgramFlashBase ) break;
                     if( uDataFieldAddress >= m_uProgramFlashEnd ) break; // Above the top of Pmem
                     // A record must end inside the image: 16 bytes at 0x1D0077F8 reach offset
                     // 0x7808 and fail the parse.
                     if( (UInt64)(uDataFieldAddress - m_uProgramFlashBase) + (UInt64)nDataFieldByteCount > (UInt64)m_acMemory.Length ) return false;

                     // The end kept is the address after the last byte, which the rounding below
                     // and GetUsableArea take it for.
                     if( uDataFieldAddress + nDataFieldByteCount > m_uMaxAddress )
                     {
                        m_uMaxAddress = (UInt32)(uDataFieldAddress + nDataFieldByteCount);
                     }

                     for (UInt32 i = 0; i < nDataFieldByteCount; ++i)
                     {
                        m_acMemory[uDataFieldAddress - m_uProgramFlashBase + i] = acBuffer[i];
                     }
                  }
                  break;

                  // Types 2 and 3, and any type without a case, are passed over.
                  case 2:  // Extended Segment address record - not implemted
                  break;
                  case 3:  // Start Segment address record - not implemted
                  break;
                  case 4:  // Extended address record
                  {
                     // The record's two data bytes form the upper 16 bits, e.g. 1D 00 gives
                     // 0x1D000000.
                     uMemoryAddress = (UInt32)(acBuffer[0] * 16 * 16 * 16 * 16 * 16 * 16 +
                                               acBuffer[1] * 16 * 16 * 16 * 16);
                  }
                  break;
               }
            }
         }

         // A file with no data in the application area has nothing to program.
         if( m_uMaxAddress == 0 ) return false;

         // Rounds the end up to a 256-byte boundary, e.g. 0x1D001234 becomes 0x1D001300; an end
         // already on a boundary is kept.
         if( m_uMaxAddress % 0x100 != 0 ) m_uMaxAddress = (m_uMaxAddress / 0x100 + 1 ) * 0x100;

         return true;
      }

      public void GetUsableArea(out UInt32 uOffset, out UInt32 uLength, out UInt32 uStartAddress)
      {
         uOffset = m_uMainAppOffset;
         // With that end, 0x1D001300 - 0x1D000000 - 0x1000 gives 0x300 bytes starting at
         // m_acMemory[0x1000].
         uLength = m_uMaxAddress - m_uProgramFlashBase - m_uMainAppOffset;
         // This is the image base, not the application start; adding uOffset gives the latter.
         uStartAddress = m_uProgramFlashBase;
      }
   }
}
