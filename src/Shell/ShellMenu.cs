/*
 * Holds a system menu as popups of items and grays entries out to match the game's state. A menu
 * comes from the bytes of a menu resource through Parse or from popup definitions through From.
 * After that, Update, EnableMain and DisableMain switch entries by id or by popup position through
 * Enable and EnablePopup, and Enabled tells whether an entry can be used. Items are looked up by
 * id across all popups, and the first match wins. Update keeps one field, _facility, between
 * calls, so it touches popup 2 only when its state changes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MW2.Shell
{
  // The system menu template. Control bits: 1 or 2 gray out, 0x10 opens a popup with
  // items, 0x80 ends the list.
  //
  public sealed class ShellMenu
  {
    // ids the game uses for its own checks
    public const int NewMercenary = 40001, FleeToWindows = 40003, MercLords = 40089, FirstCircuit = 40090,
      CockpitControls = 40011, CombatVariables = 40084, TechnicalHelp = 40085, MoviePlayback = 40086, SaveLoad = 40087;

    // the facility entries, ids 40093..40107
    //
    public const int Newsfeed = 40093, Contracts = 40094, Personnel = 40095, Inventory = 40096, Financial = 40097,
      Repair = 40098, ArmsMerchant = 40099, MechFactory = 40100, Customization = 40101, WeaponsGrouping = 40102,
      Dropship = 40103, DutyRoster = 40104, LaunchMission = 40105,
      Retire = 40106, VideoOptions = 40107, Mods = 40960;

    /// <summary>
    /// Does nothing if id is already present or afterId is found nowhere. Otherwise inserts just
    /// after the first afterId and copies that item's grayed state, so the new entry starts out as
    /// usable as its neighbour.
    /// </summary>
    public void InsertAfter(int afterId, int id, string text)
    {
      if (Find(id) != null) return;
      foreach (var popup in Popups)
      {
        int at = popup.Items.FindIndex(x => x.Id == afterId);
        if (at >= 0) { popup.Items.Insert(at + 1, new Item { Id = id, Text = text, Grayed = popup.Items[at].Grayed }); return; }
      }
    }

    public void EnableMain(Career c)
    {
      // Popup 2 is enabled only for a registered career, while DisableMain grays it whatever the
      // career.
      if (c.Registered) EnablePopup(2, true);
      EnablePopup(1, true);
      foreach (int id in new[] { NewMercenary, MercLords, SaveLoad, CombatVariables, CockpitControls, MoviePlayback, FirstCircuit })
        Enable(id, true);
      Enable(Mods, true);
    }
    public void DisableMain() { EnablePopup(2, false); EnablePopup(1, false); foreach (int id in new[] { NewMercenary, MercLords, SaveLoad, CombatVariables, CockpitControls, MoviePlayback, FirstCircuit }) Enable(id, false); Enable(Mods, false); }

    // Grays out the facility entries to match the career's state; unitMechs is the number
    // of the unit's mechs.
    //
    public void Update(Career c, int unitMechs)
    {
      // The facility popup stays usable only for a registered career whose current scene is none
      // of the three listed.
      uint scene = c.Msg23C7;
      bool base_ = c.Registered && scene != 0xC02B && scene != 0xC00A && scene != 0xC039;
      // _facility holds what Update last applied to popup 2. It is 999 before the first call, so
      // that call always sets the popup; after that it is 1 or 0, and later calls touch the popup
      // only on a change. EnableMain and DisableMain do not update it.
      if (base_ && (_facility == 0 || _facility == 999)) { EnablePopup(2, true); _facility = 1; }
      else if (!base_ && (_facility == 1 || _facility == 999)) { EnablePopup(2, false); _facility = 0; }

      Enable(NewMercenary, c.Mode != 2);
      // Per-item rules run only while the popup is on. With Byte23B9 set, the first eight listed
      // go gray, and Mode 0 and the other modes swap which of the rest are usable. Otherwise
      // Dropship needs Finished239D clear and at least one mech, and the listed entries follow
      // Mode == 1.
      if (_facility == 1)
      {
        if (c.Mode == 0) { Enable(Repair, false); Enable(Retire, false); Enable(WeaponsGrouping, false); }
        if (c.Byte23B9)
        {
          foreach (int id in new[] { Dropship, Newsfeed, Contracts, Personnel, ArmsMerchant, MechFactory, Repair, WeaponsGrouping }) Enable(id, false);
          if (c.Mode == 0) { Enable(Inventory, false); Enable(Financial, false); Enable(Repair, false); Enable(Customization, true); Enable(WeaponsGrouping, false); }
          else { Enable(Inventory, true); Enable(Financial, true); Enable(Repair, true); Enable(Customization, false); Enable(WeaponsGrouping, true); }
          Enable(DutyRoster, true); Enable(LaunchMission, true);
        }
        else
        {
          Enable(Dropship, !c.Finished239D && unitMechs != 0);
          Enable(Newsfeed, true);
          bool merc = c.Mode == 1;
          foreach (int id in new[] { Contracts, Personnel, ArmsMerchant, MechFactory, Customization, Inventory, Financial })
            Enable(id, merc);
          Enable(WeaponsGrouping, true); Enable(DutyRoster, false); Enable(LaunchMission, false);
        }
      }
      // These run last and outside the popup check. For Mode 0, Repair and WeaponsGrouping end
      // gray; with Byte23B9 set, WeaponsGrouping ends gray, whatever the branch above chose.
      if (c.Mode == 0) { Enable(Repair, false); Enable(WeaponsGrouping, false); }
      if (c.Byte23B9) Enable(WeaponsGrouping, false);
    }

    public readonly List<Popup> Popups = new List<Popup>();
    int _facility = 999;

    // The scene each facility entry opens, or 0.
    //
    public static uint FacilityTarget(int id)
    {
      // Ids without a case here, such as Dropship, Retire and VideoOptions, give 0.
      switch (id)
      {
      case Newsfeed:          return 0xC026;
      case Contracts:         return 0xC024;
      case Personnel:         return 0xC022;
      case Inventory:         return 0xC01F;
      case Financial:         return 0xC020;
      case Repair:            return 0xC028;
      case ArmsMerchant:      return 0xC01E;
      case MechFactory:       return 0xC01D;
      case Customization:     return 0xC02F;
      case WeaponsGrouping:   return 0xC030;
      case DutyRoster:        return 0xC025;
      case LaunchMission:     return 0xC012;
      default: return 0;
      }
    }

    // The bytes of RT_MENU: a MENUHEADER, then a sequence of
    // MENUITEMTEMPLATE (control uint16, id uint16, text UTF-16 NUL).
    //
    public static ShellMenu Parse(byte[] template)
    {
      var menu = new ShellMenu();
      if (template == null) return menu;
      // The MENUHEADER is two 16-bit words, version then header size. Items start 4 bytes in plus
      // that size, so a size of 0 starts them at offset 4.
      int p = 4 + BitConverter.ToUInt16(template, 2);
      bool last = false;
      // Reads UTF-16 code units up to a 0x0000 pair or the end of the data, then moves p past the
      // terminator.
      string Str()
      {
        int e = p;
        while (e + 1 < template.Length && (template[e] != 0 || template[e + 1] != 0)) e += 2;
        string s = Encoding.Unicode.GetString(template, p, e - p);
        p = e + 2;
        return s;
      }
      // Top-level entries are read as a control word and text, with no id. The list ends at the
      // entry carrying 0x80 or when fewer than 2 bytes remain.
      while (!last && p + 2 <= template.Length)
      {
        int control = BitConverter.ToUInt16(template, p); p += 2;
        var popup = new Popup { Text = Str(), Grayed = (control & 3) != 0 };
        last = (control & 0x80) != 0;
        menu.Popups.Add(popup);
        // Only a popup entry has children. Each child is control, id and text, and the run ends at
        // the child carrying 0x80 or when fewer than 4 bytes remain.
        if ((control & 0x10) != 0)
        {
          bool lastItem = false;
          while (!lastItem && p + 4 <= template.Length)
          {
            int c = BitConverter.ToUInt16(template, p);
            int id = BitConverter.ToUInt16(template, p + 2); p += 4;
            popup.Items.Add(new Item { Id = id, Text = Str(), Grayed = (c & 3) != 0 });
            lastItem = (c & 0x80) != 0;
          }
        }
      }
      return menu;
    }

    // A menu built from popup definitions.
    //
    public static ShellMenu From(List<MenuPopupDef> popups)
    {
      var menu = new ShellMenu();
      // A null list gives an empty menu. Null texts become empty strings, so Separator can read
      // their length.
      if (popups == null) return menu;
      foreach (var p in popups)
      {
        var popup = new Popup { Text = p.Text ?? "", Grayed = p.Grayed };
        foreach (var it in p.Items) popup.Items.Add(new Item { Id = it.Id, Text = it.Text ?? "", Grayed = it.Grayed });
        menu.Popups.Add(popup);
      }
      return menu;
    }

    public Item Find(int id)
    {
      foreach (var popup in Popups)
        foreach (var it in popup.Items)
          if (it.Id == id) return it;
      return null;
    }

    /// <summary>
    /// Unknown ids and out-of-range positions are ignored without error.
    /// </summary>
    public void Enable(int id, bool on) { var it = Find(id); if (it != null) it.Grayed = !on; }
    public void EnablePopup(int position, bool on) { if (position >= 0 && position < Popups.Count) Popups[position].Grayed = !on; }
    /// <summary>
    /// Needs both the item and its popup to be usable; an unknown id counts as disabled.
    /// </summary>
    public bool Enabled(int id)
    {
      foreach (var popup in Popups)
        foreach (var it in popup.Items)
          if (it.Id == id) return !it.Grayed && !popup.Grayed;
      return false;
    }

    public sealed class Popup
    {
      public string Text;
      public bool Grayed;
      public readonly List<Item> Items = new List<Item>();
    }

    public sealed class Item
    {
      public int Id;
      public string Text;
      public bool Grayed;
      public bool Separator => Id == 0 && Text.Length == 0;
    }
  }
}
