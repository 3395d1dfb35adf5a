/*
 * Loads the game rules from the winning "rules/fixes.json". If the file is missing or cannot be
 * resolved, read or parsed, the default rules are used instead. The result is published as
 * Current, and its instant-shot fix is copied into the shot slot pool. The change is logged and
 * announced only when it differs from the pool's setting before this call.
 */
using System;
using System.IO;
using UnityEngine;

namespace MW2
{
    /// <summary>The (possibly fixed) rules the simulation runs by. A broken file is reported
    /// and the original rules are used.</summary>
    public static class Mw2ModRules
    {
        public static Formats.GameRules Current { get; private set; } = new Formats.GameRules();

        public static void Apply()
        {
            string path = null;
            // A failure to resolve is logged and leaves the path null, which falls back to the
            // defaults.
            try { path = Mw2Mods.Resolve("rules/fixes.json"); }
            catch (Exception e) { Debug.LogWarning("MW2 mods: " + e.Message); }
            Formats.GameRules rules = new Formats.GameRules();
            if (path != null)
            {
                string file = Mw2WeaponLooks.Shown(path);
                try
                {
                    rules = Formats.GameRules.Parse(File.ReadAllText(path), path);
                    foreach (string warning in rules.Warnings)
                        Mw2WeaponLooks.Say(file + ": " + warning, true);
                }
                catch (Exception e) when (e is Formats.MiniJson.Error || e is IOException || e is UnauthorizedAccessException)
                {
                    Mw2WeaponLooks.Say(file + ": " + e.Message + " (the original rules are used)", true);
                    rules = new Formats.GameRules();
                }
            }
            // This must be computed before FreshStart is overwritten below, or no change would
            // ever be seen.
            bool changed = rules.FixInstantShots != Formats.ShotSlotPool.FreshStart;
            Current = rules;
            Formats.ShotSlotPool.FreshStart = rules.FixInstantShots;
            if (changed || rules.FixInstantShots)
                Debug.Log("MW2 mods: fix instant shots " + (rules.FixInstantShots ? "on (" + Mw2WeaponLooks.Shown(path) + ")" : "off"));
            if (changed)
                Mw2WeaponLooks.Say("Instant second shots: " + (rules.FixInstantShots ? "fixed by " + Mw2WeaponLooks.Shown(path) : "as in the original"), false);
        }
    }
}
