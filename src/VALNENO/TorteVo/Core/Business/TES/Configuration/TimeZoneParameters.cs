/*
 * Converts the time zone setting, Id 8, to and from a 3-byte packet holding a 2-byte version and a
 * one-byte zone id. The parameterless constructor sets version 1 and zone 0 and is the one
 * XmlSerializer needs to build an instance. The other constructor sets both values directly.
 */
using System;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;
using System.Xml.Serialization;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    [Serializable]
    public class TimeZoneParameters : BaseConfiguration
    {
        private const byte VersionDataIndex = 0;
        private const byte TimeZoneDataIndex = 2;

        [XmlAttribute]
        public override byte Id
        {
            get
            {
                return 8;
            }
        }

        [XmlAttribute]
        public ushort Version { get; set; }
        public byte TimeZoneId { get; set; }

        public TimeZoneParameters()
        {
            Version = 0x0001;
            TimeZoneId = 0x00;
        }

        public TimeZoneParameters(ushort version, byte timeZoneId)
        {
            Version = version;
            TimeZoneId = timeZoneId;
        }

        public override void FromByteArray(byte[] data)
        {
            Version = TorteVoByteConverter.ToUInt16(data, VersionDataIndex);
            // The zone id is taken as a raw byte and not checked against any set of zones.
            TimeZoneId = data[TimeZoneDataIndex];
        }

        public override byte[] ToByteArray()
        {
            // Version then zone id, matching the offsets FromByteArray reads.
            return new[]
            {
                TorteVoByteConverter.GetBytes(Version), 
                new[] {TimeZoneId}
            }.Combine();
        }
    }
}
