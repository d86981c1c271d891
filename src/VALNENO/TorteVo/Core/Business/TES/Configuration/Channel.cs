// Part of the VALNENO device library (written for this project): one input channel of
// ChannelParameters. Record: Id u8 @0, Settings 18 bytes @1 (kept as they come), label length u8
// @19, UTF-8 label @20; BaseDataLength + label length bytes in all.
using System;
using System.Xml.Serialization;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    [Serializable]
    public class Channel : IByteArraySerializer
    {
        public const int BaseDataLength = 20;

        public Channel()
        {
            Settings = new byte[BaseDataLength - 2];
            Label = string.Empty;
        }

        [XmlAttribute]
        public byte Id { get; set; }

        public byte[] Settings { get; set; }

        public string Label { get; set; }

        public void FromByteArray(byte[] data)
        {
            Id = data[0];
            Settings = ByteArrayHelper.SubArray(data, 1, BaseDataLength - 2);
            Label = TorteVoByteConverter.GetString(ByteArrayHelper.SubArray(data, BaseDataLength, data[BaseDataLength - 1]));
        }

        public byte[] ToByteArray()
        {
            var label = TorteVoByteConverter.GetBytes(Label);
            return new[] { new[] { Id }, Settings, new[] { (byte)label.Length }, label }.Combine();
        }
    }
}
