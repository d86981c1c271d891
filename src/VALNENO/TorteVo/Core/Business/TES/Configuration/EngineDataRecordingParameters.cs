/*
 * Converts the engine data recording list to and from a packet with a 2-byte version, a 1-byte
 * item count and then that many fixed-size EngineDataItem records. Every record has the same
 * length, so item offsets are computed directly rather than walked. EngineDataItem parses and
 * writes each record itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    [Serializable]
    public class EngineDataRecordingParameters : BaseConfiguration
    {
        private const byte ItemCountDataIndex = 2;
        private const byte VersionDataIndex = 0;
        private const byte CollectionDataIndex = 3;

        public EngineDataRecordingParameters()
        {
            Items = new List<EngineDataItem>();
        }

        [XmlAttribute]
        public override byte Id => 4;

        [XmlElement(ElementName = "EngineDataItem")]
        public List<EngineDataItem> Items { get; set; }

        [XmlAttribute]
        public ushort Version { get; set; }


        public void Add(EngineDataItem engineData)
        {
            Items.Add(engineData);
        }

        /// <summary>
        /// Items are replaced by the packet's items, so an instance that already holds items
        /// keeps none of the old ones.
        /// </summary>
        public override void FromByteArray(byte[] data)
        {
            Version = TorteVoByteConverter.ToUInt16(data, VersionDataIndex);
            Items = new List<EngineDataItem>(data[ItemCountDataIndex]);
            for (int i = 0; i < data[ItemCountDataIndex]; i++)
            {
                // Item i starts at 3 + i * EngineDataItem.DataLength. With 11-byte records, the
                // third item (i = 2) takes bytes 25 to 35.
                var engineDataItem = new EngineDataItem();
                engineDataItem.FromByteArray(ByteArrayHelper.SubArray(data,
                    CollectionDataIndex + (i * EngineDataItem.DataLength),
                    EngineDataItem.DataLength));
                Items.Add(engineDataItem);
            }
        }

        /// <summary>
        /// Converts entire object to a byte array
        /// </summary>
        /// <returns></returns>
        public override byte[] ToByteArray()
        {
            return new[]
            {
                TorteVoByteConverter.GetBytes(Version),
                new[] { (byte) Items.Count },
                ByteArrayHelper.Combine(Items.Select(i => i.ToByteArray()).ToArray())
            }.Combine();
        }
    }
}
