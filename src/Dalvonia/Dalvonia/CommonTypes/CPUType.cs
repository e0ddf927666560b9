/*
 * Two CPU mode values: SmartMode is zero and TurboMode is one.
 */
namespace Dalvonia.CommonTypes
{
    public enum eunmCPUMode
    {
        SmartMode = 0,
        TurboMode
    }
}
