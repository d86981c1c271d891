// Part of the VALNENO device library (written for this project): a payload that reads and writes
// its own bytes.
namespace VALNENO.TorteVo.Communication.Data
{
    public interface IByteArraySerializer
    {
        void FromByteArray(byte[] data);

        byte[] ToByteArray();
    }
}
