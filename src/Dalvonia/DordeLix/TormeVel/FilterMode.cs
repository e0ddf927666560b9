/*
 * Filter direction. vAddExcludeFileFilter sets Ecxlude for manual exclusions.
 */
namespace DordeLix.TormeVel
{
    public enum FilterMode
    { 
        Include =0,
        Ecxlude
    }
}
