namespace MW2.Shell
{
    /// <summary>The funds strip of the shell screens: FUNDS at the top right,
    /// and PRICE and BALANCE rows below it while the price is shown. Nothing
    /// draws in career modes 0 and 2.</summary>
    public static class ShellFunds
    {
        /// <summary>One instance per screen, returned in paint order.</summary>
        public static ShellItemList Build(Mw2Shell s, int priceY, int balanceY,
            out ShellItemList.Entry price, out ShellItemList.Entry balance)
        {
            var c = s.Career;
            var remap = ShellSurface.MakeRemap(17);
            var list = new ShellItemList();
            // The paint order fixes the indexes: 0 and 1 are funds, 2 and 3 price, and 4 and 5
            // balance. ShowPrice toggles indexes 2 to 5.
            list.Entries.Add(new ShellItemList.Entry { X = 488, Y = 8, Draw = e =>
                c.Mode != 0 && c.Mode != 2 ? Send("Funds:", e.X, e.Y) : null });
            list.Entries.Add(new ShellItemList.Entry { X = 624, Y = 8, Draw = e =>
                c.Mode != 0 && c.Mode != 2 ? Right(Debriefing.Money(c.Funds), e.X, e.Y) : null });
            list.Entries.Add(new ShellItemList.Entry { X = 488, Y = priceY, Draw = e =>
                e.Data2 != 0 && c.Mode != 0 && c.Mode != 2 ? Send("Price:", e.X, e.Y) : null });
            // The value entries start at Y = int.MinValue and are handed back through the out
            // parameters for the caller to place.
            price = new ShellItemList.Entry { X = 624, Y = int.MinValue, Draw = e =>
                e.Data2 != 0 && c.Mode != 0 && c.Mode != 2 ? Right(Debriefing.Money(e.Data), e.X, e.Y) : null };
            list.Entries.Add(price);
            list.Entries.Add(new ShellItemList.Entry { X = 488, Y = balanceY, Draw = e =>
                e.Data2 != 0 && c.Mode != 0 && c.Mode != 2 ? Send("Bal:", e.X, e.Y) : null });
            balance = new ShellItemList.Entry { X = 624, Y = int.MinValue, Draw = e =>
                e.Data2 != 0 && c.Mode != 0 && c.Mode != 2 ? Right(Debriefing.Money(e.Data), e.X, e.Y) : null };
            list.Entries.Add(balance);
            return list;
            ShellText Send(string text, int x, int y)
            { var t = new ShellText(s.Surface, s.Font7, text, x, y, remap); t.Show(1); return t; }
            ShellText Right(string text, int x, int y)
            { return Send(text, x - s.Font7.Width(text), y); }
        }

        /// <summary>Shows or hides the PRICE and BALANCE rows.</summary>
        public static void ShowPrice(ShellItemList list, bool show)
        { for (int i = 2; i < 6; i++) list.Entries[i].Data2 = show ? 1 : 0; list.Refresh(); }
    }
}
