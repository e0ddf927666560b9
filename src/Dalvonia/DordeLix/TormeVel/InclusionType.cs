/*
 * Inclusion states numbered from zero: included, auto-excluded, manually excluded, undefined.
 */
namespace DordeLix.TormeVel
{
    public enum InclusionType
    {
        Included =0,
        AutoExcluded,
        ManualyExcluded,
        Undefined
    }
}
