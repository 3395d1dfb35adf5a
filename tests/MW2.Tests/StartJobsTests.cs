/*
 * Runs the Player through PlayerRun.Run with a fresh home folder and checks how it finds its game
 * folder at start. The folder can come from the --game-folder switch, from the folder screen, from
 * the preferences an earlier run saved, or from a disc folder that the run copies. Each test reads
 * the exit code and log text the run returns, and some also read files the run leaves under the
 * home folder. The scripts pair a number with an action (key, capture, field, button, quit), and
 * every case that ends normally ends on quit.
 */
using System;
using System.IO;
using SampleGame;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The program's start on the sample game folder, through the Player as a player starts it.</summary>
    public class StartJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own home folder, and
        /// Dispose removes it after that one test.
        /// </summary>
        readonly string _home = PlayerRun.NewFolder();

        public void Dispose()
        {
            // The recursive delete also removes the game folder, the captures and the saved
            // preferences the test left under the home folder.
            Directory.Delete(_home, true);
        }

        string Installed()
        {
            // The sample is written inside the home folder, so Dispose removes it with everything
            // else.
            string folder = Path.Combine(_home, "G");
            SampleFolder.Write(folder);
            return folder;
        }

        /// <summary>The capture's pixel at (x, y), top-left origin.</summary>
        static Color32 Pixel(Texture2D picture, int x, int y)
        {
            // GetPixels32 lists rows from the bottom up, so row y counted from the top is height -
            // 1 - y. In a 640x480 capture, (100, 100) is row 379, index 379 * 640 + 100.
            return picture.GetPixels32()[(picture.height - 1 - y) * picture.width + x];
        }

        static void AssertColour(byte[] rgb, int index, Color32 c)
        {
            // The palette holds 8-bit RGB triples, so colour index i starts at byte i * 3. For
            // index 5 that is bytes 15, 16 and 17. Alpha is not compared.
            Assert.Equal(new[] { rgb[index * 3], rgb[index * 3 + 1], rgb[index * 3 + 2] }, new[] { c.r, c.g, c.b });
        }

        [Fact]
        public void Title_TheGameFolderSwitchOpensTheFolderPlaysTheIntroAndShowsTheTitle()
        {
            string folder = Installed();
            string png = Path.Combine(_home, "title.png");
            // The capture comes at 40 and the quit at 41, so the PNG is written before the run
            // ends with code 0.
            var (code, log) = PlayerRun.Run(_home, new[] { "5 key Space", "40 capture " + png, "41 quit" },
                "--game-folder", folder, "-batchmode");
            Assert.Equal(0, code);
            Assert.Contains("MW2 shell ready; game folder: " + folder, log);
            // LoadImage replaces the placeholder 2x2 size with the PNG's own size, which the next
            // assert checks.
            var picture = new Texture2D(2, 2);
            Assert.True(picture.LoadImage(File.ReadAllBytes(png)));
            Assert.Equal(new[] { 640, 480 }, new[] { picture.width, picture.height });
            // The title picture behind, the first of the title's buttons on it.
            byte[] palette = SampleFolder.Palette();
            // (100, 100) is taken as a point of the title picture that no button covers.
            AssertColour(palette, SampleFolder.TitleColour, Pixel(picture, 100, 100));
            var button = SampleFolder.TitleButtons[0];
            // The centre of the first button is X + width / 2, Y + height / 2 in top-left
            // coordinates, matching Pixel.
            AssertColour(palette, SampleFolder.ButtonColour,
                Pixel(picture, button.X + SampleFolder.ButtonWidth / 2, button.Y + SampleFolder.ButtonHeight / 2));
        }

        [Fact]
        public void FolderScreen_OpenTakesTheTypedFolderAndSavesItForTheNextStart()
        {
            string folder = Installed();
            // Without --game-folder or -batchmode the folder screen opens. The script types the
            // folder into field 0 and presses OPEN.
            var (code, log) = PlayerRun.Run(_home, new[] { "5 field 0 " + folder, "5 button OPEN", "10 quit" });
            Assert.Equal(0, code);
            // Both lines appear in the log: first the screen's "no folder" message, then the shell
            // started from the typed folder.
            Assert.Contains("MW2 game folder: No game folder chosen yet.", log);
            Assert.Contains("MW2 shell ready; game folder: " + folder, log);
            // The chosen folder must have been saved under the key MW2.GameFolder in the
            // preferences file inside the home folder.
            string prefs = File.ReadAllText(Path.Combine(_home, ".config", "unity3d", "MW2", "prefs.json"));
            Assert.Contains("\"MW2.GameFolder\": \"" + folder + "\"", prefs);

            (code, log) = PlayerRun.Run(_home, new[] { "10 quit" }, "-batchmode");
            // The second run is given no folder, so reaching the shell proves it read the saved
            // one.
            Assert.Equal(0, code);
            Assert.Contains("MW2 shell ready; game folder: " + folder, log);
        }

        [Fact]
        public void DiscInstall_ADiscFolderIsCopiedToPersistentDataAndPlayedFromThere()
        {
            string disc = Path.Combine(_home, "disc");
            SampleFolder.WriteDisc(disc);
            var (code, log) = PlayerRun.Run(_home, new[] { "10 quit" }, "--game-folder", disc, "-batchmode");
            Assert.Equal(0, code);
            // The copy goes under the same per-user folder as the preferences, not beside the disc
            // folder.
            string target = Path.Combine(_home, ".config", "unity3d", "MW2", "Mercenaries");
            Assert.Contains("MW2: game copied from the disc to " + target, log);
            Assert.Contains("MW2 shell ready; game folder: " + target, log);
            // Each sample file must arrive byte for byte at the same relative path.
            foreach (var (path, bytes) in SampleFolder.Files())
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, path)));
        }

        [Fact]
        public void BadFolder_InBatchModeEndsTheProgramWithCode2AndSaysWhy()
        {
            string empty = Path.Combine(_home, "empty");
            Directory.CreateDirectory(empty);
            var cases = new[]
            {
                (new[] { "-batchmode" }, "No game folder chosen yet."),
                (new[] { "-batchmode", "--game-folder", empty }, "Game folder is missing MW2.PRJ"),
                // The value is missing: the device script's switch follows.
                (new[] { "-batchmode", "--game-folder" }, "Missing value after --game-folder"),
            };
            // Each case is its own run. Quitting would end with 0, as in the other tests, so code
            // 2 and no "shell ready" show that the run stopped at the folder check.
            foreach (var (args, reason) in cases)
            {
                var (code, log) = PlayerRun.Run(_home, new[] { "100 quit" }, args);
                Assert.Equal(2, code);
                Assert.Contains("MW2 game folder: " + reason, log);
                Assert.DoesNotContain("MW2 shell ready", log);
            }
        }
    }
}
