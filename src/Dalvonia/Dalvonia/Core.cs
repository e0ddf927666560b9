/*
 * Keeps the client's local backup policy XML and the files derived from it in step. ApplyPolicy
 * saves a downloaded policy, writes the rules, filter, hybrid filter, auto-exclude,
 * smart-selection and data files from it, and then merges queued manual selections.
 * ApplyDataonPolicy and ApplySettingsonPolicy each rebuild one section from local choices.
 * ComparePolicies returns the first category of difference between the stored policy and a new
 * one, and ResetPolicy empties selections, filters, queues, scheduled tasks and passcode state.
 * Every path and setting comes from the single Settings object in the static _settingsObj, and
 * static registry helpers manage Run entries, shell extension registration and passcode values.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using Dalvonia;
using System.Windows.Forms;
using System.Xml.Xsl;
using System.Security.Cryptography;
using System.IO.Compression;
using JalteTra;
using System.Xml.XPath;

namespace Dalvonia
{
    public class Policy
    {
        /// <summary>
        /// GetInstallationPolicy yields PermissionError when the registry read or the integer parse
        /// fails. It yields Undetermined when no InstallFlag value is found, AllUsers for a value
        /// of 0, and CurrentUser for any other integer. WriteRunCommandInRegistry writes under HKLM
        /// for Undetermined and AllUsers and under HKCU for CurrentUser, and it changes nothing for
        /// PermissionError.
        /// </summary>
        enum InstallationFlag { PermissionError = -1, Undetermined = 0, CurrentUser = 1, AllUsers = 2 }

        public bool IsColdStorageSS = false;

        /// <summary>
        /// This Win32 import is used only through MyPathCanonicalize. That method supplies a
        /// 260-character buffer and falls back to the input string whenever this call returns
        /// false.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool PathCanonicalize([Out] StringBuilder dst, string src);


        /// <summary>
        /// returns the settings object
        /// </summary>
        private static Settings _settingsObj = Settings.GetInstance();
        /// <summary>
        /// resets the policy file, data xml, selection files and auto exclude files
        /// </summary>
        public void ResetPolicy()
        {
            // Load throws if the policy file is missing or malformed, and ResetPolicy then stops
            // before it changes any file, scheduled task or registry value.
            XmlDocument doc = new XmlDocument();

            CommonTypes.CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            doc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);
            XmlNode node;
            // Each of the eleven Data flags, CSSS included, is zeroed only if its element already
            // exists. A missing flag is not created, so the saved policy keeps whatever shape it
            // had, and ComparePolicies later expects most of these flags to be present.
            node = doc.SelectSingleNode("Policy/Data/Desktop");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Mail");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Documents");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Bookmarks");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Photos");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Music");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Videos");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Office");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Financial");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/Books");
            if (node != null)
            {
                node.InnerText = "0";
            }

            node = doc.SelectSingleNode("Policy/Data/CSSS");
            if (node != null)
            {
                node.InnerText = "0";
            }

            XmlNode customItemsNode = doc.SelectSingleNode("Policy/Data/CustomItems");
            if (customItemsNode != null)
            {
                // RemoveAll drops every custom item and every attribute. It leaves an empty
                // CustomItems element, so ComparePolicies can still count its children.
                customItemsNode.RemoveAll();
            }

            // The zeroed selections are saved before the data file is rewritten, so they are on
            // disk even if a later step throws. The same document is saved a second time after the
            // filter sections are emptied.
            Settings.SaveXml(doc, _settingsObj._DalvoniaPaths.PolicyXMLPath);

            // the next lines are for compatibility with configurator data.xml policy applying
            XmlDocument docData = new XmlDocument();
            // The data file is replaced by a document holding only an empty Data root. It selects
            // nothing until DataXMLGenerator or ApplyDataonPolicy writes a new selection.
            XmlElement xmlDataItems = docData.CreateElement("Data");
            docData.AppendChild(xmlDataItems);
            Settings.SaveXml(docData, _settingsObj._DalvoniaPaths.DataXMLPath);
            //
            // the next lines are for compatibility with configurator filters policy applying
            XmlNode xmlFilters = doc.SelectSingleNode("Policy/Filters");
            if (xmlFilters != null)
            {
                // RemoveAll empties the element but keeps it in place. The Filters and FiltersCS
                // nodes therefore remain present, and the InnerXml comparisons in ComparePolicies
                // find an empty string instead of a missing node.
                xmlFilters.RemoveAll();
            }

            xmlFilters = doc.SelectSingleNode("Policy/FiltersCS");
            if (xmlFilters != null)
            {
                xmlFilters.RemoveAll();
            }

            xmlFilters = doc.SelectSingleNode("Policy/GlobalExclude");
            if (xmlFilters != null)
            {
                // Setting InnerText first and then calling RemoveAll leaves the element with no
                // children and no attributes. The GlobalExclude element itself stays in the
                // policy.
                xmlFilters.InnerText = "";
                xmlFilters.RemoveAll();
            }

            // hybrid filters are not covered in the previous code
            try
            {
                xmlFilters = doc.SelectSingleNode("Policy/HybridFilters");
                if (xmlFilters != null)
                {
                    xmlFilters.InnerText = "";
                    xmlFilters.RemoveAll();
                }

                // The hybrid filter file is deleted inside the same try as the node clearing, so a
                // failure in either step is swallowed without a log entry. File.Delete does not
                // throw when the file is already absent, so a repeated reset does not reach the
                // catch for that reason.
                File.Delete(_settingsObj._DalvoniaPaths.HybridFiltersPath);
            }
            catch (Exception)
            {
            }
            //
            // the next lines are for compatibility with configurator auto exclude policy applying
            try
            {
                // Deleting the filters file removes the compiled filters that ApplyFilters wrote.
                // A failure here is logged and the reset continues.
                File.Delete(_settingsObj._DalvoniaPaths.FiltersPath);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.FiltersPath);
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
            }

            // This is the second save of the same document, now carrying the emptied Filters,
            // FiltersCS, GlobalExclude and HybridFilters sections.
            Settings.SaveXml(doc, _settingsObj._DalvoniaPaths.PolicyXMLPath);

            //delete old data.xml
            try
            {
                // Both selection files are deleted in separate try blocks, so a failure on the
                // first does not stop the attempt on the second.
                File.Delete(_settingsObj._DalvoniaPaths.DataSelectionPath);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.DataSelectionPath);
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
            }

            try
            {
                File.Delete(_settingsObj._DalvoniaPaths.DataSelectionFreePath);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.DataSelectionFreePath);
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
            }

            // The editable smart-selection file is overwritten with the base copy only when both
            // paths are configured. This undoes any extension edits made through
            // EditSmartSelectionExclude, which GetSmartSelectionExclude would otherwise report.
            if ((!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath) &&
                !string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath)))
            {
                try
                {
                    File.Copy(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath,
                        _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath, true);
                }
                catch (Exception ex)
                {

                    CommonTypes.CoreStaticMembers.ologger.LogException(string.Format("Failed to Copy \"{0}\" to \"{1}\"",
                        _settingsObj._DalvoniaPaths.SmartSelectionXMLPath, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath));
                    CommonTypes.CoreStaticMembers.ologger.LogException("Exception: ", ex);
                }
            }

            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                try
                {
                    // Errors are ignored here. The same path is deleted once more after the
                    // auto-exclude file is regenerated further down.
                    File.Delete(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }
                catch (Exception)
                {
                }
            }

            string fixedPath;

            //dirty queues clearing
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.JobFolder))
            {
                // Removing QueueGUI.xml means the next UpdateManualSelections finds no manual
                // selections to merge. These two deletes are not inside a try, so an I/O error
                // here ends ResetPolicy before the configuration, tasks and passcode state are
                // reset.
                fixedPath = Path.Combine(_settingsObj._DalvoniaPaths.JobFolder, "Queue.xml");
                File.Delete(fixedPath);
                fixedPath = Path.Combine(_settingsObj._DalvoniaPaths.JobFolder, "QueueGUI.xml");
                File.Delete(fixedPath);
            }

            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.RootDirectory))
            {
                // re generating auto exlcude file
                if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPath))
                {
                    try
                    {
                        XmlDocument doctemp = new XmlDocument();
                        // RootDirectory is joined by plain concatenation, so it must end with a
                        // separator. The whole template document is passed, and
                        // GenerateAutoExcludeXML reads its InnerXml, so the template's root
                        // element must be AutoExclude for the AutoExclude/Item query there to find
                        // items.
                        doctemp.Load(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml");
                        GenerateAutoExcludeXML(doctemp, _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException(string.Format("Failed to generate auto exclude XML"));
                        CommonTypes.CoreStaticMembers.ologger.LogException("Exception: ", ex);
                    }
                }

                // we want to keep the old rules by simply overriding them
                if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.RulesXMLPath))
                {
                    try
                    {
                        // The installed Rules.xml is copied over the rules file with overwrite
                        // set, which replaces any rules that ApplyPolicy had written from a server
                        // policy.
                        File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml",
                             _settingsObj._DalvoniaPaths.RulesXMLPath, true);
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException(string.Format("Failed to Copy \"{0}\" to \"{1}\"",
                             _settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath));
                        CommonTypes.CoreStaticMembers.ologger.LogException("Exception: ", ex);
                    }
                }
            }

            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                // This runs after the regeneration above, so the extended auto-exclude file is
                // absent when the configuration is reloaded. Here a failure is not caught and
                // propagates to the caller.
                File.Delete(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
            }

            // The configuration is reloaded before AllowBackupMarkers and EnableContextMenu are
            // read for the registry step below.
            _settingsObj.LoadConfigXML(null, false, true);

            // AllowBackupMarkers decides whether Overlay.dll stays registered and
            // EnableContextMenu decides whether ContextMenu.dll stays registered. ApplyOnRegistry
            // acts only where the current registration differs from the requested one.
            ApplyOnRegistry(_settingsObj._Configurations.AllowBackupMarkers, _settingsObj._Configurations.EnableContextMenu);

            // The four scheduler task names are read from the policy settings. ToString throws if
            // GetValue returns null, and none of the steps below would then run.
            string startBackupInstanceTaskName = _settingsObj.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName",
                Settings.SettingsType.PolicySettings).ToString();

            string endBackupInstanceTaskName = _settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName",
                Settings.SettingsType.PolicySettings).ToString();

            string startThrottlingInstanceTaskName = _settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName",
                Settings.SettingsType.PolicySettings).ToString();

            string endThrottlingInstanceTaskName = _settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName",
                Settings.SettingsType.PolicySettings).ToString();

            if (_settingsObj._brandingVars.IsBranded)
            {
                // For a branded build, each occurrence of Dalvonia in a task name is replaced with
                // the product name, so the names removed below carry the brand instead.
                startBackupInstanceTaskName = startBackupInstanceTaskName.Replace("Dalvonia",
                    _settingsObj._brandingVars.ProductName);
                endBackupInstanceTaskName = endBackupInstanceTaskName.Replace("Dalvonia",
                    _settingsObj._brandingVars.ProductName);
                startThrottlingInstanceTaskName = startThrottlingInstanceTaskName.Replace("Dalvonia",
                    _settingsObj._brandingVars.ProductName);
                endThrottlingInstanceTaskName = endThrottlingInstanceTaskName.Replace("Dalvonia",
                    _settingsObj._brandingVars.ProductName);
            }

            try
            {
                // All four removals share one try, so an exception from any call skips the calls
                // after it. The error is logged and the reset carries on with the overlay engine.
                Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(startBackupInstanceTaskName);
                Scheduler.WindowsTaskScheduler.EndBackupInstance.vRemoveTask(endBackupInstanceTaskName);
                Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(startThrottlingInstanceTaskName);
                Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(endThrottlingInstanceTaskName);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed reseting schedules: ", ex);
            }

            try
            {
                // The icon overlay engine is reset only when a handler object exists. Failures are
                // logged as a plain message and are not rethrown.
                if (CommonTypes.CoreStaticMembers.oIconOverlayhandler != null)
                    CommonTypes.CoreStaticMembers.oIconOverlayhandler.bResetOvelryaEngine();
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while trying to Reset IconOverlyEngine EX.Message ..." + ex.Message);
            }

            // Passcode and sharing are switched off in memory first. The registry passcode and the
            // uninstall lock are then deleted, and SaveConfig runs last so that the saved
            // configuration includes these cleared values.
            Settings.GetInstance()._Configurations.EnablePassCode = false;
            Settings.GetInstance()._Configurations.EnableSharing = false;
            Settings.GetInstance()._Configurations.PassCode = "";
            Settings.GetInstance()._Configurations.LastFailedClientAccess = DateTime.MinValue;

            // Both helpers return false when the value was never set. That result does not stop
            // the reset.
            RemovePassCodeEntry();
            RemoveUninstallLock();

            Settings.GetInstance().SaveConfig();
        }

        /// <summary>
        /// compares two policies, returns error value accordingly
        /// </summary>
        /// <param name="newPolicyXML"></param>
        /// <returns></returns>
        public LanreNor.PolicyErrors ComparePolicies(string newPolicyXML)
        {
            // The checks run in a fixed order and the first difference decides the result.
            // SelectionError covers data, custom items, filters, extensions, rules, auto-exclude
            // and compression-type settings. ConnectionsError covers schedule, connection and
            // hybrid settings, and OtherSettingsError covers the rest. NoErrors is returned only
            // when nothing differs, so a policy that changes both a selection and the schedule
            // reports SelectionError.
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Comparing policies");
            LanreNor.PolicyErrors returnVar = LanreNor.PolicyErrors.NoErrors;
            XmlDocument oldPolicyDoc = new XmlDocument();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            // Many lookups below read InnerText or InnerXml without a null check, so both
            // documents must carry those elements. A missing one raises NullReferenceException to
            // the caller instead of returning a result.
            oldPolicyDoc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);
            XmlDocument newPolicyDoc = new XmlDocument();

            // LoadXml throws XmlException on a malformed string, and the exception reaches the
            // caller.
            newPolicyDoc.LoadXml(newPolicyXML);

            //check data selection change.
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Comparing Data selection");

            XmlNode oldNode = oldPolicyDoc.SelectSingleNode("Policy/Data/CSSS");
            XmlNode newNode = newPolicyDoc.SelectSingleNode("Policy/Data/CSSS");

            // A missing CSSS in the stored policy always counts as a change. When both exist their
            // text must match. When only the new policy lacks it, no change is reported; for
            // example, a stored CSSS of 0 with no CSSS in the new policy passes this check.
            if ((oldNode == null || (newNode != null && oldNode.InnerText != newNode.InnerText)))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Cold Smart selection change detected");
                return LanreNor.PolicyErrors.SelectionError;
            }

            // The ten category flags are compared as text, so 1 against 01 counts as a change.
            // Every flag must exist in both documents.
            if (oldPolicyDoc.SelectSingleNode("Policy/Data/Desktop").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Desktop").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Mail").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Mail").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Documents").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Documents").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Bookmarks").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Bookmarks").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Photos").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Photos").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Music").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Music").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Videos").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Videos").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Office").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Office").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Financial").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Financial").InnerText ||
               oldPolicyDoc.SelectSingleNode("Policy/Data/Books").InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/Books").InnerText)
            {

                CommonTypes.CoreStaticMembers.ologger.LogToFile("Smart selection change detected");
                return LanreNor.PolicyErrors.SelectionError;
            }

            if (newPolicyDoc.SelectSingleNode("Policy/Data/CustomItems") != null)
            {
                // Custom items are compared only when the new policy has the element, first by
                // child count and then child by child in order. The same paths in another order
                // therefore count as a change. The stored policy must also have CustomItems
                // whenever the new one does.
                if (oldPolicyDoc.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count != newPolicyDoc.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Custom Items change detected");
                    return LanreNor.PolicyErrors.SelectionError;
                }
                for (int i = 0; i < oldPolicyDoc.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count; i++)
                {
                    if (oldPolicyDoc.SelectSingleNode("Policy/Data/CustomItems").ChildNodes[i].InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/CustomItems").ChildNodes[i].InnerText)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Custom Items change detected");
                        return LanreNor.PolicyErrors.SelectionError;
                    }
                }
            }

            if (newPolicyDoc.SelectSingleNode("Policy/Data/CustomExcludeItems") != null)
            {
                // Custom exclude items follow the same rule: count first, then positional text.
                // ApplyDataonPolicy always writes one empty item here, so a policy with zero
                // children differs from one saved by that method.
                if (oldPolicyDoc.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count != newPolicyDoc.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Custom exclude item change detected");
                    return LanreNor.PolicyErrors.SelectionError;
                }
                for (int i = 0; i < oldPolicyDoc.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count; i++)
                {
                    if (oldPolicyDoc.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes[i].InnerText != newPolicyDoc.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes[i].InnerText)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Custom exclude item change detected");
                        return LanreNor.PolicyErrors.SelectionError;
                    }
                }
            }

            //Comparing custom filters
            try
            {
                // InnerXml is compared as a string, so reordered attributes or changed whitespace
                // count as a change. When either Filters element is missing, the dereference
                // throws and the catch below turns that into SelectionError.
                if (oldPolicyDoc.SelectSingleNode("Policy/Filters").InnerXml != newPolicyDoc.SelectSingleNode("Policy/Filters").InnerXml)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters change detected");
                    return LanreNor.PolicyErrors.SelectionError;
                }
            }
            catch (Exception)
            {
                // The catch is reached mostly when an element is missing. If both elements exist
                // and the exception had another cause, the check falls through as unchanged.
                if (oldPolicyDoc.SelectSingleNode("Policy/Filters") == null || newPolicyDoc.SelectSingleNode("Policy/Filters") == null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters change detected");
                    return LanreNor.PolicyErrors.SelectionError;
                }
            }

            //Comparing cold storage custom filters
            try
            {
                // Cold-storage filters follow the same rule: a text difference, or a missing
                // element on either side, reports SelectionError.
                if (oldPolicyDoc.SelectSingleNode("Policy/FiltersCS").InnerXml != newPolicyDoc.SelectSingleNode("Policy/FiltersCS").InnerXml)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters Cold Storage change detected");
                    return LanreNor.PolicyErrors.SelectionError;
                }
            }
            catch (Exception)
            {
                if (oldPolicyDoc.SelectSingleNode("Policy/FiltersCS") == null || newPolicyDoc.SelectSingleNode("Policy/FiltersCS") == null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters Cold Storage change detected");
                    return LanreNor.PolicyErrors.SelectionError;
                }
            }

            try
            {
                // Hybrid filters follow the same rule: any text difference, or an element missing
                // on either side, reports SelectionError.
                if (oldPolicyDoc.SelectSingleNode("Policy/HybridFilters").InnerXml != newPolicyDoc.SelectSingleNode("Policy/HybridFilters").InnerXml)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Hybrid Filters change detected");
                    return LanreNor.PolicyErrors.SelectionError;
                }
            }
            catch (Exception)
            {
                if (oldPolicyDoc.SelectSingleNode("Policy/HybridFilters") == null || newPolicyDoc.SelectSingleNode("Policy/HybridFilters") == null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Hybrid Filters change detected");
                    return LanreNor.PolicyErrors.SelectionError;
                }
            }

            //comparing extensions
            if (oldPolicyDoc.SelectSingleNode("Policy/Extensions/Item[@Name='Office']").InnerText != newPolicyDoc.SelectSingleNode("Policy/Extensions/Item[@Name='Office']").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']").InnerText != newPolicyDoc.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']").InnerText != newPolicyDoc.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']").InnerText)
            {
                // Only the Office, Financial and Misc extension items are compared. The Photo,
                // Music, Video and Custom items that ApplyPolicyExtensions applies are not
                // compared, so a change to them alone passes this check.
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Extensions change detected");
                return LanreNor.PolicyErrors.SelectionError;
            }

            //comparing rules
            if (oldPolicyDoc.SelectSingleNode("Policy/Rulesxml").InnerXml != newPolicyDoc.SelectSingleNode("Policy/Rulesxml").InnerXml)
            {
                // Rules are compared by the raw inner XML of Rulesxml, so formatting differences
                // count as changes.
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Rules change detected");
                return LanreNor.PolicyErrors.SelectionError;
            }

            //comparing AutoExclude
            if (oldPolicyDoc.SelectSingleNode("Policy/AutoExcludeXML").InnerXml != newPolicyDoc.SelectSingleNode("Policy/AutoExcludeXML").InnerXml)
            {
                // The auto-exclude template is compared by raw inner XML, before any placeholder
                // is expanded, so machine-specific paths play no part.
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Auto exclude change detected");
                return LanreNor.PolicyErrors.SelectionError;
            }

            //comparing settings
            if (oldPolicyDoc.SelectSingleNode("Policy/Settings/Compression").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/Compression").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/AllowHiddenFiles").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/AllowHiddenFiles").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/BlockLevelExt").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/BlockLevelExt").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ForcedVssExt").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/ForcedVssExt").InnerText)
            {
                // Compression, hidden files, block-level extensions and forced-VSS extensions are
                // grouped with selection changes and report SelectionError, not a settings error.
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Settings change detected");
                return LanreNor.PolicyErrors.SelectionError;
            }

            // Schedule changes report ConnectionsError, the same code that connection and hybrid
            // changes report.
            if (oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableBackupInterval").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/EnableBackupInterval").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/BackupInterval").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/BackupInterval").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleStartTime").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleStartTime").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleDays").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleDays").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != newPolicyDoc.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Schedule change detected");
                return LanreNor.PolicyErrors.ConnectionsError;
            }

            //comparing connections
            XmlNode oldSubNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/AllowAllWifi");
            // A connection setting that appears in the new policy but not in the stored one counts
            // as a change. A setting present in the stored policy but dropped from the new one is
            // not reported at all.
            XmlNode newSubNode = newPolicyDoc.SelectSingleNode("Policy/Settings/AllowAllWifi");
            if (oldSubNode == null && newSubNode != null)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return LanreNor.PolicyErrors.ConnectionsError;
            }
            XmlNode oldSafelistNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/WifiSafelist");
            XmlNode newSafelistNode = newPolicyDoc.SelectSingleNode("Policy/Settings/WifiSafelist");
            if (oldSafelistNode == null && newSafelistNode != null)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return LanreNor.PolicyErrors.ConnectionsError;
            }

            XmlNode newSslNode = newPolicyDoc.SelectSingleNode("Policy/Settings/EnableSSL");
            XmlNode oldSslNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableSSL");
            if (oldSslNode == null && newSslNode != null)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return LanreNor.PolicyErrors.ConnectionsError;
            }

            // && binds tighter than ||, so each clause pairs a present new node with its stored
            // node, and the checks above guarantee that the stored node is present too. Example: a
            // stored EnableSSL of 0 and a new EnableSSL of 1 reports ConnectionsError.
            if (newSubNode != null && oldSubNode.InnerText != newSubNode.InnerText ||
                (newSafelistNode != null && oldSafelistNode.InnerText != newSafelistNode.InnerText ||
                (newSslNode != null && oldSslNode.InnerText != newSslNode.InnerText)))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return LanreNor.PolicyErrors.ConnectionsError;
            }

            try
            {
                // Unlike the connection nodes, each hybrid node must exist in both documents, and
                // absence on either side counts as a change. Once a change is found, the remaining
                // hybrid checks are skipped.
                bool hasChanged = false;
                XmlNode oldHybridNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableHybrid");
                XmlNode newHybridNode = newPolicyDoc.SelectSingleNode("Policy/Settings/EnableHybrid");

                XmlNode oldHybridPath = oldPolicyDoc.SelectSingleNode("Policy/Settings/HybridPath");
                XmlNode newHybridPath = newPolicyDoc.SelectSingleNode("Policy/Settings/HybridPath");

                XmlNode oldHybridHasLimit = oldPolicyDoc.SelectSingleNode("Policy/Settings/HybridHasLimit");
                XmlNode newHybridHasLimit = newPolicyDoc.SelectSingleNode("Policy/Settings/HybridHasLimit");

                XmlNode oldHybridLimit = oldPolicyDoc.SelectSingleNode("Policy/Settings/LimitHybridSize");
                XmlNode newHybridLimit = newPolicyDoc.SelectSingleNode("Policy/Settings/LimitHybridSize");

                // Example: a stored EnableHybrid of 1 with no EnableHybrid in the new policy sets
                // hasChanged and returns ConnectionsError.
                if (oldHybridNode != null && newHybridNode != null)
                {
                    if (oldHybridNode.InnerText != newHybridNode.InnerText)
                    {
                        hasChanged = true;
                    }
                }
                else
                {
                    hasChanged = true;
                }

                // Each later check runs only while no change has been found, so the order of the
                // four nodes affects only which one is examined first, not the result.
                if (!hasChanged)
                {
                    if (oldHybridPath != null && newHybridPath != null)
                    {
                        if (oldHybridPath.InnerText != newHybridPath.InnerText)
                        {
                            hasChanged = true;
                        }
                    }
                    else
                    {
                        hasChanged = true;
                    }
                }

                if (!hasChanged)
                {
                    if (oldHybridHasLimit != null && newHybridHasLimit != null)
                    {
                        if (oldHybridHasLimit.InnerText != newHybridHasLimit.InnerText)
                        {
                            hasChanged = true;
                        }
                    }
                    else
                    {
                        hasChanged = true;
                    }
                }

                if (!hasChanged)
                {
                    if (oldHybridLimit != null && newHybridLimit != null)
                    {
                        if (oldHybridLimit.InnerText != newHybridLimit.InnerText)
                        {
                            hasChanged = true;
                        }
                    }
                    else
                    {
                        hasChanged = true;
                    }
                }

                if (hasChanged)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Hybrid settings change detected");
                    return LanreNor.PolicyErrors.ConnectionsError;
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading the hybrid settings is treated as a possible change
                // and is not rethrown.
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Parsing hybrid settings: ", ex);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Hybrid settings possible change");
                return LanreNor.PolicyErrors.ConnectionsError;
            }

            //comparing other settings
            if (oldPolicyDoc.SelectSingleNode("Policy/Settings/GameMode").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/GameMode").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/AllowPause").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/AllowPause").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/AllowBackupMarkers").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/AllowBackupMarkers").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/AllowBatteryMode").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/AllowBatteryMode").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableContextMenu").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/EnableContextMenu").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableCMInclude").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/EnableCMInclude").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableCMExclude").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/EnableCMExclude").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/RunBackupNow").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/RunBackupNow").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ThrottleEnabled").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/ThrottleEnabled").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ThrottleSpeedBytes").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/ThrottleSpeedBytes").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableTimedThrottling").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/EnableTimedThrottling").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ThrottleStartTime").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/ThrottleStartTime").InnerText ||
            oldPolicyDoc.SelectSingleNode("Policy/Settings/ThrottleEndTime").InnerText
                    != newPolicyDoc.SelectSingleNode("Policy/Settings/ThrottleEndTime").InnerText)
            {
                // Any of these thirteen settings that differs reports OtherSettingsError. Each is
                // read without a null check, so each must exist in both documents.
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Settings change detected");
                return LanreNor.PolicyErrors.OtherSettingsError;
            }

            oldSubNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableClientPasscode");
            newSubNode = newPolicyDoc.SelectSingleNode("Policy/Settings/EnableClientPasscode");

            // From here on, each of six settings must exist in both documents and match exactly. A
            // missing node on either side returns OtherSettingsError without a log line.
            if (oldSubNode == null || newSubNode == null) return LanreNor.PolicyErrors.OtherSettingsError;

            if (oldSubNode.InnerText != newSubNode.InnerText) return LanreNor.PolicyErrors.OtherSettingsError;

            oldSubNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/ClientPasscode");
            newSubNode = newPolicyDoc.SelectSingleNode("Policy/Settings/ClientPasscode");

            if (oldSubNode == null || newSubNode == null) return LanreNor.PolicyErrors.OtherSettingsError;

            if (oldSubNode.InnerText != newSubNode.InnerText) return LanreNor.PolicyErrors.OtherSettingsError;

            oldSubNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableClientSharing");
            newSubNode = newPolicyDoc.SelectSingleNode("Policy/Settings/EnableClientSharing");

            if (oldSubNode == null || newSubNode == null) return LanreNor.PolicyErrors.OtherSettingsError;

            if (oldSubNode.InnerText != newSubNode.InnerText) return LanreNor.PolicyErrors.OtherSettingsError;

            oldSubNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");
            newSubNode = newPolicyDoc.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");

            if (oldSubNode == null || newSubNode == null) return LanreNor.PolicyErrors.OtherSettingsError;

            if (oldSubNode.InnerText != newSubNode.InnerText) return LanreNor.PolicyErrors.OtherSettingsError;

            oldSubNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/GenerateImage");
            newSubNode = newPolicyDoc.SelectSingleNode("Policy/Settings/GenerateImage");

            if (oldSubNode == null || newSubNode == null) return LanreNor.PolicyErrors.OtherSettingsError;

            if (oldSubNode.InnerText != newSubNode.InnerText) return LanreNor.PolicyErrors.OtherSettingsError;

            oldSubNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/MaxImgSize");
            newSubNode = newPolicyDoc.SelectSingleNode("Policy/Settings/MaxImgSize");

            if (oldSubNode == null || newSubNode == null) return LanreNor.PolicyErrors.OtherSettingsError;

            if (oldSubNode.InnerText != newSubNode.InnerText) return LanreNor.PolicyErrors.OtherSettingsError;

            //next code segment is to handle update burden
            //configurator sometime adds some unexisting tags or tags with updated value
            try
            {
                // A missing AllowedConnectionsTypes, FullScanInterval or EnableRAWProcessing on
                // either side throws inside the try and is reported as OtherSettingsError.
                if (oldPolicyDoc.SelectSingleNode("Policy/Settings/AllowedConnectionsTypes").InnerText
                        != newPolicyDoc.SelectSingleNode("Policy/Settings/AllowedConnectionsTypes").InnerText ||
                    oldPolicyDoc.SelectSingleNode("Policy/Settings/FullScanInterval").InnerText
                            != newPolicyDoc.SelectSingleNode("Policy/Settings/FullScanInterval").InnerText ||
                    oldPolicyDoc.SelectSingleNode("Policy/Settings/EnableRAWProcessing").InnerText
                            != newPolicyDoc.SelectSingleNode("Policy/Settings/EnableRAWProcessing").InnerText)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Settings change detected");
                    return LanreNor.PolicyErrors.OtherSettingsError;
                }
            }
            catch
            {
                return LanreNor.PolicyErrors.OtherSettingsError;
            }

            //next code segment is to handle update burden
            //configurator sometime adds some unexisting tags or tags with updated value
            try
            {
                XmlNode oldConfigNode = oldPolicyDoc.SelectSingleNode("Policy/Settings/AllowAppExit");
                XmlNode newConfigNode = newPolicyDoc.SelectSingleNode("Policy/Settings/AllowAppExit");

                if (newConfigNode == null || oldConfigNode == null || oldConfigNode.InnerText != newConfigNode.InnerText)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Settings change detected");
                    return LanreNor.PolicyErrors.OtherSettingsError;
                }

                // AllowOnWindowsStart is compared with the live registry, not with the stored
                // policy. Example: a new value of 1 while neither Run hive has a Dalvonia Tray
                // entry reports OtherSettingsError, and ApplyPolicy would then write the entry.
                newConfigNode = newPolicyDoc.SelectSingleNode("Policy/Settings/AllowOnWindowsStart");

                if (newConfigNode != null)
                {
                    // Any text other than 0, including an empty string, means start with Windows.
                    bool enableWindowsStart = (newConfigNode.InnerText != "0");
                    if (enableWindowsStart != IsRunDalvoniaOnStartup())
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Startup change detected");
                        return LanreNor.PolicyErrors.OtherSettingsError;
                    }
                }
            }
            catch { return LanreNor.PolicyErrors.OtherSettingsError; }


            //all turned out fine

            return returnVar;

        }

        /// <summary>
        /// reads registry entry to figure out the dalvonia instalation mode (current or all users)
        /// </summary>
        /// <returns></returns>
        private static InstallationFlag GetInstallationPolicy()
        {
            // The result starts at PermissionError, so a registry read that throws and an
            // InstallFlag that is not an integer both end with that value.
            InstallationFlag instanceType = InstallationFlag.PermissionError;
            try
            {
                Settings settingsObj = Settings.GetInstance();

                string appName = "Dalvonia2";

                // ReadRegistery upper-cases the value name. Windows registry value names are
                // case-insensitive, so InstallFlag is still found.
                string installationFlag = ReadRegistery(Registry.LocalMachine,
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appName, "InstallFlag");

                if (!String.IsNullOrEmpty(installationFlag))
                {
                    try
                    {
                        int flag = Int32.Parse(installationFlag);
                        // Example: 0 gives AllUsers, while 1 or 2 give CurrentUser. A value of abc
                        // throws in Parse, is logged, and leaves PermissionError.
                        instanceType = flag == 0 ? InstallationFlag.AllUsers : InstallationFlag.CurrentUser;
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Error parsing installationFlag: ", ex);
                    }
                }
                else
                {
                    // A missing key, a missing value or an empty string gives Undetermined.
                    instanceType = InstallationFlag.Undetermined;
                }
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception while reading registry: ", ex);
                instanceType = InstallationFlag.PermissionError;
            }
            return instanceType;
        }

        /// <summary>
        /// Gives the current status of dalvonia to run on windows startup
        /// </summary>
        /// <returns></returns>
        public static bool IsRunDalvoniaOnStartup()
        {
            Settings settingsObj = Settings.GetInstance();

            // Returns true when either hive has a non-empty Dalvonia Tray value. An entry left in
            // HKCU therefore keeps this true after WriteRunCommandInRegistry removes the HKLM one.
            string valueLM = ReadRegistery(Registry.LocalMachine,
                 @"Software\Microsoft\Windows\CurrentVersion\Run", "Dalvonia Tray");
            string valueCU = ReadRegistery(Registry.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\Run", "Dalvonia Tray");

            return ((!String.IsNullOrEmpty(valueLM) || !String.IsNullOrEmpty(valueCU)));
        }

        /// <summary>
        /// parses filters section of the policy and generates filters file
        /// </summary>
        /// <param name="PolicyDoc"></param>
        private void ApplyFilters(XmlDocument PolicyDoc)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying policy filters");
            XmlDocument xmlDoc = new XmlDocument();

            // GetElementsByTagName searches the whole document, and only the first Filters element
            // and the first FiltersCS element are used.
            XmlNodeList filterslist = PolicyDoc.GetElementsByTagName("Filters");
            XmlNodeList coldstoragefilterslist = PolicyDoc.GetElementsByTagName("FiltersCS");

            // Regular and cold-storage filters are both parsed into this one Filters root, so the
            // saved file does not tell them apart.
            XmlNode fl = xmlDoc.CreateElement("Filters");
            xmlDoc.AppendChild(fl);

            if (filterslist.Count > 0)
            {
                XmlNode info = filterslist[0];
                if (info.ChildNodes.Count > 0)
                {
                    foreach (XmlNode n in info.ChildNodes)
                    {
                        ParseFilters(n, ref xmlDoc, ref fl);
                    }
                }
            }
            if (coldstoragefilterslist.Count > 0)
            {
                XmlNode info = coldstoragefilterslist[0];
                if (info.ChildNodes.Count > 0)
                {
                    foreach (XmlNode n in info.ChildNodes)
                    {
                        ParseFilters(n, ref xmlDoc, ref fl);
                    }
                }
            }
            // The file is written even when no filter was produced, which replaces any earlier
            // file with an empty Filters root.
            Settings.SaveXml(xmlDoc, _settingsObj._DalvoniaPaths.FiltersPath);
        }


        /// <summary>
        /// parses filters section of the policy and generates filters file
        /// </summary>
        /// <param name="PolicyDoc"></param>
        private void ApplyHybridFilters(XmlDocument PolicyDoc)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying policy hybrid filters");
            XmlDocument xmlDoc = new XmlDocument();

            XmlNodeList filterslist = PolicyDoc.GetElementsByTagName("HybridFilters");

            XmlNode fl = xmlDoc.CreateElement("HybridFilters");
            xmlDoc.AppendChild(fl);

            if (filterslist.Count > 0)
            {
                XmlNode info = filterslist[0];
                if (info.ChildNodes.Count > 0)
                {
                    // add becomes true as soon as one child is visited, even if ParseHybridFilters
                    // drops it as an empty rule. EnableHybridFilters is therefore switched on for
                    // any non-empty section, and nothing in this method switches it off.
                    bool add = false;

                    foreach (XmlNode n in info.ChildNodes)
                    {
                        ParseHybridFilters(n, ref xmlDoc, ref fl);
                        add = true;
                    }

                    if (add)
                    {
                        _settingsObj._Configurations.EnableHybridFilters = true;
                        _settingsObj.SaveConfig();
                    }
                }
            }

            // The file is always written, so an absent or empty HybridFilters section leaves an
            // empty root in place of the previous file.
            Settings.SaveXml(xmlDoc, _settingsObj._DalvoniaPaths.HybridFiltersPath);
        }

        private void ParseHybridFilters(XmlNode info, ref XmlDocument xmldoc, ref XmlNode FiltersElement)
        {
            try
            {
                //first get a file path
                string fixedPath = info.Attributes["Path"].Value;
                fixedPath = fixedPath.Replace("//", "/");
                fixedPath = fixedPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                fixedPath = DataXMLGenerator.GetFilteredPath(fixedPath);
                fixedPath = fixedPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                fixedPath = fixedPath.Replace("//", "/");

                try
                {
                    int t = Convert.ToInt32(info.Attributes["Type"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file",
                        LogActionStatus.Warning, LogActionType.DevOps);
                }

                string mask = string.Empty;

                try
                {
                    // A missing Mask attribute makes the indexer return null, so the Value access
                    // throws and mask stays empty.
                    mask = info.Attributes["Mask"].Value;
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read mask from filters node, assuming no masks",
                        LogActionStatus.Warning, LogActionType.DevOps);
                }

                int maskType = 0;

                try
                {
                    // MaskType 0 is written as 0 and any other integer as 1. ParseFilters writes 2
                    // for the same input.
                    maskType = Convert.ToInt32(info.Attributes["MaskType"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read MaskType from filters node, assuming include",
                        LogActionStatus.Warning, LogActionType.DevOps);
                }

                UInt64 size = 0;
                // A negative or non-numeric Size fails the UInt64 conversion and leaves 0, which
                // means no size rule. This parser does not log that case.
                try
                {
                    //returns maximum size of the file in bytes
                    size = Convert.ToUInt64(info.Attributes["Size"].Value);
                }
                catch (Exception)
                {
                }

                DateTime date = DateTime.MinValue;

                // Date is a Windows file time. The parsed value has Kind Utc, so ToFileTime
                // returns the same tick count when the attribute is written and the value
                // round-trips unchanged.
                try
                {
                    //returns minimum date of the file on a int64 format (because int32 doesnt fit in xml file so use int64 and convert back)
                    date = DateTime.FromFileTimeUtc(Convert.ToInt64(info.Attributes["Date"].Value));
                }
                catch (Exception)
                {
                }

                //if the rule is empty skip it
                if (string.IsNullOrEmpty(mask) && size == 0 && date == DateTime.MinValue)
                {
                    // Example: a node with only Path and Type yields no Filter, because a path
                    // without a mask, size or date is not a hybrid rule.
                    return;
                }

                //now create a xml element to add to the filters xml file
                XmlNode f = xmldoc.CreateElement("Filter");
                // The path goes into the element text here, whereas ParseFilters stores it in a
                // Path attribute.
                f.InnerText = fixedPath;

                XmlAttribute attType = xmldoc.CreateAttribute("Type");
                // Every hybrid Filter is written with Type 1, whatever Type the input node
                // carries.
                attType.Value = "1"; //used to be the info.Attributes[1].Value; but some people might have the value 2 for folders
                f.Attributes.Append(attType);

                if (!String.IsNullOrEmpty(mask))
                {
                    XmlAttribute attMask = xmldoc.CreateAttribute("Mask");
                    attMask.Value = mask;
                    f.Attributes.Append(attMask);

                    XmlAttribute attMaskType = xmldoc.CreateAttribute("MaskType");
                    attMaskType.Value = (maskType == 0
                        ? "0" : "1");
                    f.Attributes.Append(attMaskType);

                    bool isRegEx = false;

                    try
                    {
                        // Convert.ToBoolean accepts only True or False, in any case. A value such
                        // as 1 throws, and the rule is then written as not a regular expression.
                        isRegEx = Convert.ToBoolean(info.Attributes["IsExpression"].Value);
                    }
                    catch (Exception)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read if rule is a regular expression, assuming not",
                            LogActionStatus.Warning, LogActionType.DevOps);
                    }

                    // The attribute is written as IsRegEx with a capital I, while ParseFilters
                    // writes isRegEx.
                    XmlAttribute attisRegEx = xmldoc.CreateAttribute("IsRegEx");
                    attisRegEx.Value = (isRegEx ? "1" : "0");
                    f.Attributes.Append(attisRegEx);
                }
                else
                {
                    // Without a mask only MaskType is written, so the consumer still sees include
                    // or exclude alongside any size or date rule.
                    XmlAttribute attMaskType = xmldoc.CreateAttribute("MaskType");
                    attMaskType.Value = (maskType == 0
                        ? "0" : "1");
                    f.Attributes.Append(attMaskType);
                }

                // Size and Date are written only when set, so an absent attribute means there is
                // no such rule.
                if (size > 0)
                {
                    XmlAttribute attSize = xmldoc.CreateAttribute("Size");
                    attSize.Value = size.ToString();
                    f.Attributes.Append(attSize);
                }

                if (date > DateTime.MinValue)
                {
                    XmlAttribute attDate = xmldoc.CreateAttribute("Date");
                    attDate.Value = date.ToFileTime().ToString();
                    f.Attributes.Append(attDate);
                }

                FiltersElement.AppendChild(f);

            }
            catch (Exception e)
            {
                // Failures are logged as warnings and the node is skipped. The caller's loop goes
                // on with the next child, and the root element is left unchanged.
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to parse hybrid filter node", LogActionStatus.Warning,
                    LogActionType.DevOps);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message,
                    LogActionStatus.Warning, LogActionType.DevOps);
            }
        }
        
        /// <summary>
        /// parses a filter node from the policy
        /// </summary>
        /// <param name="info"></param>
        /// <param name="xmldoc"></param>
        /// <param name="FiltersElement"></param>
        private void ParseFilters(XmlNode info, ref XmlDocument xmldoc, ref XmlNode FiltersElement)
        {
            try
            {

                string fixedPath = info.Attributes["Path"].Value;
                fixedPath = fixedPath.Replace("//", "/");
                // On Windows this turns forward slashes into backslashes before the FOLDERID_
                // tokens below are matched, so each token is replaced inside a backslash path.
                fixedPath = fixedPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                // A leading FOLDERID_ token is swapped for the folder it names on this machine.
                // The first StartsWith that matches wins, and a token not listed here stays in the
                // path unchanged.
                if (fixedPath.StartsWith("FOLDERID_"))
                {
                    if (fixedPath.StartsWith("FOLDERID_Contacts"))
                    {
                        // Contacts is derived from the parent of the Desktop folder, with Contacts
                        // appended, and the result is then run through PathHelper.AddBS.
                        string path = EmailPathInfo.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                        path += "Contacts";
                        path = PathHelper.AddBS(path);
                        fixedPath = fixedPath.Replace("FOLDERID_Contacts", path);
                    }
                    else if (fixedPath.StartsWith("FOLDERID_Documents"))
                    {
                        string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        path = PathHelper.AddBS(path);
                        fixedPath = fixedPath.Replace("FOLDERID_Documents", path);
                    }
                    else if (fixedPath.StartsWith("FOLDERID_Desktop"))
                    {
                        string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        path = PathHelper.AddBS(path);
                        fixedPath = fixedPath.Replace("FOLDERID_Desktop", path);
                    }
                    else if (fixedPath.StartsWith("FOLDERID_Downloads"))
                    {
                        const string downloadsFolderId = "374DE290-123F-4565-9164-39C4925E467B";
                        // On an OS with major version 5 or earlier, the whole filter is dropped
                        // without a log entry.
                        if (Environment.OSVersion.Version.Major <= 5)
                        {
                            return;
                        }
                        else
                        {
                            Guid pathGuid = new Guid(downloadsFolderId);
                            IntPtr pathPtr;
                            // SHGetKnownFolderPath returns 0 on success and allocates the string.
                            // The string is copied before FreeCoTaskMem releases it, and pathPtr
                            // must not be read after the free. Any other result drops the filter
                            // with a warning.
                            if (Settings.SHGetKnownFolderPath(pathGuid, 0, IntPtr.Zero, out pathPtr) == 0)
                            {
                                string downloadPath = Marshal.PtrToStringUni(pathPtr);
                                downloadPath = PathHelper.AddBS(downloadPath);
                                Marshal.FreeCoTaskMem(pathPtr);
                                if (string.IsNullOrEmpty(downloadPath))
                                {
                                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get downloads folder path",
                                        LogActionStatus.Warning, LogActionType.Operations);
                                    return;
                                }
                                fixedPath = fixedPath.Replace("FOLDERID_Downloads", downloadPath);                                
                            }
                            else
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get downloads folder path",
                                        LogActionStatus.Warning, LogActionType.Operations);
                                return;
                            }
                            fixedPath = fixedPath.Replace("//", "/");
                        }

                    }
                    else if (fixedPath.StartsWith("FOLDERID_Favorites"))
                    {
                        string path = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
                        path = PathHelper.AddBS(path);
                        fixedPath = fixedPath.Replace("FOLDERID_Favorites", path);
                    }
                    else if (fixedPath.StartsWith("FOLDERID_USERPROFILE"))
                    {
                        // Uses the userprofile environment variable with any trailing separator
                        // removed, whereas the other tokens get a separator added. An empty
                        // variable leaves the token in the path.
                        string path = Environment.GetEnvironmentVariable("userprofile");
                        if (!String.IsNullOrEmpty(path))
                        {
                            path = PathHelper.RemoveBS(path);
                            fixedPath = fixedPath.Replace("FOLDERID_USERPROFILE", path);
                        }
                    }
                    else if (fixedPath.StartsWith("FOLDERID_Music"))
                    {
                        string path = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                        path = PathHelper.AddBS(path);
                        fixedPath = fixedPath.Replace("FOLDERID_Music", path);
                    }
                    else if (fixedPath.StartsWith("FOLDERID_Pictures"))
                    {
                        string path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                        path = PathHelper.AddBS(path);
                        fixedPath = fixedPath.Replace("FOLDERID_Pictures", path);
                    }
                    else if (fixedPath.StartsWith("FOLDERID_Videos"))
                    {
                        string strVideoPath = string.Empty;
                        try
                        {
                            // Videos is resolved through SHGetFolderPath into a 259-character
                            // buffer. An empty buffer is what signals failure here and drops the
                            // filter. No separator is appended to this path.
                            StringBuilder folderPath = new StringBuilder(259);
                            int CSIDL_MYVIDEO_W = 0x000e;
                            Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_MYVIDEO_W, IntPtr.Zero, 0, folderPath);
                            strVideoPath = folderPath.ToString();
                        }
                        catch (Exception)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get MyVideos/Videos folder path",
                                    LogActionStatus.Warning, LogActionType.Operations);
                            return;
                        }
                        
                        if(string.IsNullOrEmpty(strVideoPath))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get MyVideos/Videos folder path",
                                    LogActionStatus.Warning, LogActionType.Operations);
                            return;
                        }

                        fixedPath = fixedPath.Replace("FOLDERID_Videos", strVideoPath);
                    }
                }

                fixedPath = fixedPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                fixedPath = fixedPath.Replace("//", "/");

                int type = 0;
                try
                {
                    // Type 0 is assumed when the attribute is missing or not an integer.
                    type = Convert.ToInt32(info.Attributes["Type"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file",
                        LogActionStatus.Warning, LogActionType.DevOps);
                }
                string mask = string.Empty;
                try
                {
                    mask = info.Attributes["Mask"].Value;
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read mask from filters node, assuming no masks",
                        LogActionStatus.Warning, LogActionType.DevOps);
                }

                int maskType = 0;
                try
                {
                    maskType = Convert.ToInt32(info.Attributes["MaskType"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read MaskType from filters node, assuming include",
                        LogActionStatus.Warning, LogActionType.DevOps);
                }

                UInt64 size = 0;

                try
                {
                    //returns maximum size of the file in bytes
                    size = Convert.ToUInt64(info.Attributes["Size"].Value);
                }
                catch (Exception)
                {
                    // Unlike the hybrid parser, a missing Size or Date is logged here as a
                    // warning.
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read size rule from filters node, assuming no size rule",
                        LogActionStatus.Warning, LogActionType.DevOps);
                }

                DateTime date = DateTime.MinValue;

                try
                {
                    //returns minimum date of the file on a int64 format (because int32 doesnt fit in xml file so use int64 and convert back)
                    date = DateTime.FromFileTimeUtc(Convert.ToInt64(info.Attributes["Date"].Value));
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read date rule from filters node, assuming no date rule",
                        LogActionStatus.Warning, LogActionType.DevOps);
                }

                //if the rule is empty skip it
                if (string.IsNullOrEmpty(mask) && size == 0 && date == DateTime.MinValue)
                {
                    // A path with no mask, size or date rule is not written, so a plain folder
                    // entry in the policy contributes nothing to the filters file.
                    return;
                }

                //now create a xml element to add to the filters xml file
                XmlNode f;

                XmlAttribute attpath = xmldoc.CreateAttribute("Path");

                // The Path attribute holds the path as normalized and expanded above.
                attpath.Value = fixedPath;

                f = xmldoc.CreateElement("Filter");
                f.Attributes.Append(attpath);

                //in case of folders, appen a \
                if (type == 1 || type == 3)
                {
                    // Types 1 and 3 are both written as type 1 with includeSub 1. Example: Type 3
                    // gives type 1 and includeSub 1, while Type 2 is written as type 2 without
                    // includeSub.
                    fixedPath = PathHelper.AddBS(fixedPath);
                    XmlAttribute attSubFolder = xmldoc.CreateAttribute("includeSub");
                    attSubFolder.Value = "1";
                    f.Attributes.Append(attSubFolder);
                    type = 1;
                }

                XmlAttribute attType = xmldoc.CreateAttribute("type");
                attType.Value = type.ToString();
                f.Attributes.Append(attType);

                if (!String.IsNullOrEmpty(mask))
                {
                    XmlAttribute attMask = xmldoc.CreateAttribute("Mask");
                    attMask.Value = mask;
                    f.Attributes.Append(attMask);

                    XmlAttribute attMaskType = xmldoc.CreateAttribute("MaskType");
                    // MaskType 0 stays 0 and any other integer becomes 2.
                    attMaskType.Value = (maskType == 0
                        ? "0" : "2");
                    f.Attributes.Append(attMaskType);

                    bool isRegEx = false;

                    try
                    {
                        isRegEx = Convert.ToBoolean(info.Attributes["IsExpression"].Value);
                    }
                    catch (Exception)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read if rule is a regular expression, assuming not",
                            LogActionStatus.Warning, LogActionType.DevOps);
                    }

                    // IsExpression is parsed with Convert.ToBoolean, so only True or False, in any
                    // case, can mark the rule as a regular expression.
                    XmlAttribute attisRegEx = xmldoc.CreateAttribute("isRegEx");
                    attisRegEx.Value = (isRegEx ? "1" : "0");
                    f.Attributes.Append(attisRegEx);
                }
                else
                {
                    XmlAttribute attMaskType = xmldoc.CreateAttribute("MaskType");
                    attMaskType.Value = (maskType == 0
                        ? "0" : "2");
                    f.Attributes.Append(attMaskType);
                }
                if (size > 0)
                {
                    XmlAttribute attSize = xmldoc.CreateAttribute("Size");
                    attSize.Value = size.ToString();
                    f.Attributes.Append(attSize);
                }

                if (date > DateTime.MinValue)
                {
                    XmlAttribute attDate = xmldoc.CreateAttribute("Date");
                    attDate.Value = date.ToFileTime().ToString();
                    f.Attributes.Append(attDate);
                }

                //as a side effect of adding with and without mask
                XmlAttribute attribguid = xmldoc.CreateAttribute("ID");
                // A fresh GUID in N format, 32 hex digits without hyphens, is stored for each
                // filter. Two identical rules therefore get distinct IDs, and the file differs on
                // every apply.
                attribguid.Value = Guid.NewGuid().ToString("N");
                f.Attributes.Append(attribguid);                

                FiltersElement.AppendChild(f);

            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to parse filter node", LogActionStatus.Warning,
                    LogActionType.DevOps);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Warning,
                    LogActionType.DevOps);

            }
        }
        
        /// <summary>
        /// applies a policy downloaded from server
        /// </summary>
        /// <param name="xdocActivationResult"></param>
        /// <returns></returns>
        public bool ApplyPolicy(XmlDocument xdocActivationResult)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying policy");

            // Any exception in the steps below makes the method return false without logging.
            // Files already written by earlier steps stay as they are.
            try
            {
                //Apply settings AllowOnWindowsStart, EnableContextMenu, EnableLog, AllowBackupMarkers.. 
                if (xdocActivationResult.SelectSingleNode("Policy/Settings") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying settings on config.xml");
                    // The Settings section is loaded into the configuration before the policy file
                    // is written to disk.
                    _settingsObj.LoadConfigXML(xdocActivationResult.SelectSingleNode("Policy/Settings").OuterXml, true, false);

                    if (!_settingsObj.IsServerMode())
                    {
                        XmlNode temp = xdocActivationResult.SelectSingleNode("Policy/Settings/AllowOnWindowsStart");
                        if (temp != null)
                        {
                            // WriteRunCommandInRegistry takes a remove flag, so an enable value of
                            // true writes the Run entry and false deletes it. Nothing is written
                            // when the registry already agrees, and the whole check is skipped in
                            // server mode.
                            bool enableWindowsStart = (temp.InnerText != "0");
                            if (enableWindowsStart != IsRunDalvoniaOnStartup())
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogError("Dalvonia startup option has changed");
                                Policy.WriteRunCommandInRegistry(!enableWindowsStart);
                            }
                        }
                    }
                }
                else
                {
                    //create an element<settings>
                    XmlNode nodeSettings = xdocActivationResult.CreateElement("Settings");
                    // sub elements: compression
                    XmlElement nodeCompression = xdocActivationResult.CreateElement("Compression");
                    // Without a Settings section, one is built from current configuration values
                    // and appended to the incoming policy, so the saved policy always has
                    // Settings. The list mirrors ApplySettingsonPolicy except for
                    // EnableAutoExclude. Appending fails when the document has no Policy element,
                    // and the outer catch then returns false.
                    nodeCompression.InnerText = _settingsObj.GetValue("AppConfig:Compression",
                        Settings.SettingsType.PolicySettings).ToString();
                    nodeSettings.AppendChild(nodeCompression);
                    // : game mode
                    XmlElement nodeGameMode = xdocActivationResult.CreateElement("GameMode");
                    nodeGameMode.InnerText = (_settingsObj.GetValue("AppConfig:GameMode",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeGameMode);
                    // : cdp mode
                    XmlElement nodeCdpMode = xdocActivationResult.CreateElement("CDPMode");
                    nodeCdpMode.InnerText = (_settingsObj.GetValue("AppConfig:CDPMode",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeCdpMode);
                    // : allow pause
                    XmlElement nodeAllowPause = xdocActivationResult.CreateElement("AllowPause");
                    nodeAllowPause.InnerText = (_settingsObj.GetValue("AppConfig:AllowPause",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeAllowPause);
                    // : allow hidden files
                    XmlElement nodeAHFiles = xdocActivationResult.CreateElement("AllowHiddenFiles");
                    nodeAHFiles.InnerText = (_settingsObj.GetValue("AppConfig:AllowHiddenFiles",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeAHFiles);
                    // : allow backup markers
                    XmlElement nodeABMarkers = xdocActivationResult.CreateElement("AllowBackupMarkers");
                    nodeABMarkers.InnerText = (_settingsObj.GetValue("AppConfig:AllowBackupMarkers",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeABMarkers);
                    // : allow battery mode
                    XmlElement nodeBMOde = xdocActivationResult.CreateElement("AllowBatteryMode");
                    nodeBMOde.InnerText = (_settingsObj.GetValue("AppConfig:AllowBatteryMode",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeBMOde);
                    // : enable context menu
                    XmlElement nodeCMenu = xdocActivationResult.CreateElement("EnableContextMenu");
                    nodeCMenu.InnerText = (_settingsObj.GetValue("AppConfig:EnableContextMenu",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeCMenu);
                    // : enable cm include
                    XmlElement nodeCMInclude = xdocActivationResult.CreateElement("EnableCMInclude");
                    nodeCMInclude.InnerText = (_settingsObj.GetValue("AppConfig:EnableCMInclude",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeCMInclude);
                    // : enable cm exclude
                    XmlElement nodeCMEclude = xdocActivationResult.CreateElement("EnableCMExclude");
                    nodeCMEclude.InnerText = (_settingsObj.GetValue("AppConfig:EnableCMExclude",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeCMEclude);
                    // : run backup now
                    XmlElement nodeBkNow = xdocActivationResult.CreateElement("RunBackupNow");
                    nodeBkNow.InnerText = (_settingsObj.GetValue("AppConfig:RunBackupNow",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeBkNow);
                    // : block level ext
                    XmlElement nodeBlockLvlExt = xdocActivationResult.CreateElement("BlockLevelExt");
                    nodeBlockLvlExt.InnerText = (_settingsObj.GetValue("AppConfig:BlockLevelExt",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeBlockLvlExt);
                    // : forced vss ext
                    XmlElement nodeForcedVSSExt = xdocActivationResult.CreateElement("ForcedVssExt");
                    nodeForcedVSSExt.InnerText = (_settingsObj.GetValue("AppConfig:ForcedVssExt",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeForcedVSSExt);
                    // : throttle enabled
                    XmlElement nodeThrottleEnabled = xdocActivationResult.CreateElement("ThrottleEnabled");
                    nodeThrottleEnabled.InnerText = (_settingsObj.GetValue("AppConfig:ThrottleEnabled",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeThrottleEnabled);
                    // : throttle speed
                    XmlElement nodeThrottleSpeed = xdocActivationResult.CreateElement("ThrottleSpeedBytes");
                    nodeThrottleSpeed.InnerText = (_settingsObj.GetValue("AppConfig:ThrottleSpeedBytes",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeThrottleSpeed);
                    // : enable timed throttle
                    XmlElement nodeTmThrottle = xdocActivationResult.CreateElement("EnableTimedThrottling");
                    nodeTmThrottle.InnerText = (_settingsObj.GetValue("AppConfig:EnableTimedThrottling",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeTmThrottle);
                    // : start throttle
                    XmlElement nodeThStarttime = xdocActivationResult.CreateElement("ThrottleStartTime");
                    nodeThStarttime.InnerText = (_settingsObj.GetValue("AppConfig:ThrottleStartTime",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeThStarttime);
                    // : end throttle
                    XmlElement nodeThEndtime = xdocActivationResult.CreateElement("ThrottleEndTime");
                    nodeThEndtime.InnerText = (_settingsObj.GetValue("AppConfig:ThrottleEndTime",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeThEndtime);
                    // : schedule time
                    XmlElement nodeEnabSchedule = xdocActivationResult.CreateElement("EnableBackupInterval");
                    nodeEnabSchedule.InnerText = (_settingsObj.GetValue("AppConfig:EnableBackupInterval",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeEnabSchedule);
                    // : backup interval
                    XmlElement nodeSdBackupTime = xdocActivationResult.CreateElement("BackupInterval");
                    nodeSdBackupTime.InnerText = (_settingsObj.GetValue("AppConfig:BackupInterval",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeSdBackupTime);
                    // : schedule start time
                    XmlElement nodeSchdStarttime = xdocActivationResult.CreateElement("ScheduleStartTime");
                    nodeSchdStarttime.InnerText = (_settingsObj.GetValue("AppConfig:ScheduleStartTime",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeSchdStarttime);
                    // : schedule end time
                    XmlElement nodeSchdEndtime = xdocActivationResult.CreateElement("ScheduleEndTime");
                    nodeSchdEndtime.InnerText = (_settingsObj.GetValue("AppConfig:ScheduleEndTime",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeSchdEndtime);
                    // : schedule days
                    XmlElement nodeSchdDays = xdocActivationResult.CreateElement("ScheduleDays");
                    nodeSchdDays.InnerText = (_settingsObj.GetValue("AppConfig:ScheduleDays",
                        Settings.SettingsType.PolicySettings)).ToString();
                    nodeSettings.AppendChild(nodeSchdDays);
                    //append -> settings
                    xdocActivationResult.GetElementsByTagName("Policy")[0].AppendChild(nodeSettings);

                    // The built section is loaded so that the configuration matches what the saved
                    // policy will contain.
                    _settingsObj.LoadConfigXML(xdocActivationResult.SelectSingleNode("Policy/Settings").OuterXml,
                        false, false);
                }

                //apply policy
                if (xdocActivationResult.SelectSingleNode("Policy") != null)
                {
                    // The policy is written with a StreamWriter as the outer XML of the Policy
                    // element only, with no XML declaration, overwriting the previous file.
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Saving Policy file to disk");
                    //overwrite old policy
                    TextWriter tw = new StreamWriter(_settingsObj._DalvoniaPaths.PolicyXMLPath, false);
                    tw.WriteLine(xdocActivationResult.SelectSingleNode("Policy").OuterXml);
                    tw.Close();
                }

                // Rulesxml is written together with its own element, so the root of the rules file
                // is Rulesxml.
                if (xdocActivationResult.SelectSingleNode("Policy/Rulesxml") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying rules xml");

                    //resave new rules
                    TextWriter tw = new StreamWriter(_settingsObj._DalvoniaPaths.RulesXMLPath, false);
                    tw.WriteLine(xdocActivationResult.SelectSingleNode("Policy/Rulesxml").OuterXml);
                    tw.Close();
                }

                // ApplyFilters runs only when a Filters element exists, so a policy with FiltersCS
                // alone does not rewrite the filters file.
                if (xdocActivationResult.SelectSingleNode("Policy/Filters") != null)
                {
                    ApplyFilters(xdocActivationResult);
                }

                try
                {
                    // Failures in the hybrid filters are logged and do not fail the apply, unlike
                    // the other steps.
                    if (xdocActivationResult.SelectSingleNode("Policy/HybridFilters") != null)
                    {
                        ApplyHybridFilters(xdocActivationResult);
                    }
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Could not apply policy hybrid filters", ex);
                }
                
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Generating Auto Exclude file");
                // This is called even when the policy has no AutoExcludeXML. A null node makes
                // GenerateAutoExcludeXML return false and leaves the existing file untouched, and
                // that result is not used.
                GenerateAutoExcludeXML(xdocActivationResult.SelectSingleNode("Policy/AutoExcludeXML"), _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);

                // The base smart-selection file is copied only when the job folder lacks one, so
                // edits from earlier applies are kept. JobFolder and RootDirectory are joined by
                // concatenation and must end with a separator. ApplyPolicyExtensions loads this
                // copy, so the copy has to come first.
                if (!File.Exists(_settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml"))
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Copying smart selection base");
                    File.Copy(_settingsObj._DalvoniaPaths.RootDirectory  + "SmartSelection.xml", _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml", true);
                }

                if (xdocActivationResult.SelectSingleNode("Policy/Extensions") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying extensions");
                    ApplyPolicyExtensions(xdocActivationResult);
                }

                if (xdocActivationResult.SelectSingleNode("Policy/Data") != null)
                {
                    // The data file is regenerated only when the policy has a Data section.
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying data selection");

                    //generte data xml from policy
                    vGenerateDataXML();
                }

                // This runs last so that manual selections are merged into the data file produced
                // just above.
                UpdateManualSelections();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the filters saved in the job folder's QueueGUI.xml. When there is at least one,
        /// they are merged into the data file and the extended auto-exclude file through
        /// DataQueueHandler.MergeXmls, and each document that is non-null afterwards is saved.
        /// Either file may be missing, in which case null is passed for it.
        /// </summary>
        private void UpdateManualSelections()
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Updating user manual selections");
            // AddBS lets JobFolder work with or without a trailing separator.
            var queueGuiPath = PathHelper.AddBS(_settingsObj._DalvoniaPaths.JobFolder) + "QueueGUI.xml";
            if (!File.Exists(queueGuiPath))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Could not find file: " + queueGuiPath);
                return;
            }

            var userSelections = new Dictionary<string, List<DordeLix.TormeVel.GsFilter>>();
            // LoadFilters fills the dictionary from the GUI queue file. An empty dictionary ends
            // the method without touching either file.
            DataQueueHandler.LoadFilters(queueGuiPath, ref userSelections);

            if (userSelections.Count > 0)
            {
                var userExclusions = new Dictionary<string, List<DordeLix.TormeVel.GsFilter>>();
                
                XmlDocument xDataXml = null;                
                if (File.Exists(_settingsObj._DalvoniaPaths.DataXMLPath))
                {
                    xDataXml = new XmlDocument();
                    xDataXml.Load(_settingsObj._DalvoniaPaths.DataXMLPath);
                }

                XmlDocument xAutoExclude = null;
                if (File.Exists(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    xAutoExclude = new XmlDocument();
                    xAutoExclude.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }

                // MergeXmls takes both documents by reference and may replace them, so each is
                // saved only if it is non-null after the call.
                DataQueueHandler.MergeXmls(ref xDataXml, ref xAutoExclude, userSelections, true);

                if (xDataXml != null)
                {
                    Settings.SaveXml(xDataXml, _settingsObj._DalvoniaPaths.DataXMLPath);
                }

                if (xAutoExclude != null)
                {
                    Settings.SaveXml(xAutoExclude, _settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }
            }
        }

        /// <summary>
        /// applies the policy xml node of extensions
        /// </summary>
        /// <param name="policyXml"></param>
        /// <returns></returns>
        private bool ApplyPolicyExtensions(XmlDocument policyXml)
        {
            XmlDocument xdoc = new XmlDocument();
            // Load throws if the job folder has no SmartSelection.xml. In ApplyPolicy the base
            // copy is made just before this call, and its outer catch turns the failure into
            // false.
            xdoc.Load(_settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");

            if (xdoc == null)
            {
                return false;
            }

            // Policy item names map to plugin names: Office to Officefiles, Financial to
            // financialfiles, Photo to imagefiles, Music to musicfiles, Video to videofiles, Misc
            // to Miscellaneous and Custom to CustomFiles. XPath matches attributes
            // case-sensitively, so each plugin name must match exactly. A pair missing on either
            // side is skipped.
            XmlNode officeNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Office']");
            if (officeNode != null)
            {
                XmlNode extNode = xdoc.SelectSingleNode("smartdata/data[@pluginname='Officefiles']/item/ext");
                if (extNode != null)
                {
                    // The policy text replaces the whole extension list. The file is saved after
                    // each replacement and once more at the end.
                    extNode.InnerText = officeNode.InnerText;
                    Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            XmlNode financeNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']");
            if (financeNode != null)
            {
                XmlNode extNode = xdoc.SelectSingleNode("smartdata/data[@pluginname='financialfiles']/item/ext");
                if (extNode != null)
                {
                    extNode.InnerText = financeNode.InnerText;
                    Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            XmlNode photoNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Photo']");
            if (photoNode != null)
            {
                XmlNode extNode = xdoc.SelectSingleNode("smartdata/data[@pluginname='imagefiles']/item/ext");
                if (extNode != null)
                {
                    extNode.InnerText = photoNode.InnerText;
                    Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            XmlNode musicNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Music']");
            if (musicNode != null)
            {
                XmlNode extNode = xdoc.SelectSingleNode("smartdata/data[@pluginname='musicfiles']/item/ext");
                if (extNode != null)
                {
                    extNode.InnerText = musicNode.InnerText;
                    Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            XmlNode videoNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Video']");
            if (videoNode != null)
            {
                XmlNode extNode = xdoc.SelectSingleNode("smartdata/data[@pluginname='videofiles']/item/ext");
                if (extNode != null)
                {
                    extNode.InnerText = videoNode.InnerText;
                    Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            XmlNode miscNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']");
            if (miscNode != null)
            {
                XmlNode extNode = xdoc.SelectSingleNode("smartdata/data[@pluginname='Miscellaneous']/item/ext");
                if (extNode != null)
                {
                    extNode.InnerText = miscNode.InnerText;
                    Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }

                // A second plugin name with a trailing space is also updated, so either spelling
                // present in the file receives the Misc extensions.
                extNode = xdoc.SelectSingleNode("smartdata/data[@pluginname='Miscellaneous ']/item/ext");
                if (extNode != null)
                {
                    extNode.InnerText = miscNode.InnerText;
                    Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            XmlNode customNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Custom']");
            if (customNode != null)
            {
                XmlNode extNode = xdoc.SelectSingleNode("smartdata/data[@pluginname='CustomFiles']/item/ext");
                if (extNode != null)
                {
                    extNode.InnerText = customNode.InnerText;
                    Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }

            // The file is saved even when nothing changed, and the method returns true whenever
            // the file loads.
            Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");

            return true;
        }

        /// <summary>
        /// generates the auto exclude xml file by parsing the auto exclude policy xml node
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="excludeXmlPath"></param>
        /// <returns></returns>
        public bool GenerateAutoExcludeXML(XmlNode xml, string excludeXmlPath)
        {
            // Returns false without writing for an empty output path or a null node, and returns
            // true once the file is written.
            if (String.IsNullOrEmpty(excludeXmlPath))
            {
                return false;
            }

            char pathSeparator = Path.DirectorySeparatorChar;
            string sep = pathSeparator.ToString(); ;


            if (xml != null)
            {
                // The node's InnerXml is expanded as text, so placeholders are replaced wherever
                // they occur, including inside element names or attributes.
                string xmlstring = xml.InnerXml;

                // Init
                string DesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string StartMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                string CommonProgFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                string ProgFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string localApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string applicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string userProfilePath = Platform.GetUserProfilePath();
                // Every subfolder of the profile's parent folder is listed once, for the all-users
                // token below.
                string usersPath = Directory.GetParent(Platform.GetUserProfilePath()).FullName;
                string[] userPathsArray = Directory.GetDirectories(usersPath);
                string allUserPath = GetAllUsersFolder();
                string cookiesPath = Environment.GetFolderPath(Environment.SpecialFolder.Cookies);
                string internetCachePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                string myPicturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                string myVideosPath = string.Empty;
                try
                {
                    // If this throws, the videos path stays empty and $$P_MYVIDEOS$$ becomes an
                    // empty CDATA section.
                    StringBuilder folderPath = new StringBuilder(259);
                    int CSIDL_MYVIDEO_W = 0x000e;
                    Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_MYVIDEO_W, IntPtr.Zero, 0, folderPath);
                    myVideosPath = folderPath.ToString();
                }
                catch (Exception)
                {
                }

                string myMusicPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                string windowsTMPPath = Path.GetTempPath();
                List<DriveInfo> allFixedDrive = new List<DriveInfo>();
                // Only fixed drives are collected, so removable and network drives receive no
                // $$ALLDRIVES$$ items. DriveInfo.Name has the form C:\.
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Fixed)
                    {
                        allFixedDrive.Add(drive);
                    }
                }
                string winPath = Platform.GetWinPath();
                // The root of the Windows folder, for example C:\, is used for mask items that
                // have no folder part.
                string SystemDrive = Path.GetPathRoot(winPath);

                // Strings to replace
                xmlstring = xmlstring.Replace("$$P_DESKTOP$$", "<![CDATA[" + DesktopPath + "]]>");
                // Each value is wrapped in CDATA so that characters such as & or < in a path stay
                // legal when the string is parsed again.
                xmlstring = xmlstring.Replace("$$NO_BACKUP_ZONE$$", "<![CDATA[" + _settingsObj._OnlineSettings.NoBackupZone + "]]>");
                xmlstring = xmlstring.Replace("$$NO_DALVONIA_ZONE$$", "<![CDATA[" + _settingsObj._OnlineSettings.NoDalvoniaZone + "]]>");
                xmlstring = xmlstring.Replace("$$P_STARTMENU$$", "<![CDATA[" + StartMenuPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_WIN$$", "<![CDATA[" + winPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_COMMON_APPDATA$$", "<![CDATA[" + CommonProgFilesPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_PROGRAM_FILES$$", "<![CDATA[" + ProgFilesPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_LOCAL_APPDATA$$", "<![CDATA[" + localApplicationDataPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_APPDATA$$", "<![CDATA[" + applicationDataPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_COOKIES$$", "<![CDATA[" + cookiesPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_WINTEMP$$", "<![CDATA[" + windowsTMPPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_MYMUSIC$$", "<![CDATA[" + myMusicPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_MYVIDEOS$$", "<![CDATA[" + myVideosPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_MYPICTURES$$", "<![CDATA[" + myPicturesPath + "]]>");
                xmlstring = xmlstring.Replace("$$P_INTERNET_CACHE$$", "<![CDATA[" + internetCachePath + "]]>");

                // With the comment markers removed, anything written inside comments in the
                // template is parsed as content.
                xmlstring = xmlstring.Replace("-->", "");
                xmlstring = xmlstring.Replace("<!--", "");

                xmlstring = xmlstring.Replace("$$ALLDRIVES$$ is only valid in AutoEx file,", "");


                // Drive-relative entries get the $$ALLDRIVES$$ prefix so they expand once per
                // fixed drive. Example: \pagefile.sys becomes $$ALLDRIVES$$\pagefile.sys and later
                // C:\pagefile.sys, D:\pagefile.sys and so on.
                xmlstring = xmlstring.Replace("\\*.crmlog", "$$ALLDRIVES$$\\*.crmlog");
                xmlstring = xmlstring.Replace("\\hiberfil.sys", "$$ALLDRIVES$$\\hiberfil.sys");
                xmlstring = xmlstring.Replace("\\pagefile.sys", "$$ALLDRIVES$$\\pagefile.sys");
                // The cache folder name gets a trailing separator, so it is expanded as a folder
                // item with subfolders on each fixed drive. For a cache name X, the item path is
                // C:\X\ on drive C.
                xmlstring = xmlstring.Replace("\\$$CACHENAME$$", "$$ALLDRIVES$$\\" + PathHelper.AddBS(_settingsObj.DalvoniaCacheDirName));

                // Generating the file
                XmlDocument xAutoEX = new XmlDocument();
                // LoadXml throws if the expanded text is not well-formed XML, and it does so
                // before any file is written.
                xAutoEX.LoadXml(xmlstring);
                XmlDocument dataDoc = new XmlDocument();
                XmlNode dataNode = dataDoc.CreateElement("Data");
                dataDoc.AppendChild(dataNode);
                XmlNodeList nl = xAutoEX.SelectNodes("AutoExclude/Item");
                foreach (XmlNode n in nl)
                {
                    // The first child holds the path, canonicalized so that . and .. segments are
                    // resolved, and the second child, when present, holds the description.
                    // XmlNodeList returns null for an index past the end, which is why the second
                    // child can be tested for null.
                    var path = MyPathCanonicalize(n.ChildNodes[0].InnerText);
                    var desc = string.Empty;

                    if (n.ChildNodes[1] != null)
                        desc = n.ChildNodes[1].InnerText;
                    
                    if(path.StartsWith("\\"))// we don't want to add a path that starts with \ since most likely it something useless
                        continue;

                    int tmpType = 0;
                    // A trailing separator marks a folder. tmpType is used only for plain paths
                    // without a drive token.
                    if (path.EndsWith("\\"))
                    {
                        tmpType = 1;
                    }

                    // The token itself is not substituted. Each profile folder except the current
                    // one and the all-users folder becomes an excluded folder item with
                    // subfolders. The comparison is exact and case-sensitive. Example:
                    // C:\Users\Other gives the path C:\Users\Other\.
                    if (path.Contains("$$ALL_USERS_EX_CURRENT_AND_ALL$$"))
                    {
                        foreach (string userPath in userPathsArray)
                        {
                            if (userPath != userProfilePath && userPath != allUserPath)
                            {
                                XmlElement i = dataDoc.CreateElement("Item");

                                XmlAttribute attpath = dataDoc.CreateAttribute("path");
                                // Folders returned by GetDirectories have no trailing separator,
                                // so one is appended to mark the item as a folder.
                                attpath.Value = userPath + sep;
                                i.Attributes.Append(attpath);

                                XmlAttribute atttype = dataDoc.CreateAttribute("type");
                                atttype.Value = "1";
                                i.Attributes.Append(atttype);

                                XmlAttribute attIncludesub = dataDoc.CreateAttribute("includeSub");
                                attIncludesub.Value = "1";
                                i.Attributes.Append(attIncludesub);

                                XmlAttribute attexclude = dataDoc.CreateAttribute("exclude");
                                attexclude.Value = "1";
                                i.Attributes.Append(attexclude);

                                XmlAttribute attdesc = dataDoc.CreateAttribute("Desc");
                                attdesc.Value = desc;
                                i.Attributes.Append(attdesc);

                                dataNode.AppendChild(i);
                            }
                        }
                    }
                    else
                    {
                        // Paths containing *. are mask rules. They are split at the last backslash
                        // into a folder and a mask, with includeSub 0.
                        if (path.Contains("*."))
                        {                            
                            if (path.Contains("$$ALLDRIVES$$"))
                            {
                                foreach (DriveInfo d in allFixedDrive)
                                {
                                    XmlElement i = dataDoc.CreateElement("Item");

                                    int pos = path.LastIndexOf(@"\");

                                    XmlAttribute attpath = dataDoc.CreateAttribute("path");
                                    // Example: $$ALLDRIVES$$\*.crmlog splits at the last
                                    // backslash, giving the folder C:\ on drive C and the mask
                                    // *.crmlog. TrimStart removes any indentation the template
                                    // text carries.
                                    attpath.Value = path.Substring(0, pos).Replace("$$ALLDRIVES$$", d.Name).TrimStart();
                                    i.Attributes.Append(attpath);

                                    XmlAttribute atttype = dataDoc.CreateAttribute("type");
                                    atttype.Value = "1";
                                    i.Attributes.Append(atttype);

                                    XmlAttribute attMask = dataDoc.CreateAttribute("mask");
                                    attMask.Value = path.Substring(pos + 1);
                                    i.Attributes.Append(attMask);

                                    XmlAttribute attincludesub = dataDoc.CreateAttribute("includeSub");
                                    attincludesub.Value = "0";
                                    i.Attributes.Append(attincludesub);

                                    XmlAttribute attexclude = dataDoc.CreateAttribute("exclude");
                                    attexclude.Value = "1";
                                    i.Attributes.Append(attexclude);

                                    XmlAttribute attdesc = dataDoc.CreateAttribute("Desc");
                                    attdesc.Value = desc;
                                    i.Attributes.Append(attdesc);

                                    dataNode.AppendChild(i);
                                }
                            }
                            else
                            {
                                XmlElement i = dataDoc.CreateElement("Item");

                                int pos = path.LastIndexOf(@"\");

                                XmlAttribute attpath = dataDoc.CreateAttribute("path");
                                // The folder part keeps its trailing separator. When the path has
                                // no backslash, pos is -1, the folder part is empty and the system
                                // drive root is used instead. Example: *.tmp gives the path C:\
                                // and the mask *.tmp.
                                string tempPath = path.Substring(0, pos + 1);
                                if (tempPath == "")
                                    tempPath = SystemDrive;
                                attpath.Value = tempPath;
                                i.Attributes.Append(attpath);

                                XmlAttribute atttype = dataDoc.CreateAttribute("type");
                                atttype.Value = "1";
                                i.Attributes.Append(atttype);

                                XmlAttribute attMask = dataDoc.CreateAttribute("mask");
                                attMask.Value = path.Substring(pos + 1);
                                i.Attributes.Append(attMask);

                                XmlAttribute attincludesub = dataDoc.CreateAttribute("includeSub");
                                attincludesub.Value = "0";
                                i.Attributes.Append(attincludesub);

                                XmlAttribute attexclude = dataDoc.CreateAttribute("exclude");
                                attexclude.Value = "1";
                                i.Attributes.Append(attexclude);

                                XmlAttribute attdesc = dataDoc.CreateAttribute("Desc");
                                attdesc.Value = desc;
                                i.Attributes.Append(attdesc);

                                dataNode.AppendChild(i);
                            }
                        }
                        else
                        {
                            if (path.Contains("$$ALLDRIVES$$"))
                            {
                                // Recomputed here with the same rule as tmpType.
                                int tempType = 0;
                                if (path.EndsWith("\\"))
                                {
                                    tempType = 1;
                                }

                                foreach (DriveInfo d in allFixedDrive)
                                {
                                    XmlElement i = dataDoc.CreateElement("Item");

                                    XmlAttribute attpath = dataDoc.CreateAttribute("path");
                                    // Example: $$ALLDRIVES$$\pagefile.sys becomes C:\pagefile.sys
                                    // with type 0 and includeSub 0, while a path ending in a
                                    // separator gets type 1 and includeSub 1.
                                    attpath.Value = path.Replace("$$ALLDRIVES$$\\", d.Name).TrimStart();
                                    i.Attributes.Append(attpath);

                                    XmlAttribute atttype = dataDoc.CreateAttribute("type");
                                    atttype.Value = tempType.ToString();
                                    i.Attributes.Append(atttype);

                                    XmlAttribute attincludesub = dataDoc.CreateAttribute("includeSub");

                                    attincludesub.Value = (tempType.ToString() == "1" ?
                                        "1" : "0");

                                    i.Attributes.Append(attincludesub);

                                    XmlAttribute attexclude = dataDoc.CreateAttribute("exclude");
                                    attexclude.Value = "1";
                                    i.Attributes.Append(attexclude);

                                    XmlAttribute attdesc = dataDoc.CreateAttribute("Desc");
                                    attdesc.Value = desc;
                                    i.Attributes.Append(attdesc);

                                    dataNode.AppendChild(i);
                                }
                            }
                            else
                            {
                                XmlElement i = dataDoc.CreateElement("Item");

                                XmlAttribute attpath = dataDoc.CreateAttribute("path");
                                attpath.Value = path;
                                i.Attributes.Append(attpath);

                                XmlAttribute atttype = dataDoc.CreateAttribute("type");
                                atttype.Value = tmpType.ToString();
                                i.Attributes.Append(atttype);

                                XmlAttribute attIncludesub = dataDoc.CreateAttribute("includeSub");
                                // Plain paths always get includeSub 1, even when type 0 marks a
                                // file.
                                attIncludesub.Value = "1";
                                i.Attributes.Append(attIncludesub);

                                XmlAttribute attexclude = dataDoc.CreateAttribute("exclude");
                                attexclude.Value = "1";
                                i.Attributes.Append(attexclude);

                                XmlAttribute attdesc = dataDoc.CreateAttribute("Desc");
                                attdesc.Value = desc;
                                i.Attributes.Append(attdesc);

                                dataNode.AppendChild(i);
                            }
                        }
                    }
                }
                // The file is overwritten. An error while writing propagates, while an error on
                // Close is ignored.
                TextWriter tw = new StreamWriter(excludeXmlPath, false);
                tw.WriteLine(dataDoc.OuterXml);
                try
                {
                    tw.Close();
                }
                catch
                {
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// applies the files/folders policy for files to backup on the client
        /// </summary>
        /// <param name="checkBoxes"></param>
        /// <param name="FilesFoldersList"></param>
        /// <returns></returns>
        public bool ApplyDataonPolicy(Dictionary<string, int> checkBoxes, List<string> FilesFoldersList, bool bIsFreeAccount = false,
            List<DalvoniaDataManager.ColdStorageDataObject> FilesFoldersListColdStorage = null, DalvoniaDataManager.DalvoniaData ColdStorageSSTypes = 0)
        {
            try
            {
                // Example: a branded build with TotalColdStorageAccount 100 and TotalSpaceAccount
                // 0 sets this to true. Then, as for a free account, custom paths are stored as
                // itemCS, they add no filters, and the cold-storage list is skipped.
                bool brandedCloudColdStorageActive = _settingsObj._brandingVars.IsBranded &&
                    (_settingsObj._OnlineSettings.TotalColdStorageAccount > 0 && _settingsObj._OnlineSettings.TotalSpaceAccount == 0);


                // Failures inside this block are logged, and the data file is still regenerated
                // and true returned. False comes only from an exception outside the block, such as
                // one in vGenerateDataXML.
                try
                {
                    // Collects the regular selections only so that cold-storage paths already
                    // covered by them can be left out. The list itself is not saved.
                    List<LanreNor.FileFilter> filters = new List<LanreNor.FileFilter>();

                    try
                    {
                        if (File.Exists(_settingsObj._DalvoniaPaths.PolicyXMLPath))
                        {
                            try
                            {
                                // Hidden and read-only attributes are cleared so the policy file
                                // can be rewritten. Failures here are ignored and, if they matter,
                                // surface at Load or at the save.
                                FileAttributes attributes = File.GetAttributes(_settingsObj._DalvoniaPaths.PolicyXMLPath);
                                if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden ||
                                    (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    attributes &= ~System.IO.FileAttributes.Hidden;
                                    attributes &= ~System.IO.FileAttributes.ReadOnly;
                                    File.SetAttributes(_settingsObj._DalvoniaPaths.PolicyXMLPath, attributes);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    XmlDocument doc = new XmlDocument();

                    doc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);

                    if (doc.SelectSingleNode("Policy/Data") != null)
                    {
                        // The whole Data section is rebuilt, so custom items, cold-storage items
                        // and CSSS from before are dropped unless they are passed in again.
                        doc.SelectSingleNode("Policy").RemoveChild(doc.SelectSingleNode("Policy/Data"));
                    }

                    XmlNode nodData = doc.CreateElement("Data");
                    foreach (KeyValuePair<string, int> checkbox in checkBoxes)
                    {
                        // Each key becomes an element name verbatim. A key that is not a valid XML
                        // name throws, the inner catch logs it, and nothing is saved.
                        XmlElement el = doc.CreateElement(checkbox.Key);
                        el.InnerText = checkbox.Value.ToString();
                        nodData.AppendChild(el);

                        // Only a value of exactly 1 adds filters, and keys are matched ignoring
                        // case.
                        if (checkbox.Value == 1)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding desktop selection");
                            if (checkbox.Key.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                            {
                                var dataManager = new DalvoniaDataManager();

                                // Every non-empty path of the category becomes a lower-cased
                                // filter. Folders get a trailing separator, and an include mask is
                                // turned into an extension list, while exclude masks are ignored.
                                // The same pattern repeats for each category below.
                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Desktopitems, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("mail", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding mail selection");
                                var dataManager = new DalvoniaDataManager();

                                // The mail key uses the Emails data set.
                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Emails, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("documents", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding docs selection");
                                var dataManager = new DalvoniaDataManager();

                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Docs, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("bookmarks", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding bookmarks selection");
                                var dataManager = new DalvoniaDataManager();

                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Bookmarks, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("Photos", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Photos selection");
                                var dataManager = new DalvoniaDataManager();

                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Photos, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("Music", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Music selection");
                                var dataManager = new DalvoniaDataManager();

                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Music, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("Videos", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Videos selection");
                                var dataManager = new DalvoniaDataManager();

                                // The Videos key maps to the Data_Videos data set.
                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Videos, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("Office", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Office selection");
                                var dataManager = new DalvoniaDataManager();

                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Office, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("Financial", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Finc selection");
                                var dataManager = new DalvoniaDataManager();

                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Financial, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("Books", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Books selection");
                                var dataManager = new DalvoniaDataManager();

                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Books, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                            else if (checkbox.Key.Equals("Miscellaneous", StringComparison.OrdinalIgnoreCase))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Miscellaneous selection");
                                var dataManager = new DalvoniaDataManager();

                                // The Miscellaneous key maps to the Misc data set.
                                var zdata = dataManager.GetDataObject(DalvoniaDataManager.DalvoniaData.Misc, null);

                                foreach (var zd in zdata)
                                {
                                    foreach (var zp in zd.DataPaths)
                                    {
                                        if (!String.IsNullOrEmpty(zp.stPath))
                                        {
                                            LanreNor.FileFilter f = new LanreNor.FileFilter();
                                            f.Path = zp.stPath.ToLower();
                                            f.bIsFolder = (zp.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder);

                                            if (f.bIsFolder)
                                            {
                                                f.Path = PathHelper.AddBS(f.Path);
                                            }

                                            if (zd.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.Includes
                                                && !String.IsNullOrEmpty(zd.Mask.stMask))
                                                f.Mask = Scanner.ScanOptions.GenerateExtensionsList(zd.Mask.stMask);
                                            filters.Add(f);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // exclude node
                    XmlElement exNode = doc.CreateElement("CustomExcludeItems");
                    // CustomExcludeItems always carries one empty item, so ComparePolicies sees a
                    // child count of 1 for any policy saved here.
                    XmlElement exNodeItem = doc.CreateElement("item");
                    exNodeItem.InnerText = "";
                    exNode.AppendChild(exNodeItem);
                    nodData.AppendChild(exNode);

                    XmlElement nodItems = doc.CreateElement("CustomItems");

                    // internalDic skips repeats of the same string. The default comparer is
                    // case-sensitive, so C:\A and c:\a are both kept.
                    Dictionary<string, bool> internalDic = null;

                    // data.xml in case of allowed update
                    XmlDocument xmlDataOld = new XmlDocument();
                    try
                    {
                        // If the data file cannot be loaded, the document stays empty and
                        // HasChildNodes is false, so folder detection falls back to the path
                        // itself.
                        xmlDataOld.Load(_settingsObj._DalvoniaPaths.DataXMLPath);
                    }
                    catch { }

                    if (FilesFoldersList != null)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Files/Folders selection");
                        internalDic = new Dictionary<string, bool>(FilesFoldersList.Count);
                        foreach (var path in FilesFoldersList)
                        {
                            bool value = false;
                            if (!internalDic.TryGetValue(path, out value))
                            {
                                internalDic[path] = true;

                                // The element name itemCS marks the custom path as cold storage
                                // for free accounts and branded cold-storage licences; otherwise
                                // the name is item.
                                XmlElement ffnode = doc.CreateElement(bIsFreeAccount || brandedCloudColdStorageActive ? "itemCS" : "item");
                                ffnode.InnerText = path;
                                nodItems.AppendChild(ffnode);

                                // Two XPath literals, with and without a trailing separator, let
                                // an existing data item be found whichever form it was stored in.
                                // XPathLiteral turns the path into a literal that can be embedded
                                // in the query.
                                string litteralPath = Settings.XPathLiteral(path);
                                string literalPathBS = Settings.XPathLiteral(path + Path.DirectorySeparatorChar);

                                // when not free account or IS not main cold storage license
                                if (!bIsFreeAccount && !brandedCloudColdStorageActive)
                                {
                                    // Validate File/Folder Path
                                    bool IsPathFolder = false;

                                    // Folder or file is decided in this order: the type of a
                                    // matching item in the old data file, where anything but 0
                                    // means folder; then a trailing separator; then an existing
                                    // file; then an existing directory; otherwise a file. Example:
                                    // D:\Photos, absent from the old file but present as a
                                    // directory, becomes the filter d:\photos\.
                                    if (xmlDataOld.HasChildNodes &&
                                        (xmlDataOld.SelectSingleNode("Data/Item[@path=" + litteralPath + "]") != null ||
                                        xmlDataOld.SelectSingleNode("Data/Item[@path=" + literalPathBS + "]") != null))
                                    {
                                        CommonTypes.CoreStaticMembers.ologger.LogToFile("ApplyDataonPolicy Adding File/Folder (already exists in old data.xml");
                                        if (xmlDataOld.SelectSingleNode("Data/Item[@path=" + litteralPath + "]") != null)
                                        {
                                            XmlNode isFolderOld = xmlDataOld.SelectSingleNode("Data/Item[@path=" + litteralPath + "]");

                                            if (isFolderOld != null)
                                            {
                                                IsPathFolder = !(isFolderOld.Attributes["type"].Value == "0");
                                            }
                                        }
                                        else
                                        {
                                            XmlNode isFolderOld = xmlDataOld.SelectSingleNode("Data/Item[@path=" + literalPathBS + "]");

                                            if (isFolderOld != null && isFolderOld.Attributes != null)
                                            {
                                                IsPathFolder = !(isFolderOld.Attributes["type"].Value == "0");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (path.EndsWith(Path.AltDirectorySeparatorChar.ToString()) ||
                                            path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                        {
                                            IsPathFolder = true;
                                        }
                                        else
                                        {

                                            if (File.Exists(path))
                                            {
                                                IsPathFolder = false;
                                            }
                                            else
                                            {
                                                if (path.EndsWith(Path.AltDirectorySeparatorChar.ToString()) ||
                                                    path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                                {
                                                    IsPathFolder = true;
                                                }
                                                else
                                                {
                                                    if(File.Exists(path))
                                                    {
                                                        IsPathFolder = false;
                                                    } else if(Directory.Exists(path))
                                                    {
                                                        IsPathFolder = true;
                                                    }
                                                }
                                            }
                                        }
                                    }


                                    if (!String.IsNullOrEmpty(path))
                                    {
                                        LanreNor.FileFilter f = new LanreNor.FileFilter();
                                        f.Path = path.ToLower();  // doesnt need PathHelper.GetActualCase(path);
                                        if (IsPathFolder)
                                        {
                                            f.Path = PathHelper.AddBS(f.Path);
                                        }
                                        f.bIsFolder = IsPathFolder;
                                        filters.Add(f);
                                    }
                                }


                            }
                        }
                    }

                    // go though Cold Storage files and add them
                    if (FilesFoldersListColdStorage != null && !bIsFreeAccount && !brandedCloudColdStorageActive)
                    {
                        // Runs only for paid accounts without the branded cold-storage licence.
                        // Each path that no regular filter covers is added as an itemCS entry.
                        foreach (var coldStorageDataObject in FilesFoldersListColdStorage)
                        {
                            if (!String.IsNullOrEmpty(coldStorageDataObject.Path))
                            {
                                // Validate File/Folder Path
                                string tempPath = coldStorageDataObject.Path;
                                bool bAlreadyAdded = false;
                                bool IsPathFolder = false;

                                string litteralPath = Settings.XPathLiteral(tempPath);
                                string literalPathBS = Settings.XPathLiteral(tempPath + Path.DirectorySeparatorChar);

                                if (xmlDataOld.HasChildNodes &&
                                    (xmlDataOld.SelectSingleNode("Data/Item[@path=" + litteralPath + "]") != null ||
                                    xmlDataOld.SelectSingleNode("Data/Item[@path=" + literalPathBS + "]") != null))
                                {
                                    if (xmlDataOld.SelectSingleNode("Data/Item[@path=" + litteralPath + "]") != null)
                                    {
                                        XmlNode isFolderOld = xmlDataOld.SelectSingleNode("Data/Item[@path=" + litteralPath + "]");

                                        if (isFolderOld != null)
                                        {
                                            IsPathFolder = !(isFolderOld.Attributes["type"].Value == "0");
                                        }
                                    }
                                    else
                                    {
                                        XmlNode isFolderOld = xmlDataOld.SelectSingleNode("Data/Item[@path=" + literalPathBS + "]");

                                        if (isFolderOld != null)
                                        {
                                            IsPathFolder = !(isFolderOld.Attributes["type"].Value == "0");
                                        }
                                    }
                                }
                                else
                                {
                                    if (tempPath.EndsWith(Path.AltDirectorySeparatorChar.ToString()) ||
                                        tempPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                    {
                                        IsPathFolder = true;
                                    }
                                    else
                                    {
                                        if (File.Exists(tempPath))
                                        {
                                            IsPathFolder = false;
                                        }
                                        else if (Directory.Exists(tempPath))
                                        {
                                            IsPathFolder = true;
                                        }
                                    }
                                }

                                // Folders get a trailing separator so that the prefix comparison
                                // below matches whole folder names; c:\doc\ is not a prefix of
                                // c:\docs\.
                                if (IsPathFolder)
                                {
                                    tempPath = PathHelper.AddBS(tempPath);
                                }

                                foreach (var dalvoniaFilter in filters)
                                {
                                    if (dalvoniaFilter.bIsFolder)
                                    {
                                        // A folder filter covers a path when the filter path is a
                                        // case-insensitive prefix of it. With a mask, only files
                                        // are covered, and only when a mask entry equals
                                        // Path.GetExtension of the path ignoring case, for example
                                        // .pdf. Example: the filter c:\docs\ without a mask covers
                                        // C:\Docs\a.txt, so that path is not added again.
                                        if (String.Compare(dalvoniaFilter.Path, 0, tempPath, 0, dalvoniaFilter.Path.Length, true) == 0)
                                        {
                                            // Check Mask
                                            if (dalvoniaFilter.Mask != null && dalvoniaFilter.Mask.Count > 0)
                                            {
                                                // A masked folder filter never covers a folder, so a
                                                // cold-storage folder inside it is added unless
                                                // another filter covers it.
                                                if (IsPathFolder)
                                                    continue;

                                                foreach (var maskItem in dalvoniaFilter.Mask)
                                                {
                                                    if (!String.IsNullOrEmpty(maskItem))
                                                    {
                                                        var ext = Path.GetExtension(tempPath);
                                                        if (String.Compare(maskItem, ext, true) == 0)
                                                        {
                                                            bAlreadyAdded = true;
                                                            break;
                                                        }
                                                    }
                                                }

                                                // The mask result is final for this filter. continue
                                                // moves on to the next filter, and a match already
                                                // recorded in bAlreadyAdded still blocks the add
                                                // after the loop.
                                                continue;
                                            }

                                            bAlreadyAdded = true;
                                            break;
                                        }
                                    }
                                    else if (String.Compare(dalvoniaFilter.Path, tempPath, true) == 0)
                                    {
                                        // A file filter covers only the same path, compared
                                        // ignoring case.
                                        bAlreadyAdded = true;
                                        break;
                                    }
                                }

                                if (!bAlreadyAdded)
                                {
                                    XmlElement nodCsfilesitem = doc.CreateElement("itemCS");
                                    nodCsfilesitem.InnerText = tempPath;
                                    nodItems.AppendChild(nodCsfilesitem);
                                }
                            }
                        }
                    }

                    nodData.AppendChild(nodItems);

                    try
                    {
                        // CSSS stores the integer value of the data-type flags and is written only
                        // when that value is nonzero. It is appended to the CustomItems element.
                        if (ColdStorageSSTypes != 0)
                        {
                            XmlElement nodCsfilestype = doc.CreateElement("CSSS");

                            nodCsfilestype.InnerText = Convert.ToInt32(ColdStorageSSTypes).ToString();
                            nodItems.AppendChild(nodCsfilestype);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // An empty GlobalExclude element is always added.
                    XmlElement nodGlobalExcludeItems = doc.CreateElement("GlobalExclude");
                    nodData.AppendChild(nodGlobalExcludeItems);

                    doc.GetElementsByTagName("Policy")[0].AppendChild(nodData);

                    // The Policy element must exist for the append above. This save replaces the
                    // file that was read at the start.
                    Settings.SaveXml(doc, _settingsObj._DalvoniaPaths.PolicyXMLPath);
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Exception applying data on policy: ", ex);
                }

                // The data file is regenerated even after a failure in the block above.
                vGenerateDataXML();

                return true;
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception generating data xml: ", ex);

                return false;
            }
        }


        /// <summary>
        /// applies the settings on the policy xml node for settings
        /// </summary>
        /// <returns></returns>
        public bool ApplySettingsonPolicy()
        {
            // Load throws if the policy file is missing, and the exception reaches the caller;
            // otherwise the method returns true.
            XmlDocument doc = new XmlDocument();
            doc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);
            // The section is built from current configuration values. Unlike the section built in
            // ApplyPolicy, it also carries EnableAutoExclude.
            XmlNode setnode = doc.CreateElement("Settings");

            // sub elements: compression
            XmlElement nodeCompression = doc.CreateElement("Compression");
            nodeCompression.InnerText = _settingsObj.GetValue("AppConfig:Compression",
                Settings.SettingsType.PolicySettings).ToString();
            setnode.AppendChild(nodeCompression);
            // : game mode
            XmlElement nodeGameMode = doc.CreateElement("GameMode");
            nodeGameMode.InnerText = (_settingsObj.GetValue("AppConfig:GameMode",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeGameMode);
            // : cdp mode
            XmlElement nodeCdpMode = doc.CreateElement("CDPMode");
            nodeCdpMode.InnerText = (_settingsObj.GetValue("AppConfig:CDPMode",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeCdpMode);
            // : auto exclude
            XmlElement nodeEnableAutoExcl = doc.CreateElement("EnableAutoExclude");
            nodeEnableAutoExcl.InnerText = (_settingsObj.GetValue("AppConfig:EnableAutoExclude",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeEnableAutoExcl);
            // : allow pause
            XmlElement nodeAllowPause = doc.CreateElement("AllowPause");
            nodeAllowPause.InnerText = (_settingsObj.GetValue("AppConfig:AllowPause",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeAllowPause);
            // : allow hidden files
            XmlElement nodeAHFiles = doc.CreateElement("AllowHiddenFiles");
            nodeAHFiles.InnerText = (_settingsObj.GetValue("AppConfig:AllowHiddenFiles",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeAHFiles);
            // : allow backup markers
            XmlElement nodeABMarkers = doc.CreateElement("AllowBackupMarkers");
            nodeABMarkers.InnerText = (_settingsObj.GetValue("AppConfig:AllowBackupMarkers",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeABMarkers);
            // : allow battery mode
            XmlElement nodeBMOde = doc.CreateElement("AllowBatteryMode");
            nodeBMOde.InnerText = (_settingsObj.GetValue("AppConfig:AllowBatteryMode",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeBMOde);
            // : enable context menu
            XmlElement nodeCMenu = doc.CreateElement("EnableContextMenu");
            nodeCMenu.InnerText = (_settingsObj.GetValue("AppConfig:EnableContextMenu",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeCMenu);
            // : enable cm include
            XmlElement nodeCMInclude = doc.CreateElement("EnableCMInclude");
            nodeCMInclude.InnerText = (_settingsObj.GetValue("AppConfig:EnableCMInclude",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeCMInclude);
            // : enable cm exclude
            XmlElement nodeCMEclude = doc.CreateElement("EnableCMExclude");
            nodeCMEclude.InnerText = (_settingsObj.GetValue("AppConfig:EnableCMExclude",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeCMEclude);
            // : run backup now
            XmlElement nodeBkNow = doc.CreateElement("RunBackupNow");
            nodeBkNow.InnerText = (_settingsObj.GetValue("AppConfig:RunBackupNow",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeBkNow);
            // : block level ext
            XmlElement nodeBlockLvlExt = doc.CreateElement("BlockLevelExt");
            nodeBlockLvlExt.InnerText = (_settingsObj.GetValue("AppConfig:BlockLevelExt",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeBlockLvlExt);
            // : forced vss ext
            XmlElement nodeForcedVSSExt = doc.CreateElement("ForcedVssExt");
            nodeForcedVSSExt.InnerText = (_settingsObj.GetValue("AppConfig:ForcedVssExt",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeForcedVSSExt);
            // : throttle enabled
            XmlElement nodeThrottleEnabled = doc.CreateElement("ThrottleEnabled");
            nodeThrottleEnabled.InnerText = (_settingsObj.GetValue("AppConfig:ThrottleEnabled",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeThrottleEnabled);
            // : throttle speed
            XmlElement nodeThrottleSpeed = doc.CreateElement("ThrottleSpeedBytes");
            nodeThrottleSpeed.InnerText = (_settingsObj.GetValue("AppConfig:ThrottleSpeedBytes",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeThrottleSpeed);
            // : enable timed throttle
            XmlElement nodeTmThrottle = doc.CreateElement("EnableTimedThrottling");
            nodeTmThrottle.InnerText = (_settingsObj.GetValue("AppConfig:EnableTimedThrottling",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeTmThrottle);
            // : start throttle
            XmlElement nodeThStarttime = doc.CreateElement("ThrottleStartTime");
            nodeThStarttime.InnerText = (_settingsObj.GetValue("AppConfig:ThrottleStartTime",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeThStarttime);
            // : end throttle
            XmlElement nodeThEndtime = doc.CreateElement("ThrottleEndTime");
            nodeThEndtime.InnerText = (_settingsObj.GetValue("AppConfig:ThrottleEndTime",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeThEndtime);
            // : schedule time
            XmlElement nodeEnabSchedule = doc.CreateElement("EnableBackupInterval");
            nodeEnabSchedule.InnerText = (_settingsObj.GetValue("AppConfig:EnableBackupInterval",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeEnabSchedule);
            // : backup interval
            XmlElement nodeSdBackupTime = doc.CreateElement("BackupInterval");
            nodeSdBackupTime.InnerText = (_settingsObj.GetValue("AppConfig:BackupInterval",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeSdBackupTime);
            // : schedule start time
            XmlElement nodeSchdStarttime = doc.CreateElement("ScheduleStartTime");
            nodeSchdStarttime.InnerText = (_settingsObj.GetValue("AppConfig:ScheduleStartTime",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeSchdStarttime);
            // : schedule end time
            XmlElement nodeSchdEndtime = doc.CreateElement("ScheduleEndTime");
            nodeSchdEndtime.InnerText = (_settingsObj.GetValue("AppConfig:ScheduleEndTime",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeSchdEndtime);
            // : schedule days
            XmlElement nodeSchdDays = doc.CreateElement("ScheduleDays");
            nodeSchdDays.InnerText = (_settingsObj.GetValue("AppConfig:ScheduleDays",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeSchdDays);
            //append -> settings
            XmlNode oldSetnode = doc.SelectSingleNode("Policy/Settings");
            if (oldSetnode != null)
            {
                // Only the first Settings element is removed before the new one is appended.
                oldSetnode.ParentNode.RemoveChild(oldSetnode);
            }
            doc.GetElementsByTagName("Policy")[0].AppendChild(setnode);

            Settings.SaveXml(doc, _settingsObj._DalvoniaPaths.PolicyXMLPath);


            // EnableLog is added after the save, so it reaches the configuration load below but
            // not the policy file.
            XmlElement nodeEnableLog = doc.CreateElement("EnableLog");
            nodeEnableLog.InnerText = (_settingsObj.GetValue("AppConfig:EnableLog",
                Settings.SettingsType.PolicySettings)).ToString();
            setnode.AppendChild(nodeEnableLog);

            // The configuration is reloaded from the new section, now including EnableLog.
            _settingsObj.LoadConfigXML(setnode.OuterXml, false, false);

            return true;
        }


        /// <summary>
        /// applies an exclude rule on the smartselection plugin xml
        /// </summary>
        /// <param name="ext"></param>
        /// <param name="type"></param>
        public void EditSmartSelectionExclude(string ext, LanreNor.DataSelectionType type)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
            // The enum name is quoted as an XPath literal to select the data element whose guihtml
            // equals it, and the extension list of the first match is replaced.
            string _payloadStringCD = Settings.XPathLiteral(type.ToString());
            var mynodeCD = doc.SelectSingleNode("smartdata/data[@guihtml=" + _payloadStringCD + "]/item/ext");
            if (mynodeCD != null)
            {
                mynodeCD.InnerText = ext;
            }
            // The file is saved even when no element matched.
            Settings.SaveXml(doc, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
        }

        /// <summary>
        /// gets the exclude rule on the smartselection plugins xml
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public string GetSmartSelectionExclude(LanreNor.DataSelectionType type)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
            string _payloadStringCD = Settings.XPathLiteral(type.ToString());
            // Returns the extension list of the editable file for the type, or an empty string
            // when no element matches.
            var mynodeCD = doc.SelectSingleNode("smartdata/data[@guihtml=" + _payloadStringCD + "]/item/ext");
            if (mynodeCD != null)
            {
                return mynodeCD.InnerText;
            }
            return "";
        }

        /// <summary>
        /// resets an exclude rule on the smartselection plugins xml
        /// </summary>
        /// <param name="type"></param>
        public void ResetSmartSelectionExclude(LanreNor.DataSelectionType type)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath);
            string _payloadStringCD = Settings.XPathLiteral(type.ToString());

            // Copies the base extension list for one type into the editable file. If the base file
            // lacks the type, nothing is saved; if only the editable file lacks it, the file is
            // saved unchanged.
            var mynodeCD = doc.SelectSingleNode("smartdata/data[@guihtml=" + _payloadStringCD + "]/item/ext");

            if (mynodeCD != null)
            {
                var ext = mynodeCD.InnerText;
                XmlDocument rdoc = new XmlDocument();
                rdoc.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
                var rnodeCD = rdoc.SelectSingleNode("smartdata/data[@guihtml=" + _payloadStringCD + "]/item/ext");
                if (rnodeCD != null)
                {
                    rnodeCD.InnerText = ext;
                }
                Settings.SaveXml(rdoc, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
            }
        }

        /// <summary>
        /// calls Data xml generator
        /// </summary>
        private void vGenerateDataXML()
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Generating DataXML");
            DataXMLGenerator dataobj = new DataXMLGenerator(true);
            // vParsePolicy must run before vGenerateDataXML writes the data file.
            dataobj.vParsePolicy();
            dataobj.vGenerateDataXML(_settingsObj._DalvoniaPaths.DataXMLPath);
        }
        
        /// <summary>
        /// returns the all user folder (used in auto exclude path generator)
        /// </summary>
        /// <returns></returns>
        private static string GetAllUsersFolder()
        {
            // On Mac the shared users folder is returned directly.
            if (Platform.IsMacRunning())
            {
                return "/Users/Shared";
            }
            try
            {
                StringBuilder folderPath = new StringBuilder(259);
                int CSIDL_COMMON_DESKTOPDIRECTORY = 25; // parent is the "All Users" folder
                Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_DESKTOPDIRECTORY, IntPtr.Zero, 0, folderPath);
                // The all-users folder is taken as the parent of the common desktop folder. Any
                // failure returns an empty string, which matches no profile folder in
                // GenerateAutoExcludeXML.
                return Directory.GetParent(folderPath.ToString()).FullName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// does path canononicalize
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string MyPathCanonicalize(string path)
        {
            StringBuilder sb = new StringBuilder(260);
            // On Mac, or when the call fails, the input is returned unchanged. Example on Windows:
            // C:\a\..\b becomes C:\b.
            if (Platform.IsMacRunning() || !PathCanonicalize(sb, path))
            {
                return path;
            }
            return sb.ToString();
        }

        /// <summary>
        /// unregister/register vss overlay and context menu
        /// </summary>
        /// <param name="IsInstallOverLay"></param>
        /// <param name="IsInstallContextMenu"></param>
        public static void ApplyOnRegistry(bool IsInstallOverLay, bool IsInstallContextMenu)
        {
            // Both reads use an empty value name, which reads the default value. ReadRegistery
            // returns null when the class key or its default value is missing, and that null is
            // what counts as not registered. The first key governs Overlay.dll and the second
            // ContextMenu.dll.
            string check = ReadRegistery(Registry.ClassesRoot, @"CLSID\{9DB6687B-FDB2-4284-AF2A-4562D4EB371D}", "");
            string checkCM = ReadRegistery(Registry.ClassesRoot, @"CLSID\{88DE42CC-760E-4BF4-B305-0B0B9374A7E3}", "");

            // bChangeTo64Bit records that regsvr32 was started for either library, and the restart
            // helper runs only in that case.
            bool bChangeTo64Bit = false;
            if (check == null)
            {
                if (IsInstallOverLay)
                {
                    try
                    {
                        // regsvr32 /s registers silently and /u unregisters. The wait keeps each
                        // registration finished before the restart below.
                        Process p1 = Process.Start("Regsvr32", "/s \"" + _settingsObj._DalvoniaPaths.RootDirectory + "Overlay.dll\"");
                        p1.WaitForExit();
                        bChangeTo64Bit = true;
                    }
                    catch(Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed registering overlay", ex);
                    }
                }
            }
            else
            {
                if (!IsInstallOverLay)
                {
                    try
                    {
                        Process p1 = Process.Start("Regsvr32", "/u /s \"" + _settingsObj._DalvoniaPaths.RootDirectory + "Overlay.dll\"");
                        p1.WaitForExit();
                        bChangeTo64Bit = true;
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed unregistering overlay", ex);
                    }
                }
            }

            if (checkCM == null)
            {
                if (IsInstallContextMenu)
                {
                    try
                    {
                        Process p2 = Process.Start("Regsvr32", "/s \"" + _settingsObj._DalvoniaPaths.RootDirectory + "ContextMenu.dll\"");
                        p2.WaitForExit();
                        bChangeTo64Bit = true;
                    }
                    catch(Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed registering context menu", ex);
                    }
                }
            }
            else
            {
                if (!IsInstallContextMenu)
                {
                    try
                    {
                        Process p2 = Process.Start("Regsvr32", "/u /s \"" + _settingsObj._DalvoniaPaths.RootDirectory + "ContextMenu.dll\"");
                        p2.WaitForExit();
                        bChangeTo64Bit = true;
                    }
                    catch(Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed unregistering Context Menu", ex);
                    }
                }
            }
            
            if (bChangeTo64Bit)
            {
                try
                {
                    // SetupHelper.exe is asked to restart explorer.exe through GSRunAsUser.exe.
                    // The wait is limited to 15000 ms, so a helper that does not exit does not
                    // block the caller.
                    Process p3 = Process.Start("\"" + _settingsObj._DalvoniaPaths.RootDirectory + "SetupHelper.exe\"", " -w -p \""
                        + _settingsObj._DalvoniaPaths.RootDirectory + "GSRunAsUser.exe\" -restart explorer.exe");
                    p3.WaitForExit(15000);
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Failed restarting explorer.exe", ex);
                }
            }
        }

        public static string ReadRegistery(RegistryKey rk, string Application, string KeyName)
        {
            // The key is opened read-only, and a missing key gives null.
            RegistryKey subKey = rk.OpenSubKey(Application);
            if (subKey == null)
            {
                return null;
            }
            try
            {
                // The value name is upper-cased, and registry value names are case-insensitive. A
                // missing value makes GetValue return null and ToString throw, so null is returned
                // after the key is closed.
                string temp = subKey.GetValue(KeyName.ToUpper()).ToString();
                subKey.Close();
                return temp;
            }
            catch (Exception)
            {
                subKey.Close();
                return null;
            }
        }

        public static void WriteRestoreRunCommandInRegistry(bool bRemoveEntry = false)
        {
            InstallationFlag installationFlag = GetInstallationPolicy();
            // The restore entry always goes under HKCU Run. Its name is the product name for
            // branded builds, otherwise Dalvonia, followed by Restore, for example Dalvonia
            // Restore.
            RegistryKey rootKey = Registry.CurrentUser;

            string temp = Settings.GetInstance()._brandingVars.IsBranded ?
                Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";

            string registryKeyName = string.Format("{0} Restore", temp);

            if (bRemoveEntry)
            {
                CommonTypes.CoreStaticMembers.ologger.LogError("Removing run command from registry");
                bool bRet = DeleteFromRegistry(rootKey, @"Software\Microsoft\Windows\CurrentVersion\Run", registryKeyName);
                if (!bRet)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("Failed removing restore launch command from registry");
                }
            }
            else
            {
                CommonTypes.CoreStaticMembers.ologger.LogError("Writing run command to registry");

                // The command is the quoted launcher path, then the quoted root directory joined
                // with QuavaNixAppName, then -Delay. RootDirectory is joined by concatenation and
                // must end with a separator.
                string cdLaunchCommand = string.Format("\"{0}\" \"{1}\" -Delay", _settingsObj._DalvoniaPaths.DalvoniaLauncherPath,
                    _settingsObj._DalvoniaPaths.RootDirectory + Settings.GetInstance().QuavaNixAppName);

                bool bRet = WriteToRegistry(rootKey, @"Software\Microsoft\Windows\CurrentVersion\Run", registryKeyName, cdLaunchCommand);

                if (!bRet)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("Failed writing restore launch command to registry");
                }
            }
        }

        /// <summary>
        /// reads registry to know installation mode, writes the dalvonia tray creation value to the registry
        /// </summary>
        /// <param name="bRemoveEntry"></param>
        public static void WriteRunCommandInRegistry(bool bRemoveEntry = false)
        {
            try
            {
                InstallationFlag installationFlag = GetInstallationPolicy();
                RegistryKey rootKey = Registry.LocalMachine;
                string registryKeyName = "Dalvonia Tray";
                // Example: a CurrentUser install writes Dalvonia Tray under HKCU Run, and an
                // AllUsers or Undetermined install writes it under HKLM Run. PermissionError
                // returns without touching the registry.
                switch (installationFlag)
                {
                    case InstallationFlag.Undetermined:
                    case InstallationFlag.AllUsers:
                        rootKey = Registry.LocalMachine;
                        break;
                    case InstallationFlag.CurrentUser:
                        rootKey = Registry.CurrentUser;
                        break;
                    default:
                        CommonTypes.CoreStaticMembers.ologger.LogError("Failed to determine installation mode from registry... Possible permission error, Will do no change to registry");
                        return;
                }

                if (bRemoveEntry)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("Removing run command from registry");
                    // Deleting a value that does not exist fails and is only logged.
                    bool bRet = DeleteFromRegistry(rootKey, @"Software\Microsoft\Windows\CurrentVersion\Run", registryKeyName);
                    if (!bRet)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogError("Failed removing run command from registry");
                    }
                }
                else
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("Writing run command to registry");

                    // Same command shape as the restore entry, but it launches MainExecName.
                    string cdLaunchCommand = string.Format("\"{0}\" \"{1}\" -Delay", _settingsObj._DalvoniaPaths.DalvoniaLauncherPath,
                        _settingsObj._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                    bool bRet = WriteToRegistry(rootKey, @"Software\Microsoft\Windows\CurrentVersion\Run", registryKeyName, cdLaunchCommand);

                    if (!bRet)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogError("Failed writing run command to registry");
                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions such as a registry access denial are logged and not rethrown.
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed writing run command to registry: ", ex);
            }
        }


        public static bool CreateRegistryKey(RegistryKey rk, string path)
        {
            // An existing key is opened writable and then closed; only a missing key is created.
            // Opening or creating can throw on access denial, and that exception reaches the
            // caller.
            RegistryKey subKey = rk.OpenSubKey(path, true);
            if (subKey != null)
            {
                subKey.Close();
                return true;
            }
            RegistryKey subkey = rk.CreateSubKey(path, RegistryKeyPermissionCheck.Default);
            if (subkey != null)
            {
                subkey.Close();
            }
            return !(subkey == null);
        }


        public static bool WriteToRegistry(RegistryKey rk, string Path, string KeyName, string value)
        {

            // The key must already exist, and the value is written as a string.
            RegistryKey subkey = rk.OpenSubKey(Path, true);
            if (subkey == null)
            {
                return false;
            }
            try
            {
                subkey.SetValue(KeyName, value);
            }
            catch (Exception)
            {
                subkey.Close();
                return false;
            }
            subkey.Close();
            return true;
        }

        public static bool DeleteFromRegistry(RegistryKey rk, string Path, string KeyName)
        {

            RegistryKey subkey = rk.OpenSubKey(Path, true);
            if (subkey == null)
            {
                return false;
            }
            try
            {
                // DeleteValue throws when the value is absent, so deleting a value that was never
                // set returns false.
                subkey.DeleteValue(KeyName);
            }
            catch (Exception)
            {
                subkey.Close();
                return false;
            }
            subkey.Close();
            return true;
        }

        public static bool CreatePassCodeEntry(string passcode)
        {
            // Ensures the GZMK key exists before writing. The value stored is Settings.GetSHA of
            // the passcode, not the passcode text.
            bool ret = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool bRetVal = false;
            if (ret)
            {
                bRetVal = WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "Pass", Settings.GetSHA(passcode));
                CommonTypes.CoreStaticMembers.ologger.LogToFile("PCode written to registry: " + (bRetVal ? "Success" : "Failed"));
            }
            return bRetVal;
        }

        public static bool RemovePassCodeEntry()
        {
            // CreateRegistryKey is used to open the key, so the key exists after this call even
            // when there was nothing to remove. With no Pass value, the result is false and Failed
            // is logged.
            bool ret = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool bRetVal = false;
            if (ret)
            {
                bRetVal = DeleteFromRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "Pass");
                CommonTypes.CoreStaticMembers.ologger.LogToFile("PCode removed from registry: " + (bRetVal ? "Success" : "Failed"));
            }
            return bRetVal;
        }

        public static bool CreateUninstallLock()
        {
            bool ret = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool bRetVal = false;
            if (ret)
            {
                // The lock is stored as the string 1 in the same GZMK key as the passcode.
                bRetVal = WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "UninstallLock", "1");
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Uninstall Lock written to registry: " + (bRetVal ? "Success" : "Failed"));
            }
            return bRetVal;
        }

        public static bool RemoveUninstallLock()
        {
            bool ret = CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool bRetVal = false;
            if (ret)
            {
                // Returns false, logged as Failed, when no lock was set.
                bRetVal = DeleteFromRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "UninstallLock");
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Uninstall Lock removed from registry: " + (bRetVal ? "Success" : "Failed"));
            }
            return bRetVal;
        }
    }
}
