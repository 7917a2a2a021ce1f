namespace DW_Location
{
    // CRC-16/CCITT-FALSE: polynomial 0x1021, most significant bit first, no reflection, no final XOR.
    class crc16
    {
        public static ushort get_crc16(byte[] buffer, int length, ushort crc)
        {
            for(int i = 0; i < length; i++)
            {
                crc ^= (ushort)(buffer[i] << 8);
                for(int bit = 0; bit < 8; bit++)
                {
                    if((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc <<= 1;
                }
            }
            return crc;
        }
    }
}
