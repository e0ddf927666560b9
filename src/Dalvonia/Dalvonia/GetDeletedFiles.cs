using System;
using System.IO;
using LanreNor;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;
using System.Xml;
using System.Text;

namespace Dalvonia
{
    class GetDeletedFiles : OnlineHandlerBase
    {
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

        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false),
                       xDocCreateActivateActionXML(oMachineInfo)}, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            m_OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            m_OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        #endregion Events

        public override bool bCheckStatus(string sLockFilePath)
        {
            if (!File.Exists(sLockFilePath))
                return true;
            return false;
        }

        #region Utils

        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocMetaAction = null;
            try
            {
                xDocMetaAction = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xElementAction = (XmlElement)xDocMetaAction.SelectSingleNode("OnlineApi/Action");

                XmlElement xMachineInfoElement = xDocMetaAction.CreateElement("ClientXml");
                StringBuilder sbActivateSetting = new StringBuilder();
                sbActivateSetting.Append("<Root><Settings>");
                sbActivateSetting.Append("<Action>GetDeletedFiles</Action>");
                sbActivateSetting.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbActivateSetting.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbActivateSetting.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbActivateSetting.Append("</Settings></Root>");

                xMachineInfoElement.InnerXml = sbActivateSetting.ToString();
                xElementAction.AppendChild(xMachineInfoElement);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Activate --- sCreateActivateActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.NETWORK_REQ);
            }
            return xDocMetaAction;
        }

        /// <summary>
        /// Get Type of Machine: Is it laptop or desktop
        /// 0 == Desktop
        /// 1 == Laptop
        /// 2 == Portable
        /// 3 == Tablet
        /// </summary>
        /// <returns></returns>
        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        private string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }
        #endregion Utils
    }
}
