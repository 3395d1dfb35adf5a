using System;
using System.IO;

namespace MW2.Formats {

public static class AiTables {
    public static readonly string[] Names = {
        "DEFLT", "FDEFEND", "FDESTROY", "FLEAVE", "FRECON", "LDEFEND", "LDESTROY", "LLEAVE", "LRECON"
    };

    /// <summary>Order bit (-1..14) → AI table index, leader in the first column and follower in the
    /// second. Anything out of range falls back to table 0.</summary>
    static readonly int[,] ByOrderBit = {
        { 1, 1 },
        { 7, 3 },
        { 7, 3 },
        { 6, 2 },
        { 9, 5 },
        { 1, 1 },
        { 9, 5 },
        { 1, 1 },
        { 1, 1 },
        { 9, 5 },
        { 1, 1 },
        { 1, 1 },
        { 1, 1 },
        { 1, 1 },
        { 8, 4 },
        { 0, 0 },
    };

    /// <summary>
    /// Row is orderBit + 1; any bit outside -1..14 returns table 0.
    /// </summary>
    public static int TableFor(int orderBit, bool leader) =>
        orderBit is >= -1 and < 15 ? ByOrderBit[orderBit + 1, leader ? 0 : 1] : 0;

    /// <summary>
    /// Start index for maneuvers; aircraft use their own.
    /// </summary>
    public const int FirstManeuvers = 5;
    public const int FirstAircraftManeuvers = 2;

    /// <summary>Pilot personality per style id.</summary>
    public static readonly PilotStyle[] Styles = {
        new(0,     0, 75,  25, 0, 0),
        new(20000, 0, 75,  25, 0, 0),
        new(20000, 1, 100, 15, 0, 0),
        new(15000, 2, 75,  25, 1, 0),
        new(15000, 2, 75,  60, 0, 0),
        new(25000, 0, 75, 100, 0, 0),
        new(15000, 0, 80,  85, 0, 1),
        new(25000, 0, 75,  25, 0, 0),
    };

    /// <summary>True when the roll falls under the style's taunt percentage; out-of-range ids are clamped.</summary>
    public static bool EnemyFireWarns(int styleId, int roll) =>
        roll < Styles[Math.Max(0, Math.Min(styleId, Styles.Length - 1))].TauntPercent;

    /// <summary>Maneuver sequence per vehicle type for 'mechs.</summary>
    public static readonly (int VehicleType, int[] Maneuvers)[] MechManeuvers = {
        (0, new[] { 0, 1, 2, 3, 4, 4 }),
        (1, new[] { 0, 1, 2, 3, 4 }),
        (2, new[] { 7, 8, 4 }),
        (3, new[] { 7, 8 }),
        (4, new[] { 5, 5, 8 }),
        (5, new[] { 7, 8 }),
        (6, new[] { 6 }),
        (7, new[] { 0, 1, 8 }),
        (8, new[] { 0, 1, 2, 3, 4 }),
        (9, new[] { 0, 8, 7 }),
        (10, new[] { 7, 7, 4 }),
        (11, new[] { 3, 1 }),
    };

    public static readonly (int VehicleType, int[] Maneuvers)[] AircraftManeuvers = {
        (2, new[] { 7, 13 }),
        (3, new[] { 7, 13 }),
        (7, new[] { 13, 2, 3 }),
        (13, new[] { 13, 2, 3 }),
    };

    /// <summary>Maneuver sequence for ground movers.</summary>
    public static readonly (int VehicleType, int[] Maneuvers)[] GroundManeuvers = {
        (0, new[] { 0 }),
    };

    static AiTable[] _cache;

    /// <summary>The named tables from a PRJ archive's AIT block; slot 0 is left empty.</summary>
    public static AiTable[] Load(PrjArchive prj) {
        var all = new AiTable[Names.Length + 1];
        for (int i = 0; i < Names.Length; i++)
            if (prj.TryFind("AIT", Names[i], out var e))
                all[i + 1] = AiTable.Decode(Names[i], prj.Read(e));
        // Slot k holds Names[k - 1], so a table index from TableFor reads this array directly;
        // names absent from the archive stay null.
        return all;
    }

    /// <summary>The tables from the game folder's MW2.PRJ. Loaded once; null if the file's absent.</summary>
    public static AiTable[] FromGame(string gameFolder) {
        // Once loaded, later calls return the cached tables whatever folder they pass; a missing
        // file isn't cached, so it is checked again next call.
        if (_cache != null) return _cache;
        string path = Path.Combine(gameFolder, "MW2.PRJ");
        if (!File.Exists(path)) return null;
        // The archive is disposed on return, so Load has to finish reading before then.
        using var prj = new PrjArchive(path);
        return _cache = Load(prj);
    }
}
}
