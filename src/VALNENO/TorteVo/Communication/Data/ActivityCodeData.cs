// Part of the VALNENO device library (written for this project): an activity code chosen on the
// phone. Payload, 2 bytes: Code u16.
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Communication.Data
{
    public class ActivityCodeData : IByteArraySerializer
    {
        public ActivityCodeData()
        {
        }

        public ActivityCodeData(ushort code)
        {
            Code = code;
        }

        public ushort Code { get; set; }

        public void FromByteArray(byte[] data)
        {
            Code = data.ToUInt16(0);
        }

        public byte[] ToByteArray() => TorteVoByteConverter.GetBytes(Code);
    }
}
