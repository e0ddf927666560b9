using System;
using System.Xml;
using System.Text;
using Dalvonia.DataXMlHandler;
using System.Diagnostics;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    class GetUserFlags : OnlineHandlerBase
    {
        public string sGetUserInfoXMLPath { set; get; }

        #region Events
        /// <summary>
        /// Event will be fired to inform about each transfter progres
        /// </summary>
        private event OnlineHandlerActionProgress m_OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent
        {
            add { m_OnlineHandlerActionProgressEvent += value; }
            remove { m_OnlineHandlerActionProgressEvent -= value; }
        }

        private event OnlineHandlerActionComplete m_OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent
        {
            add { m_OnlineHandlerActionCompleteEvent += value; }
            remove { m_OnlineHandlerActionCompleteEvent -= value; }
        }

        private event OnlineHandlerError m_OnlineHandlerErrorEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent
        {
            add { m_OnlineHandlerErrorEvent += value; }
            remove { m_OnlineHandlerErrorEvent -= value; }
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false),
                       xDocCreateGetUserInfoActionXML(oMachineInfo)}, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            m_OnlineHandlerErrorEvent(errorCode, errorMessage);
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            m_OnlineHandlerActionCompleteEvent(sMetaActionResult);
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }
        #endregion Events

        #region Utils

        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocMetaAction = null;
            try
            {
                xDocMetaAction = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xElementAction = (XmlElement)xDocMetaAction.SelectSingleNode("OnlineApi/Action");

                XmlElement xMachineInfoElement = xDocMetaAction.CreateElement("ClientXml");
                StringBuilder sbActivateSetting = new StringBuilder();
                Settings oSettings = Settings.GetInstance();
                FileVersionInfo vInfo = FileVersionInfo.GetVersionInfo(oSettings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);
                sbActivateSetting.Append("<Root><Settings>");
                sbActivateSetting.Append("<Action>GetUserFlags</Action>");
                sbActivateSetting.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbActivateSetting.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbActivateSetting.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbActivateSetting.Append("<BuildNumber><![CDATA[" + vInfo.FileVersion.ToString() + "]]></BuildNumber>");
                sbActivateSetting.Append("</Settings></Root>");

                xMachineInfoElement.InnerXml = sbActivateSetting.ToString();
                xElementAction.AppendChild(xMachineInfoElement);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.NETWORK_REQ);
            }
            return xDocMetaAction;
        }
        #endregion Utils
    }
}
