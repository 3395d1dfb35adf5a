using System.IO;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    public static class Mw2DiscInstall
    {
        public static string DefaultTarget => Path.Combine(Application.persistentDataPath, "Mercenaries");

        /// <summary>What to mount: the given path, or the installed copy when the path is the disc and that
        /// copy exists.</summary>
        public static string Resolve(string path)
        {
            // A path that is not the disc is returned unchanged. The disc is used as-is when no
            // installed copy exists.
            if (!DiscCopy.IsDisc(path) || !DiscCopy.IsInstalled(DefaultTarget)) return path;
            return DefaultTarget;
        }
    }
}
