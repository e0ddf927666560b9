/*
 * Resolves a Windows account name to its string SID through advapi32 P/Invoke calls. GetAccountSid
 * first calls LookupAccountName with empty buffers to learn the required SID and domain-name
 * sizes, allocates them and calls again. It then turns the binary SID into text with
 * ConvertSidToStringSid and frees that native string with LocalFree. Any failure along the way
 * yields an empty string rather than an exception.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Dalvonia
{
    /// <summary>
    /// Helper class to query account SIDs on Windows
    /// </summary>
    public class WindowsAccountManager
    {
        /// <summary>
        /// Win32 error codes compared against Marshal.GetLastWin32Error. ERROR_NO_RESULT is a local
        /// marker for a sizing call that succeeds without buffers.
        /// </summary>
        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_INVALID_FLAGS = 1004;
        private const int ERROR_NO_RESULT = 5000;

        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error read the failure code after
        /// each call.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
            ref uint cbSid,
            StringBuilder ReferencedDomainName,
            ref uint cchReferencedDomainName,
            out SID_NAME_USE peUse);


        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);


        /// <summary>
        /// Returns the SID of an account on Windows
        /// </summary>
        /// <param name="accountName">account name whose SID to retrieve</param>
        /// <returns>SID as a string</returns>
        public static string GetAccountSid(string accountName)
        {
            byte[] Sid = null;
            // A zero cbSid with a null array makes the first call a size query: it fails and
            // writes the needed byte count back through the ref.
            uint cbSid = 0;
            StringBuilder referencedDomainName = new StringBuilder();
            uint cchReferencedDomainName = (uint)referencedDomainName.Capacity;
            SID_NAME_USE sidUse;

            int err = NO_ERROR;
            if (!LookupAccountName(null, accountName, Sid, ref cbSid, referencedDomainName, ref cchReferencedDomainName, out sidUse))
            {
                err = Marshal.GetLastWin32Error();
                // Either error is taken to mean only the buffers were too small. Any other error
                // skips the retry, and the method returns an empty string.
                if (err == ERROR_INSUFFICIENT_BUFFER || err == ERROR_INVALID_FLAGS)
                {
                    Sid = new byte[cbSid];
                    // Grows the builder to the character count reported by the first call.
                    referencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
                    err = NO_ERROR;
                    if (!LookupAccountName(null, accountName, Sid, ref cbSid, referencedDomainName, ref cchReferencedDomainName, out sidUse))
                        err = Marshal.GetLastWin32Error();
                }
            }
            else
                err = ERROR_NO_RESULT;
            if (err == NO_ERROR)
            {
                IntPtr ptrSid;
                if (!ConvertSidToStringSid(Sid, out ptrSid))
                    err = Marshal.GetLastWin32Error();
                else
                {
                    // The native API allocates this string, so it is copied into a managed string
                    // before LocalFree releases it. Reversing these two lines would read freed
                    // memory.
                    String sSid = Marshal.PtrToStringAuto(ptrSid);
                    LocalFree(ptrSid);
                    return sSid;
                }
            }
            // Reached on any Win32 failure or unexpected first-call success; the code in err is
            // not reported to the caller.
            return "";
        }
    }
}
