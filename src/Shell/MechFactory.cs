/*
 * Prices, buys and sells mechs for a career, and builds the text lines the factory screen shows
 * for one mech. Prices come from ShellEconomy at the career's year. Selling moves a mech and its
 * card copy from the unit lists into the market lists and clears their pilot links; buying does
 * the reverse under a fresh MechId. The description lines read fixed offsets of the mech record
 * and walk its 8 sections of Capacity critical slots. CountEquipment totals one equipment code,
 * and WeaponLine groups weapons and ammunition through a shared seen array.
 */
using System.Collections.Generic;
using System.Globalization;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>The factory screen. Mechs bought and sold one piece at a time.</summary>
    public sealed class MechFactory
    {
        // 60% of value when selling, value when buying.
        public const float Sell = 0.6f;
        /// <summary>
        /// Critical slots per section. With the 8 sections this sizes the 96-entry seen array,
        /// which is indexed as section * Capacity + slot.
        /// </summary>
        public const int Capacity = 12;

        readonly Career _c;
        readonly ShellTables _t;

        public MechFactory(Career c, ShellTables t) { _c = c; _t = t; }

        public int Value(MechRecord m) => ShellEconomy.MechPrice(m, _c.Year, _t);
        /// <summary>
        /// The cast truncates toward zero, so a value of 10,001 sells for 6,000 (6000.6 cut).
        /// </summary>
        public int SellPrice(MechRecord m) => (int)(Value(m) * (double)Sell);
        public int BuyPrice(MechRecord m) => (int)(Value(m) * 1.0);

        // Card copies travel with their mechs.
        public void SellMech(MechRecord m)
        {
            // Funds are added without any cap. The same record object moves from UnitMechs to
            // MarketMechs.
            _c.Started = true;
            _c.Funds += SellPrice(m);
            _c.UnitMechs.Remove(m);
            _c.MarketMechs.Add(m);
            // The card copy is matched on MechId, which selling leaves unchanged, so it follows
            // the mech into MarketCopies.
            MechRecord card = _c.UnitCopies.Find(x => x.MechId == m.MechId);
            if (card != null)
            {
                _c.UnitCopies.Remove(card);
                _c.MarketCopies.Add(card);
            }
            // Only the first pilot assigned to the mech is released; the mech and the card lose
            // their pilot link either way.
            PilotRecord p = _c.UnitPilots.Find(x => x.MechId == m.MechId);
            if (p != null) p.MechId = -1;
            m.PilotId = -1;
            if (card != null) card.PilotId = -1;
        }

        public void BuyMech(MechRecord m)
        {
            _c.Started = true;
            // Funds are not checked here and can go below zero; CanAfford is the separate test.
            _c.Funds -= BuyPrice(m);
            _c.MarketMechs.Remove(m);
            // The card must be looked up before MechId is replaced below, because the match uses
            // the market id.
            MechRecord card = _c.MarketCopies.Find(x => x.MechId == m.MechId);
            Career.Renumber(m, _c.UnitMechs);
            m.PilotId = -1;
            // The bought mech and its card share a new id from the career, so they no longer match
            // any market entry.
            m.MechId = _c.NextId();
            if (card != null)
            {
                card.MekName = m.MekName;
                card.PilotId = -1;
                card.MechId = m.MechId;
            }
            _c.UnitMechs.Add(m);
            if (card != null) _c.UnitCopies.Add(card);
        }

        /// <summary>
        /// Compares against Value, which BuyPrice equals.
        /// </summary>
        public bool CanAfford(MechRecord m) => Value(m) <= _c.Funds;

        public MechRecord PlayerMech()
        {
            // Only the first pilot flagged as player is considered. The result is null when that
            // pilot has no mech or when no pilot is flagged.
            foreach (PilotRecord p in _c.UnitPilots)
                if (p.Player)
                    return _c.UnitMechs.Find(m => m.PilotId == p.Id);
            return null;
        }

        // The name from the mech table, or empty when the mech is not listed.
        public string TableName(MechRecord m)
        {
            // A negative index means the table has no entry for the mech's name.
            int i = _t.FindMech(m.MekName, 71);
            return i < 0 ? "" : _t.MechName(i);
        }

        public string ListName(MechRecord m)
        {
            // The record's own name string comes first, and the table name is used only when it is
            // empty. The player tag is matched by reference against PlayerMech.
            string name = m.Str(0x100, 58);
            if (name.Length == 0) name = TableName(m);
            return m == PlayerMech() ? name + " [Plyr]" : name;
        }

        // Tonnages are kept in hundredths of a ton.
        public List<string> Figures(MechRecord m)
        {
            // Formats hundredths with two decimals: 4550 gives 45.50 and 1205 gives 12.05.
            string T(int v) => $"{v / 100}.{v / 10 % 10}{v % 10}";
            var l = new List<string>();
            string name = m.Str(0x100, 58);
            if (name.Length == 0) name = TableName(m);
            // First line: the name, then the figure at 0x204 over the one at 0x200, both in tons.
            l.Add(name + " " + T(m.I32(0x204)) + "/" + T(m.I32(0x200)) + " T");
            // Each stored speed unit shows as 10.8 kph, so 6 gives 64.8, formatted with the
            // invariant culture.
            l.Add(string.Format(CultureInfo.InvariantCulture,
                "walk: {0:0.0} kph run: {1:0.0} kph", m.I32(0x280) * 10.8, m.I32(0x284) * 10.8));

            // The jump jets.
            int ix = CountEquipment(m, 8500);
            l.Add(ix < 1 ? "No Jump Jets" : string.Format("Equipped w/{0} Jump Jets", ix));

            // The internal heat sinks ride on the engine rating.
            l.Add(string.Format("{0} internal engine heat sinks", m.I32(0x210) / 25));

            // The external ones; a double sink takes two slots inner sphere, three otherwise.
            int e1 = CountEquipment(m, 8000);
            // Technology 0 reads the flag at 0x228 to choose a divisor of 2; any other technology
            // with the flag set divides by 3. Six slots give three double sinks or two. An unset
            // flag counts each slot as one single sink.
            bool single = false, dbl = false;
            int n1 = 0, n2 = 0;
            if (e1 > 0)
            {
                if (m.Technology == 0)
                {
                    dbl = m.I32(0x228) != 0;
                    if (dbl) n2 = e1 / 2; else n1 = e1;
                    single = !dbl;
                }
                else if (m.I32(0x228) == 0)
                {
                    single = true;
                    n1 = e1;
                }
                else
                {
                    dbl = true;
                    // Integer division drops leftover slots, so seven slots give 2.
                    n2 = e1 / 3;
                }
            }
            l.Add(single ? string.Format("{0} external single heat sinks", n1)
                : dbl ? string.Format("{0} external double heat sinks", n2)
                : "No external heat sinks");

            l.Add("Armor: " + T(m.I32(0x250)) + " T");

            // The weapons and ammunition come last, one line each.
            var seen = new bool[8 * 12];
            // Each call yields at most one line, so at most sixteen weapon and ammunition lines
            // are listed. The shared seen array stops a slot from being reported twice.
            for (int j = 0; j < 16; j++)
            {
                string w = WeaponLine(m, seen);
                if (w != null) l.Add(w);
            }
            return l;
        }

        /// <summary>
        /// Counts slots whose item is in the same fifty-code class as a table entry carrying
        /// exactly the given code. Slot 8010 counts toward 8000 because both divide to 160. Codes
        /// of 10000 and up are skipped.
        /// </summary>
        int CountEquipment(MechRecord m, int code)
        {
            var t = _t;
            int n = 0;
            for (int s = 0; s < 8; s++)
                for (int j = 0; j < Capacity; j++)
                {
                    int it = m.Crit(s, j);
                    if (it >= 10000) continue;
                    // Items of one class share a code divided by fifty.
                    for (int k = 22; k >= 0; k--)
                        if (it / 50 == t.Item(k).Code / 50 && t.Item(k).Code == code) n++;
                }
            return n;
        }

        /// <summary>One weapon or ammunition line: the first item not yet seen and
        /// the count of the same item in the slots after it.</summary>
        string WeaponLine(MechRecord m, bool[] seen)
        {
            var t = _t;
            for (int s = 0; s < 8; s++)
                for (int j = 0; j < Capacity; j++)
                    if (!seen[s * Capacity + j])
                    {
                        // The first unseen slot is consumed even when it is empty or of kind 2 or
                        // 3, so one call can step over many slots before it returns a line.
                        seen[s * Capacity + j] = true;
                        int it = m.Crit(s, j);
                        if (it < 0) continue;
                        int kind = Campaign.ItemKind(it);
                        if (kind == 3 || kind == 2) continue;

                        // Mark flags every later slot holding the identical code, so an item
                        // spanning several slots is counted once.
                        int idx = Career.ItemIndex(kind, it, t);
                        Mark(m, s, j, it, seen);
                        int count = 0;
                        // Later unseen slots with the same kind and table index add to the count
                        // and are marked with their own spans. One-slot weapons in slots 0 and 3
                        // of a section give count 1, so the line starts with 2.
                        for (int k = s; k < 8; k++)
                            for (int l = k == s ? j : 0; l < Capacity; l++)
                                if (!seen[k * Capacity + l])
                                {
                                    int next = m.Crit(k, l);
                                    if (next < 0) continue;
                                    int nk = Campaign.ItemKind(next);
                                    if (nk == 3 || nk == 2 || Career.ItemIndex(nk, next, t) != idx)
                                        continue;
                                    if (nk != kind) continue;
                                    seen[k * Capacity + l] = true;
                                    count++;
                                    Mark(m, k, l, next, seen);
                                }
                        // Kind 0 lines carry the translated weapon name. Anything else is read as
                        // ammunition, one ton per group, so a count of 2 gives "3 tons ... Ammo".
                        if (kind == 0) return string.Format("{0} {1}", count + 1, ShellFont.Tr(t.WeaponName(idx)));
                        return count + 1 == 1
                            ? "1 ton " + t.WeaponName(idx) + " Ammo"
                            : string.Format("{0} tons {1} Ammo", count + 1, t.WeaponName(idx));
                    }
            // Null once every slot has been seen.
            return null;
        }

        // The further slots an item spans count as seen.
        static void Mark(MechRecord m, int section, int slot, int code, bool[] seen)
        {
            // Starts after the given slot and runs through every later section, not only the same
            // one.
            for (int k = section; k < 8; k++)
                for (int l = k == section ? slot + 1 : 0; l < Capacity; l++)
                    if (m.Crit(k, l) == code) seen[k * Capacity + l] = true;
        }
    }
}
