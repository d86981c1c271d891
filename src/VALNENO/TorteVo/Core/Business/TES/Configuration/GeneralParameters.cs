/*
 * Converts general device settings to and from a packet with a fixed header followed by
 * variable-length parts. The header holds the version, the ignore-stops time, the stop code prompt
 * flag and delay, the activity prompt flag and the packet delay. After it come a count-prefixed
 * list of 4-byte stop codes, a count-prefixed list of 4-byte activity codes, a length-prefixed
 * machine name and the motion sensor flag. Parsing reads the header by fixed offsets and walks the
 * rest with a running index, so ToByteArray must write the parts in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    [Serializable]
    public class GeneralParameters : BaseConfiguration
    {
        private const byte VersionDataIndex = 0;
        private const byte IgnoreStopDataIndex = 2;
        private const byte EnablePromptDataIndex = 6;
        private const byte DelayPromptDataIndex = 7;
        private const byte ActivityPromptDataIndex = 11;
        private const byte PacketDelayDataIndex = 12;
        /// <summary>
        /// Offsets up to here are fixed; everything from the stop code count onward moves with the
        /// number of codes and the name length.
        /// </summary>
        private const byte StopCodesCapacityDataIndex = 16;
        private const byte StopCodesStartIndex = 17;
        private const byte StopCodeDataLength = 4;
        private const byte ActivityCodeDataLength = 4;

        public GeneralParameters()
        {
            StopCodes = new List<int>();
            ActivityCodes = new List<int>();
        }

        [XmlArrayItem(ElementName = "Id")]
        public List<int> ActivityCodes { get; set; }

        public bool EnableStopCodePrompt { get; set; }

        [XmlAttribute]
        public override byte Id => 1;

        public uint IgnoreStopsShorterThan { get; set; }

        public uint PacketTransmissionDelay { get; set; }

        public bool PromptForActivityCodeOnStartup { get; set; }

        public uint StopCodePromptDelay { get; set; }

        [XmlArrayItem(ElementName = "Id")]
        public List<int> StopCodes { get; set; }

        [XmlAttribute]
        public ushort Version { get; set; }

        /// <summary>
        /// Machine information that is configured
        /// </summary>
        [XmlAttribute]
        public string MachineName { get; set; }

        /// <summary>
        /// Motion sensor enable/disable
        /// </summary>
        [XmlAttribute]
        public bool MotionSensorEnabled { get; set; }

        /// <summary>
        /// Both code lists are replaced rather than appended to, so earlier contents are lost.
        /// </summary>
        public override void FromByteArray(byte[] data)
        {
            Version = TorteVoByteConverter.ToUInt16(data, VersionDataIndex);
            IgnoreStopsShorterThan = TorteVoByteConverter.ToUInt32(data, IgnoreStopDataIndex);
            EnableStopCodePrompt = TorteVoByteConverter.ToBoolean(data, EnablePromptDataIndex);
            StopCodePromptDelay = TorteVoByteConverter.ToUInt32(data, DelayPromptDataIndex);
            PromptForActivityCodeOnStartup = TorteVoByteConverter.ToBoolean(data, ActivityPromptDataIndex);
            PacketTransmissionDelay = TorteVoByteConverter.ToUInt32(data, PacketDelayDataIndex);

            // For example, 2 stop codes take bytes 17 to 24, so the activity code count is read at
            // 25; 1 activity code then fills 26 to 29 and the name length sits at 30.
            int arrayIndex = StopCodesStartIndex;
            byte codeCount = data[StopCodesCapacityDataIndex];
            StopCodes = new List<int>(codeCount);
            for (byte i = 0; i < codeCount; i++)
            {
                StopCodes.Add(TorteVoByteConverter.ToInt32(data, arrayIndex));
                arrayIndex += StopCodeDataLength;
            }

            // arrayIndex now points just past the last stop code, where the activity code count
            // byte sits.
            codeCount = data[arrayIndex];
            ActivityCodes = new List<int>(codeCount);
            arrayIndex++;
            for (byte i = 0; i < codeCount; i++)
            {
                ActivityCodes.Add(TorteVoByteConverter.ToInt32(data, arrayIndex));
                arrayIndex += ActivityCodeDataLength;
            }

            // Continuing the example, a 4-byte name at 31 to 34 puts the motion sensor flag at 35.
            byte machineInfoLength = data[arrayIndex];
            arrayIndex++;
            // Trim removes '\0' characters from both ends, so a name padded with zero bytes comes
            // back without them.
            MachineName = TorteVoByteConverter.GetString(ByteArrayHelper.SubArray(data, arrayIndex, machineInfoLength))
                .Trim('\0');

            arrayIndex += machineInfoLength;
            MotionSensorEnabled = TorteVoByteConverter.ToBoolean(data, arrayIndex);
        }

        public override byte[] ToByteArray()
        {
            return new[]
            {
                TorteVoByteConverter.GetBytes(Version),
                TorteVoByteConverter.GetBytes(IgnoreStopsShorterThan),
                TorteVoByteConverter.GetBytes(EnableStopCodePrompt),
                TorteVoByteConverter.GetBytes(StopCodePromptDelay),
                TorteVoByteConverter.GetBytes(PromptForActivityCodeOnStartup),
                TorteVoByteConverter.GetBytes(PacketTransmissionDelay),
                new[] { (byte) StopCodes.Count },
                ByteArrayHelper.Combine(StopCodes.Select(s => TorteVoByteConverter.GetBytes(s)).ToArray()),
                new[] { (byte) ActivityCodes.Count },
                ByteArrayHelper.Combine(ActivityCodes.Select(a => TorteVoByteConverter.GetBytes(a)).ToArray()),
                new[] { (byte) TorteVoByteConverter.GetBytes(MachineName).Length },
                TorteVoByteConverter.GetBytes(MachineName),
                TorteVoByteConverter.GetBytes(MotionSensorEnabled)
            }.Combine();
        }
    }
}
