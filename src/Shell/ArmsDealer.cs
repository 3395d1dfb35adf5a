/*
 * Holds the state of the dealer screen. Split moves the career's mixed unit and dealer item lists
 * into per-category collections, SellOne, BuyOne and RepairOne edit those collections and the
 * career's funds, and Merge moves everything back. Split empties the career lists and Merge
 * empties the collections, so each Split must be paired with a later Merge. Stock and Offer are
 * the unit-side and dealer-side collections that selling and buying act on, starting as Missiles
 * and DealerMissiles. Records with a nonzero Field16 count as damaged, are paid out or repaired at
 * 15% of price, and are never offered back by the dealer.
 */
using System;
using System.Collections.Generic;

namespace MW2.Shell
{
    /// <summary>
    /// Logic of the commerce dialog: categorisation of loot into per-category
    /// collections, totals by category, and the buy/sell/repair rules.
    /// Selling returns 60% of the full cost.
    /// </summary>
    public sealed class ArmsDealer
    {
        /// <summary>
        /// Undamaged items sell for 60% of price and damaged ones for 15%. RepairOne also charges
        /// 15%.
        /// </summary>
        public const float Sell = 0.6f;
        public const float SellDamaged = 0.15f;
        public const float ShownRepair = 0.25f;
        /// <summary>
        /// Cargo-slot limit that BuyOne checks against Load.
        /// </summary>
        public const int Capacity = 200;
        public enum Result
        {
            Done,
            NoSpace,
            NoFunds,
            NothingToRepair,
            Ammo
        }

        private readonly Career _c;
        public readonly ShellCollection Energy = new ShellCollection();
        public readonly ShellCollection Projectiles = new ShellCollection();
        public readonly ShellCollection Missiles = new ShellCollection();
        public readonly ShellCollection Equipment = new ShellCollection();
        /// <summary>
        /// Built from the career's ammo list in the constructor, and not touched by Split or Merge.
        /// </summary>
        public readonly ShellCollection Ammo;
        public readonly ShellCollection DealerEnergy = new ShellCollection();
        public readonly ShellCollection DealerProjectiles = new ShellCollection();
        public readonly ShellCollection DealerMissiles = new ShellCollection();
        public readonly ShellCollection DealerEquipment = new ShellCollection();
        public readonly ShellCollection DealerAmmo;
        public ShellCollection Stock;
        public ShellCollection Offer;
        /// <summary>
        /// Tab flags that change which Kind is counted, how space is checked and which price factor
        /// applies.
        /// </summary>
        public bool EquipmentTab;
        public bool AmmoTab;

        public ArmsDealer(Career c)
        {
            _c = c;
            Ammo = new ShellCollection(c.UnitAmmo);
            DealerAmmo = new ShellCollection(c.DealerAmmo);
            Stock = Missiles;
            Offer = DealerMissiles;
        }

        /// <summary>Split of the mixed sale/purchase lists into categories.</summary>
        public void Split()
        {
            foreach (ItemRecord it in _c.UnitWeapons)
                Place(it, false);
            _c.UnitWeapons.Clear();
            foreach (ItemRecord it in _c.DealerWeapons)
                Place(it, true);
            _c.DealerWeapons.Clear();
        }

        public void PlaceUnit(ItemRecord it) => Place(it, false);

        private void Place(ItemRecord it, bool dealer)
        {
            // Dealer records have Field16 reset to 0, so dealer stock always starts undamaged.
            if (dealer)
                it.Field16 = 0;
            // Kind 2 records go to equipment whatever their Index; other records are routed by
            // Category.
            if (it.Kind == 2)
            {
                (dealer ? DealerEquipment : Equipment).Add(it);
                return;
            }

            switch (Category(it.Index))
            {
                case 0:
                    (dealer ? DealerMissiles : Missiles).Add(it);
                    break;
                case 1:
                    (dealer ? DealerProjectiles : Projectiles).Add(it);
                    break;
                case 2:
                    (dealer ? DealerEnergy : Energy).Add(it);
                    break;
            }
        }

        /// <summary>
        /// Maps an item index to 0, 1 or 2, the missile, projectile and energy collections in
        /// Place. For example, 12 gives 1, 55 gives 2, 64 gives 0 and 30 gives -1.
        /// </summary>
        public static int Category(int i)
        {
            if ((i >= 0 && i <= 9) || i == 28 || i == 31 ||
                (i >= 33 && i <= 42) || i == 61 || (i >= 63 && i <= 65))
                return 0;
            if ((i >= 10 && i <= 19) || i == 29 || (i >= 43 && i <= 50) || i == 62)
                return 1;
            if ((i >= 20 && i <= 27) || (i >= 51 && i <= 60))
                return 2;
            return -1;
        }

        /// <summary>Put the categorised lists back into the unit's and the dealer's lists.</summary>
        public void Merge()
        {
            // The three weapon collections go back to the unit list in full.
            foreach (ShellCollection list in new[] { Energy, Projectiles, Missiles })
            {
                _c.UnitWeapons.AddRange(list.Items);
                list.Items.Clear();
            }

            // Equipment records with Index 9 are not returned to the unit list. All dealer
            // equipment is returned.
            foreach (ItemRecord it in Equipment.Items)
                if (it.Index != 9)
                    _c.UnitWeapons.Add(it);
            Equipment.Items.Clear();
            foreach (ShellCollection list in new[] { DealerEnergy, DealerProjectiles, DealerMissiles, DealerEquipment })
            {
                _c.DealerWeapons.AddRange(list.Items);
                list.Items.Clear();
            }
        }

        /// <summary>Item class of a record code, or -1 when it has none.</summary>
        public static int CodeClass(int code)
        {
            int index = code / 100;
            if (index >= 1 && index <= 65)
            {
                if (index > 34)
                    index -= 35;
                if ((index >= 0 && index < 10) || (index > 30 && index < 35))
                    return 0;
                if (index > 9 && index < 20)
                    return 2;
                if (index > 19 && index < 28)
                    return 1;
            }
            else if (index > 99)
            {
                return 4;
            }

            switch (code / 10 * 10)
            {
                case 8000:
                case 8500:
                case 9550:
                    return 3;
            }

            return -1;
        }

        /// <summary>Cargo slots taken by one item.</summary>
        public static int Space(int index, ShellTables t)
        {
            // Only classes 0..2 read the weapon table's slot count; every other item takes 1 slot.
            int cls = CodeClass(index * 100);
            if (cls < 0 || cls > 2)
                return 1;
            return t.Weapon(index).Slots;
        }

        public int Load(ShellTables t)
        {
            int count = 0;
            foreach (ShellCollection l in new[] { Missiles, Energy, Projectiles, Equipment })
                foreach (ItemRecord it in l.Items)
                    count += Space(it.Index, t);
            // Each ammo record takes one slot.
            return count + Ammo.Count;
        }

        /// <summary>Price of the item scaled by a factor.</summary>
        public static int Value(ItemRecord it, float factor) => (int)((double)it.Price * factor);

        /// <summary>
        /// Stack rows for display, grouped by index.
        /// </summary>
        public List<Row> Rows(ShellCollection l, bool dealer)
        {
            // Rows collapses the sorted collection into one Row per distinct Index, using Data[9]
            // as a visited mark. The mark is reset on every record first, so marks from an earlier
            // call do not hide stacks.
            l.SortIfUnsorted();
            Arrange(l.Items);
            List<Row> rows = new List<Row>();
            foreach (ItemRecord it in l.Items)
                it.Data[9] = 0;
            int kind = EquipmentTab ? 2 : 0;
            for (int a = 0; a < l.Count; ++a)
            {
                ItemRecord first = l[a];
                if (first.Data[9] == 1)
                    continue;
                first.Data[9] = 1;
                Row row = new Row { Index = first.Index, Total = 1, First = first };
                for (int b = a + 1; b < l.Count; ++b)
                    if (l[b].Index == first.Index)
                    {
                        // Total counts every record of the index, whatever its Kind.
                        row.Total++;
                        l[b].Data[9] = 1;
                    }
                // Pristine and Damaged count only records of the tab's Kind: 2 on the equipment
                // tab and 0 otherwise.
                foreach (ItemRecord it in l.Items)
                    if (it.Index == first.Index && it.Kind == kind)
                    {
                        if (it.Field16 == 0)
                            row.Pristine++;
                        else
                            row.Damaged++;
                    }

                if (l == Ammo)
                {
                    row.Pristine = row.Total;
                    row.Damaged = 0;
                }

                if (AmmoTab)
                    row.Pristine = row.Total;
                // The first damaged record of the stack, if any, sets Price. For three records of
                // price 1000 with one damaged, a unit row shows Value 600 (Arrange puts the
                // undamaged record first) and Price 150.
                ItemRecord repaired = l.Items.Find(x => x.Index == first.Index && x.Kind == first.Kind && x.Field16 != 0);
                if (dealer)
                {
                    // Dealer rows show full price in both columns.
                    row.Value = Value(first, 1);
                    row.Price = Value(first, 1);
                }
                else
                {
                    row.Value = AmmoTab || first.Field16 == 0 ? Value(first, Sell) : Value(first, SellDamaged);
                    ItemRecord subject = repaired ?? first;
                    row.Price = repaired != null && !AmmoTab ? Value(subject, SellDamaged) : Value(subject, Sell);
                }
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>Ordering by index, then by Field16 within each stack.</summary>
        public static void Arrange(List<ItemRecord> l)
        {
            int count = l.Count;
            for (int j = 0; j < count; ++j)
                for (int k = 0; k < count - 1; ++k)
                    if (l[k + 1].Index < l[k].Index)
                        (l[k], l[k + 1]) = (l[k + 1], l[k]);
            int i = 0;
            while (i < count)
            {
                // The run length counts records from i onward that match both Index and Kind of
                // the record at i. That run is then bubble-sorted so the lowest Field16, and thus
                // undamaged records, come first.
                int same = 1;
                for (int k = i + 1; k < count; ++k)
                    if (l[k].Index == l[i].Index && l[k].Kind == l[i].Kind)
                        same++;
                for (int p = 0; p < same; ++p)
                    for (int k = i; k < i - 1 + same; ++k)
                        if (l[k + 1].Field16 < l[k].Field16)
                            (l[k], l[k + 1]) = (l[k + 1], l[k]);
                i += same;
            }
        }

        /// <summary>Unit sells one item of an index (damaged preferred).</summary>
        public ItemRecord SellOne(int index)
        {
            // Returns null when Stock holds nothing of this index.
            ItemRecord it = Stock.FirstOfIndex(index);
            if (it == null)
                return null;
            // If the first record is undamaged, a damaged record of the tab's Kind is sold in its
            // place when one exists, except on the ammo tab.
            if (it.Field16 == 0 && !AmmoTab)
            {
                int kind = EquipmentTab ? 2 : 0;
                ItemRecord repaired = Stock.Items.Find(x => x.Index == it.Index && x.Kind == kind && x.Field16 != 0);
                if (repaired != null)
                    it = repaired;
            }

            _c.Started = true;
            // The payout depends on the record actually sold: 60% of price if undamaged, 15% if
            // damaged.
            _c.Funds += Value(it, it.Field16 == 0 ? Sell : SellDamaged);
            if (it.Kind == 0)
                it.FieldA = -1;
            Stock.RemoveRecord(it);
            // Damaged records sold off a non-ammo tab leave the game rather than entering the
            // dealer's offer.
            if (it.Field16 == 0 || AmmoTab)
                Offer.Add(it);
            return it;
        }

        public Result BuyOne(int index, ShellTables t)
        {
            ItemRecord it = Offer.FirstOfIndex(index);
            int load = Load(t);
            // On the ammo tab the condition reduces to load >= 200. Otherwise, a load of 198 plus
            // an item taking 3 slots gives 201 > 200, which is NoSpace. Space is checked before
            // funds.
            bool full = AmmoTab ? load + 1 >= Capacity + 1 : load + Space(it.Index, t) > Capacity;
            if (full)
                return Result.NoSpace;
            int cost = Value(it, 1);
            if (_c.Funds < cost)
                return Result.NoFunds;
            _c.Started = true;
            _c.Funds -= cost;
            Stock.Add(it);
            Offer.RemoveSameIndex(it);
            return Result.Done;
        }

        public Result RepairOne(ItemRecord of)
        {
            if (AmmoTab)
                return Result.Ammo;
            // The loop keeps the last damaged match in collection order.
            ItemRecord repaired = null;
            foreach (ItemRecord it in Stock.Items)
                if (it.Index == of.Index && it.Kind == of.Kind && it.Field16 != 0)
                    repaired = it;
            if (repaired == null)
                return Result.NothingToRepair;
            // Repair costs 15% of price, so an item priced 2000 costs 300. Unlike sell and buy,
            // repair does not set Started.
            int cost = Value(repaired, SellDamaged);
            if (_c.Funds < cost)
                return Result.NoFunds;
            repaired.Field16 = 0;
            _c.Funds -= cost;
            return Result.Done;
        }
        /// <summary>Stat column for the summary rows.</summary>
        public static string StatText(int field, int code, bool equipment, bool ammo, ShellTables t)
        {
            int index = code / 100;
            if (!equipment && !ammo)
            {
                ShellWeaponDef def = t.Weapon(index);
                switch (field)
                {
                    case 0:
                        // A nonzero variant is appended, so code 1203 shows the weapon name
                        // followed by " #3".
                        return code % 100 == 0 ? t.WeaponName(index) : string.Format("{0} #{1}", t.WeaponName(index), code % 100);
                    case 1:
                        return def.Heat.ToString();
                    case 2:
                        return def.Damage == 0 ? "-" : def.Damage < 0 ? string.Format("{0}/missile", -def.Damage) : def.Damage.ToString();
                    case 3:
                        return def.Field08 < 0 ? "-" : def.Field08.ToString();
                    case 4:
                        // With Field0C equal to 3, column 4 reads "1-3". If Field10 is 6, column 5
                        // then reads "4-6".
                        return def.Field0C == -1 ? "-" : def.Field0C == 1 ? "1" : string.Format("1-{0}", def.Field0C);
                    case 5:
                        if (def.Field10 == -1)
                            return "-";
                        return def.Field0C + 1 != def.Field10 ? string.Format("{0}-{1}", def.Field0C + 1, def.Field10) : def.Field10.ToString();
                    case 6:
                        return def.Range == -1 ? "-" : def.Range.ToString();
                    case 7:
                        // Mass is stored in hundredths of a ton: 1255 prints as "12.55T", 1250 as
                        // "12.5T" and 1200 as "12T".
                        int mass = def.Mass;
                        if (mass % 10 != 0)
                            return string.Format("{0}.{1}{2}T", mass / 100, mass / 10 % 10, mass % 10);
                        if (mass % 100 != 0)
                            return string.Format("{0}.{1}T", mass / 100, mass / 10 % 10);
                        return string.Format("{0}T", mass / 100);
                    case 8:
                        return def.Slots.ToString();
                    case 9:
                        return def.ShotsPerTon < 0 ? "-" : def.ShotsPerTon.ToString();
                }
            }
            else
            {
                switch (field)
                {
                    case 0:
                        return equipment ? t.Equipment(index).Name : t.WeaponName(index);
                    case 7:
                        return "1";
                    case 8:
                        return equipment ? t.Equipment(index).Space.ToString() : "1";
                    default:
                        return "N/A";
                }
            }

            return "";
        }
        /// <summary>
        /// One displayed stack: its total count, undamaged and damaged counts of the tab's Kind,
        /// sell Value and Price, and the first record.
        /// </summary>
        public sealed class Row
        {
            public int Index;
            public int Total;
            public int Pristine;
            public int Damaged;
            public int Value;
            public int Price;
            public ItemRecord First;
        }
    }
}
