/*
 * Reads the mouse and keyboard for the shell each frame and runs its message box. PollInput maps
 * the Unity pointer into 640x480 shell coordinates, turns button states into one-frame click
 * flags, and queues Windows virtual-key codes that ReadKey drains and FlushKeys clears. Dialog
 * parses a message string into three text rows and an Ok or Yes/No choice. UpdateDialog or
 * DrawDialog then end the box through CloseDialog, which clears the box before it calls the stored
 * callback.
 */
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    public sealed partial class Mw2Shell
    {
        internal void OpenFromSetup()
        {
            // the music disc field is not part of the path: opening the folder does
            // not move it
            var music = _musicField.Trim().Trim('"');
            // An empty music field skips the check; a check error stops here, before the music
            // disc or the game folder is saved.
            var musicErr = music.Length == 0 ? null : Mw2MusicDisc.Check(music);
            if (musicErr != null) { _folderError = "Music: " + musicErr; return; }
            Mw2MusicDisc.Save(music);
            GameFolder = GameFolder.Trim().Trim('"');
            // A disc that is not yet installed starts a background copy and returns; with save set
            // to true, FinishDiscCopy opens and stores the folder later.
            if (DiscCopy.IsDisc(GameFolder) && !DiscCopy.IsInstalled(Mw2DiscInstall.DefaultTarget))
            { StartDiscCopy(GameFolder, false, true); return; }
            if (DiscCopy.IsDisc(GameFolder)) GameFolder = Mw2DiscInstall.DefaultTarget;
            OpenGameFolder();
            // The folder is remembered only when OpenGameFolder left no error.
            if (_folderError == null) { PlayerPrefs.SetString("MW2.GameFolder", GameFolder); PlayerPrefs.Save(); }
        }
        internal string FolderError => _folderError;
        internal DiscCopy Install => _install;
        internal string MusicField { get => _musicField; set => _musicField = value; }

        // '|' lines, '#' Ok / Yes / No buttons (ShellMessageBoxFormatString,
        // ShellCore.c:23410).
        public void Dialog(string text, System.Action<int> done = null)
        {
            // the 20 replacement strings (ShellCore.c:23462) are filled in
            // beforehand by whoever queues the sequence: translate here
            text = ShellFont.Tr(text);
            var lines = new List<string>();
            int i = 0;
            // Text before the first '#' is split at each '|' into rows, so "Save game?#Yes|No"
            // gives the single row "Save game?".
            while (i < text.Length && text[i] != '#')
            {
                int s = i;
                while (i < text.Length && text[i] != '|' && text[i] != '#') i++;
                lines.Add(text.Substring(s, i - s));
                if (i < text.Length && text[i] == '|') i++;
            }
            // a single line goes in the middle
            if (lines.Count == 1) lines.Insert(0, null);
            while (lines.Count < 3) lines.Add(null);
            int choices = 0;
            // Each '#' or '|' from the first '#' onward starts one button: "#Yes|No" counts 2 and
            // "#Ok" counts 1.
            while (i < text.Length)
            {
                do i++; while (i < text.Length && text[i] != '|');
                choices++;
            }
            // Only the first three rows are kept; a fourth row is dropped.
            _dialogLines = lines.GetRange(0, 3).ToArray();
            _dialogYesNo = choices == 2;
            _dialogDone = done;
        }

        public bool DialogOpen => _dialogLines != null;

        private void UpdateDialog()
        {
            // Enter always answers 0; Y and N work only on a Yes/No box, giving 0 and 1.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                || (_dialogYesNo && Input.GetKeyDown(KeyCode.Y)))
                CloseDialog(0);
            else if (_dialogYesNo && Input.GetKeyDown(KeyCode.N))
                CloseDialog(1);
        }

        private void CloseDialog(int result)
        {
            // The box is cleared before the callback runs, so the callback can open another dialog
            // without it being wiped.
            var done = _dialogDone;
            _dialogLines = null;
            _dialogDone = null;
            // the next screen is opened from the GUI pass and draws before this
            // frame's new input arrives; keep the button until the button is seen up
            MouseLeft = Input.GetMouseButton(0);
            done?.Invoke(result);
        }

        private void PollInput()
        {
            var rect = ScreenRect();
            Vector2 m = Input.mousePosition;
            float x = (m.x - rect.x) / rect.width;
            // Unity counts y from the bottom; this turns it into a top-down fraction of the
            // letterboxed rect, so the top edge gives 0.
            float y = 1f - ((m.y - (Screen.height - rect.yMax)) / rect.height);
            // Outside the shell rect the last in-rect position is kept.
            if (x >= 0 && x < 1 && y >= 0 && y < 1)
            {
                MouseX = (int)(x * 640);
                MouseY = (int)(y * 480);
            }
            // Presses over the shown menu bar do not reach the shell screens.
            bool left = Input.GetMouseButton(0) && !MenuHasMouse();
            bool right = Input.GetMouseButton(1) && !MenuHasMouse();
            MouseRightClicked = right && !_mouseRight;
            _mouseRight = right;
            // Set only on the frame the button goes down.
            MouseClicked = left && !MouseLeft;
            MouseDouble = false;
            if (MouseClicked)
            {
                // A click within 200 ms of the last recorded click is a double; the recorded time
                // is not moved by a double.
                if (Now - _lastClickTime < 201) MouseDouble = true;
                else _lastClickTime = Now;
            }
            MouseLeft = left;
            foreach (var (key, vk) in VkMap)
            {
                if (Input.GetKeyDown(key))
                {
                    LastVk = vk;
                    _keyRing.Enqueue(vk);
                    // Only the newest 64 keys are kept.
                    if (_keyRing.Count > 64) _keyRing.Dequeue();
                }
            }
        }

        private static (KeyCode key, int vk)[] BuildVkMap()
        {
            var list = new List<(KeyCode, int)>();
            // F1..F12 become 0x70..0x7B; letters and digits take their ASCII codes.
            for (int i = 0; i < 12; i++) list.Add((KeyCode.F1 + i, 0x70 + i));
            for (int i = 0; i < 26; i++) list.Add((KeyCode.A + i, 0x41 + i));
            for (int i = 0; i < 10; i++) list.Add((KeyCode.Alpha0 + i, 0x30 + i));
            list.Add((KeyCode.Return, 0x0D));
            list.Add((KeyCode.Escape, 0x1B));
            list.Add((KeyCode.Space, 0x20));
            list.Add((KeyCode.Backspace, 0x08));
            list.Add((KeyCode.Tab, 0x09));
            list.Add((KeyCode.LeftArrow, 0x25));
            list.Add((KeyCode.UpArrow, 0x26));
            list.Add((KeyCode.RightArrow, 0x27));
            list.Add((KeyCode.DownArrow, 0x28));
            return list.ToArray();
        }

        public int ReadKey(out int key)
        {
            key = _keyRing.Count > 0 ? _keyRing.Dequeue() : 0;
            // Returns 0 when the queue is empty, 3 for Escape (27), and 1 for any other key.
            if (key == 0) return 0; // IDLE
            return key == 27 ? 3 : 1; // ESC : key
        }
        public void FlushKeys() { _keyRing.Clear(); LastVk = 0; }
    }
}
