// Part of the VALNENO device library (written for this project): the device's request for a stop
// code. Payload, 6 bytes: StopID u16 @0 (request id), StoppedSince u32 @2 (time tag).
using System;
using VALNENO.TorteVo.Communication.Helpers;

namespace VALNENO.TorteVo.Communication.Data
{
    public class StopCodeGetData : IByteArraySerializer
    {
        public ushort StopID { get; set; }

        public DateTime StoppedSince { get; set; }

        public void FromByteArray(byte[] data)
        {
            StopID = data.ToUInt16(0);
            StoppedSince = data.ToDateTime(2);
        }

        public byte[] ToByteArray() => new[] { TorteVoByteConverter.GetBytes(StopID), TorteVoByteConverter.GetBytes(StoppedSince) }.Combine();
    }
}
