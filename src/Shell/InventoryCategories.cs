/*
 * Sorts a career's unit weapons into missile, energy, projectile and equipment lists, and groups
 * items for display. Read sends Kind 2 items to Equipment, routes the rest by Index into the three
 * weapon lists, and copies the ammo list as is. GroupItems then folds any such list into one Group
 * per Index, with counts of pristine and damaged items.
 */
using System;
using System.Collections.Generic;

namespace MW2.Shell
{
    public sealed class InventoryCategories
    {
        public readonly List<ItemRecord> Missiles = new List<ItemRecord>();
        public readonly List<ItemRecord> Energy = new List<ItemRecord>();
        public readonly List<ItemRecord> Projectiles = new List<ItemRecord>();
        public readonly List<ItemRecord> Equipment = new List<ItemRecord>();
        public readonly List<ItemRecord> Ammo = new List<ItemRecord>();

        // INVESTA.ASM ctl_3e: missile indices are 0-9, 28, 31, 33-42, 61, and 63-65;
        // energy is 20-27 plus 51-60; projectiles are 10-19, 29, 43-50, and 62.
        public static List<Group> GroupItems(List<ItemRecord> items, bool ammo)
        {
            // Each distinct Index yields one Group whose Price comes from the first item seen.
            // Ammo always counts as pristine; other items count as damaged when Field16 is not 0.
            // Two index-5 items with Field16 of 0 and 3 give Total 2, Pristine 1, Damaged 1.
            if (items == null) throw new ArgumentNullException("items");
            var groups = new List<Group>();
            var indexes = new Dictionary<int, Group>();
            foreach (var item in items)
            {
                Group group;
                if (!indexes.TryGetValue(item.Index, out group))
                {
                    group = new Group { Index = item.Index, Price = item.Price };
                    indexes.Add(item.Index, group);
                    groups.Add(group);
                }
                group.Total++;
                if (ammo || item.Field16 == 0) group.Pristine++; else group.Damaged++;
            }
            // Groups come back in ascending Index order, whatever the input order.
            groups.Sort((a, b) => a.Index.CompareTo(b.Index));
            return groups;
        }

        public static InventoryCategories Read(Career career)
        {
            if (career == null) throw new ArgumentNullException("career");
            var result = new InventoryCategories();
            foreach (var item in career.UnitWeapons)
            {
                // Kind 2 goes to Equipment regardless of Index. Weapons whose Index lies in none
                // of the ranges, such as 30, 32 or anything above 65, are left out of every list.
                if (item.Kind == 2) { result.Equipment.Add(item); continue; }
                int index = item.Index;
                if ((index >= 0 && index <= 9) || index == 28 || index == 31 ||
                    (index >= 33 && index <= 42) || index == 61 || (index >= 63 && index <= 65))
                {
                    result.Missiles.Add(item);
                }
                else if ((index >= 10 && index <= 19) || index == 29 || (index >= 43 && index <= 50) || index == 62)
                    result.Projectiles.Add(item);
                else if ((index >= 20 && index <= 27) || (index >= 51 && index <= 60))
                    result.Energy.Add(item);
            }
            result.Ammo.AddRange(career.UnitAmmo);
            return result;
        }

        /// <summary>
        /// Counts for one Index; Pristine plus Damaged always equals Total.
        /// </summary>
        public sealed class Group
        {
            public int Index;
            public int Price;
            public int Total;
            public int Pristine;
            public int Damaged;
        }
    }
}
