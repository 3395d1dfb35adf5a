/*
 * Edits the options as two raw byte blocks, changed in place by a ShellItemList of cyclers,
 * toggles and volume sliders. Load fills each block from defaults once, then overlays the saved
 * file. Open saves the palette, draws the screen, builds the list and installs Hook. On later
 * passes Hook handles clicks and drags through the list's Click delegates and the drag state kept
 * in _dragging. On pass 0, a right click or any key, Hook writes both blocks back and restores the
 * screen, palette and menu.
 */
namespace MW2.Shell;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using MW2;
using MW2.Formats;

/// <summary>The options menu's combat-variables screen: the EASY/MEDIUM/HARD cycler, the on/off
/// and low/high toggles, the display-resolution switch and three volume sliders, saved to
/// 'MW2SND.CFG' and 'MW2DIF.CFG' when the screen closes.</summary>
public static class CombatVariablesScreen
{
    /// <summary>'MW2SND.CFG'.</summary>
    public static byte[] Sound;
    /// <summary>'MW2DIF.CFG'.</summary>
    public static byte[] Difficulty;
    /// <summary>
    /// Holds 256 RGB triplets copied from the shell when the screen opens and written back when it
    /// closes.
    /// </summary>
    static readonly byte[] _palette = new byte[768];
    static Mw2Shell _s;
    static ShellItemList _list;
    static Shape[] _slider;
    static ShellSound _sound;
    static ShellItemList.Entry _dragging;
    static int _dragFrom;
    static byte[] _remap;

    /// <summary>Reads the saved options, else the stock ones, over the defaults and applies the
    /// master volume.</summary>
    public static void Load(Mw2Shell s)
    {
        // ??= creates the default blocks only on the first call, so later Loads keep earlier
        // in-memory values before overlaying the files.
        Sound ??= s.Data.Tables.Defaults.SoundBlock();
        Difficulty ??= s.Data.Tables.Defaults.DifficultyBlock();
        Read(s, "MW2SND.CFG", Sound);
        Read(s, "MW2DIF.CFG", Difficulty);
        // Offset 4 of the sound block holds the master volume, which the middle slider edits.
        ShellSound.MasterVolume = BitConverter.ToInt32(Sound, 4);
    }

    static void Read(Mw2Shell s, string name, byte[] block)
    {
        var saved = Path.Combine(Application.persistentDataPath, name);
        var stock = Path.Combine(s.GameFolder, name);
        // The copy under persistent data wins over the copy in the game folder. When neither
        // exists, the block is left unchanged.
        var path = File.Exists(saved) ? saved : File.Exists(stock) ? stock : null;
        if (path == null) return;
        // Copies only the overlap. A shorter file leaves the rest of the block as it was, and
        // extra bytes in a longer file are ignored. Only IOException is caught.
        try { var data = File.ReadAllBytes(path); Buffer.BlockCopy(data, 0, block, 0, Math.Min(data.Length, block.Length)); }
        catch (IOException e) { Debug.LogWarning("MW2 options: " + e.Message); }
    }

    static void Write(string name, byte[] block)
    {
        // Creates the folder first so that the first save can succeed.
        try { Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllBytes(Path.Combine(Application.persistentDataPath, name), block); }
        catch (IOException e) { Debug.LogWarning("MW2 options: " + e.Message); }
    }

    public static void Open(Mw2Shell s)
    {
        _s = s;
        Buffer.BlockCopy(s.Surface.Palette6, 0, _palette, 0, 768);
        _slider = Shape.DecodeFrames(s.Db.Raw(3));
        _sound = new ShellSound(s.gameObject, s.Db, 53);
        _sound.SetVolume(50);
        s.Surface.ShowPicture(ShellPcx.Decode(s.Db.Unpack(27)));
        // Key 0 is used while the screen is open. Hook sets -1 and restores the full screen on
        // close.
        s.Surface.RestoreKey = 0;
        s.Surface.Restore(375, 124, 258, 352);
        s.FlushKeys();
        // Re-reads the files, so the values shown are the last ones saved.
        Load(s);
        _remap = ShellSurface.MakeRemap(17);
        _list = List();
        _list.Init();
        _dragging = null;
        s.Hook = Hook;
    }

    static ShellText Centred(ShellItemList.Entry e, string text)
    {
        var t = new ShellText(_s.Surface, _s.Font6, text, e.X + e.W / 2, e.Y, _remap);
        t.Show();
        return t;
    }

    static int Int(int o) => BitConverter.ToInt32(Sound, o);

    /// <summary>
    /// Writes v as four bytes at offset o of the sound block, the inverse of Int.
    /// </summary>
    static void SetInt(int o, int v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, Sound, o, 4);

    static ShellItemList List()
    {
        var list = new ShellItemList();
        ShellItemList.Entry Item(int y, Func<ShellItemList.Entry, ShellText> draw, Action<ShellItemList.Entry> click = null)
            => new ShellItemList.Entry { X = 373, Y = y, W = 100, Draw = draw, Click = click };
        var levels = new[] { "~EASY", "~MEDIUM", "~HARD" };
        // Difficulty byte 5 cycles through 0, 1, 2 and back to 0. A stored value of 3 or more
        // shows blank, and one click on it resets it to 0.
        list.Entries.Add(Item(199, e => Centred(e, Difficulty[5] < 3 ? levels[Difficulty[5]] : ""),
            e => { Difficulty[5]++; if (Difficulty[5] > 2) Difficulty[5] = 0; }));
        list.Entries.Add(Item(223, e => Centred(e, Difficulty[4] == 0 ? "~OFF" : "~ON"),
            e => { Difficulty[4] = (byte)(Difficulty[4] == 0 ? 1 : 0); }));
        // The toggles; 28 and 32 read LOW/HIGH, 56 switches the display driver.
        var offsets = new[] { 20, 24, 28, 32, 36, 56, 40, 44, 48, 72, 76 };
        var rows = new[] { 240, 257, 274, 291, 308, 325, 342, 359, 376, 393, 410 };
        for (int i = 0; i < offsets.Length; i++)
        {
            int o = offsets[i];
            if (o == 56)
                list.Entries.Add(Item(rows[i], _ => Centred(_, "~640x480"),
                    _ => { byte[] name = Sound[56] == 0 ? Encoding.ASCII.GetBytes("vesa480.dll") : new byte[0];
                        Array.Clear(Sound, 56, 15); Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(name), 0,
                            name.Length, Sound, 56); }));
            else
            {
                bool highLow = o == 28 || o == 32;
                list.Entries.Add(Item(rows[i], _ => Centred(_, Int(o) == 0 ? (highLow ? "~LOW" : "~OFF")
                    : (highLow ? "~HIGH" : "~ON")), _ => SetInt(o, Int(o) == 0 ? 1 : 0)));
            }
        }
        // The sliders: a tick over a black background; press-drag changes and plays the sample.
        list.Entries.Add(new ShellItemList.Entry
        {
            X = 335, Y = 113, W = 285, H = 78, Draw = e => { _s.Surface.Restore(e.X, e.Y, e.W, e.H); return null; }
        });
        var sliderRows = new[] { 113, 137, 161 };
        // Sound-block offsets for the three sliders, top to bottom. The middle one, offset 4, is
        // the master volume.
        var offsets4 = new[] { 12, 4, 8 };
        for (int i = 0; i < 3; i++)
        {
            int o = offsets4[i];
            list.Entries.Add(new ShellItemList.Entry
            {
                X = 335, Y = sliderRows[i], W = 285, H = 21, Data = o,
                Draw = e =>
                {
                    int x = Int(o);
                    if (_slider.Length > 1) _s.Surface.DrawShape(_slider[1], e.X, e.Y, e.W, e.H, false);
                    // Values are stored as pixels × 256, so shifting right by 8 gives the tick's
                    // pixel. The (x >> 31 & 0xff) term makes negative values round toward zero.
                    // For example, 25600 puts the tick at e.X + 8 + 100.
                    if (_slider.Length != 0) _s.Surface.DrawShape(_slider[0], e.X + 8 + (x + (x >> 31 & 0xff) >> 8),
                        e.Y - 1, 15, 29, false);
                    return null;
                },
                Click = e => { _dragging = e; _dragFrom = Int(o); }
            });
        }
        return list;
    }

    static void Drag()
    {
        var s = _s; var entry = _dragging;
        // The pointer is measured from 15 pixels into the slider, clamped to 0..256 and scaled by
        // 256. A pointer at x = 450 gives 100, which is stored as 25600.
        int x = s.MouseX - (entry.X + 15);
        if (x < 0) x = 0; else if (x > 256) x = 256;
        x <<= 8;
        SetInt(entry.Data, x);
        // The master slider takes effect while it is being dragged.
        if (entry.Data == 4) ShellSound.MasterVolume = x;
        // The sample plays after a move of 10 pixels or more, since 10 × 256 = 2560. It plays at
        // the slider's own level because the master volume is swapped in briefly and then put
        // back.
        if (Math.Abs(_dragFrom - x) > 2559)
        {
            _dragFrom = x;
            int saved = ShellSound.MasterVolume;
            ShellSound.MasterVolume = x; _sound.SetVolume(50); _sound.Play();
            ShellSound.MasterVolume = saved;
        }
        _list.Refresh();
        // Releasing the left button ends the drag. The next pass returns to click handling.
        if (!s.MouseLeft) _dragging = null;
    }

    static void Hook(int pass)
    {
        var s = _s;
        if (pass != 0)
        {
            // While dragging, clicks are not looked at.
            if (_dragging != null) { Drag(); return; }
            if (s.MouseClicked)
            {
                var hit = _list.Hit(s.MouseX, s.MouseY);
                if (hit != null) { hit.Click(hit); _list.Refresh(); }
            }
        }
        // Pass 0, a right click or a key closes the screen. ReadKey consumes the key.
        if (pass == 0 || s.MouseRightClicked || s.ReadKey(out _) != 0)
        {
            s.Hook = null;
            s.Menu.Enable(ShellMenu.CombatVariables, true);
            s.Menu.Enable(ShellMenu.SaveLoad, true);
            _list.Free();
            Write("MW2SND.CFG", Sound); Write("MW2DIF.CFG", Difficulty);
            _sound.Release();
            // The master volume is set again from the saved block.
            ShellSound.MasterVolume = BitConverter.ToInt32(Sound, 4);
            s.Surface.RestoreKey = -1;
            s.Surface.Restore(0, 0, 640, 480);
            Buffer.BlockCopy(_palette, 0, s.Surface.Palette6, 0, 768);
            s.Surface.PaletteDirty = true;
            if (pass != 0) s.Anims.Step();
        }
    }
}
