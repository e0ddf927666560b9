using System;
using System.Security.Cryptography;
using System.Text;

namespace Dalvonia
{
    // The 64-bit id of a path or string: the first 8 bytes of its MD5 (UTF-8).
    public static class HashGenerator
    {
        public static ulong sComputeHashForString(string text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToUInt64(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)), 0);
        }
    }
}
