/*
 * Holds one file URL and one version per component, read from the manifest's SimpleJSON nodes.
 */
using SimpleJSON;
using System;

namespace Launcher
{
    public struct VersionType
    {
        public string Name, File, Version;
        public VersionType(JSONNode node, string name)
        {
            File = (string)node["file"];
            Version = (string)node["version"];
            Name = name;
        }

        /// <summary>
        /// True when either field is null or empty.
        /// </summary>
        public bool isNull
        {
            get
            {
                return File == null || File.Length < 1 ||
                       Version == null || Version.Length < 1;
            }
        }
    }

    public class VersionData
    {
        public VersionType Client, Workshop, Launcher, Updater, AdminClient;

        /// <summary>
        /// True when the client, workshop, launcher or updater entry is missing; CheckForUpdates
        /// then stops with an error.
        /// </summary>
        public bool isNull
        {
            get
            {
                return Client.isNull || Workshop.isNull || Launcher.isNull ||
                       Updater.isNull;
            }
        }
    }
}
