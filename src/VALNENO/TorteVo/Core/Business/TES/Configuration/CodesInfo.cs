// Part of the VALNENO device library (written for this project): a stop or activity code with its
// name. Record: code u32 @0, name length u8 @4, UTF-8 name @5. The names are the ones XAML binds.
using System;
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    [Serializable]
    public class CodesInfo
    {
        public uint codes { get; set; }

        public string codesName { get; set; }

        public byte[] ToByteArray()
        {
            var name = TorteVoByteConverter.GetBytes(codesName);
            return new[] { TorteVoByteConverter.GetBytes(codes), new[] { (byte)name.Length }, name }.Combine();
        }
    }
}
