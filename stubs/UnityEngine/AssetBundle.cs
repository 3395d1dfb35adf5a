// Stand-in for Unity: AssetBundle. Unity's bundle format cannot be read here, so loading answers null,
// as Unity does for a file it cannot read.
namespace UnityEngine
{
    /// <summary>A file of Unity assets; none can be loaded here.</summary>
    public class AssetBundle : Object
    {
        private AssetBundle()
        {
        }

        /// <summary>Loads a bundle file: always null, as for a file Unity cannot read.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            return null;
        }

        /// <summary>The names of the bundle's assets (none).</summary>
        public string[] GetAllAssetNames()
        {
            return new string[0];
        }

        /// <summary>An asset of the bundle by name (none is found).</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            return null;
        }

        /// <summary>Unloads the bundle, and its loaded assets when asked.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
        }
    }
}
