/*
 * Converts the motion sensor setting, Id 2, to and from a 3-byte packet holding a 2-byte version
 * and a one-byte threshold. FromByteArray reads the same offsets that ToByteArray writes, so the
 * two must change together.
 */
using System;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;
using VALNENO.TorteVo.Core.Enums.TES;
using System.Xml.Serialization;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    
    [Serializable]
    public class MotionSensorParameters : BaseConfiguration
    {
        private const byte VersionDataIndex = 0;
        private const byte ThresholdDataIndex = 2;
        
        [XmlAttribute]
        public override byte Id
        {
            get
            {
                return 2;
            }
        }

        [XmlAttribute]
        public ushort Version { get; set; }
        public byte Threshold { get; set; }

        public override void FromByteArray(byte[] data)
        {
            Version = TorteVoByteConverter.ToUInt16(data, VersionDataIndex);
            // The threshold is taken as a raw byte, so it ranges from 0 to 255 with no scaling
            // applied here.
            Threshold = data[ThresholdDataIndex];
        }

        public override byte[] ToByteArray()
        {
            // Version then threshold, matching the offsets FromByteArray reads.
            return new[]
            {
                TorteVoByteConverter.GetBytes(Version),
                new[] {Threshold}
            }.Combine();
        }
    }
}
