namespace LanreNor
{
    public enum ProtectionLevel
    {
        NotProtected,
        SemiProtected,
        Protected
    }
}
