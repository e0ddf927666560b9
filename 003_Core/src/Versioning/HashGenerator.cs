using System.Text;

namespace Dalvonia
{
    // The 64-bit key of a path in the versioning and hybrid databases (FNV-1a); paths compare case-insensitively, as on Windows.
    public static class HashGenerator
    {
        public static ulong sComputeHashForString(string sValue)
        {
            ulong ulHash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(sValue.ToLowerInvariant()))
            {
                ulHash ^= b;
                ulHash *= 1099511628211UL;
            }
            return ulHash;
        }
    }
}
