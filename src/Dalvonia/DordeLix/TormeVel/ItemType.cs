/*
 * Says whether a filter targets a file or a folder. File is zero, so it is the default.
 */
namespace DordeLix.TormeVel
{
    public enum ItemType
    { 
        File =0,
        Folder
    }
}
