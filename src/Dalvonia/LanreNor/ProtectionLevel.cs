/*
 * Three protection levels, each also reachable under a second alias name.
 */
namespace LanreNor
{
    public enum ProtectionLevel
    {
        NotProtected,
        SemiProtected,
        Protected,
        Normal = Protected,
        Partial = SemiProtected,
        Unprotected = NotProtected
    }
}
