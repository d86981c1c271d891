/*
 * Converts the GPS recording settings to and from a fixed-layout packet with no variable parts.
 * Flags take one byte each, the distance, speed and threshold values are 4-byte floats, and the
 * elapsed times are 4-byte unsigned integers, all at the constant offsets below. ToByteArray
 * writes the fields in offset order with nothing between them, so the offsets and the write order
 * describe one layout and must change together.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    [Serializable]
    public class GpsRecordingParameters : BaseConfiguration
    {
        /// <summary>
        /// Layout: version 0-1, recording flag 2, distance flag 3, distance 4-7, time flag 8,
        /// elapsed time 9-12, high precision flag 13, max speed 14-17, speed flag 18, variation
        /// flag 19, variation threshold 20-23, time-based speed flag 24, speed time 25-28.
        /// </summary>
        private const byte VersionDataIndex = 0;
        private const byte EnableRecordingIndex = 2;
        private const byte EnableDistanceRecIndex = 3;
        private const byte DistanceBetweenRecIndex = 4;
        private const byte EnabledTimeRecIndex = 8;
        private const byte ElapsedTimeRecIndex = 9;
        private const byte EnabledHighPrecisionIndex = 13;
        private const byte MaxSpeedIndex = 14;
        private const byte EnableSpeedRecIndex = 18;
        private const byte EnableVarSpeedIndex = 19;
        private const byte SpeedVarThresholdIndex = 20;
        private const byte EnableTimeBasedSpeedRecIndex = 24;
        private const byte TimeBetweenSpeedRecIndex = 25;

        [XmlAttribute]
        public override byte Id => 3;

        public float DistanceBetweenRecordings { get; set; }

        public uint ElapsedTimeBetweenRecordings { get; set; }

        public uint ElapsedTimeBetweenSpeedRecordings { get; set; }

        public bool EnableDistanceBasedRecording { get; set; }

        public bool EnabledSpeedRecording { get; set; }

        public bool EnableHighPrecision { get; set; }

        public bool EnableRecording { get; set; }

        public bool EnableTimeBasedRecording { get; set; }

        public bool EnableTimeBasedSpeedRecording { get; set; }

        public bool EnableVariationBasedSpeedRecording { get; set; }

        public float SpeedVariationThreshold { get; set; }

        public float VehicleMaxSpeed { get; set; }

        [XmlAttribute]
        public ushort Version { get; set; }

        /// <summary>
        /// Each field is read at its fixed offset, independent of the others, so the packet must
        /// hold at least 29 bytes to reach the last one.
        /// </summary>
        public override void FromByteArray(byte[] data)
        {
            Version = TorteVoByteConverter.ToUInt16(data, VersionDataIndex);
            EnableRecording = TorteVoByteConverter.ToBoolean(data, EnableRecordingIndex);
            EnableDistanceBasedRecording = TorteVoByteConverter.ToBoolean(data, EnableDistanceRecIndex);
            DistanceBetweenRecordings = TorteVoByteConverter.ToSingle(data, DistanceBetweenRecIndex);
            EnableTimeBasedRecording = TorteVoByteConverter.ToBoolean(data, EnabledTimeRecIndex);
            ElapsedTimeBetweenRecordings = TorteVoByteConverter.ToUInt32(data, ElapsedTimeRecIndex);
            EnableHighPrecision = TorteVoByteConverter.ToBoolean(data, EnabledHighPrecisionIndex);
            VehicleMaxSpeed = TorteVoByteConverter.ToSingle(data, MaxSpeedIndex);
            EnabledSpeedRecording = TorteVoByteConverter.ToBoolean(data, EnableSpeedRecIndex);
            EnableVariationBasedSpeedRecording = TorteVoByteConverter.ToBoolean(data, EnableVarSpeedIndex);
            SpeedVariationThreshold = TorteVoByteConverter.ToSingle(data, SpeedVarThresholdIndex);
            EnableTimeBasedSpeedRecording = TorteVoByteConverter.ToBoolean(data, EnableTimeBasedSpeedRecIndex);
            ElapsedTimeBetweenSpeedRecordings = TorteVoByteConverter.ToUInt32(data, TimeBetweenSpeedRecIndex);
        }

        /// <summary>
        /// This list order is the wire order; moving an entry shifts every later field away from
        /// the offsets FromByteArray reads.
        /// </summary>
        public override byte[] ToByteArray()
        {
            return new[]
            {
                TorteVoByteConverter.GetBytes(Version),
                TorteVoByteConverter.GetBytes(EnableRecording),
                TorteVoByteConverter.GetBytes(EnableDistanceBasedRecording),
                TorteVoByteConverter.GetBytes(DistanceBetweenRecordings),
                TorteVoByteConverter.GetBytes(EnableTimeBasedRecording),
                TorteVoByteConverter.GetBytes(ElapsedTimeBetweenRecordings),
                TorteVoByteConverter.GetBytes(EnableHighPrecision),
                TorteVoByteConverter.GetBytes(VehicleMaxSpeed),
                TorteVoByteConverter.GetBytes(EnabledSpeedRecording),
                TorteVoByteConverter.GetBytes(EnableVariationBasedSpeedRecording),
                TorteVoByteConverter.GetBytes(SpeedVariationThreshold),
                TorteVoByteConverter.GetBytes(EnableTimeBasedSpeedRecording),
                TorteVoByteConverter.GetBytes(ElapsedTimeBetweenSpeedRecordings)
            }.Combine();
        }
    }
}
