using System;
using System.Collections.Generic;
using System.IO;
using MW2.Formats;

namespace MW2.Shell;

/// <summary>
/// The game data the shell reads: the project archive, the shell tables,
/// loose mission files and files relative to the game folder.
/// </summary>
public sealed class ShellData(PrjArchive prj, ShellTables tables, string gameFolder)
{
    public readonly PrjArchive Prj = prj;

    public readonly ShellTables Tables = tables;

    /// <summary>The game folder; random mission generator paths resolve relative to it.</summary>
    public readonly string GameFolder = gameFolder;

    public string? RmgLog;

    /// <summary>
    /// Keys compare case-insensitively, so "RND1CAM1.bwd" and "rnd1cam1.bwd" name the same loose
    /// file.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new(StringComparer.OrdinalIgnoreCase);

    public readonly ShellRandom Random = new();

    public byte[]? ReadBwd(string name) => Prj.TryFind("BWD", name, out var entry) ? Prj.Read(entry) : null;

    public byte[]? ReadMek(string name) => Prj.TryFind("MEK", name, out var entry) ? Prj.Read(entry) : null;

    /// <summary>
    /// Callers pass the name without extension; ".bwd" is appended here.
    /// </summary>
    public byte[]? ReadLoose(string name) => Files.TryGetValue(name + ".bwd", out var bytes) ? bytes : null;

    public byte[]? ReadRmg(string path)
    {
        // Stored paths use backslashes, which become the platform separator before the join.
        string file = Path.Combine(GameFolder ?? "", path.Replace('\\', Path.DirectorySeparatorChar));
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    public MechRecord BuildMech(string name, Career c) =>
        MechRecord.FromMek(name, MechRecord.LoadMek(name, ReadMek, GameFolder), Tables, c.NextId);
}
