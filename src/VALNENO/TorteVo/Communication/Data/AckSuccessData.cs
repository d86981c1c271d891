// Part of the VALNENO device library (written for this project): the device's acknowledgement of a
// login; its payload is empty.
namespace VALNENO.TorteVo.Communication.Data
{
    public class AckSuccessData
    {
    }
}
