using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MW2.Formats;
using MW2.Shell;
using SampleGame;
using Xunit;
using Xunit.Abstractions;

namespace MW2.Tests
{
    /// <summary>
    /// The career's stores and bays on the sample game folder, each driven by a device script from
    /// the title on through the ShellSession harness (what finance and the inventory show, and the
    /// drop ship's dock), then the rules they rest on through the shell's own records: the mech factory's prices and funds,
    /// the lab's limits and the repair costs.
    /// </summary>
    [Collection("Engine")]
    public class CareerStoresTests : IDisposable
    {
        readonly ShellSession _run;
        string _rules;

        public CareerStoresTests(ITestOutputHelper output)
        {
            _run = new ShellSession(output, true);
        }

        public void Dispose()
        {
            _run.Dispose();
            if (_rules != null) Directory.Delete(_rules, true);
        }

        static string[] Lines(params string[][] parts) => parts.SelectMany(p => p).ToArray();

        static string[] Menu(int frame, string item) => ShellSession.Menu(frame, "Facilities", item);

        static string Money(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>A static field of a screen, the way the screen keeps its state.</summary>
        static object Field(Type screen, string name) =>
            screen.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

        /// <summary>The texts a screen shows through one of its lists.</summary>
        static List<string> Shown(Type screen, string name)
        {
            object o = Field(screen, name);
            if (o is ShellTextPage page) return page.Lines.Select(l => l.Text).ToList();
            if (o is List<ShellText> texts) return texts.Select(t => t.Text).ToList();
            return ((ShellItemList)o).Entries.Where(e => e.Text != null).Select(e => e.Text.Text).ToList();
        }

        /// <summary>The sample folder's archive and shell tables as the shell reads them, and a
        /// new career (mode 1) on them with the player registered.</summary>
        Career NewCareer(out ShellData data)
        {
            _rules = Path.Combine(Path.GetTempPath(), "mw2-stores-" + Guid.NewGuid().ToString("N"));
            string game = Path.Combine(_rules, "game");
            SampleFolder.Write(game);
            var tables = ShellTables.FromStore(game, new TableStore(Path.Combine(_rules, "tables")));
            data = new ShellData(new PrjArchive(Path.Combine(game, "MW2.PRJ")), tables, game);
            Career c = Career.New(1, data);
            c.Register("ACE", "WOLVES");
            return c;
        }

        // ---- the jobs ----------------------------------------------------------------------

        [Fact]
        public void Finance_ReportsTheFundsAndNetWorthThenExitsToTheComputer()
        {
            Mw2Shell s = _run.Career(640, Menu(500, "Financial").Concat(new[] { "650 click 550 450" }).ToArray());
            Assert.Equal("FinanceScreen", _run.Screen);
            Career c = s.Career;
            List<string> page = Shown(typeof(FinanceScreen), "_page");
            Assert.EndsWith(Money(c.Funds), page.Single(l => l.StartsWith("Available Funds")));
            Assert.EndsWith(Money(c.Funds + ShellEconomy.UnitAssets(c, s.Data.Tables)), page.Single(l => l.StartsWith("Total Net Worth")));
            _run.RunTo(700);
            Assert.Equal("ComputerScreen", _run.Screen);
        }

        [Fact]
        public void Inventory_ListsTheUnitsMechAndTheWeaponBoughtAtItsPrice()
        {
            // The dealer's laser bought, then the inventory's mech tab and its missiles tab.
            Mw2Shell s = _run.Career(790, Lines(Menu(500, "Arms Merchant"), new[] { "600 click 260 150", "650 click 330 395" },
                Menu(700, "Inventory"), new[] { "800 click 197 58", "900 click 550 450" }));
            Assert.Equal("InventoryScreen", _run.Screen);
            MechRecord mech = s.Career.UnitMechs[0];
            Assert.Equal(new[] { "Mech", "Value", "Sample Mech", Money(ShellEconomy.MechPrice(mech, s.Career.Year, s.Data.Tables)) },
                Shown(typeof(InventoryScreen), "Lines"));
            _run.RunTo(890);
            Assert.Equal(new[] { "Weapon", "Qty", "Price/unit", "Sample Laser", "1", Money(SampleCareer.Weapons[0].Price) },
                Shown(typeof(InventoryScreen), "Lines"));
            _run.RunTo(950);
            Assert.Equal("ComputerScreen", _run.Screen);
        }

        /// <summary>A contract accepted (the drop ship needs one), from the main menu at 460.</summary>
        static readonly string[] Contract = Lines(ShellSession.Menu(500, "Facilities", "Contracts"), new[] { "600 click 180 400", "700 click 450 450" });

        [Fact]
        public void DropShip_OpensTheDockFacilitiesAndComesBackFromTheInventory()
        {
            Mw2Shell s = _run.Career(990, Lines(Contract, Menu(800, "Dropship"),
                new[] { "900 click 280 250", "1000 click 120 140", "1100 click 550 450" }));
            Assert.Equal("DropShipScreen", _run.Screen);
            Career c = s.Career;
            Assert.True(c.Byte23B9);
            Assert.False(s.Menu.Enabled(ShellMenu.Contracts));
            Assert.True(s.Menu.Enabled(ShellMenu.DutyRoster));
            _run.RunTo(1090);
            Assert.Equal("InventoryScreen", _run.Screen);
            _run.RunTo(1200);
            Assert.Equal("DropShipScreen", _run.Screen);
        }

        // ---- the rules ---------------------------------------------------------------------

        [Fact]
        public void MechFactory_BuysAtTheValueSellsAtSixtyPercentAndRefusesShortFunds()
        {
            Career c = NewCareer(out ShellData data);
            var f = new MechFactory(c, data.Tables);
            MechRecord m = c.MarketMechs.Single(x => x.Str(256, 58) == SampleCareer.LabMekName);
            MechRecord card = c.MarketCopies.Single(x => x.MechId == m.MechId);
            int value = ShellEconomy.MechPrice(m, c.Year, data.Tables);
            Assert.Equal(value, f.BuyPrice(m));
            c.Funds = value - 1;
            Assert.False(f.CanAfford(m));
            c.Funds = value;
            Assert.True(f.CanAfford(m));
            f.BuyMech(m);
            // Paid in full; the mech and its card join the unit under a new id, with no pilot.
            Assert.Equal(0, c.Funds);
            Assert.Contains(m, c.UnitMechs);
            Assert.DoesNotContain(m, c.MarketMechs);
            Assert.Same(card, c.UnitCopies.Single(x => x.MechId == m.MechId));
            Assert.Equal(-1, m.PilotId);
            // Sold with its pilot: 60% back, truncated, and the pilot is left without a mech.
            PilotRecord pilot = c.UnitPilots[0];
            pilot.MechId = m.MechId;
            m.PilotId = pilot.Id;
            f.SellMech(m);
            Assert.Equal((int)(value * 0.6), c.Funds);
            Assert.Equal(-1, pilot.MechId);
            Assert.Contains(m, c.MarketMechs);
            Assert.Contains(card, c.MarketCopies);
        }

        [Fact]
        public void MechFactory_ListsOneWeaponTwiceOnOneLineAcrossSections()
        {
            Career c = NewCareer(out ShellData data);
            MechRecord m = c.UnitMechs[0];
            // A second laser of its own code in the left torso's sixth slot: an earlier section
            // than the right arm's laser, but a later slot.
            m.SetCrit(3, 5, m.Crit(4, 0) + 1);
            List<string> lines = new MechFactory(c, data.Tables).Figures(m);
            Assert.Contains("2 Sample Laser", lines);
            Assert.DoesNotContain("1 Sample Laser", lines);
        }

        [Fact]
        public void MechLabCheck_AcceptsTheLabMechAndRefusesOneSlotSectionsAndAnOverweightLoadout()
        {
            Career c = NewCareer(out ShellData data);
            ShellTables t = data.Tables;
            MechRecord m = data.BuildMech(SampleCareer.LabMek, c);
            int tons = m.Tons100 / 100;
            Assert.Equal("Wrong slot count", MechLabCheck.Check(SampleCareer.LabMekBytes(false), tons, m.Name, m.Technology, t));
            Assert.Null(MechLabCheck.Check(m.ToMek(), tons, m.Name, m.Technology, t));
            // The customizer puts the heavy gun from stock into the left torso: too heavy.
            c.UnitMechs.Insert(0, m);
            c.UnitWeapons.Add(new ItemRecord { Index = SampleCareer.Weapons[2].Index, Price = SampleCareer.Weapons[2].Price, FieldA = -1 });
            var lab = new MechCustomizer(c, t);
            lab.Open();
            m.SetI32(868, 1);
            Assert.True(lab.Add(SampleCareer.Weapons[2].Index, 0));
            m.Refit(t);
            Assert.True(m.I32(512) < m.I32(516));
            Assert.Equal(SampleCareer.Overweight, MechLabCheck.Check(m.ToMek(), tons, m.Name, m.Technology, t));
            // Undo gives the legal design back and the gun back to stock.
            lab.Undo();
            Assert.Null(MechLabCheck.Check(m.ToMek(), tons, m.Name, m.Technology, t));
        }

        [Fact]
        public void MechRepair_ChargesArmorAndInternalsAndReplacesOnlyPartsInStock()
        {
            Career c = NewCareer(out ShellData data);
            MechRecord mech = c.UnitMechs[0];
            // Twelve points of centre torso armor (ten front, two rear), three of structure, and
            // the right arm's laser lost.
            mech.SetI32(2272 + 2 * 18 + 8, mech.I32(2272 + 2 * 18 + 8) - 10);
            mech.SetI32(2272 + 2 * 18 + 12, mech.I32(2272 + 2 * 18 + 12) - 2);
            mech.SetI32(2272 + 2 * 18, mech.I32(2272 + 2 * 18) - 3);
            int laser = mech.Crit(4, 0);
            mech.SetCrit(4, 0, 0);
            var r = new MechRepair(c, data.Tables);
            r.Open();
            Assert.Same(mech, r.Mech);
            // No laser in stock: the critical adds nothing and stays lost.
            Assert.Equal(12 * 625 + 3 * 200, r.RepairAll(true));
            Assert.Equal(-1, r.Critical(4, 0, true, mech, r.Pristine));
            c.UnitWeapons.Add(new ItemRecord { Index = SampleCareer.Weapons[0].Index, Price = SampleCareer.Weapons[0].Price, FieldA = -1 });
            Assert.Equal(7500 + 600, r.RepairAll(false));
            Assert.Equal(laser, mech.Crit(4, 0));
            Assert.Empty(c.UnitWeapons);
            Assert.Equal(8100, r.Pending());
            // Short of the pending cost nothing is paid; with it, exactly that.
            c.Funds = 8099;
            Assert.False(r.Answer(0));
            Assert.Equal(8099, c.Funds);
            c.Funds = 10000;
            Assert.True(r.Answer(0));
            Assert.Equal(1900, c.Funds);
        }

        [Fact]
        public void MechRepair_ChargesTheLastHeatSinkInStock()
        {
            Career c = NewCareer(out ShellData data);
            MechRecord mech = c.UnitMechs[0];
            mech.SetCrit(6, 0, 0);
            var r = new MechRepair(c, data.Tables);
            r.Open();
            // A heat sink (item 20, price 10000) lost from the right leg, and the one sink in stock.
            r.Pristine.SetCrit(6, 0, 8001);
            c.UnitWeapons.Add(new ItemRecord { Index = 1, Kind = 2, FieldA = -1 });
            Assert.Equal(10000, r.RepairAll(false));
            Assert.Empty(c.UnitWeapons);
            Assert.Equal(10000, r.Pending());
        }

        [Fact]
        public void MechRepair_KeepsTheLeftMechsPartsWhenTheNextMechIsUndone()
        {
            Career c = NewCareer(out ShellData data);
            MechRecord mech = c.UnitMechs[0];
            c.UnitMechs.Add(mech.Clone());
            int laser = mech.Crit(4, 0);
            mech.SetCrit(4, 0, 0);
            mech.SetI32(868, 4);
            var r = new MechRepair(c, data.Tables);
            r.Open();
            c.UnitWeapons.Add(new ItemRecord { Index = SampleCareer.Weapons[0].Index, FieldA = -1 });
            // The laser is free, so nothing asks to accept before cycling.
            Assert.Equal(0, r.RepairCritical(0, false));
            r.Cycle(1);
            r.Undo();
            Assert.Equal(laser, mech.Crit(4, 0));
            Assert.Empty(c.UnitWeapons);
        }
    }
}
