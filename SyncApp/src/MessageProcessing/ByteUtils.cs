/*
 * Each reader takes the buffer and a cursor passed by ref, so a body is parsed by calling them in
 * field order with one offset variable that ends just past the last field read.
 */
using System;
using System.Text;

namespace SyncApp.MessageProcessing
{
    /// <summary>
    /// Reads fields from message bodies and moves offset past them. Numbers are big-endian, as the
    /// length in the server link's frames.
    /// </summary>
    public static class ByteUtils
    {
        public static byte[] ReadData(byte[] buffer, ref int offset, int length)
        {
            // Array.Copy throws ArgumentException when length runs past the end of buffer, and
            // offset is then left unchanged.
            byte[] data = new byte[length];
            Array.Copy(buffer, offset, data, 0, length);
            offset += length;
            return data;
        }

        public static byte ReadByte(byte[] buffer, ref int offset)
        {
            return buffer[offset++];
        }

        public static ushort ReadUShort(byte[] buffer, ref int offset)
        {
            // Operands are evaluated left to right, so the first byte read is the high one: bytes
            // 12 34 give 0x1234.
            return (ushort)((ReadByte(buffer, ref offset) << 8) | ReadByte(buffer, ref offset));
        }

        public static int ReadInt(byte[] buffer, ref int offset)
        {
            // A high half of 0x8000 or more sets the sign bit: FF FF FF FE reads as -2.
            return (ReadUShort(buffer, ref offset) << 16) | ReadUShort(buffer, ref offset);
        }

        public static string ReadString(byte[] buffer, ref int offset, int length)
        {
            string s = Encoding.UTF8.GetString(buffer, offset, length);
            offset += length;
            return s;
        }
    }
}
