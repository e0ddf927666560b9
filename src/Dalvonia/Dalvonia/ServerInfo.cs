/*
 * Pairs a server URL with a source ID as two public fields.
 */
namespace Dalvonia
{
    public class ServerInfo
    {
        public string ServerURL;
        public string SourceID;
    }
}
