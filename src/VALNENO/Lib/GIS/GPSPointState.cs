// Part of the VALNENO device library (written for this project): the GPS receiver's state for one
// point. 20 bytes, little-endian: DGPS_Age f32 @0 (s), HDOP f32 @4, PrecisionRadius f64 @8 (m),
// SatelliteCount u16 @16, Status u16 @18 (0 no fix, 1 fix, 2 differential fix).
using System;
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.Lib.GIS
{
    [Serializable]
    public class GPSPointState
    {
        public float DGPS_Age { get; set; }

        public float HDOP { get; set; }

        public double PrecisionRadius { get; set; }

        public ushort SatelliteCount { get; set; }

        public ushort Status { get; set; }

        public void FromByteArray(byte[] data)
        {
            DGPS_Age = data.ToSingle(0);
            HDOP = data.ToSingle(4);
            PrecisionRadius = data.ToDouble(8);
            SatelliteCount = data.ToUInt16(16);
            Status = data.ToUInt16(18);
        }

        public byte[] ToByteArray()
        {
            return new[]
            {
                TorteVoByteConverter.GetBytes(DGPS_Age),
                TorteVoByteConverter.GetBytes(HDOP),
                TorteVoByteConverter.GetBytes(PrecisionRadius),
                TorteVoByteConverter.GetBytes(SatelliteCount),
                TorteVoByteConverter.GetBytes(Status)
            }.Combine();
        }
    }
}
