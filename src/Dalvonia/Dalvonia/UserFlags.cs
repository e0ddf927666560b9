using System;

namespace Dalvonia
{

    /// <summary>
    /// The UserFlags class is used to get / set different flags. On of these
    /// flags are the PolicyUpdate flag and the RemoteRestore flag
    /// </summary>
    public class UserFlags
    {
        #region Flags Enumerations
        /// <summary>
        /// TThis is an enumeration for the available flags. It is a bit mapped enumeration.
        /// The sum of this flags gives the up or down flags
        /// </summary>
        public enum FlagsNumbers
        {
            /// <summary>
            /// Defines the IsPolicyUpdated flag
            /// </summary>
            IsPolicyUpdated = 0x0001,

            /// <summary>
            /// Defines the IsAccountUpdated flag
            /// </summary>
            IsAccountUpdated = 0x0002,

            /// <summary>
            /// Defines the IsSoftwareUpdated flag
            /// </summary>
            IsSoftwareUpdated = 0x0004,

            /// <summary>
            /// Defines the IsHashDeleted flag
            /// </summary>
            IsHashDeleted = 0x0008,

            /// <summary>
            /// Server asking client to send logs from recorded since last send logs request
            /// </summary>
            SendLogsForceBackup = 0x0010,

            /// <summary>
            /// Server asking client for logs to be sent without starting backup
            /// </summary>
            SendLogsNoBackup = 0x0020,

            /// <summary>
            /// Server asking client to send today's logs to server
            /// </summary>
            SendLogsAfterDay = 0x0040,

            /// <summary>
            /// Server asking client to backup files deleted locally for remote restore
            /// </summary>
            IsRemoteRestore = 0x0080,

            /// <summary>
            /// Invalid reply.
            /// </summary>
            InvalidFlag = 0x0100,

            /// <summary>
            /// Server request the client to send a list of all the missing files
            /// </summary>
            HasMissingFiles = 0x200,


            //below additional flags for handling urgent/mandatory updates macro/brand

            //not really used , too much delay for version info
            UrgentUpdate = 0x0400,

            //not really used , too much delay for version info
            MandatoryUpdate = 0x0800,

        }
        #endregion Flags Enumerations

        #region Data Members
        /// <summary>
        /// Shows if there is a policy update
        /// </summary>
        private bool bPolicyUpdated;

        /// <summary>
        /// Shows if there is a remote restore task exists
        /// </summary>
        private bool bRemoteRestore;

        /// <summary>
        /// Shows if a Glacier reauthentication is requested
        /// </summary>
        private bool bGlacierReauth;

        /// <summary>
        /// Shows if there is an account update
        /// </summary>
        private bool bAccountUpdated;

        /// <summary>
        /// Shows if there a software update exist
        /// </summary>
        private bool bSoftwareUpdated;

        /// <summary>
        /// Urgent update flag received
        /// </summary>
        private bool bUrgentUpdate = false;

        /// <summary>
        /// Mandatory update flag received
        /// </summary>
        private bool bMandatoryUpdate = false;

        /// <summary>
        /// Shows whether a client has deleted hash from the server or not.
        /// If client has deleted the hash, it must send the log file to 
        /// the server besides its deleting has been done. The server waits 
        /// until it receives the log file from client.
        /// </summary>
        private bool bHashDeleted;

        /// <summary>
        /// flag tell client to ssend its logs after starting backup
        /// </summary>
        private bool bIsSendLogsStartBackup = false;

        /// <summary>
        /// flag tell client to send its logs without starting any backup ops
        /// </summary>
        private bool bIsSendLogsNoBackup = false;

        /// <summary>
        /// flag tell client to send its logs , to server it's recorded today
        /// </summary>
        private bool bIsSendLogsAfterDay = false;

        /// <summary>
        /// The nUserFlags is the sum of all flags we have stored in a flag.
        /// This sum is tranferd between the client and server
        /// </summary>
        private int nUserFlags;
        #endregion Data Members

        #region Constructor

        /// <summary>
        /// This is the default Constructor for the UserFlags class. It needs
        /// the user flags to extract the important flags from it.
        /// </summary>
        /// <param name="flags">The user flags sent between the client and server</param>
        public UserFlags(int flags)
        {
            nUserFlags = flags;

            bPolicyUpdated = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsPolicyUpdated);
            bAccountUpdated = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsAccountUpdated);
            bSoftwareUpdated = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsSoftwareUpdated);
            bHashDeleted = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsHashDeleted);
            bIsSendLogsStartBackup = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.SendLogsForceBackup);
            bIsSendLogsNoBackup = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.SendLogsNoBackup);
            bIsSendLogsAfterDay = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.SendLogsAfterDay);

            bRemoteRestore = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.IsRemoteRestore);
            bGlacierReauth = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.HasMissingFiles);

            bUrgentUpdate = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.UrgentUpdate);
            bMandatoryUpdate = Convert.ToBoolean(nUserFlags & (int)FlagsNumbers.MandatoryUpdate);
        }
        #endregion Constructor

        /// <summary>
        /// This property sets and gets the policy update flag into user flags
        /// nUserFlags
        /// </summary>
        public bool IsPolicyUpdated
        {
            set
            {
                bPolicyUpdated = value;
                if (bPolicyUpdated)
                {
                    nUserFlags |= (int)FlagsNumbers.IsPolicyUpdated;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.IsPolicyUpdated;
                }
            }
            get { return bPolicyUpdated; }
        }

        /// <summary>
        /// This property sets and gets the remote restore update flag into user flags nUserFlags
        /// </summary>
        public bool IsRemoteRestore
        {
            set
            {
                bRemoteRestore = value;
                if (bRemoteRestore)
                {
                    nUserFlags |= (int)FlagsNumbers.IsRemoteRestore;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.IsRemoteRestore;
                }
            }
            get { return bRemoteRestore; }
        }

        /// <summary>
        /// This property sets and gets the Glacier Reauth flag.
        /// </summary>
        public bool IsGlacierReauth
        {
            set
            {
                bGlacierReauth = value;
                if (bGlacierReauth)
                {
                    nUserFlags |= (int)FlagsNumbers.HasMissingFiles;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.HasMissingFiles;
                }
            }
            get { return bGlacierReauth; }
        }

        /// <summary>
        /// This property sets and gets the account update flag into user flags
        /// nUserFlags
        /// </summary>
        public bool IsAccountUpdated
        {
            set
            {
                bAccountUpdated = value;
                if (bAccountUpdated)
                {
                    nUserFlags |= (int)FlagsNumbers.IsAccountUpdated;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.IsAccountUpdated;
                }
            }
            get { return bAccountUpdated; }
        }

        /// <summary>
        /// This property sets and gets the software update flag into user flags
        /// nUserFlags
        /// </summary>
        public bool IsSoftwareUpdated
        {
            set
            {
                bSoftwareUpdated = value;
                if (bSoftwareUpdated)
                {
                    nUserFlags |= (int)FlagsNumbers.IsSoftwareUpdated;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.IsSoftwareUpdated;
                }
            }
            get { return bSoftwareUpdated; }
        }


        /// <summary>
        /// Urgent updates flag received from the server
        /// </summary>
        public bool UrgentUpdate
        {
            set
            {
                bUrgentUpdate = value;
                if (bUrgentUpdate)
                {
                    nUserFlags |= (int)FlagsNumbers.UrgentUpdate;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.UrgentUpdate;
                }
            }
            get { return bUrgentUpdate; }
        }

        /// <summary>
        /// Mandatory updates flag received from the server
        /// </summary>
        public bool MandatoryUpdate
        {
            set
            {
                bMandatoryUpdate = value;
                if (bMandatoryUpdate)
                {
                    nUserFlags |= (int)FlagsNumbers.MandatoryUpdate;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.MandatoryUpdate;
                }
            }
            get { return bMandatoryUpdate; }
        }

        /// <summary>
        /// This property sets and gets the is hash delete flag into user flags
        /// nUserFlags
        /// </summary>
        public bool IsHashDeleted
        {
            set
            {
                bHashDeleted = value;
                if (bHashDeleted)
                {
                    nUserFlags |= (int)FlagsNumbers.IsHashDeleted;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.IsHashDeleted;
                }
            }
            get { return bHashDeleted; }
        }


        /// <summary>
        /// Server wants client to send today's logs and then start backup
        /// </summary>
        public bool IsSendLogsStartBackup
        {
            set
            {
                bIsSendLogsStartBackup = value;
                if (bIsSendLogsStartBackup)
                {
                    nUserFlags |= (int)FlagsNumbers.SendLogsForceBackup;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.SendLogsForceBackup;
                }
            }
            get { return bIsSendLogsStartBackup; }
        }

        /// <summary>
        /// Server wants client to send logs from last end time
        /// </summary>
        public bool IsSendLogsNoBackup
        {
            set
            {
                bIsSendLogsNoBackup = value;
                if (bIsSendLogsNoBackup)
                {
                    nUserFlags |= (int)FlagsNumbers.SendLogsNoBackup;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.SendLogsNoBackup;
                }
            }
            get { return bIsSendLogsNoBackup; }
        }

        /// <summary>
        /// Server wants client to send logs recorded today
        /// </summary>
        public bool IsSendLogsAfterDay
        {
            set
            {
                bIsSendLogsAfterDay = value;
                if (bIsSendLogsAfterDay)
                {
                    nUserFlags |= (int)FlagsNumbers.SendLogsAfterDay;
                }
                else
                {
                    nUserFlags &= ~(int)FlagsNumbers.SendLogsAfterDay;
                }
            }
            get { return bIsSendLogsAfterDay; }
        }

        /// <summary>
        /// Gets or Sets the flags from server to the client
        /// </summary>
        public int UsersFlags
        {
            set
            {
                nUserFlags = value;
            }
            get
            {
                return nUserFlags;
            }
        }
    }
}
