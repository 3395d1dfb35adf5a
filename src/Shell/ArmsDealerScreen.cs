/*
 * Runs a five-tab trading screen where the player buys, sells and repairs items against a dealer's
 * goods. Open sets up sounds, animations, click regions and the info, stats and funds lists,
 * creates the ArmsDealer and registers Tick. Tick does one-time drawing on its first call, builds
 * both item panes on the first idle tick, then routes clicks: a row click selects it, a
 * double-click sells or buys, and region clicks switch tabs or run exit, sell, buy or repair.
 * Selection lives in each entry's State, and _rows maps entries back to their row so Rebuild can
 * restore it. Any event other than Mw2Ev.Tick tears the screen down, merges the dealer state and
 * posts the event onward.
 */
using System;
using System.Collections.Generic;

namespace MW2.Shell {
  /// <summary>
  /// All state is static, so Open has to run before any helper or Tick call uses _s or _d.
  /// </summary>
  public static class ArmsDealerScreen {
    // Item list rows are positioned by below / two-below / inherit sentinels.
    private const int Below = Int32.MinValue + 17;
    private const int Same = Int32.MinValue;
    private const int TwoBelow = Int32.MinValue + 34;

    private static Mw2Shell _s;
    /// <summary>
    /// Holds the collections and tab flags; its Stock and Offer fields track which collections the
    /// two panes currently show.
    /// </summary>
    private static ArmsDealer _d;
    private static ShellRegions _regions;
    private static ShellSound _click;
    private static ShellSound _ambient;
    private static ShellSound _exit;
    private static ShellAnim _picture;
    private static ShellAnim[] _tabs;
    private static ShellAnim _exitButton;
    private static ShellAnim _buy;
    private static ShellAnim _sell;
    private static ShellAnim _repair;
    private static ShellItemList _stock;               // player's inventory
    private static ShellItemList _offer;               // dealer's goods
    private static ShellItemList _stats;
    private static ShellItemList _info;
    private static ShellItemList _funds;
    /// <summary>
    /// _price and _balance are entries inside _funds, handed out by ShellFunds.Build; SetPrice
    /// writes their Data.
    /// </summary>
    private static ShellItemList.Entry _price;
    private static ShellItemList.Entry _balance;
    private static string _stockTitle;
    private static string _offerTitle;
    /// <summary>
    /// Negative means no item is selected and the stat values draw nothing; ShowStats sets it to
    /// Index * 100, so index 7 gives 700.
    /// </summary>
    private static int _statsCode;
    /// <summary>
    /// Set only by ShowInfo; DrawRepairCost reads it.
    /// </summary>
    private static ItemRecord _infoItem;
    private static bool _started;
    /// <summary>
    /// Keeps the two panes from being built until the first idle tick.
    /// </summary>
    private static bool _firstLists;
    private static byte[] _normal;                     // remap 22
    private static byte[] _selected;                   // remap 17
    private static byte[] _damaged;                    // remap 56
    /// <summary>
    /// One picture per tab; slot 0 is filled in Open, the others lazily in Tab and then reused.
    /// </summary>
    private static readonly ShellAnim[] _pictures = new ShellAnim[5];

    /// <summary>
    /// Order matters: Tick switches on the index Hit returns, 0 exit, 2 to 6 the tabs, 7 sell, 8
    /// buy, 9 repair; index 1 has no case.
    /// </summary>
    private static readonly ShellRegions.Entry[] Spots = {
      new ShellRegions.Entry(502, 432, 603, 473, 0, 0, ""),
      new ShellRegions.Entry(397, 432, 501, 473, 0, 0, ""),
      new ShellRegions.Entry(9, 13, 102, 38, 0, 0, ""),
      new ShellRegions.Entry(103, 13, 192, 38, 0, 0, ""),
      new ShellRegions.Entry(193, 13, 281, 38, 0, 0, ""),
      new ShellRegions.Entry(282, 13, 370, 38, 0, 0, ""),
      new ShellRegions.Entry(371, 13, 462, 38, 0, 0, ""),
      new ShellRegions.Entry(487, 380, 586, 413, 0, 0, ""),
      new ShellRegions.Entry(285, 380, 382, 413, 0, 0, ""),
      new ShellRegions.Entry(80, 430, 165, 455, 0, 0, ""),
    };

    /// <summary>
    /// Resets selection and list fields, then registers Tick last so the first tick finds
    /// everything built.
    /// </summary>
    public static void Open(Mw2Shell s) {
      _s = s;
      _normal = ShellSurface.MakeRemap(22);
      _selected = ShellSurface.MakeRemap(17);
      _damaged = ShellSurface.MakeRemap(56);
      _started = false;
      _firstLists = true;
      _statsCode = -1;
      _infoItem = null;
      _offer = null;
      _stock = null;
      // Drops row mappings left from an earlier visit to the screen.
      _rows.Clear();
      for (int i = 0; i < 5; i++) _pictures[i] = null;

      _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);

      s.Anims.Clear();
      _click = Sound(53, 50);
      _ambient = Sound(59, 40);
      _ambient.LoopForever();
      _ambient.Play();
      _exit = Sound(57, 40);

      _pictures[0] = new ShellAnim(s.Anims, "amissle", 40, 118, 104, 0);
      _picture = _pictures[0];
      _tabs = new[] {
        new ShellAnim(s.Anims, "bamiss", 15, 12, 97, 0),
        new ShellAnim(s.Anims, "baenrg", 105, 12, 97, 0),
        new ShellAnim(s.Anims, "baproj", 194, 12, 97, 0),
        new ShellAnim(s.Anims, "baequp", 284, 12, 97, 0),
        new ShellAnim(s.Anims, "baammo", 373, 12, 97, 0),
      };
      // Frame 1 marks the active tab; Tab puts every other tab back to frame 0.
      _tabs[0].SetFrame(1);
      _exitButton = new ShellAnim(s.Anims, "baexit", 497, 440, 97, 0);
      _buy = new ShellAnim(s.Anims, "babuy", 291, 382, 97, 0);
      _sell = new ShellAnim(s.Anims, "basell", 496, 382, 97, 0);
      _repair = new ShellAnim(s.Anims, "repair", 80, 430, 97, 0);
      // The repair button is shown here; the other buttons are shown in Tick's first call.
      _repair.Show();

      _info = WeaponInfo();
      _info.Init();
      // DrawRepairCost checks _infoItem before touching _d, so this refresh works before _d is
      // created.
      ShowInfo(null, 0);
      // Not initialised here; ShowStats calls Init the first time an item is selected.
      _stats = WeaponStats();
      _funds = ShellFunds.Build(s, 23, 36, out _price, out _balance);
      _funds.Init();
      ShellFunds.ShowPrice(_funds, false);
      s.Anims.Step();

      _d = new ArmsDealer(s.Career);
      // Paired with the Merge call in Tick's exit path.
      _d.Split();
      s.Register(Tick);
    }

    private static ShellSound Sound(int record, int volume) {
      var sound = new ShellSound(_s.gameObject, _s.Db, record);
      sound.SetVolume(volume);
      return sound;
    }

    // Returns null for a missing string.
    private static ShellText Draw(string text, int x, int y, byte[] remap) {
      if (string.IsNullOrEmpty(text)) return null;
      var line = new ShellText(_s.Surface, _s.Font11, text, x, y, remap);
      line.Show(1);
      return line;
    }

    // Right-aligned text: subtracts the measured width.
    private static ShellText Right(string text, int x, int y, byte[] remap) {
      // x is the right edge: text 30 pixels wide at x 559 starts at 529.
      return Draw(text, x - _s.Font11.Width(text), y, remap);
    }

    private static ShellTables Tables {
      get { return _s.Data.Tables; }
    }

    // The three-line item info under the picture, and the repair cost line.
    private static ShellItemList WeaponInfo() {
      var info = new ShellItemList();
      info.Entries.Add(new ShellItemList.Entry { X = 45, Y = 568 - 268 });
      info.Entries.Add(new ShellItemList.Entry { X = 45, Y = 400 - 88 });
      info.Entries.Add(new ShellItemList.Entry { X = 45, Y = 412 - 88 });
      info.Entries.Add(new ShellItemList.Entry {
        X = 43, Y = 473 - 88, Draw = DrawRepairCost,
      });
      return info;
    }

    // "Repair Cost : {0}", shown only for damaged items in the inventory.
    private static ShellText DrawRepairCost(ShellItemList.Entry e) {
      ItemRecord it = _infoItem;
      // Repair cost is never shown on the ammo tab.
      if (it == null || _d.AmmoTab) return null;
      // Shown only when the inventory holds a copy with the same Index and Kind whose Field16 is
      // non-zero; the cost is Value with factor 0.25.
      if (!_d.Stock.Items.Exists(x => x.Field16 != 0
          && x.Index == it.Index && x.Kind == it.Kind)) return null;
      return Draw("Repair Cost : " + ArmsDealer.Value(it, 0.25f),
                  e.X, e.Y, _damaged);
    }

    private static void ShowInfo(ItemRecord of, int side) {
      _infoItem = null;
      if (of != null) {
        ShellCollection from = side == 0 ? _d.Stock : _d.Offer;
        // Scans downward without breaking, so the lowest-index match wins: matches at 5 and 2 end
        // on 2.
        for (int i = from.Count - 1; i >= 0; i--) {
          if (from[i].Kind == of.Kind && from[i].Index == of.Index) {
            _infoItem = from[i];
          }
        }
        // Free and Init only when an item is given; a null item just refreshes with _infoItem
        // cleared.
        _info.Free();
        _info.Init();
      }
      _info.Refresh();
    }

    // The seven two-column stat rows; the second column is hidden while no
    // item is selected.
    private static ShellItemList WeaponStats() {
      var stats = new ShellItemList();
      string[] labels = {
        "Type", "Heat", "Damage", "Range", "Mass", "Crit", "Ammo"};
      // Field number passed to StatText for each label, by position.
      int[] fields = { 0, 1, 2, 6, 7, 8, 9 };
      for (int i = 0; i < labels.Length; i++) {
        // Copied into a loop-local so each lambda keeps its own label rather than a shared
        // variable.
        string label = labels[i];
        List<ShellItemList.Entry> cell = stats.Entries;
        cell.Add(new ShellItemList.Entry {
          X = 43,
          Y = i == 0 ? 288 : i == 1 ? TwoBelow : Below,
          Draw = (e) => Draw(label, e.X, e.Y, _normal),
        });
        int field = fields[i];
        stats.Entries.Add(new ShellItemList.Entry {
          X = i == 0 ? 83 : 93, Y = Same,
          Draw = (e) => {
            // Blank while no item is selected.
            if (_statsCode < 0) return null;
            return Draw(ArmsDealer.StatText(
                field, _statsCode, _d.EquipmentTab, _d.AmmoTab, Tables),
                e.X, e.Y, _normal);
          },
        });
      }
      return stats;
    }

    private static void ShowStats(ItemRecord first) {
      // Build and SellSelected set the code to -1 and free the list, so the next selection
      // re-initialises it.
      if (_statsCode == -1) _stats.Init();
      _statsCode = first.Index * 100;
      _stats.Refresh();
    }

    // One purchasable row: item name, count, damaged count, price.
    // Clicking a row selects it.
    private sealed class RowEntries {
      public ArmsDealer.Row Row;
      public ShellItemList.Entry Name;
      public ShellItemList.Entry Count;
      public ShellItemList.Entry Damaged;
    }
    /// <summary>
    /// Entries are added on every Build and cleared only in Open.
    /// </summary>
    private static readonly Dictionary<ShellItemList.Entry, RowEntries>
        _rows = new Dictionary<ShellItemList.Entry, RowEntries>();

    /// <summary>
    /// The first entry with a positive State decides; if that entry is not in _rows, the result is
    /// null even when a later row is selected.
    /// </summary>
    private static RowEntries Selected(ShellItemList list) {
      if (list == null) return null;
      foreach (ShellItemList.Entry e in list.Entries) {
        if (e.State <= 0) continue;
        RowEntries row;
        return _rows.TryGetValue(e, out row) ? row : null;
      }
      return null;
    }

    /// <summary>Builds a pane's list: a centred heading, a header row,
    /// then one row per item, plus (for the inventory) the current-load
    /// and remaining-space footers.</summary>
    private static ShellItemList Build(ShellCollection l, int side) {
      // Taken before the pane is replaced, so the old selection can restore info and stats below.
      ShellItemList previous = side == 0 ? _stock : _offer;
      // Left column of the pane: 459 for the inventory, 252 for the dealer.
      int x = side == 0 ? 459 : 252;
      int rowh = _s.Font11.Height;
      // Any rebuild clears the stat values until something is selected again.
      _statsCode = -1;
      _stats.Free();

      List<ArmsDealer.Row> rows = _d.Rows(l, side == 1);
      var list = new ShellItemList();
      string title = side == 0 ? _stockTitle : _offerTitle;
      // Heading centred on X: with X 531 and a width of 100 it starts at 481.
      list.Entries.Add(new ShellItemList.Entry {
        X = side == 0 ? 531 : 327, Y = 90,
        Draw = (e) => Draw(title, e.X - _s.Font11.Width(title) / 2,
                           e.Y, _selected),
      });
      // The header row sits two text lines below the heading.
      int y = 90 + rowh * 2;
      // An empty collection shows "None" instead of the column headers.
      if (l.Count == 0) {
        list.Entries.Add(new ShellItemList.Entry {
          X = x, Y = y, Draw = (e) => Draw("None", e.X, e.Y, _normal),
        });
      } else {
        string kind = _d.AmmoTab ? "Ammo" :
                      _d.EquipmentTab ? "Equipment" : "Weapon";
        list.Entries.Add(new ShellItemList.Entry {
          X = x, Y = y, Draw = (e) => Draw(kind, e.X, e.Y, _selected),
        });
        string qty = _d.AmmoTab ? "Tons" : "Qty";
        string per = _d.AmmoTab ? "Price/ton" : "Price/unit";
        list.Entries.Add(new ShellItemList.Entry {
          X = x + 100, Y = y, Draw = (e) => Right(qty, e.X, e.Y, _selected),
        });
        list.Entries.Add(new ShellItemList.Entry {
          X = x + 160, Y = y, Draw = (e) => Right(per, e.X, e.Y, _selected),
        });
      }
      for (int i = 0; i < rows.Count; i++) {
        ArmsDealer.Row row = rows[i];
        // Rows start three lines below the header: with rowh 12, y is 114 and row 0 sits at 150.
        int ry = y + (3 + i) * rowh;
        var row2 = new RowEntries { Row = row };
        row2.Name = new ShellItemList.Entry {
          X = x, Y = ry, W = 210, Remap = _normal, Data = row.Index,
          Draw = DrawName,
          Click = side == 0 ? (Action<ShellItemList.Entry>)ClickStock
                            : ClickOffer,
        };
        // Count's Draw is assigned later because it reads row2.Damaged.
        row2.Count = new ShellItemList.Entry {
          X = x + 100, Y = ry, Remap = _normal, Data = -1, Data2 = row.Pristine,
        };
        row2.Damaged = new ShellItemList.Entry {
          X = x + 110, Y = ry, Remap = _normal, Data = -1, Data2 = row.Damaged,
          Draw = DrawDamaged,
        };
        ShellItemList.Entry price = new ShellItemList.Entry {
          X = x + 160, Y = ry, Remap = _normal, Data = -1, Data2 = row.Price,
          Draw = DrawPrice,
        };
        // Without damaged units (and off the ammo tab) the count stands alone right-aligned at the
        // damaged column; otherwise it is "3 /" at x+100 followed by the damaged count at x+110.
        // Ammo shows only the tons figure.
        row2.Count.Draw = (e) => {
          if (!_d.AmmoTab && row2.Damaged.Data2 == 0)
            return Right(e.Data2 + "", row2.Damaged.X, e.Y,
                         e.State == 1 ? _selected : e.Remap);
          return Right(_d.AmmoTab ? e.Data2 + "" : e.Data2 + " /",
                       e.X, e.Y, e.State == 1 ? _selected : e.Remap);
        };
        foreach (ShellItemList.Entry e in new[] { row2.Name, row2.Count,
            row2.Damaged }) _rows[e] = row2;
        list.Entries.Add(row2.Name);
        list.Entries.Add(row2.Count);
        list.Entries.Add(row2.Damaged);
        list.Entries.Add(price);
      }
      // Only the inventory gets the load footers; remaining space is 200 minus load, so a load of
      // 150 shows 50.
      if (side == 0) {
        list.Entries.Add(new ShellItemList.Entry {
          X = x, Y = 428 - 89, H = 0,
          Draw = (e) => Draw(
              "Current Load                 : " + _d.Load(Tables),
              e.X, e.Y, _normal),
        });
        list.Entries.Add(new ShellItemList.Entry {
          X = x, Y = 446 - 89, H = 0,
          Draw = (e) => Draw(
              "Remaining Space           : " + (200 - _d.Load(Tables)),
              e.X, e.Y, _normal),
        });
      }
      // The previous list's selection decides what the info and stats panels show.
      RowEntries selected = Selected(previous);
      if (selected == null) {
        ShowInfo(null, side);
      } else {
        ShowInfo(selected.Row.First, side);
        ShowStats(selected.Row.First);
      }
      return list;
    }

    private static ShellText DrawName(ShellItemList.Entry e) {
      string text;
      if (_d.EquipmentTab) {
        int id = e.Data;
        // Equipment ids outside 0 to 11 are drawn as an error label with the id.
        text = id < 0 || id > 11
            ? "BAD EQUIP!! " + id
            : ShellFont.Tr(Tables.EquipmentName(id)) + ":";
      } else {
        text = Tables.WeaponName(e.Data);
      }
      return Draw(text, e.X, e.Y, e.State == 1 ? _selected : e.Remap);
    }

    private static ShellText DrawDamaged(ShellItemList.Entry e) {
      // No damaged units means nothing is drawn.
      if (e.Data2 == 0) return null;
      return Right(e.Data2 + "", e.X, e.Y, _damaged);
    }

    private static ShellText DrawPrice(ShellItemList.Entry e) {
      // A negative price draws "Error!" instead of an amount.
      string price = e.Data2 < 0 ? "Error!" : Debriefing.Money(e.Data2);
      return Right(price, e.X, e.Y, e.State == 1 ? _selected : e.Remap);
    }

    /// <summary>Rebuild a pane's list after a sale, purchase, or tab
    /// change, keeping the selected row.</summary>
    private static void Rebuild(int side, ShellCollection l, string title) {
      // A null title keeps the pane's current heading.
      if (side == 0 && title != null) _stockTitle = title;
      if (side == 1 && title != null) _offerTitle = title;
      ShellItemList previous = side == 0 ? _stock : _offer;
      RowEntries selected = Selected(previous);
      // A selected row whose Total has dropped to zero is not reselected.
      int wanted = selected != null && selected.Row.Total > 0
          ? selected.Row.Index : -1;
      if (previous != null) previous.Free();
      ShellItemList built = Build(l, side);
      // Keeps _d pointed at the shown collections, which selling, buying and the repair cost line
      // rely on.
      if (side == 0) { _stock = built; _d.Stock = l; }
      else { _offer = built; _d.Offer = l; }
      built.Init();
      if (wanted >= 0) {
        foreach (ShellItemList.Entry e in built.Entries) {
          RowEntries row;
          // Matching only the Name entry checks each row once.
          if (!_rows.TryGetValue(e, out row) || !ReferenceEquals(row.Name, e))
            continue;
          if (row.Row.Index != wanted) continue;
          row.Name.State = row.Count.State = row.Damaged.State = 2;
          built.Refresh();
          break;
        }
      }
      // The price box is shown after every rebuild; HideIfNothingSelected may hide it again.
      ShellFunds.ShowPrice(_funds, true);
    }

    // Select the clicked row and show the price - adding on the
    // inventory's side, taking off the dealer's.
    private static void ClickStock(ShellItemList.Entry e) {
      // Only Name entries carry a Click handler, and all of them are in _rows.
      RowEntries row = _rows[e];
      row.Name.State = row.Count.State = row.Damaged.State = 2;
      // Balance preview for a sale: funds 1000 and value 250 show 1250; ClickOffer below shows
      // 750.
      SetPrice(row.Row.Value, _s.Career.Funds + row.Row.Value);
      ShowInfo(row.Row.First, 0);
      ShowStats(row.Row.First);
    }
    private static void ClickOffer(ShellItemList.Entry e) {
      RowEntries row = _rows[e];
      row.Name.State = row.Count.State = row.Damaged.State = 2;
      SetPrice(row.Row.Value, _s.Career.Funds - row.Row.Value);
      ShowInfo(row.Row.First, 1);
      ShowStats(row.Row.First);
    }

    private static void SetPrice(int price, int balance) {
      _price.Data = price;
      _balance.Data = balance;
      ShellFunds.ShowPrice(_funds, true);
    }

    /// <summary>Re-show the selected row's info after a list rebuild.</summary>
    private static void ShowSelection() {
      RowEntries row = Selected(_stock);
      // An inventory selection takes precedence over a dealer one; with neither, the info panel is
      // cleared.
      if (row != null) { ShowInfo(row.Row.First, 0); ShowStats(row.Row.First); return; }
      row = Selected(_offer);
      if (row != null) { ShowInfo(row.Row.First, 1); ShowStats(row.Row.First); return; }
      ShowInfo(null, 1);
    }

    /// <summary>Hides the price box when nothing is selected any more.</summary>
    private static void HideIfNothingSelected() {
      if (Selected(_stock) == null && Selected(_offer) == null)
        ShellFunds.ShowPrice(_funds, false);
    }

    /// <summary>Sell the selected inventory item. Returns the message the
    /// screen is left with: a close message when the player can no longer
    /// afford any machine.</summary>
    private static uint SellSelected(uint ev) {
      // ev comes back unchanged unless the player can no longer afford any machine, in which case
      // it becomes 0xC037; any value other than Mw2Ev.Tick makes Tick tear the screen down.
      RowEntries row = Selected(_stock);
      if (row == null) {
        _s.Dialog("Click on item to sell first#Ok");
        return ev;
      }
      _click.Play();
      // Outside the ammo tab, info and stats are redrawn from the row before SellOne changes it.
      if (!_d.AmmoTab) {
        _statsCode = -1;
        _stats.Free();
        ShowInfo(row.Row.First, 0);
        ShowStats(row.Row.First);
      }
      _d.SellOne(row.Row.Index);
      SetPrice(row.Row.Value, _s.Career.Funds + row.Row.Value);
      // Both panes are rebuilt, inventory first, each restoring its own selection.
      Rebuild(0, _d.Stock, null);
      Rebuild(1, _d.Offer, null);
      ShowSelection();
      if (!ShellEconomy.CanAffordAnyMech(_s.Career, Tables)) ev = 0xC037;
      HideIfNothingSelected();
      _sell.SetFrame(0);
      return ev;
    }

    /// <summary>Buy the selected dealer item.</summary>
    private static void BuySelected() {
      RowEntries row = Selected(_offer);
      if (row == null) {
        _s.Dialog("Click on item to buy first#Ok");
        return;
      }
      _click.Play();
      ArmsDealer.Result r = _d.BuyOne(row.Row.Index, Tables);
      // No space stops before the price or lists change; no funds shows a dialog but still
      // rebuilds.
      if (r == ArmsDealer.Result.NoSpace) {
        _s.Dialog("Insufficent space on dropship!|#Ok");
        return;
      }
      if (r == ArmsDealer.Result.NoFunds) _s.Dialog("Insufficient Funds!#Ok");
      SetPrice(row.Row.Value, _s.Career.Funds - row.Row.Value);
      Rebuild(0, _d.Stock, null);
      Rebuild(1, _d.Offer, null);
      HideIfNothingSelected();
      _buy.SetFrame(0);
    }

    /// <summary>Repair the selected item, bill the player, rebuild.</summary>
    private static void RepairSelected() {
      if (_d.AmmoTab) {
        _s.Dialog("Cannot repair ammo!!|#Ok");
        return;
      }
      // An inventory selection is repaired in preference to a dealer one.
      RowEntries row = Selected(_stock) ?? Selected(_offer);
      if (row == null || row.Row.First == null) return;
      ArmsDealer.Result r = _d.RepairOne(row.Row.First);
      if (r == ArmsDealer.Result.NothingToRepair) {
        _s.Dialog("No repairs are required|#Ok");
        return;
      }
      if (r == ArmsDealer.Result.NoFunds) {
        _s.Dialog("Insufficent funds|#Ok");
        return;
      }
      // Clears the info panel before rebuilding; ShowSelection fills it again from whatever is
      // still selected.
      ShowInfo(null, 0);
      Rebuild(0, _d.Stock, null);
      Rebuild(1, _d.Offer, null);
      ShowSelection();
    }

    /// <summary>The tab button handler.</summary>
    private static void Tab(int tab) {
      _click.Play();
      // Every tab and the buy and sell buttons go back to frame 0 before the chosen tab is lit.
      foreach (ShellAnim t in _tabs) t.SetFrame(0);
      _buy.SetFrame(0);
      _sell.SetFrame(0);
      _tabs[tab].SetFrame(1);
      // Tabs 0 to 2 clear both flags and differ only in the collections passed to Rebuild.
      _d.EquipmentTab = tab == 3;
      _d.AmmoTab = tab == 4;
      string[] picture = { "amissle", "alaser", "aproj", "aequipt", "aammo" };
      if (_pictures[tab] == null)
        _pictures[tab] = new ShellAnim(_s.Anims, picture[tab], 40, 118, 104,
                                       0);
      // The picture changes only when the tab differs, but clicking the active tab still rebuilds
      // both panes.
      if (!ReferenceEquals(_picture, _pictures[tab])) {
        if (_picture != null) { _picture.Hide(); _picture.Stop(); }
        _picture = _pictures[tab];
        _picture.Show();
        _picture.Run();
      }
      switch (tab) {
        case 0:
          Rebuild(0, _d.Missiles, "Missiles in Inventory");
          Rebuild(1, _d.DealerMissiles, "Missiles for Sale");
          break;
        case 1:
          Rebuild(0, _d.Energy, "Energy Weapons in Inventory");
          Rebuild(1, _d.DealerEnergy, "Energy Weapons for Sale");
          break;
        case 2:
          Rebuild(0, _d.Projectiles, "Projectile Weapons in Inventory");
          Rebuild(1, _d.DealerProjectiles, "Projectiles Weapons for Sale");
          break;
        case 3:
          Rebuild(0, _d.Equipment, "Equipment in Inventory");
          Rebuild(1, _d.DealerEquipment, "Equipment for Sale");
          break;
        case 4:
          Rebuild(0, _d.Ammo, "Ammo in Inventory");
          Rebuild(1, _d.DealerAmmo, "Ammo for Sale");
          break;
      }
    }

    private static void Tick(uint ev) {
      Mw2Shell s = _s;
      // One-time work on the first call: background, ambient loop and the buttons not shown by
      // Open.
      if (!_started) {
        _started = true;
        s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(19)));
        _ambient.LoopForever();
        _pictures[0].Show();
        foreach (ShellAnim t in _tabs) t.Show();
        _exitButton.Show();
        _buy.Show();
        _sell.Show();
      }

      // Input is handled only on tick events; any other event falls straight through to the exit
      // path.
      if (ev == Mw2Ev.Tick) {
        // idle
        if (_firstLists) {
          _firstLists = false;
          _stockTitle = "Missiles in Inventory";
          _stock = Build(_d.Missiles, 0);
          _d.Stock = _d.Missiles;
          _stock.Init();
          _offerTitle = "Missiles for Sale";
          _offer = Build(_d.DealerMissiles, 1);
          _d.Offer = _d.DealerMissiles;
          _offer.Init();
        }
        s.Anims.Step();
        bool clicked = s.MouseClicked;
        bool quit = false;
        if (clicked) {
          // The inventory is hit-tested first; a click in one pane clears the other's states so
          // only one selection exists.
          ShellItemList.Entry inv = _stock.Hit(s.MouseX, s.MouseY);
          if (inv != null) {
            _offer.ClearStates();
            inv.Click(inv);
            // A double-click also sells or buys, and quit skips the refresh and the region check.
            if (s.MouseDouble) { ev = SellSelected(ev); quit = true; }
          } else if ((inv = _offer.Hit(s.MouseX, s.MouseY)) != null) {
            _stock.ClearStates();
            inv.Click(inv);
            if (s.MouseDouble) { BuySelected(); quit = true; }
          }
          if (!quit) { _stock.Refresh(); _offer.Refresh(); }
        }
        if (!quit && clicked) {
          int region = _regions.Hit(s.MouseX, s.MouseY);
          switch (region) {
            case 0:
              _exitButton.SetFrame(1);
              s.Anims.Step();
              // Waits for the exit sound to finish, then sets ev to 0xC032 so the exit path runs
              // below.
              s.BlockUntilEnd(_exit);
              ev = 0xC032;
              break;
            case 2: Tab(0); break;
            case 3: Tab(1); break;
            case 4: Tab(2); break;
            case 5: Tab(3); break;
            case 6: Tab(4); break;
            case 7:
              _sell.SetFrame(1);
              s.Anims.Step();
              ev = SellSelected(ev);
              break;
            case 8:
              _buy.SetFrame(1);
              s.Anims.Step();
              BuySelected();
              break;
            case 9:  // repair
              _repair.SetFrame(1);
              s.Anims.Step();
              _repair.SetFrame(0);
              s.Anims.Step();
              RepairSelected();
              break;
          }
        }
      }

      // Stays open only while ev is still Mw2Ev.Tick; events changed above end the screen.
      if (ev == Mw2Ev.Tick) return;

      // Exit the screen.
      _regions.Dispose();
      _regions = null;
      s.Anims.Clear();
      _funds.Free();
      if (_stock != null) _stock.Free();
      if (_offer != null) _offer.Free();
      _stats.Free();
      _info.Free();
      s.Surface.DrawAfter.Clear();
      s.Surface.DrawBefore.Clear();
      _ambient.Release();
      _exit.Release();
      _click.Release();
      // Merge follows freeing the lists and releasing sounds, and precedes posting the event.
      _d.Merge();
      // Posts the final event with 0xC01E, then unregisters Tick so it is not called again.
      s.Post(ev, 0xC01E);
      s.Unregister();
    }
  }
}
