// Part of the VALNENO device library (written for this project): a list of KPI records. Payload:
// count u8, then per record its length u8 and its bytes.
using System.Collections.Generic;
using System.Linq;
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Communication.Data
{
    public class InformationData<T> : IByteArraySerializer where T : IByteArraySerializer, new()
    {
        public List<T> KpiDataList { get; set; } = new List<T>();

        public void FromByteArray(byte[] data)
        {
            KpiDataList = new List<T>();
            int index = 1;
            for (int i = 0; i < data[0]; i++)
            {
                var item = new T();
                item.FromByteArray(ByteArrayHelper.SubArray(data, index + 1, data[index]));
                KpiDataList.Add(item);
                index += 1 + data[index];
            }
        }

        public byte[] ToByteArray()
        {
            var items = KpiDataList.Select(k => k.ToByteArray());
            return new[] { new[] { (byte)KpiDataList.Count } }.Concat(items.SelectMany(b => new[] { new[] { (byte)b.Length }, b })).Combine();
        }
    }
}
