/*
 * Holds one message with its direction, type byte and body, and renders it as text.
 */
using System;

namespace SyncApp.MessageProcessing
{
    public class MessageDetail
    {
        public enum MessageDirection
        {
            ToServer,
            ToDevice
        }

        public MessageDirection Direction { get; set; }
        public byte MessageType { get; set; }
        public byte[] Body { get; set; }

        public override string ToString()
        {
            // A null body prints as length 0 with empty brackets, and type 5 with body {1, 171}
            // gives "type=0x05 length=2 [01 AB]".
            return string.Format("{0} type=0x{1:X2} length={2} [{3}]", Direction, MessageType,
                Body == null ? 0 : Body.Length, Body == null ? "" : BitConverter.ToString(Body).Replace('-', ' '));
        }
    }
}
