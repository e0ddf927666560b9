/*
 * Abstract profile factory; XmlProfileDataSource is the subclass the handler installs.
 */
using System.Xml;

namespace Dalvonia.DataXMlHandler
{
    abstract class ProfileDataSource
    {
        protected XmlDocument m_policyXML;

        public abstract Profile CreateProfile(string name, bool bUsePluginName);
    }
}
