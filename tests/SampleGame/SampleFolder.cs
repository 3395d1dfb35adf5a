using System;
using System.Collections.Generic;
using System.IO;

namespace SampleGame
{
    /// <summary>
    /// The sample game folder: what the program's start reads (the folder check, the intro
    /// flic, the title screen), in the game's own formats. Pictures are blank, sounds silent.
    /// <list type="bullet">
    /// <item>MW2.PRJ: an archive with no entries yet.</item>
    /// <item>DATABASE.MW2: the shell fonts (entries 5, 6, 7, 9, 10, 11), the title picture (40,
    /// packed), the title's sounds (49 music, 53, 54, 76, 81, 82); the other entries up to the
    /// highest are empty packed blobs.</item>
    /// <item>SHELLFIX.MW2: a database with no entries yet.</item>
    /// <item>MW2SHELL.DLL and mercsw.dll: the tables (see <see cref="SampleDlls"/>).</item>
    /// <item>MW2SND.CFG, MW2DIF.CFG: the sound and difficulty settings.</item>
    /// <item>SMK/mintro.smk: the intro flic, blank frames; SMK/smercs.shp, smechw.shp, sinst.shp,
    /// soptns.shp, smrcnt.shp: the title's five buttons, two frames each.</item>
    /// </list>
    /// The disc layout (<see cref="WriteDisc"/>) holds the same files where DiscCopy finds them:
    /// Install/16bit (MW2.PRJ and the DLLs), Install/data (the databases and settings) and Smk.
    /// </summary>
    public static class SampleFolder
    {
        /// <summary>Database entries of the shell fonts (Mw2Shell.Font5 .. Font11); the height is the number.</summary>
        public static readonly int[] FontEntries = { 5, 6, 7, 9, 10, 11 };
        /// <summary>Database entry of the title screen's picture.</summary>
        public const int TitlePicture = 40;
        /// <summary>Database entries of the title screen's sounds: its music and the buttons' sounds.</summary>
        public static readonly int[] TitleSounds = { 49, 53, 54, 76, 81, 82 };
        /// <summary>The title screen's button animations in SMK, with their left, top and size.</summary>
        public static readonly (string Name, int X, int Y)[] TitleButtons =
        {
            ("smercs", 437, 40), ("smechw", 437, 119), ("smrcnt", 437, 200), ("sinst", 437, 277), ("soptns", 437, 352),
        };
        public const int ButtonWidth = 170, ButtonHeight = 60;

        /// <summary>Palette indices of the sample pictures.</summary>
        public const byte Black = 0, White = 1, TitleColour = 2, ButtonColour = 3, ButtonDownColour = 4, CaptionColour = 17;

        /// <summary>The intro flic's frames, time per frame (ms) and colour (6-bit RGB).</summary>
        public const int IntroFrames = 5, IntroMsPerFrame = 100;
        public static readonly (byte R, byte G, byte B) IntroColour = (4, 8, 24);

        /// <summary>The palette of the sample pictures, 8-bit RGB.</summary>
        public static byte[] Palette()
        {
            var p = new byte[768];
            void Set(int i, byte r, byte g, byte b)
            {
                p[i * 3] = r;
                p[i * 3 + 1] = g;
                p[i * 3 + 2] = b;
            }
            Set(White, 236, 236, 236);
            Set(TitleColour, 40, 48, 56);
            Set(ButtonColour, 120, 80, 32);
            Set(ButtonDownColour, 200, 160, 48);
            Set(CaptionColour, 240, 220, 120);
            return p;
        }

        /// <summary>Every file of the installed folder: its path below the folder ('/' separated) and bytes.</summary>
        public static List<(string Path, byte[] Bytes)> Files()
        {
            var files = new List<(string, byte[])>();
            files.Add(("MW2.PRJ", new PrjWriter().ToBytes()));

            var db = new DatabaseWriter();
            foreach (int n in FontEntries) db.Raw(n, FontWriter.Write(n));
            db.Packed(TitlePicture, PcxWriter.Write(640, 480, TitleColour, Palette()));
            foreach (int n in TitleSounds) db.Raw(n, SoundWriter.Silence(n == 49 ? 1000 : 100));
            files.Add(("DATABASE.MW2", db.ToBytes()));
            files.Add(("SHELLFIX.MW2", new DatabaseWriter().ToBytes()));

            files.Add((SampleDlls.ShellDllName, SampleDlls.ShellDll()));
            files.Add((SampleDlls.MercswDllName, SampleDlls.MercswDll()));
            files.Add(("MW2SND.CFG", SoundSettings()));
            files.Add(("MW2DIF.CFG", DifficultySettings()));

            var c = IntroColour;
            files.Add(("SMK/mintro.smk", SmackerWriter.Blank(320, 200, IntroFrames, IntroMsPerFrame, c.R, c.G, c.B)));
            foreach (var b in TitleButtons)
                files.Add(("SMK/" + b.Name + ".shp", ShapeWriter.WriteFrames(2, ButtonWidth, ButtonHeight, ButtonColour)));
            SampleMission.AddTo(files);
            SampleNet.Add(files);
            SampleCareer.AddTo(files);
            SampleCareerMission.AddTo(files);
            SampleOptions.AddTo(files);
            SampleInstantAction.AddTo(files);
            return files;
        }

        /// <summary>Writes the installed folder into dir (made when missing); files already there are replaced.</summary>
        public static void Write(string dir)
        {
            foreach (var (path, bytes) in Files()) Put(dir, path, bytes);
        }

        /// <summary>Writes the folder laid out as the game's disc into dir.</summary>
        public static void WriteDisc(string dir)
        {
            foreach (var (path, bytes) in Files())
            {
                string folder;
                if (path.StartsWith("SMK/", StringComparison.Ordinal)) folder = "Smk/" + path.Substring(4);
                else if (path == "MW2.PRJ" || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) folder = "Install/16bit/" + path;
                else folder = "Install/data/" + path;
                Put(dir, folder, bytes);
            }
        }

        /// <summary>mw2snd.cfg: 21 words, the four levels at full, flags 11, words 5..9 on, word 13 at 8.</summary>
        public static byte[] SoundSettings()
        {
            var words = new int[21];
            words[0] = words[1] = words[2] = words[3] = 0x10000;
            words[4] = 11;
            for (int i = 5; i <= 9; i++) words[i] = 1;
            words[13] = 8;
            var d = new byte[84];
            for (int i = 0; i < words.Length; i++) BitConverter.GetBytes(words[i]).CopyTo(d, i * 4);
            return d;
        }

        /// <summary>mw2dif.cfg: 23 switch bytes, area damage to units, landing damage, player heat and radar keys on.</summary>
        public static byte[] DifficultySettings()
        {
            var d = new byte[23];
            d[2] = d[3] = d[4] = d[9] = 1;
            return d;
        }

        static void Put(string dir, string path, byte[] bytes)
        {
            string full = Path.Combine(dir, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, bytes);
        }
    }
}
