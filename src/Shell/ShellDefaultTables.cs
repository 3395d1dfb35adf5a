/*
 * Extracts the shell's default data from MW2SHELL.DLL into a serializable table and turns parts of
 * it back into byte blocks. Get hands Load to a TableStore as the way to build the table, then
 * refuses a stored table whose Format is not CurrentFormat. Load maps each fixed virtual address
 * to a file offset through PeImage.FileOffset and reads, in order, the high score lines, the sound
 * words, the difficulty bytes, the credit string pointers and the popups of menu resource 104.
 * HighScoreBlock, SoundBlock and DifficultyBlock write those fields back in the layouts Load
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>The shell default tables read from MW2SHELL.DLL: up to ten
    /// high score lines (69 bytes each), the 21 sound option words, the 23
    /// difficulty values, the 542 credit lines and the popups of menu
    /// resource 104.</summary>
    [Serializable]
    public sealed class ShellDefaultTables
    {
        public const string TableName = "shell-defaults";
        /// <summary>
        /// The block holds a 4-byte count and room for ten 69-byte lines (4 + 10 * 69 = 694); lines
        /// past the tenth are dropped, and unused lines stay zero.
        /// </summary>
        public byte[] HighScoreBlock()
        {
            var b = new byte[694];
            Buffer.BlockCopy(BitConverter.GetBytes(HighScores.Count), 0, b, 0, 4);
            for (int l = 0; l < HighScores.Count && l < 10; l++)
            {
                int o = 4 + l * 69;
                // A name longer than 32 bytes is cut at 32 with no terminator, while a shorter one
                // is padded by the zeros of the new array; Encoding.ASCII turns non-ASCII
                // characters into '?'.
                var pilot = Encoding.ASCII.GetBytes(HighScores[l].Pilot ?? "");
                var unit = Encoding.ASCII.GetBytes(HighScores[l].Unit ?? "");
                Buffer.BlockCopy(pilot, 0, b, o, Math.Min(pilot.Length, 32));
                Buffer.BlockCopy(unit, 0, b, o + 32, Math.Min(unit.Length, 32));
                Buffer.BlockCopy(BitConverter.GetBytes(HighScores[l].Score), 0, b, o + 64, 4);
                // Only the low byte of NewRecord is kept.
                b[o + 68] = (byte)HighScores[l].NewRecord;
            }
            return b;
        }
        /// <summary>
        /// Produces 84 bytes, each of the 21 words at index * 4, in BitConverter's byte order.
        /// </summary>
        public byte[] SoundBlock()
        {
            var b = new byte[21 * 4];
            for (int s = 0; s < 21; s++)
                Buffer.BlockCopy(BitConverter.GetBytes(SoundWords[s]), 0, b, s * 4, 4);
            return b;
        }
        /// <summary>
        /// Each value is truncated to one byte, so 300 would be written as 44.
        /// </summary>
        public byte[] DifficultyBlock()
        {
            var b = new byte[23];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)DifficultyBytes[i];
            return b;
        }

        /// <summary>
        /// A table stored with a different format number raises InvalidDataException naming the
        /// stored file, rather than being returned.
        /// </summary>
        public static ShellDefaultTables Get(string gameFolder, TableStore store = null)
        {
            store = store ?? TableStore.Default;
            var t = store.Extract(TableName, () => Load(Path.Combine(gameFolder, "MW2SHELL.DLL")));
            if (t.Format != CurrentFormat) throw new InvalidDataException(
                $"{store.PathFor(TableName)} has format {t.Format}, this build reads {CurrentFormat}: " +
                "move it aside (keeping your edits) and run MW2 -> Tables -> Extract missing.");
            return t;
        }

        /// <summary>Reads the tables from MW2SHELL.DLL and parses the popups
        /// of menu resource 104.</summary>
        public static ShellDefaultTables Load(string shellDll)
        {
            byte[] d = File.ReadAllBytes(shellDll);
            int Off(uint va) { return PeImage.FileOffset(d, va); }
            // Reads a zero-terminated ASCII string at file offset p, stopping at the terminator,
            // after max bytes or at the end of the data; a 32-byte field with no zero yields all
            // 32 characters.
            string At(int p, int max)
            {
                int e = p;
                while (e < p + max && e < d.Length && d[e] != 0) e++;
                return Encoding.ASCII.GetString(d, p, e - p);
            }
            var t = new ShellDefaultTables();
            int hs = Off(HighScoreVa);
            // The stored count is read but at most ten lines are parsed, and a count of zero or
            // less parses none.
            int n = BitConverter.ToInt32(d, hs);
            for (int l = 0; l < n && l < 10; l++)
            {
                int o = hs + 4 + l * 69;
                t.HighScores.Add(new HighScoreDef
                {
                    Pilot = At(o, 32), Unit = At(o + 32, 32),
                    Score = BitConverter.ToInt32(d, o + 64), NewRecord = d[o + 68],
                });
            }
            // The sound words and difficulty bytes are consecutive values starting at the file
            // offsets of SoundVa and DifficultyVa.
            for (int w = 0; w < 21; w++) t.SoundWords[w] = BitConverter.ToInt32(d, Off(SoundVa) + w * 4);
            for (int i = 0; i < 23; i++) t.DifficultyBytes[i] = d[Off(DifficultyVa) + i];
            // Each credit entry is a 4-byte pointer; a zero pointer, or one PeImage.IsZeroFill
            // reports, becomes an empty line, so Credits keeps one entry per pointer and its
            // indexes match the pointer table.
            for (uint l = 0; l < CreditLines; l++)
            {
                uint p = (uint)BitConverter.ToInt32(d, Off(CreditVa + l * 4));
                // d.Length only bounds the read, so the string ends at its terminator or at the
                // end of the data.
                t.Credits.Add(p == 0 || PeImage.IsZeroFill(d, p) ? "" : At(Off(p), d.Length));
            }
            // Resource type 4 is the Windows menu resource type; each parsed popup and item is
            // copied into the table's own serializable definitions.
            foreach (var p in ShellMenu.Parse(PeImage.Resource(d, 4, MenuResource)).Popups)
            {
                var pop = new MenuPopupDef { Text = p.Text, Grayed = p.Grayed };
                foreach (var it in p.Items)
                    pop.Items.Add(new MenuItemDef { Id = it.Id, Text = it.Text, Grayed = it.Grayed });
                t.Menu.Add(pop);
            }
            return t;
        }
        /// <summary>
        /// Stored with the table, so Get can compare it against CurrentFormat.
        /// </summary>
        public int Format = CurrentFormat;
        public List<HighScoreDef> HighScores = new List<HighScoreDef>();
        public int[] SoundWords = new int[21];
        /// <summary>
        /// Each entry is read from a single byte of the DLL but held as an int.
        /// </summary>
        public int[] DifficultyBytes = new int[23];
        public List<string> Credits = new List<string>();
        /// <summary>The popups of menu resource 104.</summary>
        public List<MenuPopupDef> Menu = new List<MenuPopupDef>();

        /// <summary>
        /// Changing this number makes Get reject every stored table written with the old one.
        /// </summary>
        public const int CurrentFormat = 1;
        /// <summary>The high score block: count, then per entry pilot[32],
        /// unit[32], score int32, new-record byte.</summary>
        public const uint HighScoreVa = 0x100A51C8;
        public const uint SoundVa = 0x100A4300;
        public const uint DifficultyVa = 0x100A4358;
        public const uint CreditVa = 0x1009CA88;
        /// <summary>
        /// The number of 4-byte pointers read from CreditVa.
        /// </summary>
        public const int CreditLines = 542;
        public const int MenuResource = 104;
    }
}
