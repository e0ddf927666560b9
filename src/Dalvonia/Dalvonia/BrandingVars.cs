/*
 * Plain public fields for branding values, plus an enum for no, full or co-branding.
 */
namespace Dalvonia
{
    public class BrandingVars
    {
        public string CompanyName = string.Empty, ProductName = string.Empty, ProductExeName = string.Empty;
        public string BrandLinkId, RestoreExeName = "", LauncherExeName, PWCheckExeName;
        public string ResellerID = string.Empty;
        public bool IsBranded = false;

        /// <summary>
        /// Defaults to NotBranded; nothing here ties it to IsBranded.
        /// </summary>
        public BrandType brandType = BrandType.NotBranded;

        public enum BrandType
        {
            NotBranded,
            FullyBranded,
            CoBranded
        }
    }
}
