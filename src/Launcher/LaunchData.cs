/*
 * Declares five client kinds and a plain holder for one launch: update flags, unparsed text,
 * string data, token, maintenance text, client kind and version entry.
 */
namespace Launcher
{
    public enum ClientType
    {
        Client,
        Workshop,
        Launcher,
        Updater,
        AdminClient
    }

    public class LaunchData
    {
        public bool updateLauncher, updateUpdater;
        public string Unparsed, Token, Maintenance;
        public string[] Data;
        public ClientType Client;
        public VersionType gameType;
    }
}
