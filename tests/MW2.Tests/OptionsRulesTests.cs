using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The rules behind the options jobs: key binding chords, and the mods' order, conflicts and fingerprint.</summary>
    [Collection("Engine")]
    public class OptionsRulesTests : IDisposable
    {
        readonly string _folder = PlayerRun.NewFolder();

        public OptionsRulesTests()
        {
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            TableStore.Default = null;
            PlayerLoop.Reset();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ControlsEditor_ChordsTakeCtrlAndShiftRefuseAltAndUnnamedKeysAndShowConflicts()
        {
            string game = Path.Combine(_folder, "game");
            SampleGame.SampleFolder.Write(game);
            TableStore.Default = new TableStore(Path.Combine(_folder, "tables"));
            var editor = new ControlsEditor(game);
            Assert.Null(editor.Error);

            // Ctrl held with R: the key's token and the Ctrl token, shown with Ctrl first.
            Assert.Null(editor.AddKey("fire", null, KeyCode.R, true, false, false));
            List<string> fire = editor.Chords("fire");
            Assert.Equal(2, fire.Count);
            Assert.Equal("Ctrl+R", editor.ChordText(fire[1]));
            // The same chord is not added twice; Shift and Ctrl held together give three tokens.
            Assert.Null(editor.AddKey("fire", null, KeyCode.R, true, false, false));
            Assert.Null(editor.AddKey("fire", null, KeyCode.R, true, false, true));
            Assert.Equal(3, editor.Chords("fire").Count);
            Assert.Equal("Ctrl+Shift+R", editor.ChordText(editor.Chords("fire")[2]));
            // Alt is refused for actions, and so is a key the game's keyboard table has no name for.
            Assert.NotNull(editor.AddKey("fire", null, KeyCode.R, false, true, false));
            Assert.NotNull(editor.AddKey("fire", null, KeyCode.F5, false, false, false));
            Assert.Equal(3, editor.Chords("fire").Count);

            // W on turn left too: both actions list each other; the default brings it back.
            Assert.Null(editor.AddKey("turn_left", null, KeyCode.W, false, false, false));
            Assert.Contains("Turn left", editor.Conflicts("throttle_up", null));
            Assert.Contains("Throttle up", editor.Conflicts("turn_left", null));
            editor.ResetAction("turn_left");
            Assert.Empty(editor.Conflicts("throttle_up", null));
            // Only what differs from the game's maps is kept.
            ControlProfile changes = editor.Changes();
            Assert.Equal(new[] { "fire" }, changes.Actions.Select(a => a.Id));
            Assert.Empty(changes.Commands);
        }

        [Fact]
        public void ControlsEditor_CommandsTakeKeysWithModifierBitsButNeverAModifierAlone()
        {
            string game = Path.Combine(_folder, "game");
            SampleGame.SampleFolder.Write(game);
            TableStore.Default = new TableStore(Path.Combine(_folder, "tables"));
            var editor = new ControlsEditor(game);
            string command = SampleGame.SampleOptions.Commands[0].Name;
            Assert.Contains(command, editor.Commands);
            List<int> before = new List<int>(editor.Codes(command));
            Assert.NotEmpty(before);
            Assert.NotNull(editor.AddKey(null, command, KeyCode.LeftShift, false, false, true));
            Assert.Null(editor.AddKey(null, command, KeyCode.K, true, false, false));
            List<int> after = editor.Codes(command);
            Assert.Equal(before.Count + 1, after.Count);
            Assert.Equal(0x100, after[after.Count - 1] & 0x100);
            Assert.True(editor.CommandChanged(command));
            editor.ResetCommand(command.ToUpperInvariant());
            Assert.False(editor.CommandChanged(command));
        }

        [Fact]
        public void ControlBindings_ChordOnAGlanceGoesToTheGlanceNotTheLook()
        {
            string[] map = { "glance_left {", "+ keyboard g", "}", "eyepoint_pan_minus {", "+ keyboard g", "}" };
            Dictionary<string, List<string>> defaults = ControlBindings.DefaultChords(map);
            Assert.Equal(new[] { "+keyboard:g" }, defaults["glance_left"]);
            Assert.Empty(defaults["look_left"]);
        }

        static void Mod(string mods, string id, string version, params string[] files)
        {
            string dir = Path.Combine(mods, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "mod.json"), SampleGame.SampleOptions.ModManifest(id, version));
            foreach (string f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f)));
                File.WriteAllText(Path.Combine(dir, f), "{}");
            }
        }

        [Fact]
        public void ModCatalog_LaterModsWinConflictsAndTheFingerprintLeavesOutLanguageAndInactiveMods()
        {
            string mods = Path.Combine(_folder, "mods");
            Mod(mods, "a", "1", "effects/x.json", "effects/y.json");
            Mod(mods, "b", "2", "effects/x.json");
            Mod(mods, "c", "3", "effects/x.json", "effects/y.json");
            Mod(mods, "talk", "1", "lang/de.json");
            // The same id in another folder, and a mod for another format.
            Directory.CreateDirectory(Path.Combine(mods, "z-copy"));
            File.WriteAllText(Path.Combine(mods, "z-copy", "mod.json"), SampleGame.SampleOptions.ModManifest("a", "9"));
            Directory.CreateDirectory(Path.Combine(mods, "old"));
            File.WriteAllText(Path.Combine(mods, "old", "mod.json"), SampleGame.SampleOptions.ModManifest("old", "1", 0));

            ModCatalog cat = ModCatalog.Load(mods, null);
            Assert.NotNull(cat.Mods.Single(m => m.Folder.EndsWith("z-copy")).Problem);
            ModCatalog.Mod old = cat.Mods.Single(m => m.Id == "old");
            Assert.False(old.Enabled);
            Assert.Equal("a@1;b@2;c@3", cat.Fingerprint());
            ModCatalog.Conflict x = cat.Conflicts().Single(c => c.Path == "effects/x.json");
            Assert.Equal("c", x.Winner.Id);
            Assert.Equal(new[] { "a", "b" }, x.Losers.Select(m => m.Id));
            // One line for each winner and last displaced mod.
            Assert.Equal(new[] { "Sample c replaces 1 file of Sample b (effects/x.json)", "Sample c replaces 1 file of Sample a (effects/y.json)" },
                cat.ConflictSummary());

            // c moved first and b switched off: a now wins both files; an incompatible mod switched on is forced.
            cat.Move(cat.Mods.Single(m => m.Id == "c"), -2);
            cat.SetEnabled(cat.Mods.Single(m => m.Id == "b"), false);
            cat.SetEnabled(old, true);
            Assert.True(old.Forced && old.Active);
            Assert.All(cat.Conflicts(), c => Assert.Equal("a", c.Winner.Id));
            // The settings keep the order and the choices; a broken mod is not saved.
            ModCatalog again = ModCatalog.Load(mods, cat.SaveSettings());
            Assert.Equal("c@3;a@1;old@1", again.Fingerprint());
            Assert.Equal("Different mods: the host has b 2; you have old 1.", ModCatalog.Difference("c@3;a@1;b@2", again.Fingerprint()));
            Assert.Equal("Different mods: the same mods in another order.", ModCatalog.Difference("a@1;c@3;old@1", again.Fingerprint()));
            Assert.Null(ModCatalog.Difference(null, ""));
        }
    }
}
