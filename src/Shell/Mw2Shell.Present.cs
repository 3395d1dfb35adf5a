/*
 * Puts the shell on screen: Present turns the palette-indexed 640x480 surface into an RGBA
 * texture, and OnGUI draws it letterboxed in the largest 4:3 rect that ScreenRect fits to the
 * window. OnGUI also picks what is shown (setup screen, launch window or shell) and draws the menu
 * and the message box over the shell. DrawDialog lays out the box in 640-wide units scaled to that
 * rect.
 */
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    public sealed partial class Mw2Shell
    {
        // Copies the changed rows of the 640x480 surface through the palette
        // into the screen texture.
        private void Present()
        {
            // Returns at once when the surface reports no changed area.
            if (!Surface.Present(out int x0, out int y0, out int x1, out int y1)) return;
            var pal = Surface.Palette6;
            for (int y = y0; y <= y1; y++)
            {
                int src = y * 640;
                // Texture rows run bottom-up, so surface row 0 lands in texture row 479.
                int dst = (479 - y) * 640;
                for (int x = x0; x <= x1; x++)
                {
                    int p = Surface.Front[src + x] * 3;
                    // Palette entries are 6-bit; shifting left by 2 maps 63 to 252.
                    _pixels[dst + x] = new Color32((byte)(pal[p] << 2), (byte)(pal[p + 1] << 2), (byte)(pal[p + 2] << 2), 255);
                }
            }
            // The whole pixel array is uploaded, though only the changed rect was rewritten.
            _screen.SetPixels32(_pixels);
            _screen.Apply(false);
        }

        internal Rect ScreenRect()
        {
            float aspect = 640f / 480f;
            float w = Screen.width;
            float h = Screen.height;
            // For 1920x1080, 1.78 > 1.33, so w = 1440 and the rect starts at x = 240.
            if (w / h > aspect) w = h * aspect; else h = w / aspect;
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        // The setup screen while the folder is not usable, the launch window
        // while a mission loads, else the shell screen with its menu and dialog.
        // A low resolution flic is doubled from its 320x200 corner.
        private void OnGUI()
        {
            // A background disc copy is finished from here once its thread reports done.
            if (_install != null && _install.Finished) FinishDiscCopy();
            if (_folderError != null)
            {
                FolderScreen.Draw(this);
                return;
            }
            if (_launching)
            {
                _launchScreen?.Draw();
                return;
            }
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture);
            // Input events go to the box first and return, so its buttons take clicks before the
            // menu; on repaint the box is drawn last, on top.
            if (_dialogLines != null && Event.current.type != EventType.Repaint)
            {
                DrawDialog();
                return;
            }
            if (_screen == null) return;
            var r = ScreenRect();
            if (Event.current.type == EventType.Repaint)
            {
                if (LowRes && _flic != null)
                {
                    // A low-res flic is clipped to 320x200 and its top-left corner stretched: a
                    // 160-wide flic fills half the width, starting a quarter in.
                    float fw = Mathf.Min(_flic.Width, 320);
                    float fh = Mathf.Min(_flic.Height, 200);
                    var at = new Rect(r.x + r.width * (320f - fw) / 640f, r.y + r.height * (200f - fh) / 400f,
                                      r.width * fw / 320f, r.height * fh / 200f);
                    GUI.DrawTexture(r, Texture2D.blackTexture);
                    GUI.DrawTextureWithTexCoords(at, _screen, new Rect(0f, 1f - fh / 480f, fw / 640f, fh / 480f));
                }
                else
                {
                    GUI.DrawTexture(r, _screen);
                }
            }
            DrawMenu(r);
            ControlsScreen.Draw(this);
            ModsScreen.Draw(this);
            if (_dialogLines != null && Event.current.type == EventType.Repaint)
                DrawDialog();
        }

        // The message box: three text rows and Ok or Yes/No, scaled with the screen.
        private void DrawDialog()
        {
            var r = ScreenRect();
            // A 1440-wide rect gives a scale of 3.9375.
            float scale = r.width / 640f * 1.75f;
            float w = (_dialogYesNo ? 208 : 224) * scale;
            float h = (_dialogYesNo ? 85 : 95) * scale;
            var box = new Rect(r.x + (r.width - w) / 2f, r.y + (r.height - h) / 2f, w, h);
            GUI.Box(box, ShellFont.Tr("Mercenaries"));
            float indent = (_dialogYesNo ? 62 : 50) * scale;
            // Row offsets differ between the Yes/No and Ok layouts.
            float[] rows = _dialogYesNo ? new[] { 15f, 26f, 37f } : new[] { 17f, 28f, 41f };
            for (int i = 0; i < 3; i++)
            {
                if (_dialogLines[i] != null)
                    GUI.Label(new Rect(box.x + indent, box.y + rows[i] * scale + 8f, w - indent, 12f * scale), _dialogLines[i]);
            }
            if (_dialogYesNo)
            {
                if (GUI.Button(new Rect(box.x + 46f * scale, box.y + 64f * scale, 50f * scale, 14f * scale), ShellFont.Tr("Yes")))
                    CloseDialog(0);
                if (GUI.Button(new Rect(box.x + 112f * scale, box.y + 64f * scale, 50f * scale, 14f * scale), ShellFont.Tr("No")))
                    CloseDialog(1);
            }
            else if (GUI.Button(new Rect(box.x + 88f * scale, box.y + 65f * scale, 50f * scale, 14f * scale), ShellFont.Tr("OK")))
            {
                CloseDialog(0);
            }
        }
    }
}
