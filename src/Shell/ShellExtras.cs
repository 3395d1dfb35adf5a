/*
 * Turns a finished mission into debriefing text and career changes, builds the monthly finance
 * page, and keeps a ten-row high-score table in a fixed byte block. Debriefing.Objectives rebuilds
 * the objective counts and Income from scratch. Funds then adds Compensation into Income. Advance,
 * in campaign mode, adds Income to the career funds, charges expenses, calls RemoveDead and loads
 * the next step. Deaths flags aerotechs with Data[93], which RemoveDead later uses to remove them.
 * FinanceReport.Read gathers figures that PageText lays out. HighScores loads a saved or default
 * block, and Offer inserts a score and re-sorts the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MW2.Shell
{
    // Post-mission logic: the debriefing books the mission report (targets, bonuses, bounties
    // and compensation), and a campaign then advances to the step its outcome leads to.
    public sealed class Debriefing
    {
        private readonly Career _c;
        private readonly ShellTables _t;
        private readonly ShellFont _font;
        /// <summary>
        /// Income is reset by Objectives, grows with rewards and kill bounties, gets Compensation
        /// added by Funds, and is added to career funds by Advance. Compensation therefore reaches
        /// the funds only if Funds ran before Advance.
        /// </summary>
        public int Income, Compensation;
        /// <summary>
        /// Counts of successful Target, Bonus and Bounty objectives; Objectives resets them to zero
        /// on every call.
        /// </summary>
        public int TargetsDone, BonusesDone, BountiesDone;

        public Debriefing(Career career, ShellTables tables, ShellFont font11)
        { _c = career; _t = tables; _font = font11; }

        /// <summary>
        /// Groups digits with commas regardless of culture. The sign is removed first so it is not
        /// counted as a digit. For -1234567 the digits have length 7, so commas go before index 1
        /// (7-1=6) and index 4 (7-4=3), giving "-1,234,567".
        /// </summary>
        public static string Money(int value)
        {
            string text = value.ToString(CultureInfo.InvariantCulture);
            bool neg = text.StartsWith("-");
            if (neg) text = text.Substring(1);
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0 && (text.Length - i) % 3 == 0) sb.Append(',');
                sb.Append(text[i]);
            }
            return neg ? "-" + sb : sb.ToString();
        }

        /// <summary>
        /// Emits a cell at column 514 with the value's width in the 11-point font after \b. This is
        /// the same \g/\b markup FinanceReport uses for right-aligned amounts, and both numbers are
        /// zero-padded to three digits.
        /// </summary>
        private string Column(string value)
        { return string.Format("\\g{0:000}\\b{1:000}{2}", 514, _font.Width(value), value); }

        /// <summary>
        /// The kill count is the sum of two unsigned 16-bit values at offsets 30 and 74 of the
        /// combat block. Each call recomputes the counts and Income, so calling it twice does not
        /// double them.
        /// </summary>
        public string Objectives(ShellMissionReport report, byte[] combat)
        {
            TargetsDone = BonusesDone = BountiesDone = 0;
            Income = 0;
            int kills = BitConverter.ToUInt16(combat, 30) + BitConverter.ToUInt16(combat, 74);
            bool campaign = _c.Mode == 1;
            var order = new List<int>();
            for (int i = 0; i < report.Count; i++) order.Add(i);
            // Sorts row indices by Item4, the time, in ascending order, with negative (unfinished)
            // times last. For example, times 90, -1 and 30 give 30, 90, DNF. Equal times end in
            // whatever order the quicksort below leaves them.
            MsvcQsort(order, (a, b) =>
            {
                int A = report.Objective(a).Item4, B = report.Objective(b).Item4;
                if (A < 0) return 1;
                if (B < 0) return -1;
                if (B >= A) return A >= B ? 0 : -1;
                return 1;
            });
            var table = new StringBuilder();
            // The Reward header and every reward cell exist only in campaign mode; elsewhere
            // Column("") still emits the positioning markup with an empty value.
            table.Append(ShellFont.Tr("Time") + "\\g040" + ShellFont.Tr("Type") + "\\g110"
                + ShellFont.Tr("Objective") + "\\g400" + ShellFont.Tr("Status")
                + Column(campaign ? ShellFont.Tr("Reward") : "") + "\\n");
            for (int i = 0; i < order.Count; i++)
            {
                var obj = report.Objective(order[i]);
                // paid stays -1 only for kind 0, so Default rows get no reward cell, while every
                // other kind gets one (blank outside campaign). Only the exact codes 1, 2, 4 and 8
                // match; any other value, such as 3, is reported as Unknown with 0 paid.
                string kind; string pay = ""; int paid = -1;
                switch (obj.Item2)
                {
                    case 0: kind = "Default"; break;
                    case 1:
                        kind = "Target";
                        if (obj.Item1) { TargetsDone++; paid = _c.TargetPay; Income += paid; }
                        else paid = 0;
                        break;
                    case 2:
                        kind = "Bonus";
                        if (obj.Item1) { BonusesDone++; paid = _c.BonusPay; Income += paid; }
                        else paid = 0;
                        break;
                    case 4:
                        kind = "Bounty";
                        if (obj.Item1) { BountiesDone++; paid = _c.BountyPay; Income += paid; }
                        else paid = 0;
                        break;
                    case 8: kind = "Return"; paid = 0; break;
                    default: kind = "Unknown"; paid = 0; break;
                }
                if (paid >= 0) pay = Column(campaign ? Money(paid) : "");
                string status = ShellFont.Tr(obj.Item1 ? "Successful" : "Failed");
                // Item4 is seconds, shown as mm:ss with minutes wrapped at 60. For example, 3725
                // gives 62 % 60 = 2 minutes and 5 seconds, so "02:05".
                string time = obj.Item4 < 0 ? "DNF" : string.Format("{0:00}:{1:00}", obj.Item4 / 60 % 60, obj.Item4 % 60);
                // A newline follows every row except the last, which gets one only when a kill
                // line will follow.
                table.Append(time + "\\g040" + ShellFont.Tr(kind) + "\\g110" + ShellFont.Tr(Collapse(obj.Item6)) + pay + "\\g400" + status
                    + (i < order.Count - 1 ? "\\n" : (kills > 0 ? "\\n" : "")));
            }
            if (campaign)
            {
                if (kills > 0)
                {
                    string label = ShellFont.Tr(kills == 1 ? "Cash bounty for 1 confirmed kill"
                        : string.Format("Cash bounty for {0} confirmed kills", kills));
                    // Kills are paid at the bounty rate. For example, 3 kills at 10,000 adds
                    // 30,000 to Income. Outside campaign mode only the kill total is printed and
                    // no money is booked.
                    int money = kills * _c.BountyPay;
                    Income += money;
                    table.Append("\\n\\g110" + label + Column(Money(money)));
                }
            }
            else table.Append("\\n\\n\\g110" + ShellFont.Tr(string.Format("Total confirmed kills: {0}", kills)));
            return table.ToString();
        }

        /// <summary>
        /// Replaces each run of characters below 0x21 (spaces, tabs, line breaks) with one space,
        /// so objective text stays on a single table line. Runs at the start or end become a single
        /// space rather than being trimmed.
        /// </summary>
        private static string Collapse(string s)
        {
            var sb = new StringBuilder();
            bool space = false;
            foreach (char c in s)
                if (c < 0x21) { if (!space) { sb.Append(' '); space = true; } }
                else { space = false; sb.Append(c); }
            return sb.ToString();
        }

        /// <summary>
        /// Iterative quicksort using an explicit stack. Ranges of 8 or fewer are finished by
        /// selection sort, which moves the largest remaining element to the end. Larger ranges swap
        /// the middle element to lo as the pivot. Then i skips elements comparing &lt;= pivot and j
        /// skips elements comparing &gt;= pivot, swapping until they cross. The pivot lands at j.
        /// The larger side is pushed and the smaller side continues the loop, which bounds the
        /// stack depth.
        /// </summary>
        private static void MsvcQsort(List<int> a, Func<int, int, int> comp)
        {
            if (a.Count < 2) return;
            void Swap(int m, int n) { int t = a[m]; a[m] = a[n]; a[n] = t; }
            var stack = new Stack<(int lo, int hi)>();
            int lo = 0, hi = a.Count - 1;
            while (true)
            {
                int n = hi - lo + 1;
                if (n <= 8)
                {
                    for (int maxi = hi; maxi > lo; maxi--)
                    {
                        int m = lo;
                        // The strict > keeps the first of several equal maxima as the one moved to
                        // maxi.
                        for (int i = lo + 1; i <= maxi; i++) if (comp(a[i], a[m]) > 0) m = i;
                        Swap(m, maxi);
                    }
                }
                else
                {
                    Swap(lo + n / 2, lo);
                    int i = lo, j = hi + 1;
                    for (;;)
                    {
                        do { i++; } while (i <= hi && comp(a[i], a[lo]) <= 0);
                        do { j--; } while (j > lo && comp(a[j], a[lo]) >= 0);
                        if (j < i) break;
                        Swap(i, j);
                    }
                    Swap(lo, j);
                    // Compares the left size (lo..j-1) with the right size (i..hi). Sides with
                    // fewer than two elements are neither pushed nor continued.
                    if (j - 1 - lo >= hi - i)
                    {
                        if (lo + 1 < j) stack.Push((lo, j - 1));
                        if (i < hi) { lo = i; continue; }
                    }
                    else
                    {
                        if (i < hi) stack.Push((i, hi));
                        if (lo + 1 < j) { hi = j - 1; continue; }
                    }
                }
                if (stack.Count == 0) return;
                (lo, hi) = stack.Pop();
            }
        }

        /// <summary>
        /// Adds Compensation into Income before printing, so a second call would add it again.
        /// Balance = funds + income - expenses. For example, 100,000 + 50,000 - 30,000 gives
        /// 120,000, with the expenses line shown as "-30,000". Advance passes true to UnitExpenses
        /// when it books; here false is passed.
        /// </summary>
        public string Funds()
        {
            var sb = new StringBuilder();
            sb.Append(ShellFont.Tr("Funds: ") + Column(Money(_c.Funds)) + "\\n");
            Income += Compensation;
            sb.Append(ShellFont.Tr("Contract compensation: ") + Column(Money(Compensation)) + "\\n");
            sb.Append(ShellFont.Tr("Total Income: ") + Column(Money(Income)) + "\\n");
            sb.Append(ShellFont.Tr("Total expenses:  ") + Column(Money(-_c.UnitExpenses(false))) + "\\n");
            sb.Append(Column("--------------") + "\\n");
            sb.Append(ShellFont.Tr("Balance: ") + Column(Money(_c.Funds + Income - _c.UnitExpenses(false))) + "\\n");
            return sb.ToString();
        }

        private string MechName(MechRecord m)
        {
            int i = _t.FindMech(m.Code, 71);
            // Returns an empty name when the mech's code is not in the tables.
            return i < 0 ? "" : _t.MechName(i);
        }

        // The name an aerotech's mech composite is saved under.
        public static string TechMekName(TechRecord tech)
        {
            string n = tech.Str(77, 16);
            // Keeps the first five characters of the 16-character name at offset 77, appends
            // "MER", then everything from index 8 on, dropping indices 5 to 7. For example,
            // "ABCDEFGHIJ" becomes "ABCDEMERIJ.MEK".
            return (n.Length > 5 ? n.Substring(0, 5) : n) + "MER" + (n.Length > 8 ? n.Substring(8) : "") + ".MEK";
        }

        /// <summary>
        /// Lists non-player pilots whose assigned mech is destroyed, and aerotechs (Data[44] == 1)
        /// whose composite, read through writtenMek, is destroyed. Setting Data[93] is the only
        /// thing that lets RemoveDead drop an aerotech, so this must run first. A null writtenMek
        /// reports no aerotech deaths.
        /// </summary>
        public string Deaths(Func<string, MechRecord> writtenMek)
        {
            var sb = new StringBuilder();
            foreach (var pilot in _c.UnitPilots)
            {
                if (pilot.Player) continue;
                var mech = _c.UnitMechs.Find(m => m.PilotId == pilot.Id);
                if (mech != null && mech.Destroyed)
                    sb.Append(ShellFont.Tr(pilot.Name + " died in battle losing a " + MechName(mech)) + "\\n");
            }
            foreach (var tech in _c.UnitTechs)
            {
                if (tech.Data[44] != 1) continue; // aerotechs only
                var mech = writtenMek != null ? writtenMek(TechMekName(tech)) : null;
                if (mech != null && mech.Destroyed)
                {
                    tech.Data[93] = 1; // technician removed with their destroyed mech
                    sb.Append(ShellFont.Tr(tech.Name + " died in battle losing a " + MechName(mech) + " aerotech") + "\\n");
                }
            }
            return sb.ToString();
        }

        public string SalvageNote(bool salvageFile, bool noOpportunity, int salvageCount)
        {
            // Salvage notes appear only in campaign mode with a salvage file present;
            // noOpportunity takes precedence over the count, and any nonzero count yields no note.
            if (!salvageFile || _c.Mode != 1) return "";
            if (noOpportunity)
                return "\\n" + ShellFont.Tr("No opportunity for salvage was available.") + "\\n";
            return salvageCount == 0 ? "\\n" + ShellFont.Tr("No mechs were salvaged.") + "\\n" : "";
        }

        // The missions whose steps allow salvage.
        public static bool SalvageAllowed(string mission)
        {
            string m = mission ?? "";
            // The family is the first three characters in lower case, and the step is the fourth
            // character if it is a digit, else 0. For example, "LUT4SCN1" gives family "lut" and
            // step 4, which is allowed. Step 0 is in no list, so listed families need a digit. A
            // null mission falls to default and returns false.
            string family = (m.Length > 3 ? m.Substring(0, 3) : m).ToLowerInvariant();
            int step = m.Length > 3 && m[3] >= '0' && m[3] <= '9' ? m[3] - '0' : 0;
            bool In(params int[] yes) { return Array.IndexOf(yes, step) >= 0; }
            switch (family)
            {
                case "bet": return In(1, 3, 4, 5);
                case "gra": return In(1, 2, 3, 5);
                case "iva": return In(1);
                case "lut": return In(1, 2, 4, 5, 6);
                case "mcc": return In(3, 4, 6, 7);
                case "tra": return In(4);
                case "spa": case "wol": case "big": case "dou": case "dow": case "med": case "mou":
                case "myb": case "out": case "rev": case "rog": case "sur": case "sol": return true;
                default: return false;
            }
        }

        // The salvage roll.
        public void RollSalvage(Func<int> rand)
        {
            // Each item and then each mech consumes one rand() value, in list order. The flag is
            // set when the roll mod 100 is at most the chance, so a chance of 60 succeeds on 61 of
            // the 100 values 0 to 99.
            if (_c.Byte23B7) return;
            foreach (var item in _c.StepItems)
                item.Data[9] = (byte)(item.Field12 < rand() % 100 ? 0 : 1);
            foreach (var mech in _c.StepMechs)
                mech.Data[2510] = (byte)(mech.SalvageChance < rand() % 100 ? 0 : 1);
        }

        // A pilot whose mech was destroyed is written off with the mech (and its spare copy too).
        public void RemoveDead()
        {
            // Iterates over a snapshot because removing from UnitPilots inside a foreach over it
            // would throw. Each destroyed non-player mech goes with its pilot and the copy sharing
            // its MechId.
            foreach (var pilot in _c.UnitPilots.ToArray())
            {
                if (pilot.Player) continue;
                var mech = _c.UnitMechs.Find(m => m.PilotId == pilot.Id);
                if (mech == null || !mech.Destroyed) continue;
                var spare = _c.UnitCopies.Find(m => m.MechId == mech.MechId);
                _c.UnitMechs.Remove(mech);
                if (spare != null) _c.UnitCopies.Remove(spare);
                _c.UnitPilots.Remove(pilot);
            }
            // Removes aerotechs flagged by Deaths; without that earlier call none are removed
            // here.
            _c.UnitTechs.RemoveAll(tech => tech.Data[44] == 1 && tech.Data[93] == 1);
        }

        // Losing the player's mech on mission: outside the four listed missions the mech and its
        // spare copy go and the player is left without a mech.
        public void LoseEjectedMech()
        {
            string name = _c.Mission.ToUpperInvariant();
            // These four missions are compared case-insensitively after the upper-casing above.
            if (name == "SIG2SCN1" || name == "SIG4SCN1" || name == "OUT3SCN1" || name == "MCC4SCN1")
                return;
            var player = _c.UnitPilots.Find(p => p.Player);
            var ejected = player != null ? _c.UnitMechs.Find(x => x.PilotId == player.Id) : null;
            var copy = ejected != null ? _c.UnitCopies.Find(x => x.MechId == ejected.MechId) : null;
            if (ejected != null) _c.UnitMechs.Remove(ejected);
            if (copy != null) _c.UnitCopies.Remove(copy);
            // A MechId of -1 marks a pilot with no mech, as Advance also sets.
            if (player != null) player.MechId = -1;
        }

        public void RestoreFromCopies()
        {
            // For each copy, the unit mech with the same MechId is replaced by a clone of the
            // copy. Its pilot is carried over first so the assignment survives. A copy without a
            // matching mech is still added, and replaced mechs move to the end of UnitMechs.
            foreach (var copy in _c.UnitCopies)
            {
                var mech = _c.UnitMechs.Find(m => m.MechId == copy.MechId);
                copy.PilotId = mech != null ? mech.PilotId : copy.PilotId;
                if (mech != null) _c.UnitMechs.Remove(mech);
                _c.UnitMechs.Add(copy.Clone());
            }
        }

        // FinishBattle: a solo mission ends the scenario; a campaign then advances to the outcome
        // step. Returns the exit code (49195 = pilot killed).
        public uint Advance(ShellData data)
        {
            // Solo mode only changes state on success. Step type 1 loads the success step. Types 2
            // and 3 keep mechs whose I32(2452) is positive, their copies, and only the player
            // pilot, left without a mech. Solo mode always returns 0.
            if (_c.Mode == 0)
            {
                switch (_c.StepType)
                {
                    case 1: if (_c.Outcome239C) _c.LoadStep(_c.SuccessStep(0), data); break;
                    case 2: case 3:
                        if (_c.Outcome239C)
                        {
                            var alive = _c.UnitMechs.FindAll(m => m.I32(2452) > 0);
                            var copies = alive.ConvertAll(m => _c.UnitCopies.Find(x => x.MechId == m.MechId));
                            _c.UnitMechs.Clear(); _c.UnitMechs.AddRange(alive);
                            _c.UnitCopies.Clear(); foreach (var copy in copies) if (copy != null) _c.UnitCopies.Add(copy);
                            var pilot = _c.UnitPilots.Find(p => p.Player);
                            if (pilot != null) { pilot.MechId = -1; _c.UnitPilots.Clear(); _c.UnitPilots.Add(pilot); }
                        }
                        break;
                }
                return 0;
            }
            // Any mode other than 0 or 1 returns 0 with no change.
            if (_c.Mode != 1) return 0;
            // Funds, expenses and dead removal are applied before the outcome check, so they stand
            // even when 49195 is returned.
            _c.Funds += Income;
            _c.UnitExpenses(true);
            RemoveDead();
            switch (_c.StepType)
            {
                case 0:
                    _c.LoadStep(_c.SuccessStep(0), data);
                    break;
                case 1:
                    if (_c.Outcome239C) _c.LoadStep(_c.SuccessStep(0), data);
                    else
                    {
                        // 49195 is returned only when the failure step is named DEATH, in any
                        // letter case; otherwise the failure step is loaded.
                        if (String.Equals(_c.FailStep(0), "DEATH", StringComparison.OrdinalIgnoreCase)) return 49195;
                        _c.LoadStep(_c.FailStep(0), data);
                    }
                    break;
                case 2:
                    if (!_c.Outcome239C && String.Equals(_c.FailStep(0), "DEATH", StringComparison.OrdinalIgnoreCase)) return 49195;
                    // Step type 2 finishes the campaign after either outcome unless the DEATH
                    // return applies. Type 3 finishes only on failure.
                    _c.Finished239D = true;
                    break;
                case 3:
                    if (_c.Outcome239C) _c.LoadStep(_c.SuccessStep(0), data);
                    else _c.Finished239D = true;
                    break;
            }
            return 0;
        }
    }

    // The financial report: every expense a month of command costs, against funds.
    public sealed class FinanceReport
    {
        public int Maintenance, TechnicianSalaries, Travel, BrokerFees, GuildDues;
        public int PilotSalaries, AeroTechSalaries, MonthlyCosts;
        public int Funds, InventoryValue, NetWorth;

        // The amounts are right-aligned at a fixed column; the text width rides in \b.
        public static string PageText(FinanceReport r, Career career, ShellFont normal, ShellFont large)
        {
            // "N0" with the invariant culture gives the same comma grouping as Debriefing.Money.
            // Each amount's width is measured in the font its line is drawn with, so amounts align
            // at column 280.
            string Money(int value) { return value.ToString("N0", CultureInfo.InvariantCulture); }
            string Amount(int value, ShellFont font)
            {
                string f = Money(value);
                return string.Format("\\g{0:000}\\b{1:000}{2}", 280, font.Width(f), f);
            }
            var t = new StringBuilder();
            t.Append(ShellFont.Tr("\\lExpenses: ")).Append(string.Format("\\g{0:000}\\b{1:000}", 280, large.Width("C-Bills"))
                + ShellFont.Tr("C-Bills")).Append("\\n\\n");
            t.Append(ShellFont.Tr("Unit Upkeep:") + "\\n");
            t.Append(ShellFont.Tr("\\tBattleMech Maintenance:")).Append(Amount(r.Maintenance, normal)).Append("\\n");
            t.Append(ShellFont.Tr("\\tTechnician Salaries:")).Append(Amount(r.TechnicianSalaries, normal)).Append("\\n");
            t.Append(ShellFont.Tr("\\tTravel Costs:")).Append(Amount(r.Travel, normal)).Append("\\n");
            t.Append(ShellFont.Tr("\\tBroker Fees:")).Append(Amount(r.BrokerFees, normal)).Append("\\n");
            t.Append(ShellFont.Tr("\\tGuild Dues:")).Append(Amount(r.GuildDues, normal)).Append("\\n");
            // The heading appears only when the roster has more than one pilot, while a row is
            // written for every non-player pilot.
            if (career.UnitPilots.Count > 1) t.Append("\\n" + ShellFont.Tr("Pilot Salaries:") + "\\n");
            foreach (var pilot in career.UnitPilots) if (!pilot.Player)
                t.Append("\\t").Append(ShellFont.Tr(pilot.Name)).Append(Amount(pilot.I32(60), normal)).Append("\\n");
            // Rows use the same I32(60) and I32(36) fields that Read sums, so they add up to
            // PilotSalaries and AeroTechSalaries.
            foreach (var tech in career.UnitTechs)
                t.Append(ShellFont.Tr("\\tAeroTech: ")).Append(ShellFont.Tr(tech.Name)).Append(Amount(tech.I32(36), normal)).Append("\\n");
            t.Append("\\n" + ShellFont.Tr("Total Monthly Costs: ")).Append(Amount(r.MonthlyCosts, normal)).Append("\\n\\n");
            t.Append(ShellFont.Tr("\\lAvailable Funds: ")).Append(Amount(r.Funds, large)).Append("\\n");
            t.Append(ShellFont.Tr("\\lTotal Inventory Value: ")).Append(Amount(r.InventoryValue, large)).Append("\\n\\n");
            t.Append(ShellFont.Tr("\\lTotal Net Worth: ")).Append(Amount(r.NetWorth, large)).Append("\\n\\n");
            return t.ToString();
        }

        public static FinanceReport Read(Career career, ShellTables tables)
        {
            // Reads a 32-bit value in machine byte order from the career block. It is a local
            // function, so it first runs inside the initializer, after the null checks.
            int State(int offset) { return BitConverter.ToInt32(career.Data, offset); }
            if (career == null) throw new ArgumentNullException("career");
            if (tables == null) throw new ArgumentNullException("tables");
            var report = new FinanceReport
            {
                Maintenance = State(9123) * career.UnitMechs.Count,
                TechnicianSalaries = State(9127) * career.UnitMechs.Count + 1,
                Travel = State(9131),
                BrokerFees = State(9135),
                GuildDues = State(9139),
                Funds = career.Funds,
                InventoryValue = ShellEconomy.UnitAssets(career, tables),
            };
            foreach (var pilot in career.UnitPilots)
                if (!pilot.Player) report.PilotSalaries += pilot.I32(60);
            foreach (var tech in career.UnitTechs)
                report.AeroTechSalaries += tech.I32(36);
            // MonthlyCosts sums the seven expense lines, while NetWorth is only funds plus
            // inventory value.
            report.MonthlyCosts = report.Maintenance + report.TechnicianSalaries + report.Travel
                + report.BrokerFees + report.GuildDues + report.PilotSalaries + report.AeroTechSalaries;
            report.NetWorth = report.Funds + report.InventoryValue;
            return report;
        }
    }

    // The stored high-score roster (HighScore).
    public sealed class HighScores
    {
        /// <summary>
        /// The layout is a 4-byte row count followed by ten 69-byte records. Each record holds a
        /// pilot name (32 bytes), a unit name (32), a score (int32 at 64) and a new-record flag at
        /// 68, so 4 + 690 = 694.
        /// </summary>
        public const int Size = 694, RecordSize = 69, Count = 10;
        private readonly byte[] _data;
        private HighScores(byte[] data) { _data = data; }

        public static HighScores Load(byte[] saved, ShellTables tables)
        {
            if (tables == null) throw new ArgumentNullException("tables");
            // A saved block is used only if it is exactly 694 bytes with a header count of 10, and
            // it is cloned so the caller's array is not shared. Anything else gets the default
            // block.
            if (saved != null && saved.Length == Size && BitConverter.ToInt32(saved, 0) == Count)
                return new HighScores((byte[])saved.Clone());
            return new HighScores(tables.Defaults.HighScoreBlock());
        }
        public byte[] Save() { return (byte[])_data.Clone(); }
        public int Score(int row) { return BitConverter.ToInt32(_data, 4 + row * RecordSize + 64); }
        public string Pilot(int row) { return ReadName(4 + row * RecordSize); }
        public string Unit(int row) { return ReadName(4 + row * RecordSize + 32); }
        public bool NewRecord(int row) { return _data[4 + row * RecordSize + 68] != 0; }

        private string ReadName(int offset)
        {
            int end = offset;
            while (end < offset + 32 && _data[end] != 0) end++;
            return Encoding.ASCII.GetString(_data, offset, end - offset);
        }

        public bool Offer(Career career, ShellTables tables)
        {
            if (career == null) throw new ArgumentNullException("career");
            if (tables == null) throw new ArgumentNullException("tables");
            PilotRecord pilot = career.UnitPilots.Find(p => p.Player);
            if (pilot == null) return false;
            // Only the flagged row shows as new, because all flags are cleared first, but only
            // once a player pilot exists. The lowest score is found with a strict <, so the first
            // of tied lowest rows is chosen. If every score is at least 500000000, row stays -1
            // and the offer fails.
            int low = 500000000, row = -1;
            for (int i = 0; i < Count; i++)
            {
                _data[4 + i * RecordSize + 68] = 0;
                if (Score(i) < low) { low = Score(i); row = i; }
            }
            int score = career.Funds + ShellEconomy.UnitAssets(career, tables);
            // The score is funds plus unit assets and must strictly exceed the lowest score to
            // enter.
            if (row < 0 || score <= low) return false;
            int offset = 4 + row * RecordSize;
            Array.Clear(_data, offset, RecordSize);
            WriteName(offset, pilot.Name);
            WriteName(offset + 32, career.UnitName);
            Buffer.BlockCopy(BitConverter.GetBytes(score), 0, _data, offset + 64, 4);
            _data[offset + 68] = 1;
            var records = new List<byte[]>(Count);
            for (int i = 0; i < Count; i++)
            {
                var record = new byte[RecordSize];
                Buffer.BlockCopy(_data, 4 + i * RecordSize, record, 0, RecordSize);
                records.Add(record);
            }
            // Sorts rows by descending score; List.Sort is not stable, so rows with equal scores
            // may change places.
            records.Sort((a, b) => BitConverter.ToInt32(b, 64).CompareTo(BitConverter.ToInt32(a, 64)));
            for (int i = 0; i < Count; i++) Buffer.BlockCopy(records[i], 0, _data, 4 + i * RecordSize, RecordSize);
            return true;
        }

        private void WriteName(int offset, string name)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(name ?? "");
            // At most 31 bytes are written, so after Array.Clear byte 31 stays zero and ReadName
            // finds an end. Characters outside ASCII are encoded as '?'.
            Buffer.BlockCopy(bytes, 0, _data, offset, Math.Min(bytes.Length, 31));
        }
    }
}
