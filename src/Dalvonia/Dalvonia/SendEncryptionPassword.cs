/*
 * Builds and sends a SetMachineEncryption request for one machine and relays its outcome.
 * vSendOnlineHandlerRequest hooks the completion and error events of oBririRo. It then hands
 * oBririRo a settings document built from a null argument, followed by an action document. That
 * action document carries the account credentials, encryption password, custom-encryption flag, a
 * stream flag and the machine GUID. Completion text and error details from oBririRo are raised
 * again through this handler's own events.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using static LanreNor.SharedEvents;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    class SendEncryptionPassword : OnlineHandlerBase
    {
        public string sGetUserInfoXMLPath { get; set; }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            //Set Event Handler
            oBririRo.MetaFunctionCompleteEvent += new MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // Handlers are attached before vPrepareActions runs, so the outcome of the two
            // documents can be relayed by the forwarders below.
            oBririRo.ErrorOccurred += new ErrorDelegate(oBririRo_ErrorOccurred);
           
            //Do MetaFunction!

            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
       }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        #region XML_Handling

        //<Root><Settings>
        //<Action>SetMachineEncryption</Action>
        //<AccountEmail><![CDATA[ ]]></AccountEmail>
        //<AccountPassWord><![CDATA[ ]]></AccountPassWord>
        //<EncryptionPassword><![CDATA[ ]]></EncryptionPassword>
        //<IsCustomEncryption><![CDATA[ ]]></IsCustomEncryption>
        //<EnableStream><![CDATA[ True ]]></EnableStream>
        //<GUID><![CDATA[ GUID ]]></GUID>
        //</Settings></Root>

        XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            // Failures are logged and swallowed. A null return means the header could not be
            // built, and a document lacking ClientXml means a later step threw.
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement actionElem = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                // The shared Settings instance is read here rather than a stored field; its
                // EnableStream value matters only when custom encryption is on.
                Settings _sSettings = Settings.GetInstance();

                XmlElement xElemRoot = xDoc.CreateElement("ClientXml");

                StringBuilder xml = new StringBuilder();

                xml.Append("<Root>" + "<Settings>");
                xml.Append("<Action>SetMachineEncryption</Action>");
                xml.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                xml.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord  + "]]></AccountPassWord>");
                xml.Append("<EncryptionPassword><![CDATA[" + oMachineInfo.EncryptionPassWord + "]]></EncryptionPassword>");
                // A bool joined to a string becomes "True" or "False", so the flag is sent in that
                // form.
                xml.Append("<IsCustomEncryption><![CDATA[" + oMachineInfo.IsCustomEncryption + "]]></IsCustomEncryption>");

                // For example, with IsCustomEncryption false, EnableStream is sent as True
                // whatever the configuration holds. With it true and the configured EnableStream
                // false, False is sent.
                if (oMachineInfo.IsCustomEncryption)
                {
                    xml.Append("<EnableStream><![CDATA[" + _sSettings._Configurations.EnableStream.ToString() + "]]></EnableStream>");
                }
                else 
                {
                    xml.Append("<EnableStream><![CDATA[" + true.ToString() + "]]></EnableStream>");
                }

                xml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                xml.Append("</Settings>" + "</Root>");

                // InnerXml parses the string into children of ClientXml; malformed markup throws
                // here and nothing is appended.
                xElemRoot.InnerXml = xml.ToString();
                actionElem.AppendChild(xElemRoot);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ONLINE_OPERATION);
            }
            return xDoc;
        }


        #endregion

    }
}
