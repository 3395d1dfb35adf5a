using System;
using System.Text;

namespace MW2.Shell
{
  // Fixed-size record marshalling - all ASCII strings are NUL-terminated within
  // their fixed field width.
  //
  public abstract class ShellRecord
  {
    public readonly byte[] Data;
    protected ShellRecord(int size) { Data = new byte[size]; }
    /// <summary>
    /// Wraps the caller's array without copying, so setters write into it.
    /// </summary>
    protected ShellRecord(byte[] data) { Data = data; }

    public int I32(int o) => BitConverter.ToInt32(Data, o);
    public void SetI32(int o, int v)
    {
      // Always written little-endian, whatever the platform.
      Data[o] = (byte)v; Data[o + 1] = (byte)(v >> 8);
      Data[o + 2] = (byte)(v >> 16); Data[o + 3] = (byte)(v >> 24);
    }
    public short I16(int o) => BitConverter.ToInt16(Data, o);
    public void SetI16(int o, int v) { Data[o] = (byte)v; Data[o + 1] = (byte)(v >> 8); }

    public string Str(int o, int max)
    {
      // Stops at a NUL, at the field width, or at the buffer end.
      int p = o; while (p < o + max && p < Data.Length && Data[p] != 0) p++;
      return Encoding.ASCII.GetString(Data, o, p - o);
    }
    /// <summary>The string at o, up to its NUL or the end of the record.</summary>
    public string Str(int o) => Str(o, Data.Length - o);
    public void SetStr(int o, string s)
    {
      // The caller must keep the string shorter than the field, because the NUL is written at o +
      // length. Non-ASCII characters become '?'.
      byte[] b = Encoding.ASCII.GetBytes(s ?? "");
      Buffer.BlockCopy(b, 0, Data, o, b.Length);
      Data[o + b.Length] = 0;
    }
  }

  // mw2prm.cfg: Message at 0, CurrentRoster at 12, two rosters of 276 bytes from 16
  // (five words, then four slots of 64 bytes), the command line at 576.
  //
  public sealed class ShellLaunchConfig
  {
    /// <summary>
    /// The command line of 260 bytes at 576 ends the record: 576 + 260 = 836.
    /// </summary>
    public const int Size = 836;   // LaunchConfig
    public readonly byte[] Data;
    public ShellLaunchConfig(byte[] data)
    {
      if (data == null || data.Length != Size) throw new ArgumentException("mw2prm.cfg must be 0x344 bytes", nameof(data));
      Data = (byte[])data.Clone();
    }
    public int Message => BitConverter.ToInt32(Data, 0);
    public int CurrentRoster => BitConverter.ToInt32(Data, 12);
    public string Command => ReadString(576, 260);
    string ReadString(int start, int length)
    {
      int end = start; while (end < start + length && Data[end] != 0) end++;
      return Encoding.ASCII.GetString(Data, start, end - start);
    }
    public int RosterField(int roster, int field)
    {
      if (roster < 0 || roster > 1 || field < 0 || field > 4) throw new ArgumentOutOfRangeException();
      // Each roster is 20 bytes of words followed by four 64-byte slots: 20 + 4 * 64 = 276.
      return BitConverter.ToInt32(Data, 16 + roster * 276 + field * 4);
    }
    // a slot: id, name (16 bytes), code (22 bytes)
    public (int Id, string Name, string Code) Slot(int roster, int slot)
    {
      if (roster < 0 || roster > 1 || slot < 0 || slot > 3) throw new ArgumentOutOfRangeException();
      // Roster 1, slot 2 starts at 16 + 276 + 20 + 128 = 440.
      int p = 16 + roster * 276 + 20 + slot * 64;
      // Only 42 of the slot's 64 bytes are read.
      return (BitConverter.ToInt32(Data, p), ReadString(p + 4, 16), ReadString(p + 20, 22));
    }
  }
}
