/*
 * Computes a 16-bit checksum over a byte range. The constructor fills a 256-entry table once by
 * running CRC_CCITT16 on a zero value with each index as input. Compute_CRC then handles one byte
 * per step with one table lookup. Its only state between bytes is the running value, so passing a
 * previous result as the seed continues a checksum across calls.
 */
using System;
namespace OpTracker2.Services
{
    public class CRC16
    {

        /// <summary>
        /// Entry i depends only on i, so one instance can serve any number of calls.
        /// </summary>
        private ushort[] _crcArray = new ushort[256];
        public CRC16()
        {
            InitCRCArray();
        }
        public ushort Compute_CRC(byte[] buffer, int offset, int count) // compute a checksum on just a subset of the buffer
        {
            return Compute_CRC(buffer, offset, count, 90);
        }
        // compute a checksum from  with any initial crc value
        public ushort Compute_CRC(byte[] buffer, int offset, int count, ushort checkSumIN)
        {
            var crc = checkSumIN;
            ushort vi;
            // Reads buffer[offset] through buffer[offset+count-1]. A count of 0 returns the seed
            // unchanged, and a range past the end of the buffer throws IndexOutOfRangeException.
            for (int i=offset; i<offset+count;i++){
                vi=buffer[i];
                ushort temp=Swap(crc);
                crc=(ushort)(temp ^ vi);
                temp=crc;
                // Keeps the high byte of the swapped, mixed value and folds its low byte in
                // through the table.
                crc=(ushort)((temp & 0xFF00)^ _crcArray[LowByte(temp)]);

            }
            return crc;
        }





        //-----------------------------   Manage ushort Bytes ---------------------
        private ushort LowByte(ushort Value)
        {
            return (ushort)(Value & 0x00FF);
        }

        private ushort Swap(ushort x)
        {
            return (ushort)((x << 8) | (x >> 8));
        }



        //---------------------------- Manage Buffer--------------------------------------------


        // Private Methods

        private void CRC_CCITT16(ref ushort pdx, ushort data)
        {
            pdx = (ushort)((Swap(pdx)) ^ data);
            pdx =(ushort)(pdx ^ LowByte(pdx) >> 4);
            pdx =(ushort)(pdx ^ (Swap(LowByte(pdx)) << 4) ^ (LowByte(pdx) << 5));
        }

        private void InitCRCArray()
        {
            for (ushort i = 0; i < 256; i++)
            {
                _crcArray[i] = 0;
                CRC_CCITT16(ref _crcArray[i], i);
            }
        }
    }
}
