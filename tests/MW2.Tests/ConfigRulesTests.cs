/*
 * Tests configuration and audio helpers in isolation: the channel pool's allocation order, the
 * palette's six-bit to eight-bit expansion, a palette flash and its fade back, the difficulty and
 * sound option files read from a game or user folder, and cue sheet parsing into track offsets and
 * lengths. The file tests work in temporary folders that they delete in finally blocks. The static
 * UserFolder settings are set explicitly so that one test's folder cannot leak into another.
 */
using System.IO;
using System.Linq;
using MW2.Formats;
using UnityEngine;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The sound channels, the palette, the option files and the music disc's cue sheet.</summary>
    public class ConfigRulesTests
    {
        [Fact]
        public void SoundChannelPool_AllocatesFreeThenLowerPriorityAndLimitsCopies()
        {
            // There are two channels. Allocate returns a channel number or -1, and takes a sound
            // id, a priority, a third argument whose value 1 bars a second copy of sound 7, and an
            // optional protected flag.
            var pool = new SoundChannelPool(2);
            Assert.Equal(0, pool.Allocate(7, 10, 1));
            Assert.Equal(-1, pool.Allocate(7, 10, 1));
            Assert.Equal(1, pool.Allocate(8, 5, 0, true));
            // Full: the unprotected channel of lower priority is taken, the protected one never.
            Assert.Equal(0, pool.Allocate(9, 20, 0));
            Assert.Equal(9, pool.SoundAt(0));
            // Sound 10 at priority 20 finds channel 0 at the same priority and channel 1
            // protected, so it takes nothing.
            Assert.Equal(-1, pool.Allocate(10, 20, 0));
            pool.Release(1);
            // Once channel 1 is released, even priority 1 gets it, because a free channel needs no
            // priority to win.
            Assert.Equal(1, pool.Allocate(11, 1, 0));
        }

        [Fact]
        public void Palette_ExpandsSixBitColoursRepeatingTheTopBits()
        {
            // The 768 bytes hold 256 colours of three six-bit components each, so colour 1 starts
            // at byte 3.
            var data = new byte[768];
            data[3] = 63;
            data[4] = 32;
            Color32[] colours = Palette.Decode(data);
            Assert.Equal(256, colours.Length);
            // Each component v becomes v<<2 | v>>4, so 63 gives 252|3 = 255 and 32 gives 128|2 =
            // 130. Alpha comes out as 255.
            Assert.Equal(255, colours[1].r);
            Assert.Equal(130, colours[1].g);
            Assert.Equal(0, colours[1].b);
            Assert.Equal(255, colours[1].a);
        }

        [Fact]
        public void PaletteFade_AFlashLandsOnItsTargetAndFadesBackFromThere()
        {
            // Mode 5's palette is all 60 and every other mode's palette is all 0, so Display[0]
            // shows the flash target and then each return step.
            var fade = new PaletteFade { Palettes = mode => Enumerable.Repeat((byte)(mode == 5 ? 60 : 0), 768).ToArray() };
            fade.Begin();
            // Flag 2: 30 ticks at 6 a frame give a one-step flash and a five-step return.
            Assert.True(fade.Fade(5, 30, 2));
            fade.Frame();
            Assert.Equal(60, fade.Display[0]);
            fade.Frame();
            // Returning to 0 in five steps moves 60/5 = 12 per frame, so the first return frame
            // shows 48.
            Assert.Equal(48, fade.Display[0]);
        }

        [Fact]
        public void DifficultyConfig_LoadPrefersUserFileAndForcesFixedSwitches()
        {
            string game = TestBytes.TempFolder();
            string user = TestBytes.TempFolder();
            try
            {
                // UserFolder is static, so it is set here and reset to null in finally to keep it
                // from reaching other tests.
                DifficultyConfig.UserFolder = user;
                DifficultyConfig none = DifficultyConfig.Load(game);
                Assert.True(none.RadarKeys && none.AreaDamageToUnits && none.LandingDamage);
                Assert.False(none.UnlimitedAmmo);

                var bytes = new byte[30];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = 0xFF;
                // Every byte is 0xFF except byte 2, which is 0. Difficulty reads the 0xFF as -1,
                // and from byte 11 up to Size the loaded bytes are all 0 even though the file held
                // 0xFF there.
                bytes[2] = 0;
                File.WriteAllBytes(Path.Combine(game, "MW2DIF.CFG"), bytes);
                DifficultyConfig full = DifficultyConfig.Load(game);
                Assert.Equal(-1, full.Difficulty);
                Assert.True(full.AreaDamageToUnits);
                for (int i = 11; i < DifficultyConfig.Size; i++) Assert.Equal(0, full.Bytes[i]);

                // With a one-byte file in the user folder, Load reads that file instead of the
                // game folder's, so UnlimitedAmmo is on and Invulnerable is off.
                File.WriteAllBytes(Path.Combine(user, "MW2DIF.CFG"), new byte[] { 1 });
                DifficultyConfig fromUser = DifficultyConfig.Load(game);
                Assert.True(fromUser.UnlimitedAmmo);
                Assert.False(fromUser.Invulnerable);
            }
            finally
            {
                DifficultyConfig.UserFolder = null;
                Directory.Delete(game, true);
                Directory.Delete(user, true);
            }
        }

        [Fact]
        public void SoundConfig_LoadGivesDefaultsForMissingOrShortFilesAndReadsSavedOnes()
        {
            string game = TestBytes.TempFolder();
            try
            {
                // UserFolder is cleared so that a value left by another test cannot change where
                // Load reads.
                SoundConfig.UserFolder = null;
                SoundConfig missing = SoundConfig.Load(game);
                Assert.Equal(0x10000, missing.Music);
                Assert.Equal(11, missing.Flags);
                Assert.Equal(8, missing.Word[13]);

                // 80 zero bytes are fewer than the 84 that Save writes, so Load falls back to the
                // defaults and Betty reads 0x10000, not 0.
                File.WriteAllBytes(Path.Combine(game, "MW2SND.CFG"), new byte[80]);
                Assert.Equal(0x10000, SoundConfig.Load(game).Betty);

                var saved = SoundConfig.Defaults();
                saved.Voice = 123;
                Assert.True(saved.Save(game));
                Assert.Equal(84, new FileInfo(Path.Combine(game, "MW2SND.CFG")).Length);
                Assert.Equal(123, SoundConfig.Load(game).Voice);
            }
            finally
            {
                Directory.Delete(game, true);
            }
        }

        [Fact]
        public void CueSheet_TracksEndAtTheNextPregapAndDataTracksAreNotFound()
        {
            string folder = TestBytes.TempFolder();
            try
            {
                // The data is ten sectors long. The sheet puts track 2's pregap at sector 2 and
                // its start at sector 4, given as MM:SS:FF at 75 frames a second.
                File.WriteAllBytes(Path.Combine(folder, "disc.bin"), new byte[10 * CueSheet.SectorBytes]);
                File.WriteAllText(Path.Combine(folder, "disc.cue"),
                    "FILE \"DISC.BIN\" BINARY\r\n" +
                    "  TRACK 01 MODE1/2352\r\n    INDEX 01 00:00:00\r\n" +
                    "  TRACK 02 AUDIO\r\n    INDEX 00 00:00:02\r\n    INDEX 01 00:00:04\r\n");
                CueSheet sheet = CueSheet.Load(Path.Combine(folder, "disc.cue"));
                Assert.Equal(2, sheet.Tracks.Count);
                // Track 1 runs from sector 0 to the pregap at sector 2, so its length is 2
                // sectors, not 4.
                Assert.Equal(2L * CueSheet.SectorBytes, sheet.Tracks[0].Length);
                Assert.Null(sheet.Find(1));
                CueSheet.Track audio = sheet.Find(2);
                Assert.Equal(4L * CueSheet.SectorBytes, audio.Offset);
                // Sector 4 to the file's end at sector 10 is 6 sectors, each holding 588 stereo
                // 16-bit sample frames (2352 / 4).
                Assert.Equal(6 * 588, audio.Frames);
                Assert.Equal(1, sheet.AudioTracks);

                // A track with no INDEX line makes Load throw InvalidDataException.
                File.WriteAllText(Path.Combine(folder, "bad.cue"), "FILE \"disc.bin\" BINARY\n  TRACK 01 AUDIO\n");
                Assert.Throws<InvalidDataException>(() => CueSheet.Load(Path.Combine(folder, "bad.cue")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
