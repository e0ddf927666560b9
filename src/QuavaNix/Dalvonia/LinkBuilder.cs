using System;
using System.Diagnostics;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    // The help links of the client programs: the product's URL with the link's number, opened in the browser.
    public class LinkBuilder
    {
        public const int LINK_DALVONIA2_UNSPECIFIED = 0;

        private static readonly LinkBuilder _instance = new LinkBuilder();

        public static LinkBuilder GetInstance()
        {
            return _instance;
        }

        public void GoLinkId(int linkId)
        {
            try
            {
                Process.Start(GHelper.GetResourceString("URL") + "?id=" + linkId);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("GoLinkId failed", ex);
            }
        }
    }

    // The product editions the setting AppConfig:EditionMode holds.
    public enum UserEdition
    {
        ProductBasic = 1
    }
}
