using System;
using System.Collections.Generic;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>Repairs a unit mech against its pristine copy: armor, internals,
    /// criticals, their costs, the parts they take, and undo.</summary>
    public sealed class MechRepair
    {
        readonly Career _c;
        readonly ShellTables _t;

        // Set when the repair begins.
        public MechRecord Mech, Pristine, Backup;
        public int Index;
        public Action PartReplaced;
        public readonly List<ItemRecord> TakenWeapons = new List<ItemRecord>();
        public readonly List<ItemRecord> TakenAmmo = new List<ItemRecord>();

        public MechRepair(Career c, ShellTables t) { _c = c; _t = t; }

        /// <summary>
        /// Ten points cost 6250 for armor and 2000 for internals.
        /// </summary>
        public static int ArmorCost(int points) => points * 625;
        public static int InternalCost(int points) => points * 200;

        // The section being repaired.
        public int Section => Mech.I32(868);

        // Opens on the player's mech, or on the first unit mech when the player has
        // none. The pristine copy is matched by MechId.
        public void Open()
        {
            Mech = null;
            foreach (PilotRecord p in _c.UnitPilots)
                if (p.Player) { Mech = _c.UnitMechs.Find(m => m.PilotId == p.Id); break; }
            Index = Mech != null ? _c.UnitMechs.IndexOf(Mech) : -1;
            // UnitMechs must not be empty here.
            if (Mech == null) { Mech = _c.UnitMechs[0]; Index = 0; }
            // Byte 2508 is the touched flag. Touched sets it, and paying clears it.
            Mech.Data[2508] = 0;  // not yet touched
            Pristine = _c.UnitCopies.Find(m => m.MechId == Mech.MechId);
            // The snapshot that Pending and Undo measure against.
            Backup = Mech.Clone();
        }

        // Wraps around the unit's mechs.
        public void Cycle(int step)
        {
            int count = _c.UnitMechs.Count;
            // Wraps only at the ends. With three mechs, 2 + 1 gives 0 and 0 - 1 gives 2, and a
            // longer step past an end lands on the first or last mech.
            Index += step;
            if (Index >= count) Index = 0;
            if (Index < 0) Index = count - 1;
            // Parts taken for the mech being left stay with it.
            TakenWeapons.Clear(); TakenAmmo.Clear();
            Mech = _c.UnitMechs[Index];
            Pristine = _c.UnitCopies.Find(m => m.MechId == Mech.MechId);
            Backup = Mech.Clone();
        }

        // Armor, internals and criticals of every section. A critical that cannot
        // be replaced adds nothing.
        public int Cost(MechRecord m, MechRecord pristine, bool dryRun)
        {
            if (pristine == null) return 0;
            int cost = 0;
            // Byte 2509 stays 1 only while no critical slot differs, repairable or not. It is
            // written even on a dry run.
            m.Data[2509] = 1;
            for (int s = 0; s < 8; s++)
            {
                cost += Armor(m, pristine, s, dryRun) + Internal(m, pristine, s, dryRun);
                for (int j = 0; j < 12; j++)
                    if (m.Crit(s, j) != pristine.Crit(s, j))
                    {
                        int price = Critical(s, j, dryRun, m, pristine);
                        m.Data[2509] = 0;
                        // -1, no part held, adds nothing.
                        if (price > 0) cost += price;
                    }
            }
            return cost;
        }

        // Front and rear armor of one section.
        public int Armor(MechRecord m, MechRecord pristine, int s, bool dryRun)
        {
            // Section blocks of 18 bytes from 2272: internal at +0, front and rear armor at +8 and
            // +12.
            int o = 2272 + s * 18;
            // More armor than pristine gives a negative cost, and a real run sets it back to
            // pristine.
            int armor = pristine.I32(o + 8) - m.I32(o + 8) + pristine.I32(o + 12) - m.I32(o + 12);
            int cost = ArmorCost(armor);
            if (!dryRun)
            {
                m.SetI32(o + 8, pristine.I32(o + 8));
                m.SetI32(o + 12, pristine.I32(o + 12));
                if (armor > 0) Touched(m);
            }
            return cost;
        }

        // The internal structure of one section.
        public int Internal(MechRecord m, MechRecord pristine, int s, bool dryRun)
        {
            int o = 2272 + s * 18;
            int points = pristine.I32(o) - m.I32(o);
            int cost = InternalCost(points);
            if (!dryRun)
            {
                m.SetI32(o, pristine.I32(o));
                if (points > 0) Touched(m);
            }
            return cost;
        }

        void Touched(MechRecord m)
        {
            m.Data[2508] = 1;
            _c.Started = true;
        }

        // One critical slot gets its pristine item back and the part is taken from
        // the unit. Ammo of the same weapon counts as intact. -1 when no part is held.
        public int Critical(int s, int j, bool dryRun, MechRecord m, MechRecord pristine)
        {
            int pc = pristine.Crit(s, j), mc = m.Crit(s, j);
            // A blank pristine slot, or one already matching, costs nothing.
            if (pc < 0 || pc == mc) return 0;
            int pk = Campaign.ItemKind(pc), mk = Campaign.ItemKind(mc);
            if (mk == pk && pk == 1 && Career.ItemIndex(pk, pc, _t) == Career.ItemIndex(mk, mc, _t))
                return 0;

            // Nothing changes when no part is held.
            if (!Replacement(pc, false, out int price)) return -1;
            if (!dryRun)
            {
                m.SetCrit(s, j, pc);
                Touched(m);
                // Kind 2 items get only this slot back here.
                if (pk != 2)
                {
                    CopyItem(m, pristine, s, j, pc);
                    Touched(m);
                }
                // Listeners run before the part leaves the unit's stock.
                PartReplaced?.Invoke();
                // This take sets the price returned.
                Replacement(pc, true, out price);
                Touched(m);
            }
            return price;
        }

        /// <summary>Enters the item in the mech's weapon or ammo list, then fills the
        /// other slots the pristine copy holds it in.</summary>
        public void CopyItem(MechRecord m, MechRecord pristine, int section, int slot, int item)
        {
            int kind = Campaign.ItemKind(item);
            // Thirteen 8-byte entries from 752. The item goes into the first blank one.
            if (kind == 0)       // weapons: thirteen entries, blank = -1
            {
                int n = 0;
                while (n < 13 && Mech.I32(752 + n * 8) != -1) n++;
                m.SetI32(752 + n * 8, item);
            }
            else if (kind == 1)  // ammo: twenty-four entries
            {
                // Twenty-four 4-byte entries from 652.
                int n = 0;
                while (n < 24 && Mech.I32(652 + n * 4) != -1) n++;
                m.SetI32(652 + n * 4, item);
            }
            else if (kind == 2)
            {
                // 7800 and 7850 are not spread to other slots.
                if (item == 7800 || item == 7850) return;
            }
            // Every other slot where the pristine copy holds this code gets it too.
            for (int s = 0; s < 8; s++)
                for (int j = 0; j < 12; j++)
                    if (s != section || j != slot)
                        if (pristine.Crit(s, j) == item)
                            m.SetCrit(s, j, item);
        }

        /// <summary>Whether the unit holds the part for an item; with take it is moved
        /// to the taken lists. The price is the item's.</summary>
        public bool Replacement(int item, bool take, out int price)
        {
            price = 0;
            int kind = Campaign.ItemKind(item);
            int x = Career.ItemIndex(kind, item, _t);
            // Weapons and ammo return with price 0. Only kind 2 items carry a price, taken from
            // the item table.
            if (kind == 0)   // weapons
                return Take(_c.UnitWeapons, TakenWeapons,
                    it => it.Index == x && it.Kind == 0 && it.Field16 == 0, take);
            if (kind == 1)   // ammo
                return Take(_c.UnitAmmo, TakenAmmo, it => it.Index == x && it.Kind == 1, take);
            if (kind != 2 || x < 0) return false;
            // Rounded to hundreds: 8050 gives 8000.
            int code = item / 100 * 100;
            int stored = -1;
            if (code == 8000)                                  // heat sink
            {
                int technology = Mech.I32(552);
                // The stored heat sink part is kind 2, index 1 for inner sphere and 2 for
                // technology 1. Other technologies have none.
                if (technology == 0) stored = 1;
                else if (technology == 1) stored = 2;
                else return false;
            }
            else if (code == 8500) stored = 6;                 // jump jet
            // Other kind 2 items need no stored part.
            if (stored >= 0 && !Take(_c.UnitWeapons, TakenWeapons,
                it => it.Kind == 2 && it.Field16 == 0 && it.Index == stored, take))
                return false;

            price = _t.Item(x).Price;
            return true;
        }

        static bool Take(List<ItemRecord> from, List<ItemRecord> to,
            Predicate<ItemRecord> match, bool take)
        {
            ItemRecord n = from.Find(match);
            if (n == null) return false;
            // Kept so that Undo can return it.
            if (take) { Career.RemoveItem(from, n); to.Add(n); }
            return true;
        }

        // What the repairs made since opening, or since the last accept, cost.
        public int Pending()
        {
            // Both are priced against the stock held at the snapshot, taken parts included.
            _c.UnitWeapons.AddRange(TakenWeapons);
            int pending = Cost(Backup, Pristine, true) - Cost(Mech, Pristine, true);
            _c.UnitWeapons.RemoveRange(_c.UnitWeapons.Count - TakenWeapons.Count, TakenWeapons.Count);
            return pending;
        }

        /// <summary>Restores the design and its replaced parts from the copy taken on entry or the last accept.</summary>
        public void Undo()
        {
            _c.UnitWeapons.AddRange(TakenWeapons); TakenWeapons.Clear();
            _c.UnitAmmo.AddRange(TakenAmmo); TakenAmmo.Clear();
            // The first 2515 bytes, including the flags at 2508 and 2509.
            Buffer.BlockCopy(Backup.Data, 0, Mech.Data, 0, 2515);
        }

        /// <summary>All of it.</summary>
        public int RepairAll(bool dryRun) =>
            Cost(Mech, _c.UnitCopies.Find(m => m.MechId == Mech.MechId), dryRun);

        /// <summary>Whether the current section's internals are whole.</summary>
        public bool InternalsDone() => Pristine.I32(2272 + Section * 18) - Mech.I32(2272 + Section * 18) < 1;

        /// <summary>One critical slot of the current section: -3 when the slot is
        /// blank, -2 when intact, -1 when no part is held, otherwise the price.</summary>
        public int RepairCritical(int slot, bool dryRun)
        {
            int section = Section;
            int newItem = Pristine.Crit(section, slot);
            // Only -1 counts as blank here.
            if (newItem == -1) return -3;
            if (newItem == Mech.Crit(section, slot)) return -2;
            if (!Replacement(newItem, false, out int price)) return -1;
            // Even a dry run marks the mech touched when the part has a price.
            if (price > 0) Touched(Mech);
            if (dryRun) return price;
            Mech.SetCrit(section, slot, newItem);
            // Unlike Critical, this also spreads kind 2 items to their other slots.
            CopyItem(Mech, Pristine, section, slot, newItem);
            PartReplaced?.Invoke();
            Replacement(newItem, true, out price);
            if (price > 0) Touched(Mech);
            return price;
        }

        public bool Answer(int answer)
        {
            if (answer == 1) { Undo(); return true; }
            // A negative cost is treated as zero.
            int pending = Math.Max(0, Pending());
            // Too little money leaves everything as it is.
            if (_c.Funds < pending) return false;
            if (pending > 0)
            {
                _c.Funds -= pending;
                // The touched flag is cleared only when something was paid.
                Mech.Data[2508] = 0;
            }
            // Accepted repairs become the new snapshot for Pending and Undo.
            Backup = Mech.Clone();
            TakenWeapons.Clear();
            TakenAmmo.Clear();
            return true;
        }

        /// <summary>The label of a critical slot.</summary>
        public static string CriticalName(int item, ShellTables t)
        {
            // The sign bit is ignored.
            int code = item & int.MaxValue;
            if (code == 0) return "-";
            // Below 7000 the code holds a weapon index and a copy number: 1203 is weapon 12, #3.
            if (code < 7000)
                return string.Format("{0} #{1}", t.WeaponName(code / 100), code % 100);
            if (code < 10000)
            {
                for (int k = 22; k >= 0; k--)
                    if (code / 50 == t.Item(k).Code / 50)
                        return t.Item(k).Name;
                // Codes 9550 to 9559 that are not in the table show as CASE.
                return code / 10 == 955 ? "CASE" : string.Format("BAD CRITICAL {0}", code);
            }
            // 10300 names the ammo of weapon 3.
            return "Ammo (" + t.WeaponName((code - 10000) / 100) + ")";
        }
    }
}
