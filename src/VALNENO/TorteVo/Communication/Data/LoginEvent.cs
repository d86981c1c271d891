// Part of the VALNENO device library (written for this project): an operator's login. Payload,
// 5 bytes: OperatorCode u32 @0, NewShift bool @4. The device answers with AckSuccessData.
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Communication.Data
{
    public class LoginEvent : IByteArraySerializer
    {
        public LoginEvent()
        {
        }

        public LoginEvent(uint operatorCode, bool newShift)
        {
            OperatorCode = operatorCode;
            NewShift = newShift;
        }

        public uint OperatorCode { get; set; }

        public bool NewShift { get; set; }

        public void FromByteArray(byte[] data)
        {
            OperatorCode = data.ToUInt32(0);
            NewShift = data.ToBoolean(4);
        }

        public byte[] ToByteArray() => new[] { TorteVoByteConverter.GetBytes(OperatorCode), TorteVoByteConverter.GetBytes(NewShift) }.Combine();
    }
}
