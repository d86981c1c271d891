/*
 * Converts a GPS point to and from a fixed 29-byte record through TorteVoByteConverter, in the
 * order longitude, latitude, altitude, time tag, NMEA flag. GpsPositionStateInfo uses DataLength
 * to cut point records out of its larger block.
 */
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;
using VALNENO.Lib.GIS;
using Newtonsoft.Json;
using System.Text;

namespace VALNENO.TorteVo.Core.Extensions
{
    public static class GpsPointExtension
    {
        public const byte DataLength = 29;

        /// <summary>
        /// The offsets reserve 8 bytes each for X, Y and Z, 4 for the time tag and 1 for the flag.
        /// The flag therefore sits at byte 28, and the record ends at DataLength 29.
        /// </summary>
        private const byte LongitudeDataIndex = 0;
        private const byte LatitudeDataIndex = LongitudeDataIndex + 8;
        private const byte AltitudeDataIndex = LatitudeDataIndex + 8;
        private const byte GpsTimeTagDataIndex = AltitudeDataIndex + 8;
        private const byte NmeaDataIndex = GpsTimeTagDataIndex + 4;

        /// <summary>
        /// Overwrites the point's fields in place, reading at offsets counted from index 0 of data.
        /// Callers must therefore pass an array already cut to this point's slice.
        /// </summary>
        public static void FromByteArray(this GPSPoint point, byte[] data)
        {
            point.X = TorteVoByteConverter.ToDouble(data, LongitudeDataIndex);
            point.Y = TorteVoByteConverter.ToDouble(data, LatitudeDataIndex);
            point.Z = TorteVoByteConverter.ToDouble(data, AltitudeDataIndex);
            point.TimeTag = TorteVoByteConverter.ToDateTime(data, GpsTimeTagDataIndex);
            point.IsNMEAFormat = TorteVoByteConverter.ToBoolean(data, NmeaDataIndex);
        }

        /// <summary>
        /// Concatenates the fields in the order FromByteArray reads them, so the two methods share
        /// one layout.
        /// </summary>
        public static byte[] ToByteArray(this GPSPoint point)
        {
            return ByteArrayHelper.Combine(
                TorteVoByteConverter.GetBytes(point.X),
                TorteVoByteConverter.GetBytes(point.Y),
                TorteVoByteConverter.GetBytes(point.Z),
                TorteVoByteConverter.GetBytes(point.TimeTag),
                TorteVoByteConverter.GetBytes(point.IsNMEAFormat));
        }
    }
}
