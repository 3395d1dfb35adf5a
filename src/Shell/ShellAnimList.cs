using System.Collections.Generic;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>The animations of one shell screen.</summary>
    public sealed class ShellAnimList
    {
        public readonly ShellSurface Surface;
        public readonly string SmkFolder;

        /// <summary>Host for Smacker audio sources. The caller tears it down with the scene;
        /// null leaves Smacker videos silent.</summary>
        public readonly GameObject AudioHost;
        public long Now;        // milliseconds, updated by caller each frame
        public int MouseX, MouseY;  // pointer for FollowMouse animations

        readonly List<ShellAnim> _items = new List<ShellAnim>();

        public ShellAnimList(ShellSurface surface, string smkFolder, GameObject audioHost = null)
        {
            Surface = surface;
            SmkFolder = smkFolder;
            AudioHost = audioHost;
        }

        public void Add(ShellAnim a) => _items.Add(a);
        public void Remove(ShellAnim a) => _items.Remove(a);
        public int Count => _items.Count;

        /// <summary>
        /// Two passes: every animation first restores what it covered (dead ones leave the
        /// list), then draw list 0 is drawn, then every animation draws, then draw list 1.
        /// </summary>
        public void Step()
        {
            for (int i = 0; i < _items.Count;)
            {
                // RemoveAt shifts the next animation into slot i, so i only advances when nothing
                // was removed.
                if (_items[i].PreUpdate()) _items.RemoveAt(i);
                else i++;
            }
            Surface.DrawList(0);
            // Iterating over a copy lets an Update add or remove animations without breaking the
            // loop.
            foreach (var a in _items.ToArray()) a.Update();
            Surface.DrawList(1);
        }

        public void Clear()
        {
            // Only the audio is released. The surface is not restored.
            foreach (var it in _items) it.Release();
            _items.Clear();
        }
    }
}
