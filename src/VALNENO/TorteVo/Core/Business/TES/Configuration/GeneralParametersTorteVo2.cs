/*
 * Converts general settings in a form where each stop and activity code carries a name. The header
 * matches GeneralParameters byte for byte, but each list entry is a CodesInfo with a 4-byte code,
 * a one-byte name length and the name bytes. Entries differ in length, so parsing walks both lists
 * with a running index and reads each name length before taking the name. ToByteArray delegates
 * each entry to CodesInfo.ToByteArray, so that method's output must follow this entry layout for a
 * packet to parse back.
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
    public class GeneralParametersTorteVo2 : BaseConfiguration
    {
        private const byte VersionDataIndex = 0;
        private const byte IgnoreStopDataIndex = 2;
        private const byte EnablePromptDataIndex = 6;
        private const byte DelayPromptDataIndex = 7;
        private const byte ActivityPromptDataIndex = 11;
        private const byte PacketDelayDataIndex = 12;
        private const byte StopCodesCapacityDataIndex = 16;
        private const byte StopCodesStartIndex = 17;
        private const byte StopCodeDataLength = 4;
        private const byte ActivityCodeDataLength = 4;

        private const byte Activity_Code_String_Length = 21;
        private const byte Stop_Code_String_Length = 21;
        private const byte Machine_Name_String_Length = 16;
        
        private const byte Activity_Code_Array_Size = 10;
        private const byte Stop_Code_Array_Size = 10;

        public GeneralParametersTorteVo2()
        {
            StopCodes = new List<CodesInfo>();
            ActivityCodes = new List<CodesInfo>();
        }

        [XmlArrayItem(ElementName = "Id")]
        public List<CodesInfo> ActivityCodes { get; set; }

        public bool EnableStopCodePrompt { get; set; }

        /// <summary>
        /// Id 6 separates this layout from GeneralParameters (Id 1), whose code lists hold bare
        /// integers.
        /// </summary>
        [XmlAttribute]
        public override byte Id => 6;

        public uint IgnoreStopsShorterThan { get; set; }

        public uint PacketTransmissionDelay { get; set; }

        public bool PromptForActivityCodeOnStartup { get; set; }

        public uint StopCodePromptDelay { get; set; }

        [XmlArrayItem(ElementName = "Id")]
        public List<CodesInfo> StopCodes { get; set; }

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

        public override void FromByteArray(byte[] data)
        {
            Version = TorteVoByteConverter.ToUInt16(data, VersionDataIndex);
            IgnoreStopsShorterThan = TorteVoByteConverter.ToUInt32(data, IgnoreStopDataIndex);
            EnableStopCodePrompt = TorteVoByteConverter.ToBoolean(data, EnablePromptDataIndex);
            StopCodePromptDelay = TorteVoByteConverter.ToUInt32(data, DelayPromptDataIndex);
            PromptForActivityCodeOnStartup = TorteVoByteConverter.ToBoolean(data, ActivityPromptDataIndex);
            PacketTransmissionDelay = TorteVoByteConverter.ToUInt32(data, PacketDelayDataIndex);

            // For example, a first stop code with a 3-byte name has its code at 17 to 20, its name
            // length at 21 and its name at 22 to 24, so the next entry starts at 25.
            int arrayIndex = StopCodesStartIndex;
            byte stringLength;
            byte codeCount = data[StopCodesCapacityDataIndex];
            StopCodes = new List<CodesInfo>(codeCount);
            for (byte i = 0; i < codeCount; i++)
            {
                var si = new CodesInfo();
                // The code is read as an unsigned 32-bit value, unlike the signed codes in
                // GeneralParameters.
                si.codes = TorteVoByteConverter.ToUInt32(data, arrayIndex);
                arrayIndex += StopCodeDataLength;
                stringLength = data[arrayIndex];
                arrayIndex += 1;
                // Code names are kept as decoded, without the '\0' trimming that MachineName gets.
                si.codesName = TorteVoByteConverter.GetString(ByteArrayHelper.SubArray(data, arrayIndex, stringLength));
                arrayIndex += stringLength;
                StopCodes.Add(si);
            }

            // arrayIndex now points past the last stop code entry, at the activity code count.
            codeCount = data[arrayIndex];
            ActivityCodes = new List<CodesInfo>(codeCount);
            arrayIndex++;
            for (byte i = 0; i < codeCount; i++)
            {
                var si = new CodesInfo();
                si.codes = TorteVoByteConverter.ToUInt32(data, arrayIndex);
                arrayIndex += ActivityCodeDataLength;
                stringLength = data[arrayIndex];
                arrayIndex += 1;
                si.codesName =
                    TorteVoByteConverter.GetString(ByteArrayHelper.SubArray(data, arrayIndex, stringLength));
                arrayIndex += stringLength;
                ActivityCodes.Add(si);
            }

            // After both lists the tail matches GeneralParameters: a length-prefixed machine name
            // and then the motion sensor flag.
            byte machineInfoLength = data[arrayIndex];
            arrayIndex++;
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
                ByteArrayHelper.Combine(StopCodes.Select(i => i.ToByteArray()).ToArray()),
                new[] { (byte) ActivityCodes.Count },
                ByteArrayHelper.Combine(ActivityCodes.Select(i => i.ToByteArray()).ToArray()),
                new[] { (byte) TorteVoByteConverter.GetBytes(MachineName).Length },
                TorteVoByteConverter.GetBytes(MachineName),
                TorteVoByteConverter.GetBytes(MotionSensorEnabled)
            }.Combine();
        }
    }
}
