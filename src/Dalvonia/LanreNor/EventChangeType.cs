/*
 * Kinds of file system change; the mixed-case names alias the uppercase ones.
 */
namespace LanreNor
{
    public enum EventChangeType
    {
		CREATING = 0,
        CREATED,
		DELETED,
		MODIFIED,
		RENAMED,
        Renamed = RENAMED,
        NewItemCreated = CREATED,
        ItemAttribChanged = MODIFIED
    }
}
