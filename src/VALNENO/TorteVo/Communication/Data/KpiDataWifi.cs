// Part of the VALNENO device library (written for this project): the device's KPI counters.
// Record, 62 bytes: UtilisationPercent u8 @0; LogginTimeSec @1, WorkingTimeSec @5, RecorderTimeSec
// @9, RollingTimerSec @13, EngineTimeSec @17 (u32 seconds); GpsFiltred @21 (29-byte GPS point);
// DistanceOffKMeters f32 @50 (km), Fuel f32 @54 (L), FuelRate f32 @58 (L/h).
using VALNENO.Lib.GIS;
using VALNENO.TorteVo.Communication.Helpers;
using VALNENO.TorteVo.Core.Extensions;

namespace VALNENO.TorteVo.Communication.Data
{
    /// <summary>
    /// Holds one KPI record and converts it to and from its fixed 62-byte little-endian layout.
    /// FromByteArray reads each field at its fixed offset through TorteVoByteConverter, and
    /// ToByteArray joins the fields in the same order, so a record written and read back gives the
    /// same values. The fields after the GPS point depend on that point's form being 29 bytes: 21 +
    /// 29 = 50.
    /// </summary>
    public class KpiDataWifi : IByteArraySerializer
    {
        public byte UtilisationPercent { get; set; }

        public uint LogginTimeSec { get; set; }

        public uint WorkingTimeSec { get; set; }

        public uint RecorderTimeSec { get; set; }

        public uint RollingTimerSec { get; set; }

        public uint EngineTimeSec { get; set; }

        public GPSPoint GpsFiltred { get; set; } = new GPSPoint();

        public float DistanceOffKMeters { get; set; }

        public float Fuel { get; set; }

        public float FuelRate { get; set; }

        /// <summary>
        /// Expects at least 62 bytes, and a shorter array throws when a read runs past its end.
        /// InformationData hands each record its own slice, so offsets start at 0.
        /// </summary>
        public void FromByteArray(byte[] data)
        {
            UtilisationPercent = data[0];
            LogginTimeSec = data.ToUInt32(1);
            WorkingTimeSec = data.ToUInt32(5);
            RecorderTimeSec = data.ToUInt32(9);
            RollingTimerSec = data.ToUInt32(13);
            EngineTimeSec = data.ToUInt32(17);
            // A new point is filled here rather than the old one, so a GPSPoint taken from an
            // earlier read keeps its values.
            GpsFiltred = new GPSPoint();
            GpsFiltred.FromByteArray(ByteArrayHelper.SubArray(data, 21, GpsPointExtension.DataLength));
            DistanceOffKMeters = data.ToSingle(50);
            Fuel = data.ToSingle(54);
            FuelRate = data.ToSingle(58);
        }

        public byte[] ToByteArray()
        {
            return new[]
            {
                new[] { UtilisationPercent },
                TorteVoByteConverter.GetBytes(LogginTimeSec),
                TorteVoByteConverter.GetBytes(WorkingTimeSec),
                TorteVoByteConverter.GetBytes(RecorderTimeSec),
                TorteVoByteConverter.GetBytes(RollingTimerSec),
                TorteVoByteConverter.GetBytes(EngineTimeSec),
                GpsFiltred.ToByteArray(),
                TorteVoByteConverter.GetBytes(DistanceOffKMeters),
                TorteVoByteConverter.GetBytes(Fuel),
                TorteVoByteConverter.GetBytes(FuelRate)
            }.Combine();
        }
    }
}
