// Part of the VALNENO device library (written for this project): how an engine data item is
// recorded; sent as one byte.
namespace VALNENO.TorteVo.Core.Enums.TES
{
    public enum EngineDataItemRecordingMode : byte
    {
        Time = 0
    }
}
