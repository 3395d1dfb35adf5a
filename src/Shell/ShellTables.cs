/*
 * Gathers the five shell tables behind one object and answers indexed lookups into them without
 * throwing on bad indices. The tables are either handed to the constructor, loaded from the DLL
 * when left out, or all taken from a table store through FromStore. A lookup past a table's end
 * falls back to a neighbouring row where the tables keep one. Otherwise it returns an empty or
 * zero record and raises OutsideTables once per table name. The raw DLL is read lazily on the
 * first address-based read, and addresses are mapped to file offsets by this class's own walk of
 * the section table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>
    /// The shell's tables together: the extracted economy, lab, random
    /// mission, instant action and default tables, bounded lookups into them
    /// that report reads outside the tables, and direct reads from
    /// MW2SHELL.DLL by address.
    /// </summary>
    public sealed class ShellTables
    {
        public ShellEconomyTables Economy { get; }
        public ShellLabTables Lab { get; }
        public ShellRmgTables Rmg { get; }
        public ShellInstantActionTables Instant { get; }
        public ShellDefaultTables Defaults { get; }
        public ShellTables(string shellDll,
                           ShellEconomyTables economy = null,
                           ShellLabTables lab = null,
                           ShellRmgTables rmg = null,
                           ShellInstantActionTables instant = null,
                           ShellDefaultTables defaults = null)
        {
            // Kept so Dll can read the file later, and only when a raw read asks for it.
            _dllPath = shellDll;
            // A table the caller did not pass is loaded from the dll.
            Economy = economy ?? ShellEconomyTables.Load(shellDll);
            Lab = lab ?? ShellLabTables.Load(shellDll);
            Rmg = rmg ?? ShellRmgTables.Load(shellDll);
            Instant = instant ?? ShellInstantActionTables.Load(shellDll);
            Defaults = defaults ?? ShellDefaultTables.Load(shellDll);
        }
    
        /// <summary>
        /// The store names of the five shell tables.
        /// </summary>
        public static readonly string[] TableNames =
        {
            "shell-economy", "shell-mechlab",
            "shell-rmg",
            "shell-instant-action", "shell-defaults",
        };
    
        /// <summary>
        /// Every table comes from the store, so none is loaded from the DLL here; the DLL path is
        /// still kept for raw reads.
        /// </summary>
        public static ShellTables FromStore(string gameFolder, TableStore store = null) =>
            new ShellTables(Path.Combine(gameFolder, "MW2SHELL.DLL"),
                            ShellEconomyTables.Get(gameFolder, store),
                            ShellLabTables.Get(gameFolder, store),
                            ShellRmgTables.Get(gameFolder, store),
                            ShellInstantActionTables.Get(gameFolder, store),
                            ShellDefaultTables.Get(gameFolder, store));
    
        readonly string _dllPath;
        /// <summary>
        /// Null until the first raw read; the three fields below are filled from its PE headers at
        /// the same moment.
        /// </summary>
        byte[] _dll;
        int _sections, _sectionTable;
        uint _imageBase;

        // The tables already reported as read outside their bounds.
        static readonly HashSet<string> _reported = new HashSet<string>();

        /// <summary>
        /// Raised with a readable message the first time a table is read out of bounds; it is
        /// static, so its handlers are shared by all instances.
        /// </summary>
        public static event System.Action<string> OutsideTables;

        /// <summary>
        /// FindMech's default search limit.
        /// </summary>
        public const int MechCount = 71;
        /// <summary>
        /// WeaponName answers only indices below this.
        /// </summary>
        public const int WeaponCount = 66;

        byte[] Dll()
        {
            if (_dll != null) return _dll;
            _dll = File.ReadAllBytes(_dllPath);
            // The PE header's offset is at 60 and the section count sits 6 bytes into that header.
            // The section table follows the 24-byte signature and file header plus the optional
            // header, whose size is at pe + 20. The image base is read at optional-header offset
            // 28, as in a 32-bit image.
            int pe = BitConverter.ToInt32(_dll, 60);
            _sections = BitConverter.ToUInt16(_dll, pe + 6);
            _sectionTable = pe + 24 + BitConverter.ToUInt16(_dll, pe + 20);
            _imageBase = BitConverter.ToUInt32(_dll, pe + 24 + 28);
            return _dll;
        }

        /// <summary>The file offset of a virtual address, through the
        /// section table.</summary>
        int Offset(uint va)
        {
            byte[] d = Dll();
            // An address below the image base wraps to a huge rva, matches no section and throws.
            uint rva = va - _imageBase;
            for (int i = 0; i < _sections; i++)
            {
                // Each 40-byte section header gives the virtual start at 12, the virtual size at
                // 8, the raw size at 16 and the raw file offset at 20. The larger of the two sizes
                // is used, so an address inside either span maps.
                int header = _sectionTable + i * 40;
                uint start = BitConverter.ToUInt32(d, header + 12);
                uint size = Math.Max(BitConverter.ToUInt32(d, header + 8),
                                     BitConverter.ToUInt32(d, header + 16));
                if (rva >= start && rva < start + size)
                    return (int)(BitConverter.ToUInt32(d, header + 20) + rva - start);
            }
            throw new ArgumentException($"MW2SHELL.DLL address {va:x8} is not mapped");
        }

        public int I32(uint va) => BitConverter.ToInt32(Dll(), Offset(va));

        public byte[] Bytes(uint va, int count)
        {
            var bytes = new byte[count];
            Buffer.BlockCopy(Dll(), Offset(va), bytes, 0, count);
            return bytes;
        }

        /// <summary>The zero-terminated string at the address; null for
        /// address zero.</summary>
        public string Str(uint va)
        {
            // Address zero answers null, whereas the extracted tables hold empty strings.
            if (va == 0) return null;
            byte[] d = Dll();
            int start = Offset(va);
            int end = start;
            while (end < d.Length && d[end] != 0) end++;
            return Encoding.ASCII.GetString(d, start, end - start);
        }

        /// <summary>
        /// Resources are read through PeImage from the same cached bytes.
        /// </summary>
        public byte[] Resource(int type, int id) => PeImage.Resource(Dll(), type, id);

        /// <summary>
        /// True for negatives and for any index at or past Count.
        /// </summary>
        static bool Outside<T>(List<T> list, int i) => i < 0 || i >= list.Count;

        static void Report(string table, int index)
        {
            // The set is static, so each table name is reported once in all, whichever instance
            // hits it. The lock covers only the set, and the event runs outside it.
            lock (_reported)
            {
                if (!_reported.Add(table)) return;
            }
            OutsideTables?.Invoke("MW2SHELL " + table + " index " + index +
                " lies outside the table and its extracted neighbours; "
                + "answered with zeros (the original reads unrelated memory there)");
        }

        /// <summary>
        /// A new record on each call, with empty strings rather than nulls.
        /// </summary>
        static ShellMechDef ZeroMech() => new ShellMechDef
        {
            ShortCode = "", Code = "", Model = "", Name = "",
        };
        public ShellMechDef Mech(int i)
        {
            if (!Outside(Economy.Mechs, i)) return Economy.Mechs[i];
            Report("mech", i);
            return ZeroMech();
        }
        public string MechCode(int i) => Mech(i).Code;

        public string MechModel(int i) => Mech(i).Model;

        public string MechName(int i) => Mech(i).Name;

        /// <summary>
        /// Compares only the first three characters, ignoring case, over indices below limit, and
        /// -1 means no match. Indices past the mech list answer the zero mech and trigger the
        /// one-time report. An empty key matches the first mech whose code is empty.
        /// </summary>
        public int FindMech(string code3, int limit = MechCount)
        {
            if (code3 == null) return -1;
            string k = code3.Length > 3 ? code3.Substring(0, 3) : code3;
            for (int i = 0; i < limit; i++)
                if (string.Equals(MechCode(i), k, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public int Structure(int tonIndex, int field)
        {
            if (!Outside(Economy.Structure, tonIndex))
                return Economy.Structure[tonIndex].Field(field);
            // -1 reads the row just before the table.
            if (tonIndex == -1) return Economy.StructureBefore.Field(field);
            // Any other index outside the table is reported and answers 0.
            Report("structure", tonIndex);
            return 0;
        }

        public ShellEngineDef Engine(int index)
        {
            if (!Outside(Economy.Engines, index)) return Economy.Engines[index];
            Report("engine", index);
            // The fallback engine has an empty Maker.
            return new ShellEngineDef { Maker = "" };
        }
        public int EngineRating(int index) => Engine(index).Rating;
        public int EngineMass(int index) => Engine(index).Mass;

        public ShellWeaponDef Weapon(int index)
        {
            if (!Outside(Economy.Weapons, index)) return Economy.Weapons[index];
            // Indices past Weapons continue into WeaponsAfter: with 66 weapons, index 67 gives
            // WeaponsAfter[1].
            int o = index - Economy.Weapons.Count;
            if (o >= 0 && o < Economy.WeaponsAfter.Count) return Economy.WeaponsAfter[o];
            Report("weapon", index);
            return new ShellWeaponDef { Name = "", File = "" };
        }

        public ShellEquipmentDef Equipment(int index)
        {
            if (!Outside(Economy.Equipment, index)) return Economy.Equipment[index];
            Report("equipment", index);
            return new ShellEquipmentDef { Name = "" };
        }

        public ShellItemDef Item(int index)
        {
            if (!Outside(Economy.Items, index)) return Economy.Items[index];
            // -1 reads the row kept just before the items, as Structure does.
            if (index == -1) return Economy.ItemBefore;
            Report("critical item", index);
            return new ShellItemDef { Name = "" };
        }
        /// <summary>
        /// The unsigned cast turns negatives into large values, so one comparison rejects both
        /// ends; such indices give an empty string with no report.
        /// </summary>
        public string WeaponName(int index) =>
            (uint)index < WeaponCount ? Economy.Weapons[index].Name : "";
        /// <summary>
        /// Only the first 12 equipment names are answered; any other index gives an empty string.
        /// </summary>
        public string EquipmentName(int index) =>
            (uint)index < 12 ? Economy.Equipment[index].Name : "";
    }
}
