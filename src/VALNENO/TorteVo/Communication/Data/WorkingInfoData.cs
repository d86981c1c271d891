// Part of the VALNENO device library (written for this project): the device's answer to a
// working-info request; its payload is empty.
namespace VALNENO.TorteVo.Communication.Data
{
    public class WorkingInfoData
    {
    }
}
