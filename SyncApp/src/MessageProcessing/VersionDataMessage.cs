/*
 * Decodes a device's fixed-layout version record: a 16-byte serial number, five single-byte fields
 * and a 16-bit aiding-data version. It also checks a record's length and renders it as readable
 * text.
 */
using System;

namespace SyncApp.MessageProcessing
{
    public class VersionDataMessage
    {
        public Guid SerialNumber { get; set; }
        public byte[] SerialNumberData { get; set; }
        public byte ProductId { get; set; }
        public byte HardwareRevision { get; set; }
        public byte FirmwareMajorVersion { get; set; }
        public byte FirmwareMinorVersion { get; set; }
        public byte ParamVersion { get; set; }
        public UInt16 AidingDataVersion { get; set; }

        /// <summary>
        /// Fields are read strictly in wire order, each read advancing o; the count returned is the
        /// record's size.
        /// </summary>
        public int FromBuffer(byte[] buffer, int offset)
        {
            int o = offset;
            SerialNumberData = ByteUtils.ReadData(buffer, ref o, 16);
            // Guid(byte[]) requires exactly 16 bytes, and the raw bytes are also kept in
            // SerialNumberData.
            SerialNumber = new Guid(SerialNumberData);
            ProductId = ByteUtils.ReadByte(buffer, ref o);
            HardwareRevision = ByteUtils.ReadByte(buffer, ref o);
            FirmwareMajorVersion = ByteUtils.ReadByte(buffer, ref o);
            FirmwareMinorVersion = ByteUtils.ReadByte(buffer, ref o);
            ParamVersion = ByteUtils.ReadByte(buffer, ref o);
            AidingDataVersion = ByteUtils.ReadUShort(buffer, ref o);

            return o - offset;
        }

        /// <summary>
        /// 23 equals 16 serial bytes plus five single bytes plus the two bytes of a UInt16;
        /// FromBuffer does not call this, so a length check has to happen before decoding.
        /// </summary>
        public bool IsLengthValid(int length)
        {
            return length == 23;
        }

        public override string ToString()
        {
            // Product id and hardware revision share one line joined by a dot, and
            // AidingDataVersion prints as four hex digits, e.g. 258 becomes 0x0102.
            return string.Format("Serial:\t{0}\r\nProduct Id:\t{1}.{2}\r\nFirmware:\t{3}.{4}\r\nParamVersion:\t{5}\r\nAidingData:\t0x{6:X4}",
                SerialNumber, ProductId, HardwareRevision, FirmwareMajorVersion, FirmwareMinorVersion, ParamVersion, AidingDataVersion);
        }
    }
}
