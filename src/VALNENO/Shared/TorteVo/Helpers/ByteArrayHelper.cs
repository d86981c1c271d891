// Part of the VALNENO device library (written for this project): slicing and joining byte arrays.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALNENO.Shared.TorteVo.Helpers
{
    public static class ByteArrayHelper
    {
        public static byte[] SubArray(byte[] data, int index, int length) => data.AsSpan(index, length).ToArray();

        public static byte[] Combine(params byte[][] arrays) => arrays.Combine();

        public static byte[] Combine(this IEnumerable<byte[]> arrays) => arrays.SelectMany(a => a).ToArray();
    }
}
