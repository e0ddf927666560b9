/*
 * Classifies a path as a file (zero), a folder or unknown.
 */
namespace LanreNor
{
    public enum FileSystemType
    {
        FILE=0,
        FOLDER,
        UNKNOWN
    }
}
