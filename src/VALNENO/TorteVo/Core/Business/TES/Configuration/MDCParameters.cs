/*
 * Carries the packet with Id 7 as an opaque byte array. FromByteArray stores a copy of the
 * received bytes and ToByteArray hands them back through ByteArrayHelper.Combine, with no fields
 * parsed.
 */
using System;
using System.Xml.Serialization;
using VALNENO.TorteVo.Communication.Data;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    using VALNENO.Shared.TorteVo.Helpers;
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class MdcParameters : BaseConfiguration
    {

        public MdcParameters()
        {
            // Starts empty rather than null, so mdc is never null before a packet is read.
            this.mdc = new byte[0];
        }

        [XmlAttribute]
        public override byte Id
        {
            get
            {
                return 7;
            }
        }
       
        [XmlArrayItem(ElementName = "Id")]
        public byte[] mdc;

        public override void FromByteArray(byte[] data)
        {
            // Resizing to the packet length and then copying all of it leaves mdc an exact copy of
            // data, whatever its earlier length.
            Array.Resize(ref mdc, data.Length);
            Array.Copy(data, mdc, data.Length);
        }

        public override byte[] ToByteArray()
        {
            return ByteArrayHelper.Combine(mdc);
        }
    }
}
