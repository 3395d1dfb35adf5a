using System;
using System.IO;
using System.Linq;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>
    /// The mods screen's TEST RANGE: a mission flown with the mods just accepted, so the player
    /// fires and sees their weapon looks (glows, lasers, shots, lights and impacts from the mods'
    /// effect files) in a real world. The ground is the career's mission, or without one the first
    /// mission of the archive by name; the mech is that mission's own player unit, or its first
    /// unit when the player's comes from the career. Leaving the mission in any way brings the
    /// shell back where it was.
    /// </summary>
    public static class Mw2EffectsRange
    {
        public static void Open(Mw2Shell s)
        {
            GameObject root = null;
            try
            {
                string prefix = s.Career != null && s.Career.Mission.Length >= 4
                    ? s.Career.Mission.Substring(0, 4)
                    : s.Prj.Entries("BWD").Select(e => Path.GetFileNameWithoutExtension(e.Name).ToUpperInvariant())
                        .Where(n => n.Length == 8 && n.EndsWith("SCN1", StringComparison.Ordinal))
                        .OrderBy(n => n, StringComparer.Ordinal).Select(n => n.Substring(0, 4)).FirstOrDefault();
                if (prefix != null)
                {
                    var spawns = Mission.Load(s.Prj, prefix).Spawns.Where(sp => !string.IsNullOrEmpty(sp.Model)).ToList();
                    var unit = spawns.Where(sp => sp.Player).Concat(spawns).FirstOrDefault();
                    if (unit.Model != null)
                        root = Mw2MissionBuilder.Build(s.Prj, s.GameFolder, prefix, unit.Model.ToLowerInvariant(), 1, unit.Loadout);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            // Without a world the shell stays up and says so.
            if (root == null)
            {
                s.Dialog("The test range could not be loaded.#Ok");
                return;
            }
            Mw2Cockpit.MissionLeft = _ => Leave(s, root);
            // The shell stays off while the range runs, as it does for a mission.
            s.enabled = false;
        }

        /// <summary>The mission is thrown away and the shell turned on again; nothing of the
        /// flight reaches the career.</summary>
        static void Leave(Mw2Shell s, GameObject root)
        {
            Mw2Cockpit.MissionLeft = null;
            var director = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
            if (director != null && director.Player != null) UnityEngine.Object.Destroy(director.Player.gameObject);
            if (root != null) UnityEngine.Object.Destroy(root);
            var cam = Camera.main;
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
            }
            s.enabled = true;
        }
    }
}
