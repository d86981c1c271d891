// Part of the VALNENO device library (written for this project): the message types on the device
// link, sent as the frame's u16 type. The codes are this project's own. An answer carries the type
// of its request; StopCodeRequest is pushed by the device.
namespace VALNENO.TorteVo.Core.Enums.TES
{
    public enum TesMessageType : ushort
    {
        GpsPositionRequest = 1,
        InformationDataRequest = 2,
        StopCodeRequest = 3,
        StopCodeSet = 4,
        ActivityCodeSet = 5,
        LogInEvent = 6,
        WorkingInfoDataRequest = 7,
        StopCodeListDataRequest = 8,
        ActivityCodeListDataRequest = 9
    }
}
