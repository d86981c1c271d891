// Part of the VALNENO device library (written for this project): a device configuration block,
// known by its Id (1 General, 2 MotionSensor, 3 GpsRecording, 4 EngineDataRecording, 5 Channel,
// 6 GeneralTorteVo2, 7 Mdc, 8 TimeZone).
using System;
using VALNENO.TorteVo.Communication.Data;

namespace VALNENO.TorteVo.Core.Business.TES.Configuration
{
    [Serializable]
    public abstract class BaseConfiguration : IByteArraySerializer
    {
        public abstract byte Id { get; }

        public abstract void FromByteArray(byte[] data);

        public abstract byte[] ToByteArray();
    }
}
