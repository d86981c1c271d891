/*
 * Holds one engine data recording setting and packs it into a fixed 11-byte record: id, enabled
 * flag, recording mode, a 4-byte time between recordings and a 4-byte value change threshold. The
 * offsets read in FromByteArray and the field order written in ToByteArray describe the same
 * layout and must change together.
 */
using System;
using System.Xml.Serialization;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;
using VALNENO.TorteVo.Core.Enums.TES;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    [Serializable]
    public class EngineDataItem : IByteArraySerializer
    {
        /// <summary>
        /// EngineDataRecordingParameters uses this to slice records out of its packet, so it must
        /// equal the sum of the field sizes: 1 + 1 + 1 + 4 + 4.
        /// </summary>
        public static readonly ushort DataLength = 11;

        private const ushort IdDataIndex = 0;
        private const ushort EnabledDataIndex = 1;
        private const ushort RecordingModeDataIndex = 2;
        private const ushort TimeBetweenRecDataIndex = 3;
        private const ushort ValueChangeDataIndex = 7;

        /// <summary>
        /// Defaults to time-based recording; FromByteArray overwrites the mode with the packet's
        /// value.
        /// </summary>
        public EngineDataItem() : this(EngineDataItemRecordingMode.Time)
        {
        }

        public EngineDataItem(EngineDataItemRecordingMode mode)
        {
            RecordingMode = mode;
        }

        public bool Enabled { get; set; }

        [XmlAttribute]
        public byte Id { get; set; }

        public EngineDataItemRecordingMode RecordingMode { get; set; }

        public uint TimeBetweenRecordings { get; set; }

        public float ValueChangeThreshold { get; set; }

        public void FromByteArray(byte[] data)
        {
            Id = data[IdDataIndex];
            Enabled = TorteVoByteConverter.ToBoolean(data, EnabledDataIndex);
            // The byte is cast with no check, so a value with no matching enum member is kept as
            // its raw number.
            RecordingMode = (EngineDataItemRecordingMode) data[RecordingModeDataIndex];
            TimeBetweenRecordings = TorteVoByteConverter.ToUInt32(data, TimeBetweenRecDataIndex);
            ValueChangeThreshold = TorteVoByteConverter.ToSingle(data, ValueChangeDataIndex);
        }

        public byte[] ToByteArray()
        {
            return new[]
            {
                new[] { Id },
                TorteVoByteConverter.GetBytes(Enabled),
                new[] { (byte) RecordingMode },
                TorteVoByteConverter.GetBytes(TimeBetweenRecordings),
                TorteVoByteConverter.GetBytes(ValueChangeThreshold)
            }.Combine();
        }
    }
}
