using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Formats
{
    /// <summary>
    /// The chassis list from the MTAB/MECH entry: a record count, then 46-byte records from 4 with
    /// code[3] at 3, model[9] at 7, name[25] at 16, tonnage at 41 and tech at 45.
    /// Each chassis lists the variants that have a MEK entry.
    /// </summary>
    public sealed class NetMechTable
    {
        public struct Chassis
        {
            public string Code, Model, Name;
            public int Tons, Tech;
            public List<int> Variants;
        }

        public readonly List<Chassis> Items = new List<Chassis>();

        public NetMechTable(PrjArchive prj)
        {
            byte[] m = prj.Read("MTAB", "MECH");
            // The count at 0 is taken as given. Record i starts at 4 + 46 * i, so record 2 starts
            // at 96.
            int n = BitConverter.ToInt32(m, 0);
            for (int i = 0; i < n; i++)
            {
                int o = 4 + (i * 46);
                var c = new Chassis
                {
                    Code = Text(m, o + 3, 3),
                    Model = Text(m, o + 7, 9),
                    Name = Text(m, o + 16, 25),
                    Tons = m[o + 41],
                    Tech = m[o + 45],
                    Variants = new List<int>(),
                };
                // Variants 0..99 that have a MEK entry.
                for (int v = 0; v < 100; v++)
                {
                    // Probes 100 MEK names per chassis. Code ABC with variant 7 asks for ABC07STD.
                    // Gaps in the numbering are simply left out of the list.
                    if (prj.TryFind("MEK", Mek(c.Code, v), out _))
                    {
                        c.Variants.Add(v);
                    }
                }
                Items.Add(c);
            }
        }

        public static string Mek(string code, int variant)
        {
            // The variant takes at least two digits: 7 gives "07", and 100 or more gives three
            // digits.
            return string.Format("{0}{1:00}STD", code, variant);
        }

        public int Find(string model)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                // Matches ignoring case. Returns -1 when no chassis has that model.
                if (string.Equals(Items[i].Model, model, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static string Text(byte[] b, int at, int max)
        {
            int n = 0;
            // Stops at the first zero or after max bytes, so a full field needs no terminator.
            while (n < max && b[at + n] != 0)
            {
                n++;
            }
            return Encoding.ASCII.GetString(b, at, n);
        }
    }
}
