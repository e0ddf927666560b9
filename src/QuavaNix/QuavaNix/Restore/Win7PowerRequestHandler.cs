using System;
using System.Runtime.InteropServices;

/*
 * This code sample is written for the Desktop Windows 7 machines which are using the based- on -NT kernel.
 * you can modify this code for the mobile devices which has NT kernel.
 */
namespace QuavaNix.Restore
{
    /// <summary>
    /// Wraps the Windows power request calls in static state, so enable and disable calls share a
    /// single request handle.
    /// </summary>
    class Win7PowerRequestHandler
    {
        /*POWER_REQUEST_CONTEXT_VERSION, POWER_REQUEST_CONTEXT_SIMPLE_STRING , POWER_REQUEST_CONTEXT_DETAILED_STRING
             * constants are defined in WinNT.h header file and For futher information about POWER_REQUEST_CONTEXT
             * One important thing is write the NT API signatures in C# here. please describe c definition of these 
             * structers correctlly in C#. If you didn't define those structres correct the win7 might crash while calling the 
             * PowerCreateRequest method*/
        const int POWER_REQUEST_CONTEXT_VERSION = 0x0;
        /// <summary>
        /// Flags tells the OS which part of the native context to read. SIMPLE_STRING means only
        /// SimpleReasonString is used, and the detailed struct below is not passed anywhere.
        /// </summary>
        const int POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x1;
        const int POWER_REQUEST_CONTEXT_DETAILED_STRING = 0x2;

        /*this enumration describes the NT kernel passible actions that it can take during setting the power.
         * it is describe at WinNT.h header file, you can find out about this enumration version here: 
         * http://msdn.microsoft.com/en-us/library/windows/desktop/aa373102(v=vs.85).aspx */
        enum PowerRequestType
        {
            PowerRequestDisplayRequired = 0,
            PowerRequestSystemRequired = 1,
            PowerRequestAwayModeRequired = 2,
            PowerRequestMaximum = 3 
             
        }
        /// <summary>
        /// A second enable call replaces the stored handle, so a disable acts only on the most
        /// recent request. If enable never ran, the handle is IntPtr.Zero.
        /// </summary>
        private static POWER_REQUEST_CONTEXT _PowerRequestContext;
        private static IntPtr _PowerRequest;

        /* please pay attention on the context structure mashaling to the C# struchres. c language define structer using staticly giving
         * length to the properties rahter than the C# based on thr reference. */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct POWER_REQUEST_CONTEXT
        {
            public uint Version;
            public uint Flags;
            /// <summary>
            /// LPWStr marshals the string as a pointer to null-terminated UTF-16 text, matching the
            /// pointer field of the native struct.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string SimpleReasonString;


        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct POWER_REQUEST_CONTEXT_DETAILED
        {
            public uint Version;
            public uint Flags;
            public PowerRequestContextDetailedInformation DetailedInformation;

        }
        public struct PowerRequestContextDetailedInformation
        {

            public IntPtr LocalizedReasonModule;
            public uint LocalizedReasonId;
            public uint ReasonStringCount;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string[] ReasonStrings;
        }

        /*These three methods are important. PowerCreateRequest would initiaize the Handler that we want to control, in this method 
         * we would set the PowerRequestContext that we have created as well or by the PowerSetRequest  
         * */
        [DllImport("kernel32.dll")]
        static extern IntPtr PowerCreateRequest(ref POWER_REQUEST_CONTEXT Context);

        [DllImport("kernel32.dll")]
        static extern bool PowerSetRequest(IntPtr PowerRequestHandle, PowerRequestType RequestType);

        [DllImport("kernel32.dll")]
        static extern bool PowerClearRequest(IntPtr PowerRequestHandle, PowerRequestType RequestType);

        /* this method clear the pointer that we passed to the Methods*/
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        internal static extern int CloseHandle(IntPtr hObject);

        /// <summary>
        /// The private constructor stops instances from being created. The static struct field
        /// already holds its default value without it.
        /// </summary>
        private Win7PowerRequestHandler()
        {
            _PowerRequestContext = new POWER_REQUEST_CONTEXT();
        }
        /*The PowerCreateRequest method, the name of the function might mislead you that it call the power request. but actually it just set
         * the context in the handler that we want to control (in our case it is power) so whenever the Power request reached (in this case
         * it would reached to the PowerSetRequest.), the Context that we passed to the power request, based on the context 
         * it will tritt in the way we set that power that we are going to manage, something like we want to stop auto shuning off screen if 
         * we are sending some log or we are constantly check the measurement, so the power request context says that ot won't be switch off.. 
         * right? 
         * By calling PowerSetRequest the Nt immediatly actived for the context settings that we have configured before.
         * By calling PowerClearRequst we will ask NT to terminate the context that have been configurated and come back to the default NT settings.
         * so it might good way to define a method and call it whenever experienced an continues process and bash them to gather. */
        public static void EnableConstantDisplayAndPower(bool enableConstantDisplayAndPower)
        {
            // activated
            if (enableConstantDisplayAndPower)
            {
                // Version must equal POWER_REQUEST_CONTEXT_VERSION, and Flags must agree with the
                // field that is filled in, or the context does not match the native layout.
                _PowerRequestContext.Version = POWER_REQUEST_CONTEXT_VERSION;
                _PowerRequestContext.Flags = POWER_REQUEST_CONTEXT_SIMPLE_STRING;
                _PowerRequestContext.SimpleReasonString = "Continuous measurement";

                // ref hands the native call a pointer to the marshaled context instead of a copy
                // on the stack.
                _PowerRequest = PowerCreateRequest(ref _PowerRequestContext);


                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Setting System required Power mode");
                // The result is only logged, so a failed system request does not prevent the
                // away-mode request below.
                var firstResult = PowerSetRequest(_PowerRequest, PowerRequestType.PowerRequestSystemRequired);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("System required Power mode result: " + firstResult);

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Setting Away mode required power mode");
                var secondResult = PowerSetRequest(_PowerRequest, PowerRequestType.PowerRequestAwayModeRequired);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Away mode required power mode result: " + secondResult);
            }

                // deactivated
            else
            {
                // Clear each type that enable set before closing the handle. Clearing is per type,
                // so both calls are needed.
                PowerClearRequest(_PowerRequest, PowerRequestType.PowerRequestSystemRequired);
                PowerClearRequest(_PowerRequest, PowerRequestType.PowerRequestAwayModeRequired);
                CloseHandle(_PowerRequest);
            }
        }

    }
}
