/*
 * Converts a channel list to and from a packet with a 2-byte version, a 1-byte channel count and
 * then the channel records back to back. Records vary in length, so parsing walks them with a
 * running offset and reads each record's label length to find where the next one starts. Channel
 * parses and writes each record itself.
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
    public class ChannelParameters : BaseConfiguration
    {
        private const byte VersionDataIndex = 0;
        private const byte CapacityDataIndex = 2;
        private const byte CollectionDataIndex = 3;
        /// <summary>
        /// This offset is within a single channel record, not the whole packet; it is added to the
        /// record's start in arrayIndex.
        /// </summary>
        private const byte LabelLengthDataIndex = 19;

        public ChannelParameters()
        {
            Items = new List<Channel>();
        }

        [XmlAttribute]
        public override byte Id => 5;

        [XmlElement(ElementName = "Channel")]
        public List<Channel> Items { get; set; }

        [XmlAttribute]
        public ushort Version { get; set; }

        public void AddChannel(Channel channel)
        {
            Items.Add(channel);
        }

        public override void FromByteArray(byte[] data)
        {
            Version = TorteVoByteConverter.ToUInt16(data, VersionDataIndex);
            int arrayIndex = CollectionDataIndex;

            Items = new List<Channel>(data[CapacityDataIndex]);
            for (int i = 0; i < data[CapacityDataIndex]; i++)
            {
                Channel channel = new Channel();
                // The record length is Channel.BaseDataLength plus this label length byte. A label
                // length of 5 makes the record 5 bytes longer than the base, and the next record
                // starts that many bytes further on.
                int labelLength = data[arrayIndex + LabelLengthDataIndex];
                int channelLength = Channel.BaseDataLength + labelLength;
                channel.FromByteArray(ByteArrayHelper.SubArray(data, arrayIndex, channelLength));
                Items.Add(channel);

                arrayIndex += channelLength;
            }
        }

        public override byte[] ToByteArray()
        {
            // Version, count and records are written in the same order FromByteArray reads them.
            return new[]
            {
                TorteVoByteConverter.GetBytes(Version),
                new[] { Convert.ToByte(Items.Count) },
                ByteArrayHelper.Combine(Items.Select(i => i.ToByteArray()).ToArray())
            }.Combine();
        }
    }
}
