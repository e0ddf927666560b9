/*
 * Three comparison outcome codes numbered from zero: Same, DataUpdated, ConfigUpdate.
 */
namespace Dalvonia
{
    public enum DalvoniaComparingCodes
    {
        Same = 0,
        DataUpdated,
        ConfigUpdate
    }
}
