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
    /// the title on through the ShellSession harness (loading a save, finance, inventory, the mech
    /// factory, the mech lab, weapon groups, repair, the duty roster and the drop ship), then the
    /// rules they rest on through the shell's own records: the mech factory's prices and funds,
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
        public void SaveLoad_TheSavedCareerComesBackAfterStartingAgain()
        {
            // Save as Mine in slot 0, Exit to Main without saving, a new career of other names,
            // then the slot's Load and Yes to "Lose current game?".
            Mw2Shell s = _run.Career(1490, Lines(ShellSession.Menu(500, "Game", "Save/Load"),
                new[] { "600 click 100 100", "620 click 100 100", "640 text Mine", "660 key Return", "700 click 560 405" },
                ShellSession.Menu(800, "Game", "Exit to Main"),
                new[]
                {
                    "850 key N", "900 mouse 500 70", "920 click 500 70", "1040 click 260 320", "1140 key Return",
                    "1160 text Bob", "1180 key Return", "1200 text Hawks", "1220 key Return", "1290 click 560 450",
                },
                ShellSession.Menu(1400, "Game", "Save/Load"), new[] { "1500 click 100 100", "1550 click 450 405", "1600 key Y" }));
            Assert.Equal("HAWKS", s.Career.UnitName);
            _run.RunTo(1580);
            Assert.Contains("Lose current game?", _run.DialogText);
            _run.RunTo(1700);
            Assert.Equal("MainMenuScreen", _run.Screen);
            Career c = s.Career;
            Assert.Equal("WOLVES", c.UnitName);
            Assert.Equal("ACE", Assert.Single(c.UnitPilots).Name);
            Assert.Equal("MINE", c.SaveName);
            Assert.Equal(SampleCareer.StartFunds, c.Funds);
            Assert.Single(c.UnitMechs);
        }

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

        [Fact]
        public void MechFactory_BuysTheLabMechAtItsValueAndSellsItBackAtSixtyPercent()
        {
            // The market's third row, Buy and Yes; the unit's second row, Sell and Yes; Exit.
            Mw2Shell s = _run.Career(740, Lines(Menu(500, "Mech Factory"), new[]
            {
                "600 click 300 120", "650 click 330 395", "700 key Y",
                "750 click 480 110", "800 click 530 395", "850 key Y", "900 click 550 450",
            }));
            Career c = s.Career;
            MechRecord bought = c.UnitMechs.Single(m => m.Str(256, 58) == SampleCareer.LabMekName);
            int value = new MechFactory(c, s.Data.Tables).Value(bought);
            Assert.True(value > 0);
            Assert.Equal(SampleCareer.StartFunds - value, c.Funds);
            Assert.Equal(2, c.UnitMechs.Count);
            _run.RunTo(820);
            Assert.Contains("Sell this Mech?", _run.DialogText);
            _run.RunTo(950);
            Assert.Equal("MechOpsScreen", _run.Screen);
            Assert.Equal(SampleCareer.StartFunds - value + (int)(value * 0.6), c.Funds);
            Assert.Single(c.UnitMechs);
            Assert.Contains(bought, c.MarketMechs);
        }

        [Fact]
        public void MechLab_RefusesAnOverweightLoadoutThenAddsALaserAndRemovesTheCannon()
        {
            // The dealer's heavy gun and laser; in the lab the left torso takes the heavy gun and
            // Exit's Yes is refused, Remove takes it out, Add puts the laser in, the left arm's
            // cannon is removed, and Exit's Yes pays for the change.
            Mw2Shell s = _run.Career(1320, Lines(Menu(500, "Arms Merchant"),
                new[] { "600 click 260 170", "650 click 330 395", "700 click 260 150", "750 click 330 395" },
                Menu(900, "Customization"), new[]
                {
                    "1000 click 149 128", "1100 click 500 130", "1150 click 537 398", "1250 click 550 450", "1300 key Y",
                    "1350 key Return", "1400 click 300 118", "1450 click 330 398", "1550 click 500 119", "1600 click 537 398",
                    "1650 click 190 170", "1700 click 300 118", "1750 click 330 398", "1850 click 550 450", "1900 key Y",
                    "1950 key Return",
                }));
            Assert.Equal("Mech exceeds|Defined Maximum Tonnage.|", _run.DialogText);
            _run.RunTo(1920);
            Assert.Equal("|Customization cost 100,000 CBills|", _run.DialogText);
            _run.RunTo(2000);
            Assert.Equal("MechOpsScreen", _run.Screen);
            Career c = s.Career;
            MechRecord mech = Assert.Single(c.UnitMechs);
            int[] Section(int n) => Enumerable.Range(0, 12).Select(j => mech.Crit(n, j)).ToArray();
            // The screen's left torso is the record's section 3: the laser only; no cannon left.
            Assert.Equal(SampleCareer.Weapons[0].Index, Assert.Single(Section(3), code => code > 0) / 100);
            Assert.DoesNotContain(Section(5), code => code / 100 == SampleCareer.Weapons[1].Index);
            Assert.True(mech.I32(512) >= mech.I32(516));
            // The heavy gun and the cannon back in stock; two criticals changed at 50,000 each.
            Assert.Equal(new[] { 2, 3 }, c.UnitWeapons.Select(w => w.Index).OrderBy(i => i));
            Assert.Equal(SampleCareer.StartFunds - SampleCareer.Weapons[2].Price - SampleCareer.Weapons[0].Price - 100000, c.Funds);
        }

        [Fact]
        public void WeaponGroups_SetsTheGroupsTheMissionReadsFromTheMek()
        {
            // The laser's row twice (group 2), the cannon's once (group 1), Exit.
            Mw2Shell s = _run.Career(800, Lines(Menu(500, "Weapons Grouping"),
                new[] { "600 click 400 104", "650 click 400 104", "700 click 400 115", "750 click 550 450" }));
            Assert.Equal("MechOpsScreen", _run.Screen);
            MechRecord mech = s.Career.UnitMechs[0];
            Assert.Equal(new[] { 2, 1 }, new[] { WeaponGroups.Group(mech, 0), WeaponGroups.Group(mech, 1) });
            MekLoadout loadout = MekLoadout.Decode(mech.ToMek());
            Assert.Equal(new[] { 2, 1 }, loadout.WeaponGroups);
        }

        [Fact]
        public void Repair_RestoresTheDamagedMechAndChargesArmorAndInternals()
        {
            // The office, the mech bay, mech ops and the repair bay; Repair All, Accept and Yes.
            Mw2Shell s = _run.Career(470, "500 click 120 330", "600 click 470 350", "700 click 50 300", "800 click 120 330",
                "900 click 118 406", "1000 click 550 450", "1050 key Y");
            Career c = s.Career;
            MechRecord mech = c.UnitMechs[0];
            MechRecord pristine = c.UnitCopies.Single(m => m.MechId == mech.MechId);
            // The mission's part: eight points of centre torso armor and five of structure lost.
            MechRecord hit = mech.Clone();
            hit.SetI32(2272 + 2 * 18 + 8, mech.I32(2272 + 2 * 18 + 8) - 8);
            hit.SetI32(2272 + 2 * 18, mech.I32(2272 + 2 * 18) - 5);
            mech.MergeMissionDamage(hit, s.Data.Tables);
            _run.RunTo(1040);
            Assert.Equal("RepairScreen", _run.Screen);
            Assert.Contains("Accept repairs?", _run.DialogText);
            _run.RunTo(1100);
            Assert.Equal("MechOpsScreen", _run.Screen);
            Assert.Equal(SampleCareer.StartFunds - 8 * 625 - 5 * 200, c.Funds);
            Assert.Equal(pristine.I32(2272 + 2 * 18 + 8), mech.I32(2272 + 2 * 18 + 8));
            Assert.Equal(pristine.I32(2272 + 2 * 18), mech.I32(2272 + 2 * 18));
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

        [Fact]
        public void DutyRoster_GivesTheHiredPilotTheBoughtMechAndAssignsTheTech()
        {
            // A contract, a pilot and a tech hired, the market's first mech bought, then the drop
            // ship's roster: the hired pilot's row, Next, the tech, Exit.
            Mw2Shell s = _run.Career(2050, Lines(Contract,
                Menu(800, "Personnel"), new[] { "900 click 450 120", "950 click 530 400", "1000 click 450 220", "1050 click 530 400", "1100 click 550 450" },
                Menu(1200, "Mech Factory"), new[] { "1300 click 330 395", "1350 key Y", "1400 click 550 450" },
                Menu(1500, "Dropship"), new[]
                {
                    "1600 click 280 250", "1700 click 120 240", "1800 click 200 128", "1850 click 570 315", "1900 click 60 342",
                    "1950 click 550 450",
                }));
            Assert.Equal("DropShipScreen", _run.Screen);
            Career c = s.Career;
            PilotRecord hired = c.UnitPilots.Single(p => !p.Player);
            MechRecord mech = c.UnitMechs.Single(m => m.PilotId == hired.Id);
            Assert.Equal(1, c.UnitMechs.IndexOf(mech));
            Assert.Equal(1, Assert.Single(c.UnitTechs).Data[44]);
            Assert.True(c.PlayerHasMech());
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
    }
}
