/*
 * Gathers mail-store path rules into one fresh list on every call: Windows Live rules first, then
 * Outlook rules, then Outlook Express rules. The Outlook Express rules are added only when the OS
 * major version is below 6. The list is also kept in a field, so the field and the returned list
 * are the same object.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq.Expressions;
using System.Runtime.Remoting.Contexts;
using System.Security.Cryptography;
using Ionic.Zlib;

namespace Dalvonia
{
    public class GEmailHandler
    {
        List<EmailPathInfo> _aEmailPaths;
        public List<EmailPathInfo> GetEmailRules()
        {
            _aEmailPaths = new List<EmailPathInfo>();

            WindowsLiveHandler WLHandler = new WindowsLiveHandler();
            OutlookHandler OLHandler = new OutlookHandler();
            OEHandler Oehandler = new OEHandler();

            List<EmailPathInfo> retWLArray = WLHandler.GetWindowsLiveRules();
            List<EmailPathInfo> retOutlookArray = OLHandler.GetOutlookRules();

            if (retWLArray.Count > 0)
                _aEmailPaths.AddRange(retWLArray);

            if (retOutlookArray.Count > 0)
                _aEmailPaths.AddRange(retOutlookArray);

            // For major version 6 and later, Outlook Express is never asked for rules.
            if (Environment.OSVersion.Version.Major < 6) //Windows XP
            {
                List<EmailPathInfo> retOEArray = Oehandler.GetOutlookExpressRules();
                if (retOEArray.Count > 0)
                    _aEmailPaths.AddRange(retOEArray);
            }

            return _aEmailPaths;
        }
    }
}
