/*
 * Converts the game's in-memory sound tables to and from a plain serializable form built of lists
 * and small def objects. From copies a SoundTables into a new file object, and ToTables builds a
 * fresh SoundTables back from it. The Def/Defs and Part/Parts helpers do the radio-part
 * conversion, one helper pair for each direction. The two methods mirror each other field by
 * field, so a field added to one needs the matching line in the other.
 */
using System;
using System.Collections.Generic;

namespace MW2.Formats {

    // The sound tables the game plays by: samples and the radio chatter.
    [Serializable]
    public sealed class SoundTableFile {
        /// <summary>
        /// Starts at CurrentFormat, so a file built by From is stamped with the current format
        /// number.
        /// </summary>
        public int Format = CurrentFormat;
        public const int CurrentFormat = 1;

        public List<SoundSampleDef> Samples = new List<SoundSampleDef>();
        public List<RadioPartDef> Computer = new List<RadioPartDef>();
        public List<RadioPartDef> ComputerState = new List<RadioPartDef>();
        public RadioPartDef CriticalHit = new RadioPartDef();
        public List<RadioPartDef> CriticalParts = new List<RadioPartDef>();
        public List<RadioPartDef> LancePoints = new List<RadioPartDef>();
        public List<RadioPartDef> LanceReplies = new List<RadioPartDef>();
        public List<PilotVoiceDef> PilotVoices = new List<PilotVoiceDef>();
        public int[] GaitSounds = new int[16];

        /// <summary>
        /// A null Text becomes an empty string here, and Part turns an empty string back into null.
        /// Null and empty text therefore both come back as null after a round trip.
        /// </summary>
        static RadioPartDef Def(SoundTables.RadioPart p)
            => new RadioPartDef { Sound = p.Sound, Text = p.Text ?? "" };

        static List<RadioPartDef> Defs(SoundTables.RadioPart[] parts) {
            var l = new List<RadioPartDef>();
            foreach (var p in parts) l.Add(Def(p));
            return l;
        }

        static readonly Converter<RadioPartDef, SoundTables.RadioPart> Part =
            p => new SoundTables.RadioPart
                     { Sound = p.Sound, Text = string.IsNullOrEmpty(p.Text) ? null : p.Text };

        static SoundTables.RadioPart[] Parts(List<RadioPartDef> defs)
            => defs.ConvertAll(Part).ToArray();

        public static SoundTableFile From(SoundTables t) {
            var f = new SoundTableFile();
            // Each sample record's four items map in order to Id, Priority, Copies and Rate;
            // ToTables passes them back to AddSampleRecord in that same order.
            foreach (var s in t.SampleRecords)
                f.Samples.Add(new SoundSampleDef
                    { Id = s.Item1, Priority = s.Item2, Copies = s.Item3, Rate = s.Item4 });
            f.Computer = Defs(t.Computer);
            f.ComputerState = Defs(t.ComputerState);
            f.CriticalHit = Def(t.CriticalHit);
            f.CriticalParts = Defs(t.CriticalParts);
            f.LancePoints = Defs(t.LancePoints);
            f.LanceReplies = Defs(t.LanceReplies);
            // Each voice's reply array is wrapped in its own PilotVoiceDef, so the file holds a
            // list of objects rather than a list of arrays.
            foreach (var v in t.PilotVoices) f.PilotVoices.Add(
                new PilotVoiceDef { Replies = Defs(v) });
            // Cloned here and again in ToTables, so the file and the tables never share one array
            // and editing one leaves the other unchanged.
            f.GaitSounds = (int[])t.GaitSounds.Clone();
            return f;
        }

        public SoundTables ToTables() {
            var t = new SoundTables();
            foreach (var s in Samples) t.AddSampleRecord(s.Id, s.Priority, s.Copies, s.Rate);
            t.Computer = Parts(Computer);
            t.ComputerState = Parts(ComputerState);
            t.CriticalHit = Part(CriticalHit);
            t.CriticalParts = Parts(CriticalParts);
            t.LancePoints = Parts(LancePoints);
            t.LanceReplies = Parts(LanceReplies);
            t.PilotVoices = PilotVoices.ConvertAll(v => Parts(v.Replies)).ToArray();
            t.GaitSounds = (int[])GaitSounds.Clone();
            return t;
        }
    }
}
