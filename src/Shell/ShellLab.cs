/*
 * Reads the mech lab's tables out of the bytes of a PE file by virtual address and returns them as
 * serializable lists: checker messages, named indexes, weapons, equipment, engines, per-tonnage
 * structure values, section names and slot templates. Get is the entry point: it asks the table
 * store for a saved copy, falls back to Load on the DLL when the store has none, and refuses a
 * stored copy whose Format differs from CurrentFormat. Load is the only code that reads the raw
 * file. It turns each address into a file offset through PeImage, then reads integers and
 * NUL-terminated ASCII strings from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{
  // One weapon of the catalogue.
  //
  [Serializable]
  public sealed class LabWeaponDef
  {
    public int Heat, Damage;
    public int Field04, Field06, Field08;
    public int Range, Mass, Slots;
    public int ShotsPerTon;
    public string Name;
    public int Weapon;
  }

  // One equipment entry.
  //
  [Serializable]
  public sealed class LabEquipmentDef
  {
    public int Code;
    public int Mass, Slots;
    public int Minimum;
  }

  // One engine rating.
  //
  [Serializable]
  public sealed class LabEngineDef
  {
    public int Rating, Mass;
    public string Maker;
  }

  // One section template: twelve slot codes.
  //
  [Serializable]
  public sealed class LabSectionTemplate
  {
    public int[] Slots = new int[12];
  }

  // An index and its name.
  //
  [Serializable]
  public sealed class LabName
  {
    public int Index;
    public string Name;
  }

  // Strings for the checker's refusals.
  //
  [Serializable]
  public sealed class LabMessages
  {
    public string ExemptChassis, ExemptChassisRefused;

    public string DefaultName, AmmoFor;

    public string NegativeCount, WrongChassisMass, IllegalTonnage, WrongSlotCount, OlderVersion;
    public string MissingMandatory, TooMuchArmor, RearArmor, UnknownCodes, UnknownPrefix, UnknownEquipment;
    public string TooManyHeadLegSlots, EngineSlots, FerroSlots, EndoSlots, EngineRatingTooHigh;
    public string MixedHeatSinks, Overweight, UnknownWeapon, IllegalWeaponCount, IllegalAmmo, IllegalJumpJets, JumpOverWalk;

    public string MissingComponents;
    public string WeaponDenied, AmmoDenied;
  }

  // The lab's tables, read out of MW2SHELL.DLL's initialized data and from then on kept
  // in the table store.
  //
  [Serializable]
  public sealed class ShellLabTables
  {
    public const string TableName = "shell-mechlab";
    public const int CurrentFormat = 1;

    /// <summary>
    /// Written with every stored copy; Get refuses any copy whose value is not CurrentFormat.
    /// </summary>
    public int Format = 1;

    public LabMessages Messages = new LabMessages();
    public List<LabName> Names = new List<LabName>();
    public List<LabWeaponDef> Weapons = new List<LabWeaponDef>();
    public List<LabEquipmentDef> Equipment = new List<LabEquipmentDef>();
    public List<LabEngineDef> Engines = new List<LabEngineDef>();
    // one per tonnage 10 to 100, in steps of five
    public List<ShellStructureDef> Structure = new List<ShellStructureDef>();
    public List<string> SectionNames = new List<string>();
    public List<LabSectionTemplate> Templates = new List<LabSectionTemplate>();

    public const uint WeaponVa    = 0x100A96F8, EquipmentVa = 0x100A9050, EngineVa = 0x100A9338;
    public const uint TemplateVa  = 0x100A8ED0, SectionNameVa = 0x100A91E8;
    public const int  EngineCount = 79;

    /// <summary>
    /// Pairs of an index and the address of its name string. The indexes have gaps, for example 132
    /// then 140 and 160 then 170, so past the first gap a name's position in Names differs from its
    /// Index.
    /// </summary>
    static readonly uint[,] NameAddresses =
    {
      { 0, 0x100AA448 }, { 2, 0x100AA450 }, { 4, 0x100AA458 }, { 6, 0x100AA460 }, { 8, 0x100AA468 }, { 10, 0x100AA470 }, { 12, 0x100AA478 }, { 14, 0x100AA480 }, { 16, 0x100AA488 }, { 18, 0x100AA490 },
      { 20, 0x100AA498 }, { 22, 0x100AA4A0 }, { 24, 0x100AA4A8 }, { 26, 0x100AA4B0 }, { 28, 0x100AA4B8 }, { 30, 0x100AA4C0 }, { 32, 0x100AA4C8 }, { 34, 0x100AA4D0 }, { 36, 0x100AA4D8 }, { 38, 0x100AA4E0 },
      { 40, 0x100AA4E8 }, { 42, 0x100AA4F0 }, { 44, 0x100AA4F4 }, { 46, 0x100AA4FC }, { 48, 0x100AA504 }, { 50, 0x100AA50C }, { 52, 0x100AA514 }, { 54, 0x100AA51C }, { 56, 0x100AA524 }, { 58, 0x100AA52C },
      { 60, 0x100AA530 }, { 62, 0x100AA538 }, { 64, 0x100AA540 }, { 66, 0x100AA548 }, { 68, 0x100AA554 }, { 70, 0x100AA55C }, { 72, 0x100AA564 }, { 74, 0x100AA56C }, { 76, 0x100AA574 }, { 78, 0x100AA57C },
      { 80, 0x100AA584 }, { 82, 0x100AA58C }, { 84, 0x100AA594 }, { 86, 0x100AA59C }, { 88, 0x100AA5A4 }, { 90, 0x100AA5AC }, { 92, 0x100AA5B4 }, { 94, 0x100AA5BC }, { 96, 0x100AA5C4 }, { 98, 0x100AA5CC },
      { 100, 0x100AA5D4 }, { 102, 0x100AA5DC }, { 104, 0x100AA5E4 }, { 106, 0x100AA5EC }, { 108, 0x100AA5F4 }, { 110, 0x100AA5FC }, { 112, 0x100AA604 }, { 114, 0x100AA60C }, { 116, 0x100AA614 }, { 118, 0x100AA61C },
      { 120, 0x100AA624 }, { 122, 0x100AA62C }, { 124, 0x100AA634 }, { 126, 0x100AA63C }, { 128, 0x100AA648 }, { 130, 0x100AA658 }, { 132, 0x100AA664 }, { 140, 0x100AA66C }, { 141, 0x100AA674 }, { 142, 0x100AA67C },
      { 143, 0x100AA680 }, { 144, 0x100AA688 }, { 145, 0x100AA68C }, { 146, 0x100AA690 }, { 147, 0x100AA698 }, { 148, 0x100AA6A0 }, { 149, 0x100AA6A8 }, { 150, 0x100AA6B0 }, { 151, 0x100AA6B4 }, { 152, 0x100AA6BC },
      { 153, 0x100AA6C4 }, { 154, 0x100AA6CC }, { 155, 0x100AA6D4 }, { 156, 0x100AA6DC }, { 157, 0x100AA6E4 }, { 158, 0x100AA6EC }, { 160, 0x100AA6F8 }, { 170, 0x100AA700 }, { 180, 0x100AA708 }, { 190, 0x100AA710 },
      { 191, 0x100AA718 },
    };

    /// <summary>
    /// Maps a tonnage to its entry, which Load adds from 10 tons upward in steps of five: 10 gives
    /// 10/5-2 = 0 and 100 gives 18. Integer division rounds down, so 37 tons reads the 35-ton
    /// entry; below 10 or above 104 the list indexer throws.
    /// </summary>
    public ShellStructureDef StructureFor(int tons) => Structure[tons / 5 - 2];

    // The lab's tables from the table store; when missing there, they are extracted from
    // MW2SHELL.DLL in the game folder.
    //
    public static ShellLabTables Get(string gameFolder, TableStore store = null)
    {
      // Load sits inside a lambda, so the DLL is opened only when the store has to build the
      // table.
      var tables = (store ?? TableStore.Default).Extract<ShellLabTables>(TableName, () => Load(Path.Combine(gameFolder, "MW2SHELL.DLL")));
      // A copy in another format is refused rather than read, since its fields may not match these
      // classes; the message names the file's path in the same store.
      if (tables.Format != CurrentFormat)
        throw new InvalidDataException($"{(store ?? TableStore.Default).PathFor(TableName)} has format {tables.Format}, this build reads " +
          $"{CurrentFormat}: move it aside (keeping your edits) and run MW2 -> Tables -> Extract missing.");
      return tables;
    }

    public static ShellLabTables Load(string shellDll)
    {
      var raw = File.ReadAllBytes(shellDll);
      // H reads a signed 16-bit value and widens it to int, so 0xFFFF comes back as -1.
      int I(uint va) => BitConverter.ToInt32(raw, PeImage.FileOffset(raw, va));
      int H(uint va) => BitConverter.ToInt16(raw, PeImage.FileOffset(raw, va));
      // an address in the zero-filled tail reads as an empty string
      string Lit(uint va)
      {
        if (PeImage.IsZeroFill(raw, va)) return "";
        // Scans to the NUL byte, or to the end of the file if none follows, so a string at the
        // very end is cut short instead of throwing.
        int o = PeImage.FileOffset(raw, va), t = o; while (t < raw.Length && raw[t] != 0) t++;
        return Encoding.ASCII.GetString(raw, o, t - o);
      }
      // a null pointer reads as an empty string
      string S(uint va) { var p = (uint)I(va); return p == 0 ? "" : Lit(p); }

      var tables = new ShellLabTables();
      var msg = tables.Messages;
      msg.ExemptChassis         = Lit(0x100AA40C);
      msg.ExemptChassisRefused  = Lit(0x100AA418);
      msg.DefaultName           = Lit(0x100AA444);
      msg.AmmoFor               = Lit(0x100AA720);
      msg.NegativeCount         = Lit(0x100AA72C);     msg.WrongChassisMass    = Lit(0x100AA74C);
      msg.IllegalTonnage        = Lit(0x100AA774);     msg.WrongSlotCount      = Lit(0x100AA78C);
      msg.OlderVersion          = Lit(0x100AA7B8);     msg.MissingMandatory    = Lit(0x100AA7EC);
      msg.TooMuchArmor          = Lit(0x100AA814);     msg.RearArmor           = Lit(0x100AA838);
      msg.UnknownCodes          = Lit(0x100AA864);     msg.UnknownPrefix       = Lit(0x100AA888);
      msg.UnknownEquipment      = Lit(0x100AA88C);     msg.TooManyHeadLegSlots = Lit(0x100AA8FC);
      msg.EngineSlots           = Lit(0x100AA928);     msg.FerroSlots          = Lit(0x100AA958);
      msg.EndoSlots             = Lit(0x100AA990);     msg.EngineRatingTooHigh = Lit(0x100AA9C8);
      msg.MixedHeatSinks        = Lit(0x100AAA10);     msg.Overweight          = Lit(0x100AAA44);
      msg.UnknownWeapon         = Lit(0x100AAA70);     msg.IllegalWeaponCount  = Lit(0x100AAA94);
      msg.IllegalAmmo           = Lit(0x100AAAB4);     msg.IllegalJumpJets     = Lit(0x100AAB2C);
      msg.JumpOverWalk          = Lit(0x100AAB74);     msg.MissingComponents   = Lit(0x100AABAC);
      msg.WeaponDenied          = Lit(0x100AABD4);     msg.AmmoDenied          = Lit(0x100AAC04);

      for (int i = 0; i < NameAddresses.GetLength(0); i++)
        tables.Names.Add(new LabName { Index = (int)NameAddresses[i, 0], Name = Lit(NameAddresses[i, 1]) });

      // Weapon records are 24 bytes: nine 16-bit values at offsets 0 to 16, a name pointer at 18
      // and a 16-bit value at 22. The loop ends at the first record whose name pointer is zero,
      // and that record is not added; record 2 starts at WeaponVa + 48.
      for (uint i = 0; I(WeaponVa + i * 24 + 18) != 0; i++)
      {
        var e = WeaponVa + i * 24;
        tables.Weapons.Add(new LabWeaponDef { Heat = H(e), Damage = H(e + 2), Field04 = H(e + 4), Field06 = H(e + 6), Field08 = H(e + 8), Range = H(e + 10),
          Mass = H(e + 12), Slots = H(e + 14), ShotsPerTon = H(e + 16), Name = S(e + 18), Weapon = H(e + 22) });
      }
      // Equipment records are four 32-bit values in 16 bytes, read until a code of -1; the end
      // record itself is not added.
      for (uint i = 0; I(EquipmentVa + i * 16) != -1; i++)
      {
        var e = EquipmentVa + i * 16;
        tables.Equipment.Add(new LabEquipmentDef { Code = I(e), Mass = I(e + 4), Slots = I(e + 8), Minimum = I(e + 12) });
      }
      // This table has no end marker, so exactly EngineCount records of 12 bytes are read: rating,
      // mass and a pointer to the maker string.
      for (uint i = 0; i < EngineCount; i++)
      {
        var e = EngineVa + i * 12;
        tables.Engines.Add(new LabEngineDef { Rating = I(e), Mass = I(e + 4), Maker = S(e + 8) });
      }
      // Adds one structure entry per tonnage, 19 in all for 10 to 100, in the order StructureFor
      // indexes them. Each entry is four 32-bit values in a 16-byte row at t/5*16 past the base,
      // so 10 tons reads 32 bytes in and 100 tons 320 bytes in.
      for (uint t = 10; t <= 100; t += 5)
      {
        var e = SectionNameVa + t / 5 * 16;
        tables.Structure.Add(new ShellStructureDef { CenterTorso = I(e), SideTorso = I(e + 4), Arm = I(e + 8), Leg = I(e + 12) });
      }
      // Eight 4-byte pointers, each followed to its string.
      for (uint i = 0; i < 8; i++) tables.SectionNames.Add(S(SectionNameVa + i * 4));
      // Eight templates of twelve 32-bit slot codes, 48 bytes each; template m, slot i sits at
      // m*48 + i*4, so template 1, slot 0 is 48 bytes past TemplateVa.
      for (uint m = 0; m < 8; m++)
      {
        var template = new LabSectionTemplate();
        for (uint i = 0; i < 12; i++) template.Slots[i] = I(TemplateVa + m * 48 + i * 4);
        tables.Templates.Add(template);
      }
      return tables;
    }
  }
}
