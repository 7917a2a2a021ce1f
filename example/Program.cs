/*
 * Turns each input line into an action and prints the result, so the protocol class can be tried
 * by hand. Main splits every line into words and hands them to encode or decode; both raise
 * FormatException on unreadable words, and Main catches it so that one bad line prints an error
 * and the loop goes on. Encode builds a new packet for each line. Decode pushes bytes into the
 * receiver that Main owns, so a frame whose bytes are spread over several decode lines still
 * completes.
 */
using System;
using System.Globalization;
using System.Text;

namespace DW_Location
{
    /// <summary>
    /// Reads lines from standard input: "encode ADDRESS CMD [PAYLOAD]" prints a frame as hex bytes,
    /// "decode HEX..." feeds bytes to one receiver kept across lines and prints each frame it completes.
    /// </summary>
    class example_program
    {
        static void Main()
        {
            platform_protocol receiver = new platform_protocol();
            string line;
            while((line = Console.ReadLine()) != null)
            {
                // Empty entries are removed so that repeated spaces do not yield empty words,
                // which would fail the hex parse.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The length checks guard the indexing: encode needs an address and a cmd with
                    // an optional payload, while a bare "decode" yields no bytes and prints
                    // nothing.
                    if(words.Length >= 3 && words[0] == "encode")
                        encode(words);
                    else if(words.Length >= 1 && words[0] == "decode")
                        decode(receiver, words);
                    else
                        Console.WriteLine("error: cannot read the line '" + line + "'");
                }
                catch(FormatException e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        static void encode(string[] words)
        {
            platform_protocol packet = new platform_protocol();
            // Only a lowercase "0x" prefix selects hex, so "0x0102" and "258" give the same
            // address; a value over 65535 fails to parse.
            if(words[1].StartsWith("0x") ? !ushort.TryParse(words[1].Substring(2), NumberStyles.HexNumber, null, out packet.address)
                                         : !ushort.TryParse(words[1], out packet.address))
                throw new FormatException("cannot read the address '" + words[1] + "'");
            // The cmd word is matched case-sensitively against the enum names, for example
            // CMD_READ_NODE_INFO.
            if(!Enum.TryParse(words[2], out platform_protocol.packet_cmd cmd))
                throw new FormatException("cannot read the cmd '" + words[2] + "'");
            packet.cmd = (byte)cmd;
            packet.data = parse_bytes(words, 3);
            // data_size is a byte: a payload over 255 bytes is held at 255 so that to_buffer refuses it.
            packet.data_size = (byte)Math.Min(packet.data.Length, 255);
            // The generator is static, so successive encode lines get successive serial numbers.
            packet.serial_number = platform_protocol.generate_serial_number();

            byte[] buffer = packet.to_buffer();
            if(buffer == null)
                Console.WriteLine("error: the payload is over 110 bytes");
            else
                Console.WriteLine(hex(buffer, buffer.Length));
        }

        static void decode(platform_protocol receiver, string[] words)
        {
            foreach(byte rx_data in parse_bytes(words, 1))
            {
                // After a true return the receiver's fields hold the finished frame, and only the
                // first data_size bytes of data are printed.
                if(receiver.to_packet(rx_data))
                    Console.WriteLine("address 0x" + receiver.address.ToString("X4") + " cmd " + (platform_protocol.packet_cmd)receiver.cmd
                        + " serial " + receiver.serial_number + " ack " + receiver.ack + " data " + hex(receiver.data, receiver.data_size));
            }
        }

        /// <summary>
        /// Each word from index first onward must be bare hex such as "0A"; "0x0A" or a value over
        /// FF throws. If first equals the word count, the result is an empty array.
        /// </summary>
        static byte[] parse_bytes(string[] words, int first)
        {
            byte[] bytes = new byte[words.Length - first];
            for(int i = 0; i < bytes.Length; i++)
            {
                if(!byte.TryParse(words[first + i], NumberStyles.HexNumber, null, out bytes[i]))
                    throw new FormatException("cannot read the hex byte '" + words[first + i] + "'");
            }
            return bytes;
        }

        /// <summary>
        /// Only the first count bytes are printed, so a larger buffer can be passed; {0xA0, 0x0B}
        /// with count 2 gives "A0 0B".
        /// </summary>
        static string hex(byte[] bytes, int count)
        {
            StringBuilder text = new StringBuilder();
            for(int i = 0; i < count; i++)
                text.Append(i == 0 ? "" : " ").Append(bytes[i].ToString("X2"));
            return text.ToString();
        }
    }
}
