namespace LanreNor
{
    public enum EventChangeType
    {
		CREATING = 0,
        CREATED,
		DELETED,
		MODIFIED,
		RENAMED,
    }
}
