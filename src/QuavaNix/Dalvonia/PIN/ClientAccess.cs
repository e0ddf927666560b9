namespace Dalvonia.PIN
{
    // The PIN gate of the client programs: no PIN is set here, so access is allowed without asking.
    public class ClientAccess
    {
        private static readonly ClientAccess _instance = new ClientAccess();

        public static ClientAccess Instance()
        {
            return _instance;
        }

        public bool AllowAccess(bool bypassUICheck)
        {
            return true;
        }
    }
}
