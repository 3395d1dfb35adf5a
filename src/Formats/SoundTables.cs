/*
 * Holds sample settings and radio line tables read from fixed addresses in mercsw.dll, each
 * address turned into a byte index by PeImage.FileOffset. Load parses the DLL bytes directly. Get
 * instead goes through a TableStore: it hands the store a factory built on Load, checks the format
 * number of the file it gets back, and converts that file with ToTables. AddSampleRecord offers
 * the same record path to code elsewhere in the assembly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// Plain serializable records whose fields match those of SampleInfo and RadioPart,
    /// SoundSampleDef adding the id.
    /// </summary>
    [Serializable] public sealed class SoundSampleDef { public int Id, Priority, Copies, Rate; }
    [Serializable] public sealed class RadioPartDef { public int Sound; public string Text; }
    [Serializable] public sealed class PilotVoiceDef { public List<RadioPartDef> Replies = new List<RadioPartDef>(); }

    /// <summary>
    /// Sound and radio tables read from mercsw.dll.
    /// </summary>
    public sealed class SoundTables
    {
        public struct SampleInfo
        {
            public short Priority;
            public short Copies;   // how many may play at once
            public short Rate;
        }
        public struct RadioPart { public int Sound; public string Text; }

        /// <summary>
        /// Address of 140 consecutive 8-byte sample records.
        /// </summary>
        const uint SampleTableVa = 0x1008B900;
        const int SampleCount = 140;

        public const string TableName = "sound";

        /// <summary>
        /// The computer line for a destroyed gamepiece of the given type, or
        /// -1 for types without one.
        /// </summary>
        public static int DestroyedComputerLine(int gamepieceType)
        {
            switch (gamepieceType)
            {
                case 1: return 21;
                case 2: case 5: case 8: return 23;
                case 3: return 25;
                case 4: return 22;
                default: return -1;
            }
        }

        public readonly Dictionary<int, SampleInfo> Samples = new Dictionary<int, SampleInfo>();
        public RadioPart[] Computer = new RadioPart[0], ComputerState = new RadioPart[0],
            CriticalParts = new RadioPart[0], LancePoints = new RadioPart[0], LanceReplies = new RadioPart[0];
        public RadioPart CriticalHit;
        public RadioPart[][] PilotVoices = new RadioPart[0][];
        public int[] GaitSounds = new int[0];
        /// <summary>
        /// Every record in read order, including duplicates and ids outside 1..1199, while Samples
        /// holds only the records whose ids fall in that range.
        /// </summary>
        public readonly List<(short Id, short Priority, short Copies, short Rate)> SampleRecords =
            new List<(short, short, short, short)>();

        public static SoundTables Get(string gameFolder, TableStore store = null)
        {
            if (store == null) store = TableStore.Default;
            // Extract receives a factory that builds the file from mercsw.dll in gameFolder, and
            // the file it returns is what gets checked and converted below.
            var file = store.Extract(TableName, () => SoundTableFile.From(
                Load(Path.Combine(gameFolder, "mercsw.dll"))));
            // Only format 1 is accepted; any other throws, with the store path in the message.
            if (file.Format != 1)
                throw new InvalidDataException(
                    string.Format(CultureInfo.InvariantCulture,
                        "{0} has format {1}, this build reads ", store.PathFor(TableName), file.Format) +
                    string.Format(CultureInfo.InvariantCulture,
                        "{0}: move it aside (keeping your edits) and run MW2 -> Tables -> Extract missing.",
                        1));
            return file.ToTables();
        }

        /// <summary>
        /// Adds a sample record.  Every record is kept in order in
        /// SampleRecords; a repeated id replaces the earlier entry in Samples.
        /// </summary>
        internal void AddSampleRecord(int id, int priority, int copies, int rate)
        {
            AddSample((short)id, (short)priority, (short)copies, (short)rate);
        }

        void AddSample(short id, short priority, short copies, short rate)
        {
            SampleRecords.Add((id, priority, copies, rate));
            // Ids of 0 or less, or of 1200 and above, are kept only in SampleRecords.
            if (id <= 0 || id >= 1200) return;
            Samples[id] = new SampleInfo { Priority = priority, Copies = copies, Rate = rate };
        }

        public static SoundTables Load(string dllPath)
        {
            var d = File.ReadAllBytes(dllPath);
            var t = new SoundTables();
            // Each record holds four 16-bit fields (id, priority, copies, rate) and the records
            // sit 8 bytes apart.
            int p = PeImage.FileOffset(d, SampleTableVa);
            for (int i = 0; i < SampleCount; i++, p += 8)
                t.AddSample(
                    BitConverter.ToInt16(d, p), BitConverter.ToInt16(d, p + 2),
                    BitConverter.ToInt16(d, p + 4), BitConverter.ToInt16(d, p + 6));
            t.Computer = ReadParts(d, 0x1008CBA0, 39);
            t.ComputerState = ReadParts(d, 0x1008CB78, 3);
            t.CriticalHit = ReadParts(d, 0x1008CC24, 1)[0];
            t.CriticalParts = ReadParts(d, 0x1008CD78, 38);
            t.LancePoints = ReadParts(d, 0x1008CA70, 3);
            t.LanceReplies = ReadParts(d, 0x1008CA98, 11);
            t.PilotVoices = new RadioPart[33][];
            for (int i = 0; i < t.PilotVoices.Length; i++)
                t.PilotVoices[i] = ReadParts(d, BitConverter.ToUInt32(d, PeImage.FileOffset(d, (uint)(0x1008C9C0 + i * 4))), 8);
            t.GaitSounds = new int[16];
            int g = PeImage.FileOffset(d, 0x10090618);
            // 16 gait sound values stored as 32-bit integers.
            for (int i = 0; i < 16; i++) t.GaitSounds[i] = BitConverter.ToInt32(d, g + i * 4);
            return t;
        }
        /// <summary>
        /// Each part is a 12-byte record with a 32-bit sound at +0 and a text address at +4, where
        /// 0 gives null text; the other 4 bytes are not read.
        /// </summary>
        static RadioPart[] ReadParts(byte[] d, uint va, int count)
        {
            var r = new RadioPart[count];
            for (int i = 0; i < count; i++)
            {
                int p = PeImage.FileOffset(d, va + (uint)i * 12);
                uint text = BitConverter.ToUInt32(d, p + 4);
                r[i] = new RadioPart { Sound = BitConverter.ToInt32(d, p), Text = text == 0 ? null : CString(d, text) };
            }
            return r;
        }
        /// <summary>
        /// Reads ASCII up to a zero byte or the end of the file.
        /// </summary>
        static string CString(byte[] d, uint va)
        {
            int p = PeImage.FileOffset(d, va), end = p;
            while (end < d.Length && d[end] != 0) end++;
            return Encoding.ASCII.GetString(d, p, end - p);
        }
    }
}
