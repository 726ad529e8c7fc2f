/*
 * Feeds bytes written in hex to MessageStreamBuffer and checks where it cuts frames, then checks
 * how VersionDataMessage and SetTransferDetailsRequest read their bodies. The cases show a frame
 * as 02 55, a type byte, a one-byte body length and the body. Bytes before a 02 55 pair are
 * skipped, and a frame split over writes waits until its last byte arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyncApp.MessageProcessing;
using SyncApp.MessageProcessing.SyncMessage;
using Xunit;
using TripTrackerUsbStreamEnum = IXVOTO.TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum;

namespace Tests.App
{
    public class MessageParsingTests
    {
        /// <summary>
        /// Drops spaces and turns each pair of hex digits into a byte, so "02 55" gives 0x02, 0x55.
        /// </summary>
        static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        // Writes separated by '|'; the messages expected after each write separated by ',' as type:body.
        [Theory]
        [InlineData("02 55 11 02 AA BB", "11:AABB")]
        [InlineData("02 55 10 00 02 55 11 01 CC", "10:,11:CC")]
        [InlineData("02 55|11 02 AA|BB 02|55 12 00", "||11:AABB|12:")]
        [InlineData("FF 00 02 AA 02 55 01 00|02 02 55 03 01 7F", "01:|03:7F")]
        public void MessageStreamBufferCutsFrames(string writes, string expected)
        {
            var buffer = new MessageStreamBuffer(4096);
            var got = new List<string>();
            foreach (string write in writes.Split('|'))
            {
                byte[] data = Hex(write);
                buffer.Write(data, 0, data.Length);
                var messages = new List<string>();
                // Drains every frame the write completed. A write that completes none adds an
                // empty entry, as in the first two parts of "||11:AABB|12:".
                while (buffer.HasCompleteMessage())
                {
                    byte type;
                    byte[] body;
                    Assert.True(buffer.GetMessage(out type, out body));
                    messages.Add(string.Format("{0:X2}:{1}", type, BitConverter.ToString(body).Replace("-", "")));
                }
                got.Add(string.Join(",", messages));
            }
            Assert.Equal(expected, string.Join("|", got));
        }

        [Fact]
        public void VersionDataMessageReadsTheDevicesAnswer()
        {
            // After the skipped first byte come 16 serial bytes, five one-byte fields, then 00 2A
            // read high byte first as 42: 23 bytes in all.
            byte[] body = Hex("EE 00112233445566778899AABBCCDDEEFF 00 01 01 02 03 00 2A");
            var version = new VersionDataMessage();
            Assert.True(version.IsLengthValid(body.Length - 1));
            Assert.Equal(23, version.FromBuffer(body, 1));
            // Compared with a Guid built from the same 16 bytes, so the check holds whatever byte
            // order Guid(byte[]) applies.
            Assert.Equal(new Guid(Hex("00112233445566778899AABBCCDDEEFF")), version.SerialNumber);
            Assert.Equal(new byte[] { 0, 1, 1, 2, 3 }, new[] { version.ProductId, version.HardwareRevision, version.FirmwareMajorVersion, version.FirmwareMinorVersion, version.ParamVersion });
            Assert.Equal(42, version.AidingDataVersion);
        }

        [Theory]
        [InlineData("01 01 00 01 00 00 48 69", TripTrackerUsbStreamEnum.Data, true, 65536, "Hi")]
        [InlineData("03 00 00 00 01 2C", TripTrackerUsbStreamEnum.Debug, false, 300, null)]
        public void SetTransferDetailsRequestReadsTheServersRequest(string hex, TripTrackerUsbStreamEnum stream, bool toServer, int length, string message)
        {
            // As the cases show, a request is a stream byte, a direction byte, then a four-byte
            // length read high byte first (00 01 00 00 is 65536, 00 00 01 2C is 300). Any
            // remaining bytes are the message, which is null when none remain.
            byte[] body = Hex(hex);
            var req = new SetTransferDetailsRequest();
            Assert.Equal(body.Length, req.FromBuffer(body, 0, body.Length));
            Assert.Equal(stream, req.GetTripTrackerStream());
            Assert.Equal(toServer, req.Direction == SetTransferDetailsRequest.DirectionEnum.ToServer);
            Assert.Equal(length, req.DataLength);
            Assert.Equal(message, req.Message);
        }

        [Fact]
        public void SetTransferDetailsRequestRejectsAnUnknownStream()
        {
            var req = new SetTransferDetailsRequest();
            // FromBuffer accepts stream byte 04; the exception comes only when
            // GetTripTrackerStream maps it, and it must be of type Exception itself.
            req.FromBuffer(Hex("04 00 00 00 00 01"), 0, 6);
            Assert.Throws<Exception>(() => req.GetTripTrackerStream());
        }
    }
}
