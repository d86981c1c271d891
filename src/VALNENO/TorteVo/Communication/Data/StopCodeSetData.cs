// Part of the VALNENO device library (written for this project): a stop code chosen on the phone.
// Payload, 6 bytes: RequestId i32 @0 (the StopID of the device's request, -1 for none), Code u16 @4.
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Communication.Data
{
    public class StopCodeSetData : IByteArraySerializer
    {
        public StopCodeSetData()
        {
        }

        public StopCodeSetData(ushort code) : this(-1, code)
        {
        }

        public StopCodeSetData(int requestId, ushort code)
        {
            RequestId = requestId;
            Code = code;
        }

        public int RequestId { get; set; }

        public ushort Code { get; set; }

        public void FromByteArray(byte[] data)
        {
            RequestId = data.ToInt32(0);
            Code = data.ToUInt16(4);
        }

        public byte[] ToByteArray() => new[] { TorteVoByteConverter.GetBytes(RequestId), TorteVoByteConverter.GetBytes(Code) }.Combine();
    }
}
