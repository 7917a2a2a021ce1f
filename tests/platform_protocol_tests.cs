/*
 * Checks both directions of the framing against one known frame. A packet with fixed fields must
 * serialise to exactly that byte array. A fresh receiver fed those bytes one at a time must report
 * completion only on the last byte and then expose the same fields. After noise and a corrupted
 * copy of the frame, the receiver must still lock onto the clean frame. The serial number
 * generator is checked for its wrap-around.
 */
using System.Collections.Generic;
using Xunit;

namespace DW_Location
{
    public class platform_protocol_tests
    {
        // Address 0x0102, CMD_READ_NODE_INFO, serial number 5, ack 1, payload A0 0B, CRC 0x832A.
        static readonly byte[] frame = { 0x5A, 0x01, 0x02, 0x07, 0x05, 0x01, 0x02, 0xA0, 0x0B, 0x83, 0x2A, 0xCA };

        // Feeds a fresh receiver one byte at a time: only the last byte completes a frame, and it is
        // the frame above.
        static void assert_decodes_on_last_byte(IList<byte> received)
        {
            // A new receiver is used for each call, so no partial frame is carried over from an
            // earlier check.
            platform_protocol receiver = new platform_protocol();
            for(int i = 0; i < received.Count; i++)
                Assert.Equal(i == received.Count - 1, receiver.to_packet(received[i]));
            Assert.Equal(0x0102, receiver.address);
            Assert.Equal((byte)platform_protocol.packet_cmd.CMD_READ_NODE_INFO, receiver.cmd);
            Assert.Equal(5, receiver.serial_number);
            Assert.Equal(1, receiver.ack);
            Assert.Equal(2, receiver.data_size);
            Assert.Equal(new byte[] { 0xA0, 0x0B }, receiver.data);
        }

        [Fact]
        public void to_buffer_gives_the_frame_or_null_over_110_bytes()
        {
            platform_protocol packet = new platform_protocol();
            packet.address = 0x0102;
            packet.cmd = (byte)platform_protocol.packet_cmd.CMD_READ_NODE_INFO;
            packet.serial_number = 5;
            packet.ack = 1;
            packet.data_size = 2;
            packet.data = new byte[] { 0xA0, 0x0B };
            Assert.Equal(frame, packet.to_buffer());

            // 111 is the smallest size above the 110-byte limit.
            packet.data_size = 111;
            packet.data = new byte[111];
            Assert.Null(packet.to_buffer());
        }

        [Fact]
        public void to_packet_decodes_a_frame_on_its_last_byte()
        {
            assert_decodes_on_last_byte(frame);
        }

        [Theory]
        [InlineData(6, 111)]    // data_size over 110
        [InlineData(9, 0x84)]   // a changed CRC byte
        [InlineData(11, 0xCB)]  // a wrong end marker
        public void to_packet_skips_noise_drops_a_bad_frame_and_decodes_the_next(int index, byte value)
        {
            // The shared static frame is cloned so that the corruption does not leak into other
            // tests.
            byte[] bad = (byte[])frame.Clone();
            bad[index] = value;
            // The noise includes 0xCA, the end marker value, so that a stray end byte does not
            // complete a frame.
            List<byte> received = new List<byte> { 0x00, 0xCA, 0xFF };
            received.AddRange(bad);
            received.AddRange(frame);
            assert_decodes_on_last_byte(received);
        }

        [Fact]
        public void generate_serial_number_cycles_1_to_254()
        {
            byte previous = platform_protocol.generate_serial_number();
            // 300 calls exceed the 254-value cycle, so the wrap is reached at least once, whatever
            // state the static counter had before.
            for(int i = 0; i < 300; i++)
            {
                byte next = platform_protocol.generate_serial_number();
                // 254 is followed by 1, so 0 and 255 are never produced.
                Assert.Equal(previous == 254 ? 1 : previous + 1, next);
                previous = next;
            }
        }
    }
}
