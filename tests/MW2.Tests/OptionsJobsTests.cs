using System;
using System.IO;
using System.Linq;
using MW2.Formats;
using MW2.Shell;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MW2.Tests
{
    /// <summary>
    /// The options jobs on the sample game folder, each driven by a device script from the title
    /// on: combat variables and sound kept across two starts, the controls rebound and read by
    /// the next mission, credits with a crew bio and the first circuit, the mods screen with its
    /// language template and test range, and the user data migration at start-up.
    /// </summary>
    [Collection("Engine")]
    public class OptionsJobsTests : IDisposable
    {
        readonly ShellSession _run;

        public OptionsJobsTests(ITestOutputHelper output)
        {
            _run = new ShellSession(output, false);
        }

        public void Dispose()
        {
            _run.Dispose();
        }

        /// <summary>The intro flic ended with Space, pressed again until the title is surely up
        /// (the flic's clock is the wall clock, and the first frames of a run are slow).</summary>
        static readonly string[] Intro = { "5 key Space", "100 key Space", "300 key Space", "500 key Space" };

        [Fact]
        public void CombatVariables_AChangedSettingIsSavedOnLeavingAndReadAtTheNextStart()
        {
            string game = _run.NewGame();
            string home = _run.Home;
            Directory.CreateDirectory(home);
            string saved = Path.Combine(home, ".config", "unity3d", "MW2");
            // The title's Options button; MEDIUM -> HARD; the first sound switch off; a right click leaves.
            string[] options = { "5 key Space", "400 click 500 380", "600 click 420 203", "700 click 420 244", "800 rclick 300 300", "900 quit" };
            var (code, log) = PlayerRun.Run(home, options, "--game-folder", game, "-batchmode");
            Assert.True(code == 0, log);
            byte[] dif = File.ReadAllBytes(Path.Combine(saved, "MW2DIF.CFG"));
            byte[] snd = File.ReadAllBytes(Path.Combine(saved, "MW2SND.CFG"));
            Assert.Equal(new[] { 23, 84 }, new[] { dif.Length, snd.Length });
            Assert.Equal(1, dif[5]);
            Assert.Equal(0, BitConverter.ToInt32(snd, 20));

            // The next start reads the saved files: the same click now steps MEDIUM to HARD.
            (code, log) = PlayerRun.Run(home, options.Where(l => !l.StartsWith("700 ")).ToArray(), "--game-folder", game, "-batchmode");
            Assert.True(code == 0, log);
            Assert.Equal(2, File.ReadAllBytes(Path.Combine(saved, "MW2DIF.CFG"))[5]);
            Assert.Equal(0, BitConverter.ToInt32(File.ReadAllBytes(Path.Combine(saved, "MW2SND.CFG")), 20));
            Assert.Equal(2, DifficultyConfigFrom(saved, game).Difficulty);
        }

        static DifficultyConfig DifficultyConfigFrom(string user, string game)
        {
            DifficultyConfig.UserFolder = user;
            try { return DifficultyConfig.Load(game); }
            finally { DifficultyConfig.UserFolder = null; }
        }

        [Fact]
        public void Controls_ARebindIsSavedAndTheNextMissionsInputReadsTheNewKey()
        {
            // Options > Cockpit Controls; ADD KEY on the first action (throttle up), R, ACCEPT; then
            // Options > Mods > TEST RANGE flies the sample mission with R held.
            Mw2Shell s = _run.Start(1300, Intro.Concat(ShellSession.Menu(600, "Options", "Cockpit Controls"))
                .Concat(new[] { "700 button ADD KEY", "720 key R", "740 button ACCEPT" })
                .Concat(ShellSession.Menu(800, "Options", "Mods"))
                .Concat(new[] { "900 button TEST RANGE", "1200 down R" }).ToArray());
            string json = File.ReadAllText(Mw2Controls.FilePath);
            Assert.Contains("throttle_up", json);
            Assert.Contains("+keyboard:r", json);
            Assert.Contains("+keyboard:w", json);
            Assert.False(s.enabled);
            Assert.True(Mw2Input.Loaded);
            Assert.True(Mw2Input.Held(100));
        }
    
        [Fact]
        public void Credits_ANameOpensItsBioAndBothLeaveThenTheMenuShowsTheFirstCircuit()
        {
            // A new career to the office, the mech bay and its credits spot; the first name, the
            // bio's EXIT, the credits' EXIT strip back to the mech bay; then Game > First Circuit,
            // closed by a key.
            Mw2Shell s = _run.Start(800, ShellSession.ToMainMenu.Concat(new[] { "500 click 120 330", "600 click 470 350", "700 click 420 140",
                "850 click 60 310", "1000 click 550 450", "1150 click 300 10" })
                .Concat(ShellSession.Menu(1300, "Game", "First Circuit")).Concat(new[] { "1500 key Space" }).ToArray());
            Assert.Equal("CreditsScreen", _run.Screen);
            _run.RunTo(950);
            Assert.Equal("CreditsBioScreen", _run.Screen);
            Assert.Equal(0, CreditsScreen.SelectedIndex);
            _run.RunTo(1100);
            Assert.Equal("CreditsScreen", _run.Screen);
            _run.RunTo(1250);
            Assert.Equal("MechBayScreen", _run.Screen);
            _run.RunTo(1400);
            Assert.NotNull(s.Hook);
            Assert.False(s.Menu.Enabled(ShellMenu.FirstCircuit));
            _run.RunTo(1550);
            Assert.Null(s.Hook);
            Assert.True(s.Menu.Enabled(ShellMenu.FirstCircuit));
            Assert.Equal("MechBayScreen", _run.Screen);
        }

        [Fact]
        public void Mods_TwoModsAreListedOneSwitchedOffTheTemplateWrittenAndReportedAndTheTestRangeFlown()
        {
            string game = _run.NewGame();
            string home = _run.Home, mods = Path.Combine(_run.Folder, "mods");
            Directory.CreateDirectory(home);
            SampleGame.SampleOptions.WriteMod(mods, "alpha", "1");
            SampleGame.SampleOptions.WriteMod(mods, "beta", "2");
            // A briefing the game does not have, already in the template's folder.
            string template = Path.Combine(mods, "my-language");
            Directory.CreateDirectory(Path.Combine(template, "lang", "briefings"));
            File.WriteAllText(Path.Combine(template, "lang", "briefings", "NOSUCH.txt"), "Text");
            // Options > Mods: the first ON (alpha) switched off, LANGUAGE TEMPLATE, ACCEPT; then
            // Mods again and TEST RANGE.
            string[] script = new[] { "5 key Space" }.Concat(ShellSession.Menu(300, "Options", "Mods"))
                .Concat(new[] { "400 button ON", "440 button LANGUAGE TEMPLATE", "480 button ACCEPT" })
                .Concat(ShellSession.Menu(600, "Options", "Mods")).Concat(new[] { "700 button TEST RANGE", "900 quit" }).ToArray();
            var (code, log) = PlayerRun.Run(home, script, "--game-folder", game, "--mods-folder", mods, "-batchmode");
            Assert.True(code == 0, log);
            Assert.Contains("MW2 mods: Sample alpha 1, Sample beta 2 (" + mods + ")", log);
            Assert.True(File.Exists(Path.Combine(template, "mod.json")));
            Assert.True(Directory.GetFiles(Path.Combine(template, "lang"), "*.json").Length > 0);
            // The only problem of the report: the template's own copies of the game's texts pass.
            Assert.Contains("Problems: 1\n  briefings/NOSUCH.txt: the game has no such text\n", File.ReadAllText(Path.Combine(template, "lang-report.txt")));
            string settings = File.ReadAllText(Path.Combine(home, ".config", "unity3d", "MW2", Mw2Mods.SettingsFile));
            ModCatalog saved = ModCatalog.Load(mods, settings);
            Assert.Equal(new[] { "alpha", "beta", "my-language" }, saved.Mods.Select(m => m.Id));
            Assert.Equal(new[] { false, true, true }, saved.Mods.Select(m => m.Enabled));
            // The accepted choice was in force when the range's mission was built.
            Assert.Contains("MW2 mods: language from beta, my-language", log);
            Assert.Contains("MW2: mission ", log);
        }

        [Fact]
        public void Migration_AtStartUpCopiesTheOldCompanysFolderOnceAndMarksIt()
        {
            string game = _run.NewGame();
            string home = _run.Home;
            string old = Path.Combine(home, ".config", "unity3d", Mw2UserDataMigration.OldCompany);
            Directory.CreateDirectory(Path.Combine(old, "mek"));
            File.WriteAllBytes(Path.Combine(old, "MW2DIF.CFG"), new byte[] { 1, 0, 0, 0, 0, 2 });
            File.WriteAllText(Path.Combine(old, "mek", "MINE.MEK"), "m");
            var (code, log) = PlayerRun.Run(home, new[] { "5 key Space", "100 quit" }, "--game-folder", game, "-batchmode");
            Assert.True(code == 0, log);
            string now = Path.Combine(home, ".config", "unity3d", "MW2");
            Assert.Contains("MW2: copied 2 user files from " + old, log);
            Assert.True(File.Exists(Path.Combine(now, "mek", "MINE.MEK")));
            Assert.True(File.Exists(Path.Combine(now, "migrated-from-DefaultCompany.txt")));
            // The copied options are the ones the shell read at its start.
            Assert.Equal(2, DifficultyConfigFrom(now, game).Difficulty);
            // A second start finds the marker and copies nothing again.
            File.Delete(Path.Combine(now, "mek", "MINE.MEK"));
            (code, log) = PlayerRun.Run(home, new[] { "5 key Space", "100 quit" }, "--game-folder", game, "-batchmode");
            Assert.DoesNotContain("copied", log);
            Assert.False(File.Exists(Path.Combine(now, "mek", "MINE.MEK")));
        }
    }
}
