/*
 * Packs a distance and a time span into an eight-byte record, with the float distance at byte 0
 * and whole seconds as an unsigned integer at byte 4, and reads it back in the same layout.
 */
using System;
using VALNENO.TorteVo.Communication.Helpers;
using System.Text;

namespace VALNENO.TorteVo.Communication.Data
{
    public class GpsRecordData : IByteArraySerializer
    {
        public GpsRecordData()
        {
        }

        public GpsRecordData(float distance, TimeSpan time)
        {
            Distance = distance;
            Time = time;
        }

        private const ushort DistanceDataIndex = 0;
        /// <summary>
        /// Offset 4 leaves room for the four-byte float Distance, which is written first.
        /// </summary>
        private const ushort TimeBetweenPointsDataIndex = 4;

        public float Distance { get; set; }

        public TimeSpan Time { get; set; }

        #region Serializer

        public void FromByteArray(byte[] data)
        {
            var distance = data.ToSingle(DistanceDataIndex);
            var time = data.ToUInt32(TimeBetweenPointsDataIndex);

            Distance = distance;
            Time = TimeSpan.FromSeconds(time);
        }

        public byte[] ToByteArray()
        {
            // Convert.ToUInt32 rounds to the nearest second, so 90.6 s becomes 91, and a negative
            // Time throws OverflowException.
            return ByteArrayHelper.Combine(
                TorteVoByteConverter.GetBytes(Distance),
                TorteVoByteConverter.GetBytes(Convert.ToUInt32(Time.TotalSeconds)));
        }

        #endregion Serializer
    }
}
