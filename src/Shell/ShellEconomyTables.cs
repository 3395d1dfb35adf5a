using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>
    /// The fields of one 40-byte mech row: four string pointers at offsets 0 to 12, then six int32
    /// values at offsets 16 to 36.
    /// </summary>
    [Serializable]
    public sealed class ShellMechDef
    {
        public string ShortCode, Code, Model, Name;
        public int Tons, Field14, IntroYear, Field1C, Technology, Price;
    }

    /// <summary>
    /// The fields of one 64-byte weapon row: int32 values except the string pointers Name at offset
    /// 36 and File at offset 44.
    /// </summary>
    [Serializable]
    public sealed class ShellWeaponDef
    {
        public int Heat, Damage, Field08, Field0C, Field10, Range, Mass, Slots, ShotsPerTon;
        public string Name;
        public int Field28;
        public string File;
        public int Year, Price, AmmoPrice, Technology;
    }

    /// <summary>
    /// The fields of one 16-byte equipment row: kind, name pointer, space and price.
    /// </summary>
    [Serializable]
    public sealed class ShellEquipmentDef
    {
        public int Kind;
        public string Name;
        public int Space, Price;
    }

    /// <summary>
    /// The fields of one 12-byte item row: code, name pointer and price.
    /// </summary>
    [Serializable]
    public sealed class ShellItemDef
    {
        public int Code;
        public string Name;
        public int Price;
    }

    /// <summary>
    /// The fields of one 16-byte engine row: rating, mass, maker pointer and price.
    /// </summary>
    [Serializable]
    public sealed class ShellEngineDef
    {
        public int Rating, Mass;
        public string Maker;
        public int Price;
    }

    /// <summary>
    /// The fields of one 16-byte structure row of four int32 values.
    /// </summary>
    [Serializable]
    public sealed class ShellStructureDef
    {
        public int CenterTorso, SideTorso, Arm, Leg;
        /// <summary>
        /// Index 0 gives CenterTorso, 1 SideTorso and 2 Arm; every other index, negative ones
        /// included, gives Leg.
        /// </summary>
        public int Field(int i)
        {
            switch (i)
            {
                case 0: return CenterTorso;
                case 1: return SideTorso;
                case 2: return Arm;
            }
            return Leg;
        }
    }

    /// <summary>The supply catalog tables read from MW2SHELL.DLL: the 71 mech
    /// records, 66 weapon records plus 4 past the catalog, the 12 equipment
    /// rows, the 24 items, the 80 engine records, the 19 structure rows and
    /// the 23 planet names.</summary>
    [Serializable]
    public sealed class ShellEconomyTables
    {
        public const string TableName = "shell-economy";

        /// <summary>
        /// Builds the table with Load when the store asks for it, and refuses a stored copy whose
        /// format number is not CurrentFormat.
        /// </summary>
        public static ShellEconomyTables Get(string gameFolder, TableStore store = null)
        {
            store = store ?? TableStore.Default;
            var t = store.Extract(TableName, () => Load(Path.Combine(gameFolder, "MW2SHELL.DLL")));
            if (t.Format != CurrentFormat) throw new InvalidDataException(
                $"{store.PathFor(TableName)} has format {t.Format}, this build reads {CurrentFormat}: " +
                "move it aside (keeping your edits) and run MW2 -> Tables -> Extract missing.");
            return t;
        }

        /// <summary>Reads 40-byte mech rows, 64-byte weapon rows, 16-byte
        /// equipment, engine and structure rows, 12-byte item rows and the
        /// planet name pointers, plus the item and structure rows just before
        /// their tables and the weapon rows past the catalog.</summary>
        public static ShellEconomyTables Load(string shellDll)
        {
            byte[] d = File.ReadAllBytes(shellDll);
            // Every read goes through PeImage.FileOffset, so each address passed in is a virtual
            // address, never a file offset.
            int I(uint va) { return BitConverter.ToInt32(d, PeImage.FileOffset(d, va)); }
            // A zero pointer, or one PeImage.IsZeroFill reports, gives an empty string; otherwise
            // the text runs up to its zero terminator or to the end of the data.
            string S(uint va)
            {
                uint p = (uint)I(va);
                if (p == 0 || PeImage.IsZeroFill(d, p)) return "";
                int o = PeImage.FileOffset(d, p), e = o;
                while (e < d.Length && d[e] != 0) e++;
                return Encoding.ASCII.GetString(d, o, e - o);
            }
            var t = new ShellEconomyTables();
            // Row i starts at MechVa + i * 40, so mech 3 starts 120 bytes in and its Price is read
            // from 156 bytes in.
            for (uint i = 0; i < MechCount; i++)
            {
                uint r = MechVa + i * 40;
                t.Mechs.Add(new ShellMechDef
                {
                    ShortCode = S(r), Code = S(r + 4), Model = S(r + 8), Name = S(r + 12),
                    Tons = I(r + 16), Field14 = I(r + 20), IntroYear = I(r + 24),
                    Field1C = I(r + 28), Technology = I(r + 32), Price = I(r + 36),
                });
            }
            for (uint i = 0; i < WeaponCount; i++)
            {
                uint r = WeaponVa + i * 64;
                t.Weapons.Add(new ShellWeaponDef
                {
                    Heat = I(r), Damage = I(r + 4), Field08 = I(r + 8), Field0C = I(r + 12),
                    Field10 = I(r + 16), Range = I(r + 20), Mass = I(r + 24), Slots = I(r + 28),
                    ShotsPerTon = I(r + 32), Name = S(r + 36), Field28 = I(r + 40), File = S(r + 44),
                    Year = I(r + 48), Price = I(r + 52), AmmoPrice = I(r + 56), Technology = I(r + 60),
                });
            }
            for (uint i = 0; i < EquipmentCount; i++)
            {
                uint r = EquipmentVa + i * 16;
                t.Equipment.Add(new ShellEquipmentDef { Kind = I(r), Name = S(r + 4), Space = I(r + 8), Price = I(r + 12) });
            }
            for (uint i = 0; i < ItemCount; i++)
            {
                uint r = ItemVa + i * 12;
                t.Items.Add(new ShellItemDef { Code = I(r), Name = S(r + 4), Price = I(r + 8) });
            }
            for (uint i = 0; i < EngineCount; i++)
            {
                uint r = EngineVa + i * 16;
                t.Engines.Add(new ShellEngineDef { Rating = I(r), Mass = I(r + 4), Maker = S(r + 8), Price = I(r + 12) });
            }
            for (uint i = 0; i < StructureCount; i++)
            {
                uint r = StructureVa + i * 16;
                t.Structure.Add(new ShellStructureDef
                {
                    CenterTorso = I(r), SideTorso = I(r + 4), Arm = I(r + 8), Leg = I(r + 12),
                });
            }
            // The planet table is a plain array of 4-byte name pointers.
            for (uint i = 0; i < PlanetCount; i++) t.Planets.Add(S(PlanetVa + i * 4));
            // ItemVa minus 12 is this address, so this is the row just before the item table: its
            // code at offset 0 and its price at offset 8, while the name pointer at offset 4 is
            // not followed.
            t.ItemBefore = new ShellItemDef { Code = I(0x100A818C), Name = "", Price = I(0x100A8194) };
            // Sits 16 bytes before StructureVa, the start of the row just before the structure
            // table.
            uint sb = 0x100AB988;
            t.StructureBefore = new ShellStructureDef
            {
                CenterTorso = I(sb), SideTorso = I(sb + 4), Arm = I(sb + 8), Leg = I(sb + 12),
            };
            for (uint i = 0; i < 4; i++) // the weapon rows past the catalog
            {
                // Rows 66 to 69 continue the weapon stride past the catalog; their Name and File
                // pointers are not followed and are left empty.
                uint r = WeaponVa + (66 + i) * 64;
                t.WeaponsAfter.Add(new ShellWeaponDef
                {
                    Heat = I(r), Damage = I(r + 4), Field08 = I(r + 8), Field0C = I(r + 12),
                    Field10 = I(r + 16), Range = I(r + 20), Mass = I(r + 24), Slots = I(r + 28),
                    ShotsPerTon = I(r + 32), Name = "", Field28 = I(r + 40), File = "",
                    Year = I(r + 48), Price = I(r + 52), AmmoPrice = I(r + 56), Technology = I(r + 60),
                });
            }
            return t;
        }
        /// <summary>
        /// Stored with the table and compared by Get against CurrentFormat.
        /// </summary>
        public int Format = CurrentFormat;
        public List<ShellMechDef> Mechs = new List<ShellMechDef>();
        public List<ShellWeaponDef> Weapons = new List<ShellWeaponDef>();
        public List<ShellEquipmentDef> Equipment = new List<ShellEquipmentDef>();
        public List<ShellItemDef> Items = new List<ShellItemDef>();
        public List<ShellEngineDef> Engines = new List<ShellEngineDef>();
        public List<ShellStructureDef> Structure = new List<ShellStructureDef>();
        public List<string> Planets = new List<string>();
        public ShellItemDef ItemBefore = new ShellItemDef();
        public ShellStructureDef StructureBefore = new ShellStructureDef();
        public List<ShellWeaponDef> WeaponsAfter = new List<ShellWeaponDef>();

        /// <summary>
        /// Changing this number makes Get reject every stored table written under the old one.
        /// </summary>
        public const int CurrentFormat = 3;
        public const uint MechVa = 0x100AAC58, StructureVa = 0x100AB998, EngineVa = 0x100ABB88, WeaponVa = 0x100AC088;
        public const uint EquipmentVa = 0x100ABAC8, ItemVa = 0x100A8198, PlanetVa = 0x100AB918;
        /// <summary>
        /// These counts set the loop bounds in Load, so changing one changes how many rows are read
        /// from the DLL.
        /// </summary>
        public const int MechCount = 71, StructureCount = 19, EngineCount = 80, WeaponCount = 66, EquipmentCount = 12, ItemCount = 24, PlanetCount = 23;
        public const int WeaponsAfterCount = 4; // weapon records past the 66 catalog rows
    }
}
