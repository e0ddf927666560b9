using System;
using System.Security.Cryptography;
using System.Text;

namespace Dalvonia.CommonTypes
{
    // The 64-bit hash of a path (or any string) the client uses as a file key: for cache file names, restore
    // lists, and the FILE_HASH it sends to the server, so a server computes the same one: the first 8 bytes
    // of the MD5 of its UTF-8 bytes.
    public static class HashGenerator
    {
        public static ulong sComputeHashForString(string sValue)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToUInt64(md5.ComputeHash(Encoding.UTF8.GetBytes(sValue ?? string.Empty)), 0);
        }

        public static ulong uComputeHashForString(string sValue)
        {
            return sComputeHashForString(sValue);
        }
    }
}
