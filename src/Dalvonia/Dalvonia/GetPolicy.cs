/*
 * Requests a machine's policy from the online service. On each send it attaches handlers to the
 * shared oBririRo object. It then hands oBririRo two XML documents: a settings document built with
 * null settings, and a MetaFunction action carrying the account credentials and machine GUID.
 * Completion text and errors from oBririRo are passed on unchanged through this handler's own
 * events.
 */
#region Using directives
using System.Xml;
using System;
using System.Text;
using Dalvonia.CommonTypes;
using LanreNor;

#endregion

namespace Dalvonia
{
	public class GetPolicy : OnlineHandlerBase
	{

		//Customize event - fires whenever a status is changed in the policy request.
		public override event OnlineHandlerActionProgress	OnlineHandlerActionProgressEvent;

		//Customize event - fires when the policy request is complete.
		public override event OnlineHandlerActionComplete	OnlineHandlerActionCompleteEvent;

		//Customize event - fires when an error occurs during the policy request.
		public override event OnlineHandlerError			OnlineHandlerErrorEvent;


		public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
		{
			// The handlers are attached before vPrepareActions runs, so a result or error raised
			// during that call can already reach them.
			oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
			oBririRo.ErrorOccurred				+= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

			// Slot 0 holds the settings document and slot 1 the action. Here null is passed for
			// settings, whereas GetUserInfo passes its Settings instance.
			XmlDocument[] oXmlDocCallActionDocs = new XmlDocument[2];
			oXmlDocCallActionDocs[0] = xDocCreateSettingsXMLforOMCall(null, false, false);
			oXmlDocCallActionDocs[1] = xDocCreateGetUserPolicyActionXML(oMachineInfo);
			oBririRo.vPrepareActions(oXmlDocCallActionDocs, true);
		}

		void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
		{
			// The event is raised without a null check, so a caller must subscribe to
			// OnlineHandlerErrorEvent before sending.
			OnlineHandlerErrorEvent(errorCode, errorMessage);
		}

		void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
		{
			// OnlineHandlerActionCompleteEvent is likewise raised directly and needs a subscriber
			// attached before the request is sent.
			OnlineHandlerActionCompleteEvent(sMetaActionResult);
		}

		private XmlDocument xDocCreateGetUserPolicyActionXML(MachineInfo oMachineInfo)
		{
			XmlDocument xmlActionDoc = null;

			try
			{
				// If building the header or the later steps throw, the catch logs the error and
				// the method returns what exists so far: null when the header failed, or a
				// document without ClientXml.
				xmlActionDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

				XmlElement xNodeActionInner = (XmlElement)xmlActionDoc.SelectSingleNode("OnlineApi/Action");

				XmlElement xNodeClientXML = xmlActionDoc.CreateElement("ClientXml");

				StringBuilder stbAction = new StringBuilder();

				stbAction.Append("<Root><Settings>");
				stbAction.Append("<Action>GetMachinePolicy</Action>");
				// Each value sits in a CDATA section, so characters such as < or & in an email or
				// password are not parsed as markup.
				stbAction.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
				stbAction.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
				stbAction.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
				stbAction.Append("</Settings></Root>");

				// Assigning InnerXml parses the string into real child elements under ClientXml
				// rather than storing it as escaped text.
				xNodeClientXML.InnerXml = stbAction.ToString();

				xNodeActionInner.AppendChild(xNodeClientXML);

			}
			catch (Exception exp)
			{
				CoreStaticMembers.ologger.LogToFile("Getolicy --- sCreateGetUserPolicyActionXML Exception ::: " + exp.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Error);
			}
			return xmlActionDoc;
		}

		public override bool bComparePolicy(XmlNode xNodeData)
		{
			// Reports a match for any node without reading it.
			return true;
		}
		
	}
}
