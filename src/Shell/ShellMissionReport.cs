/*
 * Wraps a copy of the mission report buffer. The constructor checks its size, magic and objective
 * count, and header fields and objective records are decoded when asked for.
 */
using System;
using System.Text;

namespace MW2.Shell
{
  // The mission report file MW2MSN.CFG: a magic, an objective count and up to 48
  // objective records of 52 bytes from offset 20.
  //
  public sealed class ShellMissionReport
  {
    /// <summary>
    /// 20 header bytes plus 48 records of 52 bytes: 20 + 48*52 = 2516.
    /// </summary>
    public const int Size = 2516;
    public const int MaxObjectives = 48;
    public readonly byte[] Data;

    public ShellMissionReport(byte[] data)
    {
      if (data == null || data.Length != Size) throw new ArgumentException("MW2MSN.CFG must be 0x9d4 bytes", nameof(data));
      if (BitConverter.ToUInt32(data, 0) != 0x4D32574D) throw new ArgumentException("MW2MSN.CFG magic differs", nameof(data));   // "MW2M"
      if (BitConverter.ToInt32(data, 4) < 0 || BitConverter.ToInt32(data, 4) > MaxObjectives) throw new ArgumentException("MW2MSN.CFG objective count is outside the record", nameof(data));
      Data = (byte[])data.Clone();
    }

    public int Count => BitConverter.ToInt32(Data, 4);
    public int TeamField4 => BitConverter.ToInt32(Data, 8);
    public int TeamField8 => BitConverter.ToInt32(Data, 12);
    public int TeamByte38 => Data[16];
    public (bool Success, byte Outcome, int Page, int Row, int SortKey, string Text) Objective(int index)
    {
      if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
      // Record index starts at 20 + index*52, so index 1 starts at 72. Its text runs from o+20 to
      // the first NUL, at most 32 bytes.
      int o = 20 + index * 52, end = o + 52, p = o + 20;
      while (p < end && Data[p] != 0) p++;
      return (BitConverter.ToInt32(Data, o) != 0, Data[o + 4], BitConverter.ToInt32(Data, o + 8),
        BitConverter.ToInt32(Data, o + 12), BitConverter.ToInt32(Data, o + 16), Encoding.ASCII.GetString(Data, o + 20, p - o - 20));
    }
  }
}
