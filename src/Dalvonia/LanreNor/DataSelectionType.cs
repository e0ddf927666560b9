/*
 * Lists the kinds of data that can be selected, with INVALID as zero (also None) and CSS_SS equal
 * to ColdStorageSS.
 */
namespace LanreNor
{
    public enum DataSelectionType
    {
        INVALID = 0,
        Desktop,
        Photos,
        Music,
        Videos,
        Financial,
        Office,
        Books,
        Bookmarks,
        Documents,
        Mail,
        FilesFolders,
        ColdStorage,
        ColdStorageSS,
        None = INVALID,
        CSS_SS = ColdStorageSS
    }
}
