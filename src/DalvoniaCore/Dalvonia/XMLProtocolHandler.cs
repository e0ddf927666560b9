/*
 * Turns a plain-text UI command into an ActionType by a whole-string, case-insensitive match:
 * pause, resume and cancel map to Pause, Resume and Abort. The caller reads the result from
 * enumReturnedActionType after bParseXMLProtocolRequestMessage returns true.
 */
using System;

using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class XMLProtocolHandler
    {
        #region private vars...
        private ActionType _enumReturnedActionType;
        #endregion private vars...

        #region public properties...
        public ActionType enumReturnedActionType
        {
            get { return _enumReturnedActionType; }
            set { _enumReturnedActionType = value; }
        }

        #endregion public properties...

        #region public contructors/methods...
        public XMLProtocolHandler()
        {

        }

        /// <summary>
        /// Returns true for any non-null text, even unmatched text, which leaves the field
        /// unchanged. A null message throws inside the try, is logged through
        /// CoreStaticMembers.ologger and gives false.
        /// </summary>
        public bool bParseXMLProtocolRequestMessage(string sMessage)
        {
            try
            {
                switch (sMessage.ToLower())
                {
                    case "pause":
                        _enumReturnedActionType = ActionType.Pause;
                        break;
                    case "resume":
                        _enumReturnedActionType = ActionType.Resume;
                        break;
                    case "cancel":
                        _enumReturnedActionType = ActionType.Abort;
                        break;
                    default:
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("XMLProtocolHandler --- bParseXMLProtocolRequestMessage Exception ::: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.CacheProccessing);
                return false;
            }
        }

        #endregion public contructors/methods...

    }
}
