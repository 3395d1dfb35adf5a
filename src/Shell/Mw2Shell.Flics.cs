using System;
using System.Collections.Generic;
using System.IO;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    public sealed partial class Mw2Shell
    {
        // High score persistence: records are written to mw2high.cfg in the
        // user's folder.
        public void RecordHighScore()
        {
            var user = Path.Combine(UnityEngine.Application.persistentDataPath, "mw2high.cfg");
            try
            {
                var scores = LoadHighScores();
                // Nothing is written unless Offer accepts the career. Only I/O errors are caught.
                if (!scores.Offer(Career, Data.Tables)) return;
                Directory.CreateDirectory(UnityEngine.Application.persistentDataPath);
                File.WriteAllBytes(user, scores.Save());
            }
            catch (IOException e) { Debug.LogWarning("MW2 high score: " + e.Message); }
        }

        public HighScores LoadHighScores()
        {
            // mw2high.cfg is a loose file the game reads and writes from its
            // working folder (ShellReadCfgFilesFromCurrentFolder); a user copy
            // written by an earlier end-of-game record wins over the install
            var user = Path.Combine(UnityEngine.Application.persistentDataPath, "mw2high.cfg");
            var install = Path.Combine(GameFolder, "mw2high.cfg");
            byte[] raw = null;
            // The user copy comes before the install copy. With neither present, HighScores.Load
            // gets null.
            try { raw = File.Exists(user) ? File.ReadAllBytes(user)
                      : File.Exists(install) ? File.ReadAllBytes(install) : null; }
            catch (IOException e) { Debug.LogWarning("MW2 high score: " + e.Message); }
            return HighScores.Load(raw, Data.Tables);
        }

        public bool FlicRunning => Handler == (System.Action<uint>)FlicHandler;

        // Mw2Cockpit returned to the shell: a fled mission quits the game,
        // anything else goes back to the screen the career names.
        private void OnMissionLeft(bool fled)
        {
            Mw2Cockpit.MissionLeft = null;
            var dir = UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
            var written = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Meks and the report are gathered before the director and player are destroyed.
            foreach (var m in Mw2MechCombat.All)
            {
                var file = m != null ? m.WriteMek() : null;
                if (file != null) written[m.MekName] = file;
            }
            MissionReportFile = dir != null ? dir.BuildReport() : null;
            CombatCareerFile = (byte[])Mw2MissionDirector.Stats.Data.Clone();
            var seed = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Example: seed 1 becomes 2745024, giving 2745024 >> 16 = 41. Values range over
            // 0..32767, seeded from the clock.
            byte[] salvage = Mw2MissionDirector.Salvage.Write(() =>
            { seed = seed * 214013u + 2531011u; return (int)((seed >> 16) & 0x7fff); });
            if (dir != null)
            {
                if (dir.Player != null) Destroy(dir.Player.gameObject);
                Destroy(dir.gameObject);
            }
            if (fled)
            {
                // Fleeing quits the game; the shell is not enabled again.
                UnityEngine.Application.Quit();
                return;
            }
            var cam = UnityEngine.Camera.main;
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
            }
            enabled = true;
            CombatVariablesScreen.Load(this);
            SalvageFile = salvage;
            SalvageOpened = false;
            var msg = Career.ReturnFromMission(name =>
            {
                if (!written.TryGetValue(name, out var m))
                    if (!written.TryGetValue(name.Length > 8 ? name.Substring(0, 8) : name, out m))
                        return null;
                return MechRecord.FromMek(name, m, Data.Tables, Career.NextId);
            }, Data.Tables);
            // Keys pressed during the mission are dropped, so the returning screen does not read
            // them.
            FlushKeys();
            Post(msg, msg);
        }

        public void PlayFlic(string name, uint msg, uint wParam)
        {
            // mintro and mend always play; the others only with movies on
            if (MoviesOn == 0 && name != "mintro" && name != "mend" && msg != Mw2Ev.Tick)
            { Post(msg, wParam); return; }
            var path = Path.Combine(GameFolder, "SMK", name + ".smk");
            // Without the file, the next message is posted as if the flic had ended.
            if (!File.Exists(path)) { Post(msg, wParam); return; }
            _flic = new ShellFlic(this, File.ReadAllBytes(path), msg, wParam);
            Menu.DisableMain();
            // LowRes makes OnGUI draw only the flic's 320x200 corner, doubled.
            LowRes = true;
            Register(FlicHandler);
        }

        private void FlicHandler(uint ev)
        {
            // The flic runs until it finishes, a click or a key ends it, or
            // another message arrives.
            if (_flic != null && !_flic.Finished && !MouseClicked && ReadKey(out var _) == 0 && ev == Mw2Ev.Tick) return;
            var flic = _flic;
            _flic = null;
            flic?.Stop();
            Unregister();
            if (ev == Mw2Ev.Tick)
            {
                // A flic whose next message is Mw2Ev.Tick posts nothing when it ends.
                if (flic != null && flic.Msg != Mw2Ev.Tick) Post(flic.Msg, flic.WParam);
            }
            else Post(ev, flic != null ? flic.WParam : Mw2Ev.Tick); // the message that stopped it
            LowRes = false;
            // the screen's palette is set again after the flic
            Surface.PaletteDirty = true;
            Menu.EnableMain(Career);
        }
    }
}
