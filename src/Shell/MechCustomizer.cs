/*
 * Mech lab editor that works on a live MechRecord and a Backup clone taken when the mech enters
 * the bay. It edits the record's critical slots and raw data fields, and prices the difference
 * between the two with Cost. Open or OpenLab must run first to set Mech, Backup and Current, and
 * Close merges the split stock back. Add and Remove move items between the mech's criticals and
 * the ArmsDealer bins, logging the records in Taken and Removed so that Undo can hand them back.
 * Add snapshots chosen byte ranges first so that a failed placement can be rolled back. In
 * campaign mode (Mode 1) items come from and return to stock, and Commit charges funds.
 */
namespace MW2.Shell;

using System;
using System.Collections.Generic;

/// <summary>Mech lab: cycle the unit's mechs, fit weapons, ammo,
/// equipment, armor and the engine, and store a copy of the finished
/// design.</summary>
public sealed class MechCustomizer
{
    /// <summary>
    /// Dealer built from the career; Split spreads its items over the per-tab bins (Missiles,
    /// Energy, Projectiles, Equipment, Ammo) and Merge joins them again on Close.
    /// </summary>
    public readonly ArmsDealer Stock;
    /// <summary>
    /// Mech is edited in place. Backup is a clone retaken by Open, OpenLab and Cycle; Undo copies
    /// it back and Cost compares against it.
    /// </summary>
    public MechRecord Mech, Backup;
    /// <summary>
    /// Index points into the career's UnitMechs. Tab picks the bin in ShowTab: 2 to 5 pick the item
    /// tabs and any other value picks ammo.
    /// </summary>
    public int Index, Tab;
    /// <summary>
    /// Bin of the shown tab; Add, PlaceAndTake and Rows dereference it with !, so Open or OpenLab
    /// must have set it.
    /// </summary>
    public ShellCollection? Current;
    /// <summary>
    /// Taken holds stock records placed on the mech; Removed holds records created when items come
    /// off. Undo returns the first and withdraws the second; only ForgetItems and Close empty them.
    /// </summary>
    public readonly List<ItemRecord> Taken = new(), Removed = new();
    /// <summary>
    /// Assigning is true from StartAssigning until FinishAssigning, while armor-kind criticals are
    /// placed one at a time. It blocks Add of equipment 0, 7, 8 and 9 and changes what
    /// RemoveArmorKind does.
    /// </summary>
    public bool Assigning, ArmorPanel, EnginePanel;
    /// <summary>
    /// AssignCode is the critical code being placed (9000 or 9500 when set by Add); AssignLeft is
    /// how many criticals are still to place.
    /// </summary>
    public int AssignCode, AssignLeft;
    /// <summary>
    /// Message sink; the default discards every message.
    /// </summary>
    public Action<string> Say = _ => { };
    private readonly Career _c;
    private readonly ShellTables _t;
    /// <summary>
    /// Holds 284 bytes, the sum of the Saved sizes (4+4+100+112+12+12+12+8+20).
    /// </summary>
    private readonly byte[] _saved = new byte[284];
    /// <summary>
    /// Regions of Mech.Data as (offset, size), packed back to back into _saved in this order. The
    /// region at 652 therefore starts at byte 8 and the region at 752 at byte 108, which
    /// RestoreBinsAndWeapons relies on.
    /// </summary>
    private static readonly (int At, int Size)[] Saved =
        { (2416, 4), (624, 4), (652, 100), (752, 112), (640, 12),
          (564, 12), (552, 12), (632, 8), (524, 20) };

    /// <summary>
    /// Current section, read from the int at 868 of the mech. Open keeps it within 0 to 7 because
    /// every Crit(Section, ...) call indexes one of 8 sections.
    /// </summary>
    public int Section => Mech.I32(868);

    public MechCustomizer(Career c, ShellTables t) { _c = c; _t = t; Stock = new ArmsDealer(c); }

    /// <summary>Start on the first mech of the unit, with the stock
    /// split into its tabs.</summary>
    public void Open()
    {
        Index = 0;
        Mech = _c.UnitMechs[0];
        // An out-of-range stored section is reset to 0 before any slot is read.
        if (Section < 0 || Section > 7) Mech.SetI32(868, 0);
        // Refit runs before the clone so that Backup holds the refitted state.
        Mech.Refit(_t);
        Backup = Mech.Clone();
        Stock.Split();
        // Adds two zero-priced equipment records, indices 9 and 0. Close later drops the Kind 2
        // index 0 entries.
        foreach (var g in new[] { 9, 0 })
            Stock.Equipment.Add(new ItemRecord { Index = g, Price = 0, Kind = 2, FieldA = 0, FieldE = 0, Field12 = 0 });
        // The lab always opens on the missile tab.
        Tab = 2;
        Current = Stock.Missiles;
    }

    /// <summary>Work on a design drawn in the lab in place of the
    /// garage: only the weapons of its technology are placeable.</summary>
    public void OpenLab(MechRecord lab)
    {
        Index = 0;
        Mech = lab;
        if (Section < 0 || Section > 7) Mech.SetI32(868, 0);
        Mech.Refit(_t);
        Backup = Mech.Clone();
        // The career's unit weapon and ammo lists are replaced with a catalogue of the lab mech's
        // technology; Close clears them again when Mode is 2.
        _c.UnitWeapons.Clear();
        _c.UnitAmmo.Clear();
        // Any technology other than 0 is treated as 1 when filtering the weapon table.
        int tech = lab.Technology == 0 ? 0 : 1;
        // Every one of the 66 weapon table entries of that technology becomes one zero-priced Kind
        // 0 record.
        for (int w = 0; w < 66; w++)                    // weapons first
        {
            if (_t.Weapon(w).Technology != tech) continue;
            _c.UnitWeapons.Add(new ItemRecord
            { Index = w, Price = 0, Kind = 0, FieldA = -1, FieldE = 3039, Field12 = 100, Field16 = 0 });
        }
        for (int w = 0; w < 66; w++)                    // then their ammo
        {
            // Only weapons with a positive AmmoPrice get an ammo record.
            if (_t.Weapon(w).Technology != tech || _t.Weapon(w).AmmoPrice <= 0) continue;
            _c.UnitAmmo.Add(new ItemRecord
            { Index = w, Price = 0, Kind = 1, FieldA = w, FieldE = 1, Field12 = 3039, Field16 = 100 });
        }
        // Equipment indices 0 to 10 go into the weapons list as Kind 2 records. Split runs after
        // the lists are filled.
        for (int q = 0; q < 11; q++)                    // plain equipment, after the ammo
            _c.UnitWeapons.Add(new ItemRecord { Index = q, Price = 0, Kind = 2, FieldA = 0, FieldE = 0, Field12 = 0, Field16 = 0 });
        Stock.Split();
        Tab = 2;
        Current = Stock.Missiles;
    }

    /// <summary>Leaving: the engine entries added on opening are dropped,
    /// the stock is merged back and lab stocks are cleared.</summary>
    public void Close()
    {
        // Walks the equipment bin by index and drops the Kind 2 index 0 entries that Open added.
        var eq = Stock.Equipment.Items;
        for (int i = 0; i < eq.Count; i++)
            if (eq[i].Kind == 2 && eq[i].Index == 0)
                Stock.Equipment.RemoveSameIndex(eq[i]);
        Stock.Merge();
        // In Mode 2 the catalogue built by OpenLab is discarded.
        if (_c.Mode == 2) { _c.UnitWeapons.Clear(); _c.UnitAmmo.Clear(); }
        Taken.Clear(); Removed.Clear();
    }

    /// <summary>Next/previous mech of the unit.</summary>
    public void Cycle(int step)
    {
        // Wraps at both ends. With 3 mechs, Index 2 with step +1 becomes 0, and Index 0 with step
        // -1 becomes 2.
        Index += step;
        if (Index >= _c.UnitMechs.Count) Index = 0;
        if (Index < 0) Index = _c.UnitMechs.Count - 1;
        Mech = _c.UnitMechs[Index];
        Mech.Refit(_t);
        // Backup is retaken here, so a later Undo reverts only to the state of the mech just
        // entered.
        Backup = Mech.Clone();
    }

    public void ShowTab(int tab)
    {
        Tab = tab;
        // Unlisted tabs, including 6, show the ammo bin.
        Current = tab switch
        {
            2 => Stock.Missiles,
            3 => Stock.Energy,
            4 => Stock.Projectiles,
            5 => Stock.Equipment,
            _ => Stock.Ammo
        };
    }

    /// <summary>Criticals changed between two states (50,000 apiece),
    /// plus engine and armor pricing.</summary>
    public static int Cost(MechRecord m, MechRecord b)
    {
        // Sections are 18-byte blocks from 2272. The ints at +8 and +12 are the front and rear
        // armor that ArmorPoint edits.
        int crits = 0, armor = 0;
        for (int s = 0; s < 8; s++)
        {
            int at = 2272 + s * 18;
            // Only the net change of front plus rear per section counts. For example, front 20→25
            // and rear 10→8 gives |(20−25)+(10−8)| = 3.
            armor += System.Math.Abs(b.I32(at + 8) - m.I32(at + 8) + (b.I32(at + 12) - m.I32(at + 12)));
            // A slot counts as changed when it differs from the backup, except where the backup
            // held -1 and the mech now holds 0.
            for (int s2 = 0; s2 < 12; s2++)
                if (m.Crit(s, s2) != b.Crit(s, s2) && (m.Crit(s, s2) != 0 || b.Crit(s, s2) != -1))
                    crits++;
        }
        // Charged only when the int at 524 changed: I32(512)/100 × I32(528) × (5000 below 10000,
        // else 20000) / 75. For example, 5000, 200 and a standard engine give 50×200×5000/75 =
        // 666666.
        int engine = m.I32(524) != b.I32(524)
            ? m.I32(512) / 100 * m.I32(528) * (m.I32(524) < 10000 ? 5000 : 20000) / 75 : 0;
        // Each changed critical costs 50,000, and MechRepair prices the armor point change.
        return engine + crits * 50000 + MechRepair.ArmorCost(armor);
    }

    public int Price => Cost(Mech, Backup);

    /// <summary>Whether the stored copy of this mech shows damage that
    /// still needs repair.</summary>
    public bool NeedsRepair()
    {
        // The stored copy is matched by MechId; with no copy nothing needs repair.
        var copy = _c.UnitCopies.Find(m => m.MechId == Mech.MechId);
        if (copy == null) return false;
        // Needs repair when MechRepair reports a nonzero cost against the copy and byte 2509 of
        // the mech is not 1.
        return new MechRepair(_c, _t).Cost(Mech, copy, true) != 0 && Mech.Data[2509] != 1;
    }

    /// <summary>Store a copy of the design in place of the previous one,
    /// charging the cost in campaign mode.</summary>
    public void Commit(int cost)
    {
        // At most one stored copy per MechId is kept; the old one is replaced.
        var old = _c.UnitCopies.Find(c => c.MechId == Mech.MechId);
        if (old != null) _c.UnitCopies.Remove(old);
        var copy = Mech.Clone();
        _c.UnitCopies.Add(copy);
        // The int at 2452 is set to 1 on both the live mech and the stored copy.
        Mech.SetI32(2452, 1);
        copy.SetI32(2452, 1);
        // Only campaign mode (Mode 1) charges; the caller supplies the cost, for example Price.
        if (_c.Mode == 1) _c.Funds -= cost;
        _c.Started = true;
        // Byte 2508 is cleared here and by Undo; Add, FinishAssigning and ArmorChanged set it to
        // 1, so it marks edits since then.
        Mech.Data[2508] = 0;
    }

    /// <summary>Forget the items taken and removed so far.</summary>
    public void ForgetItems() { Taken.Clear(); Removed.Clear(); }

    /// <summary>Revert to how the mech slid into the bay, returning
    /// placed and removed items to their stocks.</summary>
    public void Undo()
    {
        // The current section survives the block copy so that the view stays on the same section.
        int section = Mech.I32(868);
        // Only the first 2515 bytes are copied back from the backup.
        System.Buffer.BlockCopy(Backup.Data, 0, Mech.Data, 0, 2515);
        Mech.SetI32(868, section);
        Mech.Data[2508] = 0;
        // Taken weapons and equipment go back through PlaceUnit and ammo into the ammo bin; any
        // other kind is only reported.
        foreach (var it in Taken)
            if (it.Kind == 0 || it.Kind == 2) Stock.PlaceUnit(it);
            else if (it.Kind == 1) Stock.Ammo.Add(it);
            else Say("Unknown item flag#Ok");
        // Removed equipment is withdrawn from the equipment bin only. Removed weapons are
        // withdrawn from the first of the four bins that holds their index.
        foreach (var it in Removed)
            if (it.Kind == 0 || it.Kind == 2)
            {
                foreach (var bin in it.Kind == 2 ? new[] { Stock.Equipment } : new[] { Stock.Projectiles, Stock.Energy, Stock.Missiles, Stock.Equipment })
                    if (bin.FirstOfIndex(it.Index) != null) { bin.RemoveSameIndex(it); break; }
            }
            else if (it.Kind == 1)
            {
                var ammo = Stock.Ammo;
                // RemoveSameIndex is called for the first ammo entry with the index only.
                for (int i = 0; i < ammo.Count; i++)
                    if (ammo[i].Index == it.Index) { ammo.RemoveSameIndex(ammo[i]); break; }
            }
    }

    /// <summary>
    /// Copies each Saved region into _saved at its running offset; Add calls it first so its
    /// failure paths can call Restore.
    /// </summary>
    private void Snapshot()
    {
        int p = 0;
        foreach (var (at, size) in Saved)
        {
            System.Buffer.BlockCopy(Mech.Data, at, _saved, p, size);
            p += size;
        }
    }

    /// <summary>
    /// Writes the _saved bytes back into the same regions in the same order as Snapshot.
    /// </summary>
    private void Restore()
    {
        int p = 0;
        foreach (var (at, size) in Saved)
        {
            System.Buffer.BlockCopy(_saved, p, Mech.Data, at, size);
            p += size;
        }
    }

    /// <summary>Bins and weapons alone.</summary>
    private void RestoreBinsAndWeapons()
    {
        // Bytes 8 to 107 of _saved are the ammo bin region, and bytes 108 to 219 are the weapon
        // entry region.
        System.Buffer.BlockCopy(_saved, 8, Mech.Data, 652, 100);    // I32(652), 25 ints
        System.Buffer.BlockCopy(_saved, 108, Mech.Data, 752, 112);  // I32(752), 28
    }

    /// <summary>Critical code of a stock row: -1 for the heat sink
    /// conversions, 0 when there is none.</summary>
    public static int Code(int index, int kind)
    {
        // A weapon code is its index times 100, leaving the last two digits for NumberWeapon;
        // index 34 gives 3400.
        if (kind == 0) return index * 100;
        // Ammo of index 3 gives (301)×100+10000 = 40100.
        if (kind == 1) return (index * 100 + 1) * 100 + 10000;
        // Equipment codes come from this table. Indices 3 and 4, which Add treats as heat sink
        // upgrade and downgrade, give -1; unlisted indices give 0.
        if (kind == 2) return index switch
        {
            0 => 7850, 1 or 2 => 8000, 3 or 4 => -1, 5 => 9550, 6 => 8500, 10 => 7000, _ => 0,
        };
        return 0;
    }

    /// <summary>Place one item in the current section, taking it from
    /// stock in campaign mode; false when it cannot be placed.</summary>
    public bool Add(int index, int kind)
    {
        // Taken before any change so that each failure path after it can roll back.
        Snapshot();
        int code = Code(index, kind);
        int need = -1;
        // In campaign mode, the current bin must hold a record of this index and kind with Field16
        // 0, except on tab 6.
        if (_c.Mode == 1)
        {
            bool found = false;
            foreach (var it in Current!.Items)
                if (it.Index == index && it.Kind == kind && it.Field16 == 0) found = true;
            if (!found && Tab != 6) return false;
        }
        if (kind == 0)
        {
            // Weapons take their table slot count; NumberWeapon returns 0 when all 14 weapon
            // entries are used.
            need = _t.Weapon(index).Slots;
            code = NumberWeapon(code);
            if (code == 0) return false;
        }
        else if (kind == 1)
        {
            need = 1;
            // AddAmmoBin returns the bin's code, or 0 when no bin can be added.
            code = Mech.AddAmmoBin(code);
            if (code == 0)
            {
                Say("No more ammo may be|placed for this weapon.#Ok");
                Restore();
                return false;
            }
        }
        else if (kind == 2)
        {
            need = _t.Equipment(index).Space;
            switch (index)
            {
                case 0:
                    // Equipment 0 and 9 are refused while assigning and otherwise continue with
                    // codes 7850 and 0.
                    if (Assigning) return false;
                    break;
                case 3:                                 // upgrade heat sinks
                    if (Mech.I32(552) != 0) { Say("Heat sinks do not need to be upgraded#Ok"); return false; }
                    UpgradeHeatSinks();
                    return true;
                case 4:                                 // downgrade heat sinks
                    if (Mech.I32(552) != 1) { Say("Heat sinks do not need to be downgraded#Ok"); return false; }
                    DowngradeHeatSinks();
                    return true;
                case 7: case 8:                         // armor kinds: a count to assign
                    if (Assigning) return false;
                    // The armor kinds need 7 criticals on technology 0 and 14 otherwise. The
                    // criticals are placed later through AssignOne, so this returns only whether
                    // assigning began.
                    AssignLeft = Mech.Technology == 0 ? 7 : 14;
                    AssignCode = index == 7 ? 9500 : 9000;
                    return StartAssigning(AssignCode, AssignLeft);
                case 9:
                    if (Assigning) return false;
                    break;
            }
            // Both sink kinds have code 8000. HeatSinkType switches the int at 552 only when no
            // sink is mounted, and the following check refuses a mismatch.
            if (code == 8000)
            {
                if (index == 1)
                {
                    HeatSinkType(0);
                    if (Mech.I32(552) == 1) { Say("Double heat sinks must first be downgraded.#Ok"); return false; }
                    code = AddHeatSink();
                }
                else if (index == 2)
                {
                    HeatSinkType(1);
                    if (Mech.I32(552) == 0) { Say("Single heat sinks must first be upgraded#Ok"); return false; }
                    code = AddHeatSink();
                    // A double sink takes 2 criticals on technology 0 and 3 otherwise.
                    need = Mech.Technology == 0 ? 2 : 3;
                }
                else return false;
            }
            else if (code == 7000)
            {
                if (HasMasc()) { Say("Mech already contains MASC!#Ok"); return false; }
                // MASC sets the int at 624 to I32(2440)×100 and takes I32(2440) criticals.
                Mech.SetI32(624, Mech.I32(2440) * 100);
                Mech.SetI32(2420, 1);
                need = Mech.I32(2440);
            }
            else if (code == 8500)
            {
                // AddJumpJet returns 0 once the jet count at 648 has reached the value at 640.
                code = AddJumpJet();
                if (code == 0) return false;
            }
            else if (code == 9550)
            {
                if (Mech.Technology == 0) { Say("Clan chassis already contains CASE#Ok"); return false; }
                // The 16-bit word at block offset +16 of the current section gets bit 256 set;
                // RemoveCase clears it with mask 65279.
                int off = 2288 + Section * 18;
                // CASE codes run 9550 to 9559, so a slot whose value divided by 10 is 955 already
                // holds one.
                for (int s = 0; s < 12; s++)            // one case per section
                    if (Mech.Crit(Section, s) / 10 == 955)
                    { Say("CASE already present in this piece#Ok"); return false; }
                    else Mech.SetI16(off, Mech.I16(off) | 256);
                code = AddCase();
            }
        }
        // code − code % 100 strips the item's number to give its group; for example, 8503 gives
        // 8500.
        if (Section >= 0)
        {
            int sec = Section;
            // Jump jets are refused in sections 0, 4 and 5.
            if (code - code % 100 == 8500 && sec is 0 or 4 or 5)
            { Say("Jump Jets may only|be assigned to torso|or leg sections.#Ok"); Restore(); return false; }
            // Groups 3400 and 6500 are accepted only in sections 1, 3, 4 and 5; Place can spill
            // them between paired sections.
            if (code - code % 100 == 3400 && sec is not (1 or 3 or 4 or 5))
            { Say("Arrow IV (C) may only|be assigned to left/right torso|or arm sections.#Ok"); RestoreBinsAndWeapons(); return false; }
            if (code - code % 100 == 6500 && sec is not (1 or 3 or 4 or 5))
            { Say("Arrow IV may only|be assigned to left/right torso|or arm sections|#Ok"); Restore(); return false; }
            if (!PlaceAndTake(sec, code, need))
            {
                Say("Insufficient criticals|for item placement.#Ok");
                Restore();
                return false;
            }
        }
        // Successful placement refits the mech and marks it edited.
        Mech.Refit(_t);
        Mech.Data[2508] = 1;
        return true;
    }

    /// <summary>Number a weapon with the lowest free number of its kind
    /// and enter it in the first free weapon entry.</summary>
    private int NumberWeapon(int code)
    {
        // Numbers start at 1 within the group. With 3401 and 3402 mounted, 3400 becomes 3403.
        int group = code - code % 100;
        int number = Lowest(v => v / 100 == group / 100, v => v % 100);
        // 14 weapon entries of 8 bytes from 752; an entry whose first int is -1 is free, and its
        // second int is set to -1.
        for (int i = 0; i < 14; i++)
            if (Mech.I32(752 + i * 8) == -1)
            {
                Mech.SetI32(752 + i * 8, group + number);
                Mech.SetI32(756 + i * 8, -1);
                return group + number;
            }
        Say("Only 14 Weapons allowed on chassis#Ok");
        return 0;
    }

    /// <summary>The smallest <paramref name="number"/> not used by any
    /// mounted item of the kind.</summary>
    private int Lowest(Func<int, bool> ofKind, Func<int, int> number)
    {
        // Restarts the full scan after every collision, so slot order does not matter. With 8002
        // and 8001 mounted, free goes 1→2→3. It ends because only 96 slots exist.
        int free = 1;
        bool collide = true;
        while (collide)
        {
            collide = false;
            for (int s = 0; s < 8 && !collide; s++)
                for (int c = 0; c < 12; c++)
                {
                    int crit = Mech.Crit(s, c);
                    if (ofKind(crit) && number(crit) == free) { free++; collide = true; break; }
                }
        }
        return free;
    }

    private void HeatSinkType(int type)
    {
        for (int s = 0; s < 8; s++)
            for (int c = 0; c < 12; c++)
                if (Mech.Crit(s, c) / 100 * 100 == 8000) return;    // the kind stays while sinks are mounted
        // Reached only when no critical in the 8000 group is mounted.
        Mech.SetI32(552, type);
    }

    /// <summary>One more sink, named by kind and number.</summary>
    private int AddHeatSink()
    {
        // The int at 556 rises by 100 per sink; Remove and UpgradeHeatSinks lower it by 100 per
        // sink.
        Mech.SetI32(556, Mech.I32(556) + 100);
        Mech.HeatSinks();
        Mech.Totals();
        return 8000 + Lowest(v => v / 100 * 100 == 8000, v => v % 100);
    }

    /// <summary>Whether MASC is mounted anywhere.</summary>
    private bool HasMasc()
    {
        for (int s = 0; s < 8; s++)
            for (int c = 0; c < 12; c++)
                if (Mech.Crit(s, c) / 10 == 700) return true;
        return false;
    }

    /// <summary>One more jump jet while the limit allows, named by
    /// number in its slot.</summary>
    private int AddJumpJet()
    {
        if (Mech.I32(648) >= Mech.I32(640)) return 0;
        Mech.SetI32(648, Mech.I32(648) + 1);
        // Equals 8500 plus the lowest free number; with no jets mounted this gives 8501.
        int code = Lowest(v => v / 100 * 100 == 8500, v => v % 100) - 1 + 8501;
        Mech.Movement();
        Mech.Totals();
        return code;
    }

    /// <summary>One more CASE; clan mechs carry it already.</summary>
    private int AddCase()
    {
        // The int at 2416 is set to 1; it is also the first region Snapshot saves.
        Mech.SetI32(2416, 1);
        if (Mech.Technology == 0) Mech.SetI32(632, 0);
        else if (Mech.Technology == 1)
        {
            // On technology 1 the int at 632 rises by 50 and is capped at 400; on technology 0 it
            // is set to 0.
            Mech.SetI32(632, Mech.I32(632) + 50);
            if (Mech.I32(632) > 400) Mech.SetI32(632, 400);
        }
        Mech.Totals();
        // CASE is numbered in its last digit, for example 9551 then 9552, so no more than 9
        // numbers fit.
        return 9550 + Lowest(v => v / 10 * 10 == 9550, v => v % 10);
    }

    /// <summary>Place it in the section and take the item out of the
    /// shell's stock list.</summary>
    private bool PlaceAndTake(int section, int code, int crits)
    {
        // Codes 0 and -1 from Code mean nothing placeable.
        if (code < 1) return false;
        if (!Place(section, code, crits)) return false;
        // Outside campaign mode the placement is free and no stock record moves.
        if (_c.Mode != 1) return true;
        int kind = MW2.Formats.Campaign.ItemKind(code);
        int index = Career.ItemIndex(kind, code, _t);
        if (kind == 0)
        {
            // The weapon record must come from the current tab with Field16 0, as Add checked.
            var it = Current!.Items.Find(x => x.Field16 == 0 && x.Index == index && x.Kind == 0);
            if (it != null) { Current.RemoveRecord(it); it.Kind = 0; Taken.Add(it); }
        }
        else if (kind == 1)
        {
            var it = Stock.Ammo.FirstOfIndex(index);
            if (it != null) { Stock.Ammo.RemoveSameIndex(it); it.Kind = 1; Taken.Add(it); }
        }
        else if (kind == 2)
        {
            // Equipment is matched by its table code to a stock index. Sinks map to index 1 or 2
            // by the int at 552, jump jets to 6, CASE to 5 and MASC to 10.
            int code2 = _t.Item(index).Code;
            foreach (var it in Stock.Equipment.Items)
                if (code2 == 8000 && it.Index == (Mech.I32(552) == 0 ? 1 : 2) || code2 == 8500 && it.Index == 6 || code2 == 9550 && it.Index == 5)
                { Current!.RemoveRecord(it); Taken.Add(it); break; }
                else if (code2 == 7000 && it.Index == 10) { Stock.Equipment.RemoveSameIndex(it); Taken.Add(it); break; }
        }
        return true;
    }

    /// <summary>Fill free criticals of the item down the section; Arrow IV
    /// spills over between a side torso and its arm.</summary>
    private bool Place(int section, int code, int crits)
    {
        if (code < 1) return false;
        // Slots holding 7251 to 7699 in the stored copy stay unused even when free on the live
        // mech.
        var copy = _c.UnitCopies.Find(m => m.MechId == Mech.MechId);
        // Fills free slots from slot 0 upward until the count is met.
        for (int s = 0; crits != 0 && s < 12; s++)
            if (Mech.Crit(section, s) == 0)
                if (copy == null || copy.Crit(section, s) < 7251 || copy.Crit(section, s) > 7699)
                { Mech.SetCrit(section, s, code); crits--; }
        if ((code - code % 100 == 3400 || code - code % 100 == 6500) && crits != 0)
        {
            // Side torso and arm pairs are 3 with 5 and 1 with 4; other sections pair with
            // themselves.
            int other = section switch { 3 => 5, 5 => 3, 1 => 4, 4 => 1, _ => section };
            for (int s = 0; crits != 0 && s < 12; s++)
                if (Mech.Crit(other, s) == 0)
                { Mech.SetCrit(other, s, code); crits--; }
            if (crits != 0)             // neither section had room: undo
            {
                // Clears every slot of this code in both sections, including slots filled by this
                // call.
                for (int s = 0; s < 12; s++)
                {
                    if (Mech.Crit(section, s) == code) Mech.SetCrit(section, s, 0);
                    if (Mech.Crit(other, s) == code) Mech.SetCrit(other, s, 0);
                }
                return false;
            }
        }
        else if (crits != 0)
        {
            // A partial fit is taken back entirely. For example, 3 criticals with 2 free fills
            // both, then clears them and fails.
            for (int s = 0; s < 12; s++)
                if (Mech.Crit(section, s) == code) Mech.SetCrit(section, s, 0);
            return false;
        }
        return true;
    }

    private void UpgradeHeatSinks()
    {
        int count = 0;
        for (int s = 0; s < 8; s++)
            for (int c = 0; c < 12; c++)
                if (Mech.Crit(s, c) / 100 == 80) { count++; Mech.SetCrit(s, c, 0); }
        // free = I32(528)/25, less 10, or 0 when that quotient is below 11. With 300 and 5 sinks,
        // free is 2, so the int at 556 drops three times by 100.
        int free = Mech.I32(528) / 25;
        free = free < 11 ? 0 : free - 10;
        for (int i = 0; i < count - free; i++)
            Mech.SetI32(556, Mech.I32(556) - 100);
        // Each removed sink becomes a double-sink (index 2) stock record at its table price and is
        // logged in Removed for Undo.
        for (int i = 0; i < count; i++)
        {
            var it = new ItemRecord { Index = 2, Kind = 2, FieldA = -1, FieldE = -1, Field12 = -1, Field16 = 0 };
            it.Price = _t.Item(it.Index).Price;
            Stock.Equipment.Add(it);
            Removed.Add(it);
        }
        Mech.HeatSinks();
        Mech.Totals();
        Mech.SetI32(552, 1);
        // With no sinks mounted, only the chassis type changes.
        Say(count < 1 ? "Chassis has been modified to accept|double heat sinks#Ok" : "Upgraded heat sinks have been placed in inventory#Ok");
    }

    private void DowngradeHeatSinks()
    {
        for (int s = 0; s < 8; s++)
            for (int c = 0; c < 12; c++)
            {
                int crit = Mech.Crit(s, c);
                // For each sink slot, other slots with the same sink number are cleared. A sink
                // filling three slots keeps only its first, because later scans meet 0.
                if (crit / 100 == 80)
                    for (int s2 = 0; s2 < 8; s2++)
                        for (int c2 = 0; c2 < 12; c2++)
                            if (s != s2 || c != c2)
                                if (Mech.Crit(s2, c2) / 100 == 80 && crit % 100 == Mech.Crit(s2, c2) % 100)
                                    Mech.SetCrit(s2, c2, 0);
            }
        Say("Chassis has been modified to accept|single heat sinks#Ok");
        Mech.SetI32(552, 0);
    }

    /// <summary>Begin assigning <paramref name="n"/> criticals of the
    /// code, when that many are free on the mech.</summary>
    public bool StartAssigning(int code, int n)
    {
        // Counts free slots over all 8 sections, not just the current one, since AssignOne can be
        // used after changing Section.
        if (code < 0 || n < 0) return false;
        int left = 0;
        for (int s = 0; s < 8; s++)
            for (int c = 0; c < 12; c++)
                if (Mech.Crit(s, c) == 0) left++;
        if (left < n) { Say("Not enough free criticals on mech#Ok"); return false; }
        // Both panel flags are turned off while assigning.
        ArmorPanel = EnginePanel = false;
        Assigning = true;
        return true;
    }

    public bool AssignOne()
    {
        // Fills the first free slot of the current section; a full section leaves AssignLeft
        // unchanged.
        if (AssignLeft <= 0) return false;
        for (int c = 0; c < 12; c++)
            if (Mech.Crit(Section, c) == 0)
            {
                Mech.SetCrit(Section, c, AssignCode);
                AssignLeft--;
                return true;
            }
        Say("Insufficient criticals|for item placement.#Ok");
        return false;
    }

    public void FinishAssigning()
    {
        Mech.Data[2508] = 1;
        // The int at 576 or 588 records that the kind is fitted; RemoveArmorKind resets it.
        if (AssignCode == 9000) Mech.SetI32(576, 1);
        else if (AssignCode == 9500) Mech.SetI32(588, 1);
        if (_c.Mode == 1)
        {
            // Mirrors Add's mapping of equipment 8 to code 9000 and equipment 7 to code 9500; one
            // stock record moves to Taken.
            int index = AssignCode == 9000 ? 8 : 7;
            var eq = Stock.Equipment.Items;
            for (int i = 0; i < eq.Count; i++)
                if (eq[i].Kind == 2 && eq[i].Index == index)
                {
                    var it = eq[i];
                    Stock.Equipment.RemoveSameIndex(it);
                    Taken.Add(it);
                    break;
                }
        }
        Assigning = false;
        Mech.Refit(_t);
    }

    public void RemoveSlot(int slot)
    {
        // Negative slot values mean no slot and are ignored.
        if (Section < 0) return;
        int crit = Mech.Crit(Section, slot);
        if (crit < 0) return;
        int group = crit / 100 * 100;
        // Codes whose group is 7300 to 7999 stay fixed; a 0 slot passes through and Remove returns
        // early on it.
        if (group is < 7300 or > 7999) Remove(crit);
        else Say("Selected critical|can not be removed.#Ok");
    }

    /// <summary>Remove an entire item by its critical code, returning it
    /// to stock when the dropship has room for it.</summary>
    public void Remove(int code)
    {
        // The dropship load is read before any change.
        int used = Stock.Load(_t);
        if (code <= 0) return;
        int kind = MW2.Formats.Campaign.ItemKind(code);
        int index = Career.ItemIndex(kind, code, _t);
        // In campaign mode, the item is refused when the current load plus its space would exceed
        // 200.
        if (_c.Mode == 1 && used + ArmsDealer.Space(code, _t) > 200)
        { Say("Cannot remove critical, dropship inventory is full|#Ok"); return; }
        // Armor kinds are never cleared here; RemoveArmorKind handles them whole.
        if (kind == 2 && _t.Item(index).Code is 9000 or 9500)
        { RemoveArmorKind(_t.Item(index).Code); return; }
        // When no critical held the code, no stock record is made.
        if (Clear(code) == 0) return;
        switch (kind)
        {
            case 0:
                // The weapon entry is dropped and the masses recomputed; a fresh record
                // initialised from the table returns to stock.
                RemoveWeaponEntry(code);
                Mech.WeaponMass(_t); Mech.AmmoMass(); Mech.Totals();
                var wp = new ItemRecord { Index = index, Kind = 0, FieldA = -1, FieldE = -1, Field12 = 100, Field16 = 0 };
                Career.InitWeapon(wp, _t);
                Stock.PlaceUnit(wp);
                Removed.Add(wp);
                return;
            case 1:
                // The bin is dropped, and a fresh ammo record goes to the ammo bin.
                RemoveBin(code);
                Mech.WeaponMass(_t); Mech.AmmoMass(); Mech.Totals();
                var ammo = new ItemRecord { Index = index, Kind = 1, FieldE = 1, Field12 = -1, Field16 = 100 };
                Career.InitAmmo(ammo, _t);
                Stock.Ammo.Add(ammo);
                Removed.Add(ammo);
                return;
            case 2:
                int num = _t.Item(index).Code;
                var it = new ItemRecord();
                if (num == 8000)
                {
                    // The returned sink record's index follows the chassis type: 1 for type 0, 2
                    // otherwise.
                    it.Index = Mech.I32(552) == 0 ? 1 : 2;
                    Mech.SetI32(556, Mech.I32(556) - 100);
                    Mech.HeatSinks();
                    Mech.Totals();
                }
                else if (num == 7000)
                {
                    it.Index = 10;
                    Mech.SetI32(624, 0);
                    Mech.SetI32(2420, 0);
                }
                else if (num == 8500)
                {
                    it.Index = 6;
                    // The jet count at 648 never goes below zero.
                    if (Mech.I32(648) != 0) Mech.SetI32(648, Mech.I32(648) - 1);
                    Mech.Movement();
                    Mech.Totals();
                }
                else if (num == 9550)
                {
                    it.Index = 5;
                    RemoveCase();
                }
                else return;
                it.Kind = 2;
                it.Price = 0;
                it.FieldA = it.FieldE = it.Field12 = -1;
                it.Field16 = 0;
                Stock.PlaceUnit(it);
                // The stock price comes from EquipmentPrice, replacing the zero set above.
                EquipmentPrice(it);
                Removed.Add(it);
                return;
        }
    }

    /// <summary>Clear every critical of the code; the number cleared.</summary>
    private int Clear(int code)
    {
        // Codes below 1 never match, so empty (0) and missing (-1) slots are never cleared.
        if (code < 1) return 0;
        int cleared = 0;
        for (int s = 0; s < 8; s++)
            for (int c = 0; c < 12; c++)
                if (Mech.Crit(s, c) == code) { Mech.SetCrit(s, c, 0); cleared++; }
        return cleared;
    }

    /// <summary>Drop the weapon entry of the code and slide the later
    /// entries down.</summary>
    private void RemoveWeaponEntry(int code)
    {
        int i = 0;
        while (i <= 13 && Mech.I32(752 + i * 8) != code) i++;
        if (i <= 13)
        {
            Mech.SetI32(752 + i * 8, -1);
            Mech.SetI32(756 + i * 8, -1);
        }
        // Shifts each later entry down one place. Removing entry 2 copies 3→2 through 13→12, then
        // the last entry, at 856 and 860, is always set to -1.
        for (; i < 13; i++)
        {
            Mech.SetI32(752 + i * 8, Mech.I32(760 + i * 8));
            Mech.SetI32(756 + i * 8, Mech.I32(764 + i * 8));
        }
        Mech.SetI32(856, -1);
        Mech.SetI32(860, -1);
    }

    /// <summary>Drop the ammo bin of the code and slide the later bins
    /// down.</summary>
    private void RemoveBin(int code)
    {
        int i = 0;
        while (i <= 24 && Mech.I32(652 + i * 4) != code) i++;
        if (i <= 24) Mech.SetI32(652 + i * 4, -1);
        for (; i < 24; i++)
            Mech.SetI32(652 + i * 4, Mech.I32(656 + i * 4));
        Mech.SetI32(748, -1);
    }

    private void RemoveCase()
    {
        // Technology 0 zeroes the int at 632. Technology 1 lowers it by 50, floors it at 0, and
        // clears bit 256 of the current section's flag word.
        if (Mech.Technology == 0) Mech.SetI32(632, 0);
        else if (Mech.Technology == 1)
        {
            Mech.SetI32(632, Mech.I32(632) - 50);
            if (Mech.I32(632) < 0) Mech.SetI32(632, 0);
            int off = 2288 + Section * 18;
            Mech.SetI16(off, Mech.I16(off) & 65279);
        }
        Mech.Totals();
    }

    /// <summary>While assigning, take back one critical of the armor kind
    /// from the current section; otherwise strip the kind from the whole
    /// mech and return it to stock.</summary>
    private void RemoveArmorKind(int code)
    {
        // While assigning, one matching critical of the current section is freed, and it is
        // returned to AssignLeft only when it is the kind being assigned.
        if (Assigning)
        {
            int taken = 0;
            for (int c = 0; c < 12; c++)
                if (Mech.Crit(Section, c) == code) { Mech.SetCrit(Section, c, 0); taken = 1; break; }
            if (AssignCode == code) AssignLeft += taken;
            return;
        }
        // Otherwise every critical of the kind (9000 to 9009, or 9500 to 9509) is cleared across
        // the mech.
        for (int s = 0; s < 8; s++)
            for (int c = 0; c < 12; c++)
                if (Mech.Crit(s, c) / 10 == code / 10) Mech.SetCrit(s, c, 0);
        var it = new ItemRecord();
        if (code == 9000) { it.Index = 8; Mech.SetI32(576, 0); }
        else { it.Index = 7; Mech.SetI32(588, 0); }
        it.Price = _t.Item(it.Index).Price;
        Mech.Totals();
        it.Kind = 2;
        it.FieldA = it.FieldE = it.Field12 = -1;
        Stock.PlaceUnit(it);
        EquipmentPrice(it);
        Removed.Add(it);
    }

    private void EquipmentPrice(ItemRecord it)
    {
        // The default price is 10000. Sinks, CASE and jets (1, 2, 5, 6) take their table price,
        // and indices 3 and 4 take 50000.
        it.Price = 10000;
        switch (it.Index)
        {
            case 1: case 2: case 5: case 6:
                it.Price = _t.Item(it.Index).Price;
                return;
            case 3: case 4:
                it.Price = 50000;
                return;
        }
    }

    /// <summary>Armor tonnage up or down by half a ton.</summary>
    public void ArmorTons(int step)
    {
        // Armor tonnage at 592 moves by 50 per half ton and is lowered only while nonzero.
        if (step > 0) Mech.SetI32(592, Mech.I32(592) + 50);
        else if (Mech.I32(592) != 0) Mech.SetI32(592, Mech.I32(592) - 50);
        Mech.ArmorAllowed();
        Mech.Totals();
        ArmorChanged();
    }

    /// <summary>Add or take a point of front or rear armor of the current
    /// section, moving points between the sides once the allowance or the
    /// section's limit is reached.</summary>
    public void ArmorPoint(bool rear, bool more)
    {
        // In the section block, +4 is the point limit, +8 front and +12 rear. The ints at 604 and
        // 600 are points spent and points allowed.
        int off = 2272 + Section * 18;
        int fr = off + 8, re = off + 12, st = off + 4;
        if (!rear && more)
        {
            if (Mech.I32(604) < Mech.I32(600))
            {
                // A negative rear means the section has no rear side, so the front is bounded by
                // the limit alone.
                if (Mech.I32(re) < 0) { if (Mech.I32(fr) < Mech.I32(st)) { Inc(fr, 1); Inc(604, 1); } }
                else if (Mech.I32(fr) + Mech.I32(re) < Mech.I32(st)) { Inc(fr, 1); Inc(604, 1); }
                else if (Mech.I32(re) != 0) { Inc(fr, 1); Inc(re, -1); }
            }
            else if (Mech.I32(re) > 0) { Inc(fr, 1); Inc(re, -1); }
        }
        else if (rear && more)
        {
            // Sections without a rear side take no rear points.
            if (Mech.I32(re) < 0) return;
            if (Mech.I32(604) < Mech.I32(600))
            {
                if (Mech.I32(fr) + Mech.I32(re) < Mech.I32(st)) { Inc(re, 1); Inc(604, 1); }
                else if (Mech.I32(fr) != 0) { Inc(fr, -1); Inc(re, 1); }
            }
            else if (Mech.I32(fr) > 0) { Inc(fr, -1); Inc(re, 1); }
        }
        else if (!rear)
        {
            // Taking a point returns it to the allowance at 604.
            if (Mech.I32(fr) > 0) { Inc(fr, -1); Inc(604, -1); }
        }
        else if (Mech.I32(re) > 0) { Inc(re, -1); Inc(604, -1); }
        ArmorChanged();
    }

    private void Inc(int o, int d) => Mech.SetI32(o, Mech.I32(o) + d);

    /// <summary>
    /// Every armor edit remarks full armor and sets the edited flag at 2508.
    /// </summary>
    private void ArmorChanged() { Mech.MarkFullArmor(); Mech.Data[2508] = 1; }

    /// <summary>Walking speed up or down, re-rating the engine.</summary>
    public void Speed(int step)
    {
        // The value at 640 cannot drop below 0.
        if (step < 0 && Mech.I32(640) == 0) return;
        // For example, with 5000 at 512, 4 at 640 and step +1: 50×5×5+4 = 1254, and 1254/5 = 250,
        // so the rating is (250−10)/5 = 48.
        int speed = Mech.I32(512) / 100 * (Mech.I32(640) + step) * 5 + 4;
        speed /= 5;
        // Only results from 10 to 400 change the engine.
        if (speed <= 9 || speed >= 401) return;
        int rating = (speed - 10) / 5;
        // The 10000 offset that ToggleXl adds is kept across the new rating.
        if (Mech.I32(524) > 9999) rating += 10000;
        Mech.SetI32(524, rating);
        Mech.Engine(_t);
        Mech.HeatSinks();
        Mech.Movement();
        Mech.Totals();
    }

    /// <summary>Switch between a standard and an XL engine; the XL engine
    /// fills the first side torso criticals.</summary>
    public void ToggleXl()
    {
        // Technology 1 claims slots 0 to 2 of sections 3 and 1; otherwise slots 0 and 1.
        var parts = Mech.Technology == 1 ? new[] { 0, 1, 2 } : new[] { 0, 1 };
        if (Mech.I32(524) < 10000)
        {
            // Occupants are removed through Remove, so they return to stock in campaign mode.
            foreach (int s in new[] { 3, 1 })
                foreach (int c in parts)
                    if (Mech.Crit(s, c) > 0) Remove(Mech.Crit(s, c));
            // When any slot is still occupied, for example because the dropship was full, the
            // engine is left unchanged.
            foreach (int s in new[] { 3, 1 })
                foreach (int c in parts)
                    if (Mech.Crit(s, c) > 0) return;
            Mech.SetI32(524, Mech.I32(524) + 10000);
            foreach (int s in new[] { 3, 1 })
                foreach (int c in parts)
                    Mech.SetCrit(s, c, 7850);
        }
        else
        {
            Mech.SetI32(524, Mech.I32(524) - 10000);
            for (int c = 0; c < 12; c++)
            {
                if (Mech.Crit(1, c) == 7850) Mech.SetCrit(1, c, 0);
                if (Mech.Crit(3, c) == 7850) Mech.SetCrit(3, c, 0);
            }
        }
        Mech.Engine(_t);
        Mech.Totals();
    }

    /// <summary>
    /// Same engine term as in Cost, shown on its own.
    /// </summary>
    public int EnginePrice => Mech.I32(524) != Backup.I32(524)
        ? Mech.I32(512) / 100 * Mech.I32(528) * (Mech.I32(524) < 10000 ? 5000 : 20000) / 75
        : 0;

    /// <summary>One row per item index of the current tab: the quantity
    /// on offer (99999999 outside the campaign) and the price shown.</summary>
    public System.Collections.Generic.List<Row> Rows()
    {
        var bin = Current!;
        // The bin is sorted first, so rows follow the sorted order.
        bin.SortIfUnsorted();
        int kind = bin == Stock.Ammo ? 1 : bin == Stock.Equipment ? 2 : 0;
        var list = new System.Collections.Generic.List<Row>();
        var seen = new System.Collections.Generic.HashSet<int>();
        // One row per distinct index in bin order, priced by its first record. Count is the number
        // of records of that index, or 99999999 outside campaign mode.
        foreach (var it in bin.Items)
            if (seen.Add(it.Index))
            {
                int count = 0;
                foreach (var x in bin.Items) if (x.Index == it.Index) count++;
                list.Add(new Row { Index = it.Index, Kind = kind, Count = _c.Mode == 1 ? count : 99999999, Price = it.Price });
            }
        // InStock counts records of kind 2 on tab 5 and kind 0 elsewhere, with Field16 0. The ammo
        // bin uses Count instead.
        int want = Tab == 5 ? 2 : 0;
        for (int i = 0; i < list.Count; i++)
        {
            var row = list[i];
            int held = 0;
            foreach (var it in bin.Items)
                if (it.Index == row.Index && it.Kind == want
                    && it.Field16 == 0) held++;
            row.InStock = bin == Stock.Ammo ? row.Count : held;
            int m = i * 3 + 2;
            // On tab 5 the first row is Single, as is row i where i×3+2 equals 4×rows−3; with 2
            // rows, row 1 qualifies. Every row is Single in modes 0 and 2.
            row.Single = (m == 2 || m == list.Count * 4 - 3) && Tab == 5 || _c.Mode == 2 || _c.Mode == 0;
        }
        return list;
    }

    /// <summary>Criticals a row's item takes: one for an ammo bin, -1
    /// for an unknown equipment row.</summary>
    public int RowCrits(Row r)
    {
        // Each ammo bin takes one critical.
        if (Current == Stock.Ammo) return 1;
        if (Current == Stock.Equipment)
        {
            if (r.Index < 0 || r.Index >= 12) return -1;
            switch (_t.Equipment(r.Index).Kind)
            {
                // Matches Add: a double sink takes 2 or 3 criticals, and an armor kind takes 7 or
                // 14.
                case 2: return Mech.Technology == 0 ? 2 : 3;
                // Returns -1 on technology 0, where Add refuses CASE.
                case 5: return Mech.Technology == 0 ? -1 : 1;
                case 7 or 8: return Mech.Technology == 0 ? 7 : 14;
                // MASC takes I32(2440) criticals.
                case 10: return Mech.I32(2440);
                default: return _t.Equipment(r.Index).Space;
            }
        }
        // Weapon rows use the table's slot count.
        return _t.Weapon(r.Index).Slots;
    }

    /// <summary>Name of a critical slot of the current section, or null
    /// where the section has no such slot.</summary>
    public string? SlotText(int slot)
    {
        int section = Section;
        if (section < 0) return null;
        // Sections 0, 6 and 7 have only slots 0 to 5.
        if (slot >= 6 && section is 0 or 6 or 7) return null;
        int crit = Mech.Crit(section, slot);
        if (crit < 0)
        {
            if (section is 0 or 6 or 7 && slot > 5) return null;
            // A negative slot inside the 12 is rewritten as 0 in the mech data, so reading the
            // text can change the record.
            if (slot < 12) { crit = 0; Mech.SetCrit(section, slot, 0); }
        }
        return MechRepair.CriticalName(crit, _t);
    }

    /// <summary>
    /// One display line for Rows: index, kind, quantity, stock held, price and the Single flag.
    /// </summary>
    public sealed class Row
    { public int Index, Kind, Count, InStock, Price; public bool Single; }
}
