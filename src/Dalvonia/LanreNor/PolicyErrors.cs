/*
 * Policy check results: zero, named both Same and NoErrors, means no change; 1 to 3 name updated
 * parts and 4 to 6 errors.
 */
namespace LanreNor
{
    public enum PolicyErrors
    {
        Same = 0,
        ConfigUpdated = 1,
        DataUpdated = 2,
        BackupConfigUpdated = 3,
        NoErrors = Same,
        SelectionError = 4,
        ConnectionsError = 5,
        OtherSettingsError = 6
    }
}
