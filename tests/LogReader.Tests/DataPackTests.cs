/*
 * Checks DataPack framing. A checksum frame packs as head, length 0x00 0x05, a check byte, payload
 * and a trailing sum. A CRC frame adds a two-byte CRC and a tail after the payload. A receiving
 * DataPack keeps unread bytes between Unpack calls, so one instance is reused across chunks, while
 * each refusal check uses a fresh one.
 */
using LogReader.Models;
using System.Linq;
using System.Text;
using Xunit;

namespace LogReader.Tests
{
    /// <summary>
    /// The frames that TexUSBCDCDevice and the BLE link put around every request and answer.
    /// </summary>
    public class DataPackTests
    {
        private static readonly byte[] Head = { 0xEE, 0x5A };
        private static readonly byte[] Payload = { 0x03, 0x01, 0x02, 0x5D, 0x80 };

        [Fact]
        public void ChecksumFrame_PacksAndUnpacksAcrossChunksAfterGarbage()
        {
            byte[] packet = new DataPack(Head, true).Pack(Payload)!;
            // 0xE3 is the low byte of the payload sum 0x03+0x01+0x02+0x5D+0x80, and byte 4 (0x05)
            // is the length check that the next test alters.
            Assert.Equal(new byte[] { 0xEE, 0x5A, 0x00, 0x05, 0x05, 0x03, 0x01, 0x02, 0x5D, 0x80, 0xE3 }, packet);

            var receiver = new DataPack(Head, true);
            // The leading 0x00, a lone 0xEE not followed by 0x5A, and 0x11 are passed over; only
            // six of the eleven frame bytes have arrived, so nothing comes back yet.
            Assert.Null(receiver.Unpack(new byte[] { 0x00, 0xEE, 0x11 }.Concat(packet.Take(6)).ToArray()));
            Assert.Equal(Payload, receiver.Unpack(packet.Skip(6).ToArray()));

            // A chunk that ends between the two head bytes.
            Assert.Null(receiver.Unpack(packet.Take(1).ToArray()));
            // The buffered 0xEE joins the 0x5A that starts this chunk to complete the head.
            Assert.Equal(Payload, receiver.Unpack(packet.Skip(1).ToArray()));

            // Two frames in one chunk come out one call at a time.
            Assert.Equal(Payload, receiver.Unpack(packet.Concat(packet).ToArray()));
            // Unpack(null) adds nothing and returns the second frame already buffered; the next
            // call finds the buffer empty.
            Assert.Equal(Payload, receiver.Unpack(null));
            Assert.Null(receiver.Unpack(null));
        }

        [Fact]
        public void ChecksumFrame_WithWrongSumOrLengthCheck_IsNotReturned()
        {
            byte[] packet = new DataPack(Head, true).Pack(Payload)!;

            byte[] badSum = (byte[])packet.Clone();
            badSum[^1] ^= 0xFF;
            Assert.Null(new DataPack(Head, true).Unpack(badSum));

            byte[] badLengthCheck = (byte[])packet.Clone();
            // Byte 4 no longer agrees with the length 0x00 0x05, so the frame is refused even
            // though its sum still fits.
            badLengthCheck[4] = 0x06;
            Assert.Null(new DataPack(Head, true).Unpack(badLengthCheck));
        }

        [Fact]
        public void CrcFrame_CarriesModbusCrcBeforeTail_AndRefusesCorruption()
        {
            byte[] tail = { 0x70, 0x77 };
            byte[] payload = Encoding.ASCII.GetBytes("123456789");
            byte[] packet = new DataPack(Head, tail, true).Pack(payload)!;
            // After head, length and check byte come the payload, then the CRC-16/MODBUS check
            // value 0x4B37 of "123456789" high byte first, then the tail 0x70 0x77.
            Assert.Equal(new byte[] { 0x4B, 0x37, 0x70, 0x77 }, packet.Skip(5 + payload.Length).ToArray());
            Assert.Equal(payload, new DataPack(Head, tail, true).Unpack(packet));

            byte[] badCrc = (byte[])packet.Clone();
            // One bit flipped in the first CRC byte.
            badCrc[5 + payload.Length] ^= 0x01;
            Assert.Null(new DataPack(Head, tail, true).Unpack(badCrc));

            byte[] badTail = (byte[])packet.Clone();
            // Payload and CRC stay intact; only the tail no longer matches.
            badTail[^1] = 0x00;
            Assert.Null(new DataPack(Head, tail, true).Unpack(badTail));
        }
    }
}
