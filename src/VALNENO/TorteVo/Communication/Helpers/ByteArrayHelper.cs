// Part of the VALNENO device library (written for this project): the helper namespace's name for
// VALNENO.Shared.TorteVo.Helpers.ByteArrayHelper, which the files importing only this namespace use.
using System.Collections.Generic;
using SharedHelper = VALNENO.Shared.TorteVo.Helpers.ByteArrayHelper;

namespace VALNENO.TorteVo.Communication.Helpers
{
    public static class ByteArrayHelper
    {
        public static byte[] SubArray(byte[] data, int index, int length) => SharedHelper.SubArray(data, index, length);

        public static byte[] Combine(params byte[][] arrays) => SharedHelper.Combine(arrays);

        public static byte[] Combine(this IEnumerable<byte[]> arrays) => SharedHelper.Combine(arrays);
    }
}
