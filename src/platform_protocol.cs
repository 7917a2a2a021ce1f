/*
 * Builds and parses framed packets for a byte-stream link. A frame is a start code, a two-byte
 * address, command, serial number, ack, length, payload, a CRC16 and an end code. to_buffer turns
 * the public fields into one frame. to_packet takes received bytes one at a time, keeping its
 * place in rx_index and rx_buffer between calls, and fills the public fields only once a whole
 * valid frame has arrived. generate_serial_number gives a rolling sequence number from a counter
 * shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DW_Location
{
    class platform_protocol
    {
        public enum packet_cmd : byte
        {
	        CMD_ALIVE = 0,
	        CMD_REQ_LOCATION = 1,
            CMD_AUTO_UPLOAD_LOCATION = 2,

	        CMD_REBOOT = 3,
	        CMD_WRITE_TERMINAL = 4,
	        CMD_RESET_PARAM = 5,

	        CMD_WRITE_NODE_INFO = 6,
	        CMD_READ_NODE_INFO = 7,
	        CMD_WRITE_AUTO_TIME = 8,
	        CMD_READ_AUTO_TIME = 9,

	        CMD_WRITE_ANCHOR_COORDS = 10,
	        CMD_READ_ANCHOR_COORDS = 11,
	        CMD_WRITE_TYPE = 12,
	        CMD_READ_TYPE = 13,

	        CMD_WRITE_CHANNEL = 14,
	        CMD_READ_CHANNEL = 15,
	        CMD_WRITE_TAG_MODE = 16,
	        CMD_READ_TAG_MODE = 17,

	        CMD_WRITE_ADDRESS = 18,
	        CMD_READ_ADDRESS = 19,
	        CMD_WRITE_DATA_RATE = 20,
	        CMD_READ_DATA_RATE = 21,
	        CMD_WRITE_SCAN_PARAMS = 22,
	        CMD_READ_SCAN_PARAMS = 23,

	        CMD_WRITE_FIRMWARE = 128,
	        CMD_ERASE_FLASH = 129,
	        CMD_JUMP_APP = 130,
	        CMD_JUMP_BL = 131,
        };
        const byte packet_start_code = 0x5A;
	    const byte packet_end_code = 0xCA;
        /// <summary>
        /// Caps the payload so a whole frame (at most 120 bytes) fits in the 256-byte receive
        /// buffer.
        /// </summary>
        const int max_data_size = 110;

	    public ushort address;
        public byte cmd;
        public byte serial_number;
        public byte ack = 0;
	    public byte data_size = 0;
	    public byte[] data = null;

        int rx_index = 0;
	    byte[]	rx_buffer = new byte[256];
	    static byte sn = 0;

	    public byte[] to_buffer()
	    {
            int i = 0;
            if(data_size > max_data_size)  return null;

            // Ten bytes of framing: start, two address bytes, cmd, serial_number, ack, data_size,
            // two CRC bytes and end; a 4-byte payload gives a 14-byte frame.
            byte[] buffer = new byte[data_size + 10];

            buffer[i++] = packet_start_code;
            byte[] array = BitConverter.GetBytes(address);
            buffer[i++] = array[1];
            buffer[i++] = array[0];
            buffer[i++] = cmd;
            buffer[i++] = serial_number;
            buffer[i++] = ack;
            buffer[i++] = data_size;

            if(data != null)
            {
                // data.Length must equal data_size, or the CRC and end code land where the
                // receiver does not expect them.
                data.CopyTo(buffer, i);
                i += data.Length;
            }

            // The CRC starts at 0xFFFF, covers every byte from the start code to the end of the
            // payload, and is written with array[1] first, like the address.
            array = BitConverter.GetBytes(crc16.get_crc16(buffer, i, 0xFFFF));
            buffer[i++] = array[1];
            buffer[i++] = array[0];

		    buffer[i++] = packet_end_code;
		    return buffer;
	    }

	    /// <summary>
	    /// Returns true only on the byte that completes a frame whose end code and CRC both match;
	    /// every other byte returns false.
	    /// </summary>
	    public bool	to_packet(byte rx_data)
	    {
            rx_buffer[rx_index] = rx_data;
            if(rx_index == 0)
            {
                // Bytes are dropped until a start code shows up, which lets the parser resync
                // after noise.
                if(rx_buffer[rx_index] != packet_start_code)
                    rx_index = 0;
                else
                    rx_index++;
            }
            else if(rx_index == 6)
            {
                // The length byte sits at index 6; an oversized value throws the partial frame
                // away.
                data_size = rx_buffer[rx_index];
                rx_index++;
                if(data_size > max_data_size)
                {
                    data_size = 0;
                    rx_index = 0;
                }
            }
            else if(rx_index == data_size + 9)
            {
                // With data_size 4 the payload fills indexes 7 to 10, the CRC 11 and 12, and the
                // end code 13 (data_size + 9).
                if(rx_buffer[rx_index] != packet_end_code)
                {
                    rx_index = 0;
                    return false;
                }
                rx_index++;
                if(rx_index == data_size + 10)
                {
                    // Checks the same span as to_buffer, data_size + 7 bytes, against the stored
                    // CRC, whose high byte comes first.
                    byte[] array = BitConverter.GetBytes(crc16.get_crc16(rx_buffer, rx_index - 3, 0xFFFF));
                    if(array[0] != rx_buffer[rx_index - 2] || array[1] != rx_buffer[rx_index - 3])
                    {
                        rx_index = 0;
                        return false;
                    }
                    byte[] t_address = new byte[2];

                    // The address bytes are swapped back into order before conversion.
                    t_address[0] = rx_buffer[2];
                    t_address[1] = rx_buffer[1];
                    address =  BitConverter.ToUInt16(t_address, 0);
                    cmd = rx_buffer[3];
                    serial_number = rx_buffer[4];
                    ack = rx_buffer[5];
                    if(data_size > 0)
                    {
                        data = new byte[data_size];
                        Buffer.BlockCopy(rx_buffer, 7, data, 0, data_size);
                    }
                    rx_index = 0;

                    return true;   
                }
            }
            else
            {
                rx_index++;
                // Stops the index from running past the longest legal frame.
                if(rx_index > max_data_size + 9)
                    rx_index = 0;
            }
		    return false;
	    }

	    public static byte generate_serial_number()
	    {
		    // Counts 1 to 254 and then wraps to 1, so 0 is never returned.
		    if((++sn) > 0xFE)
		    {
			    sn = 1;
		    }
		    return sn;
	    }
    }
}
