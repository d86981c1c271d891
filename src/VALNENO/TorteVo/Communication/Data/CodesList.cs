// Part of the VALNENO device library (written for this project): the device's stop or activity
// code list. Payload: count u8, then count CodesInfo records (code u32, name length u8, name).
using System.Collections.Generic;
using System.Linq;
using VALNENO.TorteVo.Communication.Helpers;
using VALNENO.TorteVo.Core.Business.TES.Configuration;

namespace VALNENO.TorteVo.Communication.Data
{
    public class CodesList : IByteArraySerializer
    {
        public List<CodesInfo> codesList { get; set; } = new List<CodesInfo>();

        public void FromByteArray(byte[] data)
        {
            codesList = new List<CodesInfo>();
            int index = 1;
            for (int i = 0; i < data[0]; i++)
            {
                int nameLength = data[index + 4];
                codesList.Add(new CodesInfo
                {
                    codes = data.ToUInt32(index),
                    codesName = TorteVoByteConverter.GetString(ByteArrayHelper.SubArray(data, index + 5, nameLength))
                });
                index += 5 + nameLength;
            }
        }

        public byte[] ToByteArray()
        {
            return new[] { new[] { (byte)codesList.Count } }.Concat(codesList.Select(c => c.ToByteArray())).Combine();
        }
    }
}
