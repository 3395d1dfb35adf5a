using System;
using System.Collections.Generic;
using System.IO;

namespace MW2.Formats
{
    /// <summary>An effect kind, from the table in the DLL's data.</summary>
    [Serializable]
    public sealed class EffectDef
    {
        public int Duration;
        public int Sound;
        public int SoundChance;
        public bool Flash;
        public bool UsesModel;
        public bool AreaDamage;
        public int TextureMode;
        public float DamagePerTick;
        public float HeatPerTick;
        public int Flags;
    }

    /// <summary>The editable copy of the table.</summary>
    [Serializable]
    public sealed class EffectTableFile
    {
        public List<EffectDef> Effects = new List<EffectDef>();

        public EffectTableFile() { }
        /// <summary>
        /// The list is kept as given, so later edits to it show in this object.
        /// </summary>
        public EffectTableFile(List<EffectDef> effects) { Effects = effects; }
    }

    /// <summary>The stock effect table, read straight out of the game's own DLL.</summary>
    public static class EffectTable
    {
        /// <summary>
        /// Passed to PeImage.FileOffset to get the position of record 0 within the file's bytes.
        /// </summary>
        private const uint TableVa = 0x1009BB08;
        private const int RecordSize = 44;
        /// <summary>
        /// 36 records of 44 bytes span 1584 bytes. A file that ends sooner makes BitConverter
        /// throw.
        /// </summary>
        public const int Count = 36;

        /// <summary>The effect-kind table. 44 bytes per record:
        ///   0 duration   8 sound   12 sound chance   16 flash   20 uses a model
        ///   24 area damage   28 texture mode   32 damage per tick   36 heat per tick
        ///   40 flags.</summary>
        public static List<EffectDef> Load(string dllPath)
        {
            byte[] d = File.ReadAllBytes(dllPath);
            int off = PeImage.FileOffset(d, TableVa);
            var list = new List<EffectDef>(Count);
            for (int i = 0; i < Count; i++)
            {
                // Record 3 starts at off + 132. Bytes 4..7 of each record are never read.
                int o = off + i * RecordSize;
                list.Add(new EffectDef
                {
                    Duration = BitConverter.ToInt32(d, o + 0),
                    Sound = BitConverter.ToInt32(d, o + 8),
                    SoundChance = BitConverter.ToInt32(d, o + 12),
                    Flash = BitConverter.ToInt32(d, o + 16) != 0,
                    UsesModel = BitConverter.ToInt32(d, o + 20) != 0,
                    AreaDamage = BitConverter.ToInt32(d, o + 24) != 0,
                    TextureMode = BitConverter.ToInt32(d, o + 28),
                    DamagePerTick = BitConverter.ToSingle(d, o + 32),
                    HeatPerTick = BitConverter.ToSingle(d, o + 36),
                    Flags = BitConverter.ToInt32(d, o + 40),
                });
            }
            return list;
        }

        /// <summary>The table from the table store, extracted from the DLL when missing.</summary>
        public const string TableName = "effects";
        public static List<EffectDef> Get(string gameFolder, TableStore store = null)
        {
            var store_ = store ?? TableStore.Default;
            // The DLL is read only when the store lacks this table, so a stored copy overrides the
            // game's values.
            var table = store_.Extract(TableName, () =>
                new EffectTableFile(Load(Path.Combine(gameFolder, "mercsw.dll"))));
            return table.Effects;
        }
    }
}
