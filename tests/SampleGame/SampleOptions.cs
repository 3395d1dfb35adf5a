using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// What the options, controls, credits, mods and instant action screens read from the sample
    /// folder, added to the files that <see cref="SampleFolder.Files"/> already made:
    /// <list type="bullet">
    /// <item>DATABASE.MW2: the pictures of the combat variables (27), first circuit (29), mission
    /// settings (22), crew bios (33) and credits (48) screens, the volume slider's shape (3, raw),
    /// and the screens' sounds (53 to 57, 121).</item>
    /// <item>SHELLFIX.MW2: the instant action screen's picture (3).</item>
    /// <item>gamekey.map: the commands, whose names are written into mercsw.dll's command table
    /// with the names of the Shift and Ctrl keys.</item>
    /// </list>
    /// The databases are read back and written again with the additions, so other parts of the
    /// sample may add their own entries before or after.
    /// </summary>
    public static class SampleOptions
    {
        /// <summary>Database pictures (packed 640x480 PCX) of the screens.</summary>
        public static readonly int[] Pictures = { 22, 27, 29, 33, 48 };
        /// <summary>The volume slider's shape: frame 0 the tick, frame 1 the bar.</summary>
        public const int SliderShape = 3;
        /// <summary>The screens' sounds: click, select, ambient, exit and the credits' arrival voice.</summary>
        public static readonly int[] Sounds = { 53, 54, 55, 57, 121 };
        /// <summary>SHELLFIX.MW2 picture of the instant action screen.</summary>
        public const int InstantActionPicture = 3;

        /// <summary>The commands of gamekey.map (name, id in the game's command table, key).</summary>
        public static readonly (string Name, int Id, string Key)[] Commands =
        {
            ("weapon_next", 83, "n"), ("legs_to_torso", 40, "l"),
            ("pause", 112, "p"), ("main_menu", 74, "m"), ("radar_map", 73, "b"), ("radar_zoom", 70, "r"),
            ("lance_follow", 30, "f"), ("systems_status", 75, "i"), ("external_view", 20, "o"),
        };

        /// <summary>The names of the keyboard's Shift and Ctrl bits (118, 119), which chords name.</summary>
        public static readonly (int Bit, string Name)[] ModifierKeys = { (118, "Shift"), (119, "Ctrl") };

        // mercsw.dll's command table (InputSystem.CommandTableVa): 190 records of a name pointer
        // and a one-byte id; its keyboard names (KeyboardNamesVa), and a free stretch of its data
        // section for the names.
        const uint CommandTableVa = 0x10095148, KeyboardNamesVa = 0x10097530, CommandNamesVa = 0x100AF400;

        /// <summary>Adds the screens' files to the folder's files.</summary>
        public static void AddTo(List<(string Path, byte[] Bytes)> files)
        {
            Replace(files, "DATABASE.MW2", db =>
            {
                foreach (int n in Pictures) db.Packed(n, PcxWriter.Write(640, 480, SampleFolder.TitleColour, SampleFolder.Palette()));
                db.Raw(SliderShape, ShapeWriter.WriteFrames(2, 15, 21, SampleFolder.ButtonColour));
                foreach (int n in Sounds) db.Raw(n, SoundWriter.Silence(100));
            });
            Replace(files, "SHELLFIX.MW2", db =>
                db.Packed(InstantActionPicture, PcxWriter.Write(640, 480, SampleFolder.TitleColour, SampleFolder.Palette())));
            int dll = files.FindIndex(f => f.Path == SampleDlls.MercswDllName);
            PutCommands(files[dll].Bytes);
            files.Add(("gamekey.map", Encoding.ASCII.GetBytes(string.Join("\r\n", GameKeyMap()) + "\r\n")));
        }

        /// <summary>The gamekey.map lines: a command's name, then its key.</summary>
        public static string[] GameKeyMap()
        {
            var lines = new List<string> { "# sample commands" };
            foreach (var c in Commands) lines.Add(c.Name + " " + c.Key);
            return lines.ToArray();
        }

        /// <summary>
        /// The mod.json of a sample mod: its id, name, version, author, the mod format it was made
        /// for (api) and a description.
        /// </summary>
        public static string ModManifest(string id, string version, int api = 1)
        {
            return "{ \"id\": \"" + id + "\", \"name\": \"Sample " + id + "\", \"version\": \"" + version +
                "\", \"author\": \"Sample\", \"api\": " + api + ", \"description\": \"A sample mod.\" }";
        }

        /// <summary>
        /// Writes a mod into its own folder of modsFolder: mod.json and one language file,
        /// lang/xx.json, that translates one text.
        /// </summary>
        public static string WriteMod(string modsFolder, string id, string version)
        {
            string dir = Path.Combine(modsFolder, id);
            Directory.CreateDirectory(Path.Combine(dir, "lang"));
            File.WriteAllText(Path.Combine(dir, "mod.json"), ModManifest(id, version));
            File.WriteAllText(Path.Combine(dir, "lang", "xx.json"), "{ \"ACCEPT\": \"OK\" }");
            return dir;
        }

        // Writes the command names and ids into the command table's first records, where the
        // mission's data left them empty, and names the modifier keys.
        static void PutCommands(byte[] d)
        {
            uint next = CommandNamesVa;
            foreach (var (bit, text) in ModifierKeys)
            {
                byte[] name = Encoding.ASCII.GetBytes(text + "\0");
                Buffer.BlockCopy(name, 0, d, PeOffset(d, next), name.Length);
                BitConverter.GetBytes(next).CopyTo(d, PeOffset(d, KeyboardNamesVa + (uint)bit * 4));
                next += (uint)name.Length;
            }
            for (int i = 0; i < Commands.Length; i++)
            {
                byte[] name = Encoding.ASCII.GetBytes(Commands[i].Name + "\0");
                Buffer.BlockCopy(name, 0, d, PeOffset(d, next), name.Length);
                int o = PeOffset(d, CommandTableVa + (uint)i * 5);
                BitConverter.GetBytes(next).CopyTo(d, o);
                d[o + 4] = (byte)Commands[i].Id;
                next += (uint)name.Length;
            }
        }

        // Reads a database's entries back, lets add set more, and writes it again in place.
        static void Replace(List<(string Path, byte[] Bytes)> files, string name, Action<DatabaseWriter> add)
        {
            int at = files.FindIndex(f => f.Path == name);
            byte[] old = files[at].Bytes;
            var db = new DatabaseWriter();
            int count = BitConverter.ToInt32(old, 0);
            for (int i = 0; i < count; i++)
            {
                int start = BitConverter.ToInt32(old, 4 + i * 4);
                int end = i + 1 < count ? BitConverter.ToInt32(old, 8 + i * 4) : old.Length;
                var blob = new byte[end - start];
                Buffer.BlockCopy(old, start, blob, 0, blob.Length);
                db.Raw(i + 1, blob);
            }
            add(db);
            files[at] = (name, db.ToBytes());
        }

        // The file offset of a virtual address, through the PE section headers.
        static int PeOffset(byte[] d, uint va) => SampleMission.FileOffset(d, va);
    }
}
