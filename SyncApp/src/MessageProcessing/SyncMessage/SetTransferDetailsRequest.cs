/*
 * Decodes a transfer-details request from a received byte buffer and maps its stream type onto the
 * USB stream enum of the trip tracker device. A caller first fills the object with FromBuffer,
 * which reads the stream type, the direction, a data length and an optional trailing message, and
 * can then ask GetTripTrackerStream for the matching device stream.
 */
using System;
using IXVOTO;
using TripTrackerUsbStreamEnum = IXVOTO.TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum;

namespace SyncApp.MessageProcessing.SyncMessage
{
    class SetTransferDetailsRequest
    {
        public enum DirectionEnum
        {
            FromServer = 0x00,
            ToServer = 0x01
        }

        public enum StreamTypeEnum : byte
        {
            Data = 1,
            Reserved = 2,
            Debug = 3
        }

        public StreamTypeEnum StreamType { get; set; }
        /// <summary>
        /// Cast from a single byte with no range check, so any byte other than 0x00 or 0x01 is kept
        /// as an undefined enum value.
        /// </summary>
        public DirectionEnum Direction { get; set; }
        public int DataLength { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Returns the bytes consumed; when messageLength does not reach past the header, Message
        /// is left unchanged and only the header's length is returned.
        /// </summary>
        public int FromBuffer(byte[] buffer, int offset, int messageLength)
        {
            int o = offset;
            StreamType = (StreamTypeEnum)ByteUtils.ReadByte(buffer, ref o);
            Direction = (DirectionEnum)ByteUtils.ReadByte(buffer, ref o);
            DataLength = ByteUtils.ReadInt(buffer, ref o);

            // The string takes whatever messageLength has left after the header, so a longer
            // message simply means a longer Message.
            if (o - offset < messageLength)     // if theres message data, read it.
                Message = ByteUtils.ReadString(buffer, ref o, messageLength - (o - offset));

            return o - offset;
        }

        internal TripTrackerUsbStreamEnum GetTripTrackerStream()
        {
            switch (StreamType)
            {
                case StreamTypeEnum.Data:
                    return TripTrackerUsbStreamEnum.Data;
                case StreamTypeEnum.Reserved:
                    return TripTrackerUsbStreamEnum.Reserved;
                case StreamTypeEnum.Debug:
                    return TripTrackerUsbStreamEnum.Debug;
                default:
                    // The earlier byte cast accepts any value, so a stream type such as 0 or 4
                    // first fails here rather than in FromBuffer.
                    throw new Exception("Unrecognized StreamType type.");
            }
        }
    }
}
