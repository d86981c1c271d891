// Part of the VALNENO device library (written for this project): byte conversion for the TorteVo
// payloads. Little-endian; bool is one byte; a DateTime is four bytes of whole seconds since
// 1970-01-01 UTC (earlier times as 0) and reads back as local time; strings are UTF-8 without a
// length.
using System;
using System.Buffers.Binary;
using System.Text;

namespace VALNENO.TorteVo.Communication.Helpers
{
    /// <summary>
    /// Reads and writes the payload field types in little-endian order. Each To method reads a
    /// value at a byte index of an array, and each GetBytes returns a new array of the value's
    /// exact size, which Write builds for the numeric types.
    /// </summary>
    public static class TorteVoByteConverter
    {
        /// <summary>
        /// Reading from AsSpan(index) uses only as many bytes as the type needs, and it throws when
        /// fewer are left after index.
        /// </summary>
        public static ushort ToUInt16(this byte[] data, int index) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index));

        public static uint ToUInt32(this byte[] data, int index) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(index));

        public static int ToInt32(this byte[] data, int index) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(index));

        public static float ToSingle(this byte[] data, int index) => BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(index));

        public static double ToDouble(this byte[] data, int index) => BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(index));

        public static bool ToBoolean(this byte[] data, int index) => data[index] != 0;

        /// <summary>
        /// Four bytes of seconds reach at most 4294967295, which falls in the year 2106. The result
        /// is given in this machine's local time zone.
        /// </summary>
        public static DateTime ToDateTime(this byte[] data, int index) => DateTimeOffset.FromUnixTimeSeconds(ToUInt32(data, index)).LocalDateTime;

        public static string GetString(byte[] data) => Encoding.UTF8.GetString(data);

        public static byte[] GetBytes(ushort value) => Write(2, b => BinaryPrimitives.WriteUInt16LittleEndian(b, value));

        public static byte[] GetBytes(uint value) => Write(4, b => BinaryPrimitives.WriteUInt32LittleEndian(b, value));

        public static byte[] GetBytes(int value) => Write(4, b => BinaryPrimitives.WriteInt32LittleEndian(b, value));

        public static byte[] GetBytes(float value) => Write(4, b => BinaryPrimitives.WriteSingleLittleEndian(b, value));

        public static byte[] GetBytes(double value) => Write(8, b => BinaryPrimitives.WriteDoubleLittleEndian(b, value));

        public static byte[] GetBytes(bool value) => new[] { (byte)(value ? 1 : 0) };

        /// <summary>
        /// ToUniversalTime moves the value to UTC first. The cast drops fractions, so 1970-01-01
        /// 00:01:30.9 UTC gives 90. Times before 1970 are clamped to 0.
        /// </summary>
        public static byte[] GetBytes(DateTime value) => GetBytes((uint)Math.Max(0, (value.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds));

        public static byte[] GetBytes(string value) => Encoding.UTF8.GetBytes(value);

        /// <summary>
        /// Allocates exactly length bytes and lets the writer fill them in place.
        /// </summary>
        private static byte[] Write(int length, Action<byte[]> write)
        {
            var bytes = new byte[length];
            write(bytes);
            return bytes;
        }
    }
}
