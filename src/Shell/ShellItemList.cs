using System.Collections.Generic;

namespace MW2.Shell
{
  // A list of drawn items on a screen: their positions, texts and selection states.
  //
  public sealed class ShellItemList
  {
    public readonly List<Entry> Entries = new List<Entry>();

    /// <summary>
    /// Entries must be laid out in list order, because a negative Y is placed relative to the entry
    /// before it; the first such entry is placed relative to 0.
    /// </summary>
    public void Init()
    {
      int baseY = 0, lastH = 0;

      foreach (var entry in Entries)
      {
        // A negative Y packs a row count in bits 4..11 and an offset in bits 0..3. With count 2,
        // offset 3, previous Y 100 and height 20, Y becomes 100 + 2 * 20 + 3 = 143.
        if (entry.Y < 0) entry.Y = baseY + lastH * ((entry.Y & 4080) >> 4) + (entry.Y & 15);
        entry.Text = entry.Draw?.Invoke(entry);
        if (entry.Text != null)
        {
          if (entry.W == -1) entry.W = entry.Text.Width;
          if (entry.H == -1) entry.H = entry.Text.Height;
        }
        if (entry.W == -1) entry.W = 0;
        // With no height and no text, the entry takes the previous height, so a run of rows keeps
        // even spacing.
        if (entry.H == -1) entry.H = lastH;
        baseY = entry.Y;
        lastH = entry.H;
      }
    }

    // An entry in state 2 becomes the selected one and all others are cleared; then
    // every text is drawn again.
    public void Refresh()
    {
      // When no entry is in state 2, the states are left as they are.
      if (Entries.Exists(e => e.State == 2)) foreach (var entry in Entries) if (entry.State == 2) entry.State = 1; else entry.State = 0;

      // Old textures are hidden first so redrawn texts do not stack on them.
      Free();
      foreach (var entry in Entries) entry.Text = entry.Draw?.Invoke(entry);
    }

    // Hides and drops the texts; the entries themselves are kept.
    public void Free()
    {
      foreach (var entry in Entries)
      {
        entry.Text?.Hide();
        entry.Text = null;
      }
    }

    public void ClearStates() { foreach (var entry in Entries) entry.State = 0; }

    // The first clickable entry under the point.
    public Entry Hit(int x, int y)
    {
      // Only entries with a click handler count. Right and bottom edges are exclusive, and the
      // earliest entry wins where entries overlap.
      foreach (var entry in Entries) if (entry.Click != null && entry.X <= x && x < entry.X + entry.W && entry.Y <= y && y < entry.Y + entry.H) return entry;
      return null;
    }

    // The data of the selected entry, or -1.
    public int SelectedData()
    {
      foreach (var entry in Entries) if (entry.State == 1) return entry.Data;
      return -1;
    }

    public sealed class Entry
    {
      public int X, Y;
      public int W = -1, H = -1;  // -1 = to be computed from the texture
      public byte[] Remap;
      public ShellText Text;
      public System.Func<Entry, ShellText> Draw;
      public System.Action<Entry> Click;
      public int Data, Data2;
      public int State;  // 0 normal, 1 selected, 2 special
    }
  }
}
