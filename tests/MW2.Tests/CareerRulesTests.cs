/*
 * Checks career rules on records built in memory, with no game folder: dealer purchases against
 * funds and dropship space, the launch file's per-entry pilot values, and a save and load round
 * trip. The tests share only two helpers: Weapon builds an item record, and Tables builds economy
 * tables in which every weapon definition costs 1000.
 */
using System;
using MW2.Shell;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The rules the career jobs rest on, through the shell's records: the arms dealer's
    /// funds and space, and the save file's round trip.</summary>
    public class CareerRulesTests
    {
        /// <summary>
        /// Builds a dealer or unit item from an index and a price. The tests read back only Index
        /// and Price, so those are the fields that matter here.
        /// </summary>
        static ItemRecord Weapon(int index, int price) => new ItemRecord { Index = index, Price = price, Kind = 0, FieldA = -1 };

        /// <summary>
        /// Every weapon definition takes one slot, except index 2, which takes 150 slots so that a
        /// second purchase of it overflows the dropship.
        /// </summary>
        static ShellTables Tables()
        {
            var economy = new ShellEconomyTables();
            for (int i = 0; i < ShellTables.WeaponCount; i++)
                economy.Weapons.Add(new ShellWeaponDef { Name = "W" + i, Slots = i == 2 ? 150 : 1, Price = 1000 });
            return new ShellTables("none.dll", economy, new ShellLabTables(), new ShellRmgTables(),
                new ShellInstantActionTables(), new ShellDefaultTables());
        }

        [Fact]
        public void ArmsDealer_RefusesWhatTheFundsOrTheDropshipCannotTakeAndChangesNothing()
        {
            // Funds of 1500 give the trace below: index 3 at 2000 is refused, index 1 at 1000
            // leaves 500, and index 2 at 100 leaves 400.
            var c = new Career { Funds = 1500 };
            c.DealerWeapons.Add(Weapon(1, 1000));
            c.DealerWeapons.Add(Weapon(3, 2000));
            c.DealerWeapons.Add(Weapon(2, 100));
            c.DealerWeapons.Add(Weapon(2, 100));
            var d = new ArmsDealer(c);
            d.Split();
            d.Stock = d.Missiles;
            d.Offer = d.DealerMissiles;
            ShellTables t = Tables();
            // A refused buy must leave Funds untouched, and the next assertion checks this before
            // any buy succeeds.
            Assert.Equal(ArmsDealer.Result.NoFunds, d.BuyOne(3, t));
            Assert.Equal(1500, c.Funds);
            Assert.Equal(ArmsDealer.Result.Done, d.BuyOne(1, t));
            Assert.Equal(500, c.Funds);
            // 150 slots fit the 200 once; the second would pass the dropship's capacity.
            Assert.Equal(ArmsDealer.Result.Done, d.BuyOne(2, t));
            Assert.Equal(ArmsDealer.Result.NoSpace, d.BuyOne(2, t));
            Assert.Equal(400, c.Funds);
            // Selling a pristine item pays 60% of its price.
            d.SellOne(1);
            // 400 plus 60% of the 1000 price gives 1000.
            Assert.Equal(1000, c.Funds);
        }

        [Fact]
        public void UserStar_AnEntryWhoseMechNoPilotHoldsGetsNoEarlierPilotsValues()
        {
            var economy = new ShellEconomyTables();
            economy.Mechs.Add(new ShellMechDef { Code = "SMA", Model = "sma" });
            economy.Mechs.Add(new ShellMechDef { Code = "OTH", Model = "oth" });
            var t = new ShellTables("none.dll", economy, new ShellLabTables(), new ShellRmgTables(),
                new ShellInstantActionTables(), new ShellDefaultTables());
            var c = new Career();
            c.UnitMechs.Add(new MechRecord { MekName = "SMA00STD", MechId = 1 });
            var pilot = new PilotRecord { Id = 5, MechId = 1 };
            // Data[40] of the pilot on mech 1 is the value expected at offset 16 of the first
            // chunk.
            pilot.Data[40] = 7;
            c.UnitPilots.Add(pilot);
            byte[] file = UserStar.Build(new System.Collections.Generic.List<Career.LaunchEntry>
            {
                new Career.LaunchEntry { Slot = 0, MekName = "SMA00STD", PilotName = "ACE" },
                new Career.LaunchEntry { Slot = 1, MekName = "OTH00STD", PilotName = "TWO" },
            }, c, t, null);
            // The chunks start at 52 and 152; their first record value is at 16.
            Assert.Equal(7, BitConverter.ToInt16(file, 52 + 16));
            // No unit mech held by a pilot matches the second entry's OTH00STD, so its chunk must
            // read 0 and not the 7 written for the first entry. The chunks are 100 bytes apart.
            Assert.Equal(0, BitConverter.ToInt16(file, 152 + 16));
        }

        [Fact]
        public void SaveGame_LoadGivesBackTheHeaderAndEveryListInOrder()
        {
            var c = new Career { Funds = 123456, UnitName = "WOLVES", Year = 3050, Mode = 1 };
            c.Registered = true;
            var m = new MechRecord();
            m.MekName = "SMA00STD.MEK";
            c.UnitMechs.Add(m);
            c.UnitCopies.Add(m.Clone());
            c.UnitPilots.Add(new PilotRecord());
            c.UnitPilots[0].SetStr(0, "ACE");
            c.HireTechs.Add(new TechRecord());
            c.UnitWeapons.Add(Weapon(1, 40000));
            c.DealerWeapons.Add(Weapon(2, 120000));
            c.Msg23C3 = 0xC01C;
            // SaveGame is given null and Load takes only the bytes, so every field checked below
            // must come from the file alone.
            byte[] save = c.SaveGame(null);
            Career back = Career.Load(save);
            Assert.Equal(new[] { 123456, 3050, 1 }, new[] { back.Funds, back.Year, back.Mode });
            Assert.Equal("WOLVES", back.UnitName);
            Assert.True(back.Registered);
            // Started was never set, so it stays false through the round trip, while Registered,
            // set true, comes back true.
            Assert.False(back.Started);
            Assert.Equal("SMA00STD.MEK", Assert.Single(back.UnitMechs).MekName);
            Assert.Single(back.UnitCopies);
            Assert.Equal("ACE", Assert.Single(back.UnitPilots).Name);
            Assert.Single(back.HireTechs);
            Assert.Equal(40000, Assert.Single(back.UnitWeapons).Price);
            Assert.Equal(2, Assert.Single(back.DealerWeapons).Index);
            // The screen saved from is kept as the one to come back to.
            Assert.Equal(0xC01Cu, back.Msg23C7);
            // A file shorter than its counts is refused.
            Assert.Throws<ArgumentException>(() => Career.Load(save.AsSpan(0, save.Length - 40).ToArray()));
        }
    }
}
