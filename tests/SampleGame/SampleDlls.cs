using System.IO;
using System.Text;

namespace SampleGame
{
    /// <summary>
    /// The sample folder's two DLLs, MW2SHELL.DLL and mercsw.dll, as PE images with their tables
    /// at the virtual addresses the project's extractors read (MW2.Shell.ShellEconomyTables,
    /// ShellLabTables, ShellRmgTables, ShellInstantActionTables, ShellDefaultTables; and
    /// MW2.Formats.WeaponTable, EffectTables, SoundTables, InputSystem, HudLayout). Every table is
    /// zero, which the extractors read as empty rows and empty strings, except what the start
    /// needs: the default sound words and difficulty bytes, the end mark of the mech lab's
    /// equipment list, and the shell's menu (resource 104).
    /// </summary>
    public static class SampleDlls
    {
        public const string ShellDllName = "MW2SHELL.DLL";
        public const string MercswDllName = "mercsw.dll";

        /// <summary>The end of the shell DLL's table area: past the instant action enemy roster.</summary>
        public const uint ShellEndVa = 0x100BC000;
        /// <summary>The end of mercsw.dll's table area: past the input control block.</summary>
        public const uint MercswEndVa = 0x100B0000;

        // The addresses the extractors read (the values of their constants).
        const uint SoundVa = 0x100A4300;        // ShellDefaultTables.SoundVa: 21 words
        const uint DifficultyVa = 0x100A4358;   // ShellDefaultTables.DifficultyVa: 23 bytes
        const uint HighScoreVa = 0x100A51C8;    // ShellDefaultTables.HighScoreVa: the count, then rows
        const uint LabEquipmentVa = 0x100A9050; // ShellLabTables.EquipmentVa: 16-byte rows up to code -1
        const int MenuResource = 104;           // ShellDefaultTables.MenuResource
        const int MenuType = 4;                 // RT_MENU

        /// <summary>The command ids of the menu, by popup (the ids of MW2.Shell.ShellMenu).</summary>
        public static readonly (string Popup, (int Id, string Text)[] Items)[] Menu =
        {
            ("&Game", new[]
            {
                (40001, "Exit to &Main"), (40087, "&Save/Load"), (40089, "&Lords"),
                (40090, "&First Circuit"), (40003, "Sell &Out"),
            }),
            ("&Options", new[]
            {
                (40084, "&Combat Variables"), (40011, "Cockpit &Controls"), (40086, "&Movie Playback"),
                (40107, "&Video Options"), (40085, "&Technical Help"),
            }),
            ("&Facilities", new[]
            {
                (40093, "&Newsfeed"), (40094, "&Contracts"), (40095, "&Personnel"), (40096, "&Inventory"),
                (40097, "&Financial"), (40098, "&Repair"), (40099, "&Arms Merchant"), (40100, "&Mech Factory"),
                (40101, "C&ustomization"), (40102, "&Weapons Grouping"), (40103, "&Dropship"),
                (40104, "Duty &Roster"), (40105, "&Launch Mission"), (40106, "Re&tire"),
            }),
        };

        /// <summary>MW2SHELL.DLL.</summary>
        public static byte[] ShellDll()
        {
            var pe = new PeWriter(ShellEndVa);
            // Betty, effects, voice and music at full level, flags 11, words 5..9 on and word 13
            // at 8: the values mw2snd.cfg holds when the player changed nothing.
            int[] sound = new int[21];
            sound[0] = sound[1] = sound[2] = sound[3] = 0x10000;
            sound[4] = 11;
            for (int i = 5; i <= 9; i++) sound[i] = 1;
            sound[13] = 8;
            for (int i = 0; i < sound.Length; i++) pe.Put32(SoundVa + (uint)i * 4, sound[i]);
            // Difficulty switches: area damage to units, landing damage, player heat and radar keys on.
            var difficulty = new byte[23];
            difficulty[2] = difficulty[3] = difficulty[4] = difficulty[9] = 1;
            pe.PutBytes(DifficultyVa, difficulty);
            pe.PutBytes(HighScoreVa, SampleCareerMission.HighScoreTable());
            pe.Put32(LabEquipmentVa, -1);
            pe.AddResource(MenuType, MenuResource, MenuTemplate());
            return pe.ToBytes();
        }

        /// <summary>mercsw.dll: its tables all zero.</summary>
        public static byte[] MercswDll()
        {
            return new PeWriter(MercswEndVa).ToBytes();
        }

        /// <summary>
        /// The menu as an RT_MENU template: a MENUHEADER (version 0, no extra header), then per
        /// popup its flags (0x10 popup, 0x80 on the last) and UTF-16 text, then its items' flags
        /// (0x80 on the last), id and text.
        /// </summary>
        public static byte[] MenuTemplate()
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s, Encoding.Unicode);
            w.Write((ushort)0);
            w.Write((ushort)0);
            for (int p = 0; p < Menu.Length; p++)
            {
                w.Write((ushort)(0x10 | (p == Menu.Length - 1 ? 0x80 : 0)));
                Text(w, Menu[p].Popup);
                var items = Menu[p].Items;
                for (int i = 0; i < items.Length; i++)
                {
                    w.Write((ushort)(i == items.Length - 1 ? 0x80 : 0));
                    w.Write((ushort)items[i].Id);
                    Text(w, items[i].Text);
                }
            }
            w.Flush();
            return s.ToArray();
        }

        static void Text(BinaryWriter w, string text)
        {
            w.Write(Encoding.Unicode.GetBytes(text + "\0"));
        }
    }
}
