namespace MW2.Shell
{
    /// <summary>The ledger arithmetic of the shell screens.</summary>
    public static class ShellEconomy
    {
        /// <summary>The unit's assets: every unit mech at its year-adjusted
        /// price, plus the price of each unit weapon and ammo item.</summary>
        public static int UnitAssets(Career career, ShellTables tables)
        {
            int t = 0;
            foreach (var mech in career.UnitMechs) t += MechPrice(mech, career.Year, tables);
            foreach (var w in career.UnitWeapons) t += w.Price;
            foreach (var a in career.UnitAmmo) t += a.Price;
            return t;
        }

        /// <summary>One fitted mech's worth: its table price adjusted for the
        /// year, plus 625 per point at +8 and +12 and 200 per point at +0 of
        /// each of the eight part rows from 0x8E0, plus the item price of each
        /// critical coded 7000 to 9999, plus each weapon or ammo critical.</summary>
        public static int MechPrice(MechRecord mech, int year, ShellTables tables)
        {
            int i = tables.FindMech(mech.Code, 71);
            // A mech code missing from the table is priced from a base of 2,000,000 before the
            // year adjustment.
            int t = i < 0 ? 2000000 : tables.Mech(i).Price;
            int price = AdjustForYear(year, mech.TechYear, t);
            for (int part = 0; part < 8; part++)
            {
                // Part rows are 18 bytes apart: part 0 is at 0x8E0 and part 7 at 0x95E. For
                // example, right 10, left 4 and heat 3 add 6250 + 2500 + 600 = 9350. A negative
                // right or left value, or a heat value of zero or less, adds nothing.
                int row = 0x8E0 + part * 18;
                int right = mech.I32(row + 8), left = mech.I32(row + 12), heat = mech.I32(row);
                if (right >= 0) price += right * 625;
                if (left >= 0) price += left * 625;
                if (heat > 0) price += heat * 200;
                for (int c = 0; c < 12; c++)
                {
                    int code = mech.Crit(part, c);
                    // Item criticals are priced once per slot they fill, unlike the weapon and
                    // ammo criticals below.
                    if (code >= 7000 && code < 10000)
                    {
                        int hit = Career.ItemIndex(2, code, tables);
                        if (hit >= 0) price += tables.Item(hit).Price;
                    }
                }
            }
            // A weapon or ammo critical is priced once; later slots of the
            // same part and of later parts holding the same code are skipped.
            var seen = new bool[8, 12];
            for (int a = 0; a < 8; a++)
                for (int c = 0; c < 12; c++)
                {
                    if (seen[a, c]) continue;
                    seen[a, c] = true;
                    int code = mech.Crit(a, c);
                    if (code <= 0 || (code >= 7000 && code < 10000)) continue;
                    // Codes 1 to 6999 are priced at the weapon row's Price. Codes of 10000 and up
                    // are priced at its AmmoPrice. Codes of zero or less are empty slots.
                    int kind = code < 7000 ? 0 : 1;
                    int i0 = Career.ItemIndex(kind, code, tables);
                    for (int o = a; o < 8; o++)
                        for (int d = o == a ? c + 1 : 0; d < 12; d++)
                        {
                            if (mech.Crit(o, d) != code) continue;
                            seen[o, d] = true;
                        }
                    price += kind == 0 ? tables.Weapon(i0).Price : tables.Weapon(i0).AmmoPrice;
                }
            return price;
        }

        /// <summary>Scales a table price by the gap between the career year
        /// and the year of the mech's technology: older technology sells below
        /// its list price, newer technology above.</summary>
        public static int AdjustForYear(int careerYear, int techYear, int basePrice)
        {
            // f stays 0 when the years match or the pair is not listed, so the price is unchanged.
            double f = 0;
            switch (careerYear)
            {
                case 3025:
                    if (techYear == 3039) f = 0.5;
                    else if (techYear == 3050) f = 0.75;
                    break;
                case 3039:
                    if (techYear == 3025) f = -0.1;
                    else if (techYear == 3050) f = 0.5;
                    else if (techYear == 3055) f = 0.75;
                    break;
                case 3050:
                    if (techYear == 3025) f = -0.25;
                    else if (techYear == 3039) f = -0.1;
                    else if (techYear == 3055) f = 0.5;
                    else if (techYear == 3058) f = 0.75;
                    break;
                case 3055:
                    if (techYear == 3025) f = -0.5;
                    else if (techYear == 3039) f = -0.25;
                    else if (techYear == 3050) f = -0.1;
                    else if (techYear == 3058) f = 0.5;
                    break;
                case 3058:
                    if (techYear == 3039) f = -0.5;
                    else if (techYear == 3050) f = -0.25;
                    else if (techYear == 3055) f = -0.1;
                    break;
            }
            // For example, base 1,000,000 with career 3050 and tech 3025 gives 1,000,000 × 0.75 =
            // 750,000. The cast truncates toward zero.
            return (int)(basePrice * (1 + f));
        }

        /// <summary>True when the unit has a mech, or when its funds plus its
        /// assets reach the price of the cheapest mech on the market.</summary>
        public static bool CanAffordAnyMech(Career career, ShellTables tables)
        {
            // A unit that owns any mech passes without being priced.
            if (career.UnitMechs.Count > 0) return true;
            int stake = career.Funds + UnitAssets(career, tables);
            // With an empty market the cheapest price stays at 100,000,000, so the stake has to
            // reach that.
            int cheapest = 100000000;
            foreach (var mech in career.MarketMechs)
            {
                int p = MechPrice(mech, career.Year, tables);
                if (p < cheapest) cheapest = p;
            }
            return stake >= cheapest;
        }
    }
}
