/*
 * Draws the game-files setup screen with Unity's immediate-mode GUI, one of three views per call:
 * copy progress while an install runs, else the folder browser while one is open, else the two
 * path fields with their buttons. Draw rebuilds the shared styles only when the font size changes
 * and stores the area width that Field reads afterwards. StartBrowse picks a start folder and Go
 * fills the static entry list, which DrawBrowser renders. Navigation clicks are held back until
 * the frame is no longer a Layout event, and a pick is written back to the shell's game-folder or
 * music field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>
    /// The setup screen where the game folder and the music CD image are
    /// chosen, with its own folder browser: a drive (mac volume) list at the
    /// top, then a folder's subfolders and, for the music, its .CUE files.
    /// While the game is copied from the disc it shows the progress.
    /// </summary>
    public static class FolderScreen
    {
        private static readonly Color White = new Color32(0xEC, 0xEC, 0xEC, 0xFF);   // text and options
        private static readonly Color Red = new Color32(0xE6, 0x20, 0x20, 0xFF);   // titles, notes and errors
        private static readonly Color Grey = new Color32(0x8C, 0x8C, 0x8C, 0xFF);   // help text and lines
        private static readonly Color TitleShadow = new Color32(0x5A, 0x00, 0x00, 0xFF);   // the red title's drop shadow

        private static GUIStyle _title;
        private static GUIStyle _titleShadow;
        private static GUIStyle _grey;
        private static GUIStyle _greyWrap;
        private static GUIStyle _header;
        private static GUIStyle _headerWrap;
        private static GUIStyle _red;
        private static GUIStyle _redWrap;
        private static GUIStyle _option;
        private static GUIStyle _field;
        /// <summary>
        /// The font size the styles were last built for; Styles compares against it to skip
        /// rebuilding.
        /// </summary>
        private static int _fontSize;
        /// <summary>
        /// The width of the layout area, set by Draw before any view is drawn and read by Field to
        /// size the text boxes.
        /// </summary>
        private static float _areaWidth;
        private static Texture2D _black;
        private static Texture2D _line;

        /// <summary>
        /// None shows the path fields; Folder and Cue show the browser, and Cue also lists .cue
        /// files and lets one be clicked.
        /// </summary>
        private static Browse _browse;
        private static string _dir; // the folder shown; null is the drive list
        private static Vector2 _scroll;
        /// <summary>
        /// Rebuilt by Go on every change of folder, so DrawBrowser only reads it.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();
        private static string _listError;
        private static string _here; // what the folder shown was recognised as, said in red

        private enum Browse
        {
            None = 0,
            Folder = 1,
            Cue = 2
        }

        /// <summary>
        /// A browser row: File rows are picked when clicked, other rows are entered; Root rows and
        /// File rows are shown without a trailing separator.
        /// </summary>
        private struct Entry
        {
            public string Path;
            public string Name;
            public string Note;
            public bool File;
            public bool Root;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationW(string root, StringBuilder name, int nameSize, out uint serial, out uint maxComponent, out uint flags, StringBuilder fileSystem, int fileSystemSize);

        /// <summary>
        /// Font size is the picture height over 42, rounded and clamped to 12..30: 1080 pixels
        /// gives 25.7, so 26, and 400 pixels gives 10, raised to 12. Titles use twice that size.
        /// </summary>
        private static void Styles(float pictureHeight)
        {
            int fontSize = Mathf.Clamp(Mathf.RoundToInt(pictureHeight / 42f), 12, 30);
            // Styles are rebuilt only on the first call or when the size changes, not on every GUI
            // event.
            if (_title != null && fontSize == _fontSize)
                return;
            _fontSize = fontSize;
            _black = Solid(_black, Color.black);
            _line = Solid(_line, Grey);
            _title = LabelStyle(Red, fontSize * 2, FontStyle.Bold);
            _title.alignment = TextAnchor.MiddleCenter;
            _titleShadow = new GUIStyle(_title) { normal = { textColor = TitleShadow } };
            _grey = LabelStyle(Grey, fontSize);
            _greyWrap = new GUIStyle(_grey) { wordWrap = true };
            _header = LabelStyle(White, fontSize, FontStyle.Bold);
            _headerWrap = new GUIStyle(_header) { wordWrap = true };
            _red = LabelStyle(Red, fontSize);
            _redWrap = new GUIStyle(_red) { wordWrap = true };
            _option = LabelStyle(White, fontSize);
            _option.hover.textColor = Red;
            _option.active.textColor = Red;
            _option.margin = new RectOffset(0, fontSize * 2, 0, 0); // a gap, not one wide string of spaces
            _field = new GUIStyle(GUI.skin.textField)
            {
                fontSize = fontSize,
                border = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(2, 2, 2, 3),
                margin = new RectOffset(0, fontSize, 0, 0),
                clipping = TextClipping.Clip // a long path is clipped, it never wraps onto a second line
            };
            // Every state of the field, including the on-states, gets the black background and
            // white text so it never shows the skin's frame.
            foreach (GUIStyleState s in new[]
                     {
                         _field.normal, _field.hover, _field.focused, _field.active,
                         _field.onNormal, _field.onHover, _field.onFocused, _field.onActive
                     })
            {
                s.background = _black;
                s.textColor = White;
            }
            // Set after the loop, so only the focused field's text turns red.
            _field.focused.textColor = Red;
        }

        private static Texture2D Solid(Texture2D t, Color c)
        {
            // A texture is created once and then reused: a later call with another colour returns
            // the existing one unchanged.
            if (t != null)
                return t;
            t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private static bool Option(string text, GUIStyle style = null)
        {
            // Without ExpandWidth(false) the button would stretch across the row instead of
            // sitting at its text's width.
            return GUILayout.Button(text, style ?? _option, GUILayout.ExpandWidth(false));
        }

        private static void Title(string text)
        {
            text = Mw2Lang.Tr(text);
            Rect r = GUILayoutUtility.GetRect(new GUIContent(text), _title, GUILayout.ExpandWidth(true));
            // The shadow offset scales with the font, at least 2 pixels: at size 26 it is 3.25.
            float shadow = Mathf.Max(2f, _fontSize / 8f);
            GUI.Label(new Rect(r.x + shadow, r.y + shadow, r.width, r.height), text, _titleShadow);
            GUI.Label(r, text, _title);
            GUILayout.Space(_fontSize * 0.5f);
        }

        private static string Field(string value, string name)
        {
            GUI.SetNextControlName(name);
            // Measures the BROWSE label so the field and the button beside it share the area's
            // width, less the field's right margin.
            float picture = _option.CalcSize(new GUIContent(Mw2Lang.Tr("BROWSE"))).x + _option.margin.left;
            value = GUILayout.TextField(value ?? "", _field, GUILayout.Width(_areaWidth - picture - _field.margin.right));
            // a thin line under the field
            Rect r = GUILayoutUtility.GetLastRect();
            // Drawn only on Repaint; on Layout and input events the texture would not show.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(r.x, r.yMax, r.width, 1f), _line);
            return value;
        }

        public static void Draw(Mw2Shell s)
        {
            Event e = Event.current;
            Rect rect = s.ScreenRect(); // OnGUI's space
            Styles(rect.height);
            // the whole screen is black behind the setup
            if (e.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _black);

            // The area is inset 3% horizontally and 2% vertically: a 1000 by 800 picture gives 940
            // by 768 starting 30 and 16 in.
            Rect area = new Rect(rect.x + rect.width * 0.03f, rect.y + rect.height * 0.02f,
                rect.width * 0.94f, rect.height * 0.96f);
            _areaWidth = area.width;
            GUILayout.BeginArea(area);
            // A running copy takes precedence over an open browser, which takes precedence over
            // the fields.
            if (s.Install != null)
                DrawCopy(s);
            else if (_browse != Browse.None)
                DrawBrowser(s);
            else
                DrawFields(s);
            GUILayout.EndArea();
        }

        private static void DrawCopy(Mw2Shell s)
        {
            Title("GAME FILES");
            // Progress is clamped to 0..1 before display: 0.456 is shown as 46%, and 1.2 as 100%.
            float percent = Mathf.Clamp01(s.Install.Progress);
            GUILayout.Space(_fontSize * 2);
            GUILayout.Label(Mw2Lang.Format("Copying the game from the disc...  %d%", Mathf.RoundToInt(percent * 100f)), _header);
            GUILayout.Space(_fontSize * 0.5f);
            // The bar is one font size high; a 1-pixel grey line runs along its bottom and the red
            // fill covers the width times the fraction, 2 pixels short of the full height.
            Rect bar = GUILayoutUtility.GetRect(10f, _fontSize, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(new Rect(bar.x, bar.yMax - 1f, bar.width, 1f), _line);
                Color old = GUI.color;
                GUI.color = Red;
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * percent, bar.height - 2f), Texture2D.whiteTexture);
                GUI.color = old;
            }
            GUILayout.Space(_fontSize * 0.5f);
            GUILayout.Label(Mw2Lang.Format("To %s", s.Install.Target), _greyWrap);
            GUILayout.Label(Mw2Lang.Tr("The disc is only read, and is not needed after the copy."), _grey);
        }

        private static void DrawFields(Mw2Shell s)
        {
            Event e = Event.current;
            // Enter in either field opens the game just like the OPEN button.
            bool enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            if (enter)
                e.Use(); // it would also click the button that happens to have the keyboard focus

            Title("GAME FILES");
            GUILayout.Label(Mw2Lang.Tr("OpenWarThink plays MechWarrior 2: Mercenaries from your own copy of the game."), _greyWrap);
            string note = s.FolderError;
            // The plain no-folder-yet message is not repeated in red; any other folder error is.
            if (note != null && note != "No game folder chosen yet.")
                GUILayout.Label(Mw2Lang.Tr(note), _redWrap);

            GUILayout.Space(_fontSize);
            GUILayout.Label(Mw2Lang.Tr("GAME FOLDER"), _header);
            GUILayout.Label(Mw2Lang.Tr("Your Mercenaries folder, or the Titanium CD drive: the game is then copied from the disc once."), _greyWrap);
            GUILayout.BeginHorizontal();
            s.GameFolder = Field(s.GameFolder, "MW2.Folder");
            if (Option(Mw2Lang.Tr("BROWSE")))
                StartBrowse(Browse.Folder, s.GameFolder);
            GUILayout.EndHorizontal();
            GUILayout.Space(_fontSize);
            GUILayout.Label(Mw2Lang.Tr("MISSION MUSIC"), _header);
            GUILayout.Label(Mw2Lang.Tr("Optional: the .cue file of a CD image of the game with the music tracks."), _greyWrap);
            GUILayout.BeginHorizontal();
            s.MusicField = Field(s.MusicField, "MW2.Music");
            if (Option(Mw2Lang.Tr("BROWSE")))
                StartBrowse(Browse.Cue, s.MusicField);
            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // The non-short-circuit | keeps the OPEN button drawn even when Enter was pressed, so
            // the controls stay the same between events.
            if (Option(Mw2Lang.Tr("OPEN")) | enter)
            {
                // Takes the keyboard focus off the text fields before the setup is opened.
                GUI.FocusControl(null);
                s.OpenFromSetup();
            }
            if (Option(Mw2Lang.Tr("QUIT")))
                Application.Quit();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private static void StartBrowse(Browse what, string current)
        {
            GUI.FocusControl(null);
            _browse = what;
            string start = null;
            try
            {
                // Leading and trailing spaces and quotes are removed, so a path pasted in quotes
                // is still found.
                current = (current ?? "").Trim().Trim('"');
                if (current.Length > 0)
                {
                    // The start is the folder itself, the folder holding a chosen file, or the
                    // parent of a name typed only in part; anything else starts at the drive list.
                    if (Directory.Exists(current))
                        start = current;
                    else if (File.Exists(current))
                        start = Path.GetDirectoryName(current);
                    else if (Directory.Exists(Path.GetDirectoryName(current))) // the name is still being typed
                        start = Path.GetDirectoryName(current);
                }
            }
            catch (Exception)
            {
                // A path the file system rejects falls back to the drive list rather than failing.
                start = null;
            }
            // A relative start is turned into a full path, so the header and the up link work from
            // an absolute folder.
            Go(start == null ? null : Path.GetFullPath(start));
        }

        private static void Go(string dir)
        {
            _dir = dir;
            _scroll = Vector2.zero;
            _entries.Clear();
            _listError = null;
            // The shown folder is recognised before its listing, so the red note appears even when
            // the listing fails.
            _here = dir == null ? null : Kind(dir);
            try
            {
                if (dir == null)
                {
                    ListRoots();
                }
                else
                {
                    string[] dirs = Directory.GetDirectories(dir);
                    // Folders are sorted ignoring case, then hidden ones are skipped and each
                    // remaining one gets a recognition note.
                    Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                    foreach (string d in dirs)
                        if (!Hidden(d))
                            _entries.Add(new Entry { Path = d, Name = Path.GetFileName(d), Note = Kind(d) });
                    if (_browse == Browse.Cue) // only the music browser lists files
                    {
                        // .cue files come after the folders and carry no note.
                        string[] cues = Directory.GetFiles(dir, "*.cue");
                        Array.Sort(cues, StringComparer.OrdinalIgnoreCase);
                        foreach (string f in cues)
                            _entries.Add(new Entry { Path = f, Name = Path.GetFileName(f), File = true });
                    }
                }
            }
            catch (Exception e)
            {
                // The message is shown in red; the rows gathered before the failure stay in the
                // list.
                _listError = e.Message;
            }
        }

        private static void ListRoots()
        {
            // On Windows the roots are the drives; elsewhere a fixed set of places is listed.
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!d.IsReady)
                            continue; // an empty reader or card slot
                    }
                    catch (Exception)
                    {
                        continue; // a drive that cannot be read
                    }
                    // A drive whose label cannot be read shows its name alone, otherwise the label
                    // follows after two spaces.
                    string label = VolumeLabel(d.RootDirectory.FullName);
                    string kind = Kind(d.RootDirectory.FullName);
                    _entries.Add(new Entry
                    {
                        Path = d.RootDirectory.FullName,
                        Root = true,
                        Name = d.Name + (string.IsNullOrEmpty(label) ? "" : "  " + label),
                        Note = kind
                    });
                }
                return;
            }
            // elsewhere: the user's own folder, the volumes, the root
            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The home folder, each entry under /Volumes and the root are listed in that order;
            // only the volumes get a recognition note.
            if (!string.IsNullOrEmpty(home))
                _entries.Add(new Entry { Path = home, Name = home, Root = true });
            if (Directory.Exists("/Volumes"))
            {
                foreach (string v in Directory.GetDirectories("/Volumes"))
                    _entries.Add(new Entry { Path = v, Name = v, Note = Kind(v), Root = true });
            }
            _entries.Add(new Entry { Path = "/", Name = "/", Root = true });
        }

        private static string VolumeLabel(string root)
        {
            try
            {
                // 261 characters for the label; the file-system name buffer is not asked for,
                // hence null and 0.
                StringBuilder name = new StringBuilder(260 + 1);
                uint serial, max, flags;
                // A failed call or any exception gives null, which ListRoots treats as no label.
                return GetVolumeInformationW(root, name, name.Capacity, out serial, out max, out flags, null, 0) ? name.ToString() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool Hidden(string dir)
        {
            // Names starting with a dot count as hidden on every platform.
            if (Path.GetFileName(dir).StartsWith(".", StringComparison.Ordinal))
                return true;
            try
            {
                FileAttributes a = File.GetAttributes(dir);
                return (a & (FileAttributes.Hidden | FileAttributes.System)) != 0;
            }
            catch (Exception)
            {
                // A folder whose attributes cannot be read is left out of the list.
                return true;
            }
        }

        /// <summary>
        /// What a folder is recognised as: the Titanium CD, an installed
        /// Mercenaries folder, or null.
        /// </summary>
        private static string Kind(string dir)
        {
            try
            {
                // The disc check comes first, so a folder that passes it is called the CD even if
                // it also holds MW2.PRJ.
                if (DiscCopy.IsDisc(dir))
                    return "Titanium CD";
                if (File.Exists(Path.Combine(dir, "MW2.PRJ")))
                    return "Mercenaries";
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static void DrawBrowser(Mw2Shell s)
        {
            Event e = Event.current;
            // Escape closes the browser and leaves both fields as they were.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                _browse = Browse.None;
                return;
            }
            Title(_browse == Browse.Folder ? "GAME FOLDER" : "MISSION MUSIC");
            GUILayout.Label(Mw2Lang.Tr(_browse == Browse.Folder
                ? "Open your Mercenaries folder or the Titanium CD drive and choose USE THIS FOLDER."
                : "Find the .cue file of the CD image and click it."), _greyWrap);
            GUILayout.Space(_fontSize * 0.5f);
            GUILayout.Label(_dir ?? Mw2Lang.Tr("Drives"), _headerWrap);
            if (_here != null)
                GUILayout.Label(Mw2Lang.Tr(_here), _red);
            if (_listError != null)
                GUILayout.Label(Mw2Lang.Tr(_listError), _redWrap);
            GUILayout.Space(_fontSize * 0.5f);
            // Clicks are only recorded here and carried out after the list and buttons are drawn.
            string go = null; // entering a folder changes the list: never while it is being drawn
            string pick = null;
            // a plain listing, no box frames around the rows
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
            // Above a drive root Directory.GetParent gives null, so the up link then leads to the
            // drive list.
            if (_dir != null && Option(Mw2Lang.Tr(".. (up)")))
            {
                DirectoryInfo parent = Directory.GetParent(_dir);
                go = parent == null ? "" : parent.FullName; // "" is the drive list
            }
            foreach (Entry en in _entries)
            {
                GUILayout.BeginHorizontal();
                // Folder rows end with the separator to mark them as folders; files and roots are
                // shown by name alone.
                if (Option((en.File || en.Root) ? en.Name : en.Name + Path.DirectorySeparatorChar))
                {
                    if (en.File)
                        pick = en.Path;
                    else
                        go = en.Path;
                }
                if (en.Note != null)
                    GUILayout.Label(Mw2Lang.Tr(en.Note), _red);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            if (_entries.Count == 0 && _listError == null)
                GUILayout.Label(Mw2Lang.Tr(_browse == Browse.Cue ? "No folders or .cue files here." : "No folders here."), _grey);
            GUILayout.EndScrollView();

            GUILayout.Space(_fontSize * 0.5f);
            GUILayout.BeginHorizontal();
            // Only the game-folder browser picks a folder; in the music browser a pick comes from
            // clicking a .cue row.
            if (_browse == Browse.Folder)
            {
                if (_dir != null)
                {
                    if (Option(Mw2Lang.Tr("USE THIS FOLDER")))
                        pick = _dir;
                }
                else
                    GUILayout.Label(Mw2Lang.Tr("USE THIS FOLDER"), new GUIStyle(_grey) { margin = _option.margin });
            }
            if (Option(Mw2Lang.Tr("CANCEL")))
                _browse = Browse.None;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // A pick is written to the field of the current browser mode, and the browser closes
            // without navigating.
            if (pick != null)
            {
                if (_browse == Browse.Folder)
                    s.GameFolder = pick;
                else
                    s.MusicField = pick;
                _browse = Browse.None;
                return;
            }
            // Go runs only on an event other than Layout, and an empty target means the drive
            // list.
            if (go != null && e.type != EventType.Layout) // Layout runs before Repaint: the rows must not change between them
                Go(go.Length == 0 ? null : go);
        }

        /// <summary>
        /// A label style without frame or background in the given colour and size.
        /// </summary>
        internal static GUIStyle LabelStyle(Color c, int fontSize, FontStyle style = FontStyle.Normal)
        {
            // Hover and active use the same colour as normal, so the text does not change under
            // the mouse; there is no word wrap unless a copy turns it on.
            GUIStyle s = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                fontStyle = style,
                normal = { textColor = c, background = null },
                hover = { textColor = c },
                active = { textColor = c },
                padding = new RectOffset(0, 0, 1, 1),
                margin = new RectOffset(0, 0, 0, 0),
                wordWrap = false
            };
            return s;
        }
    }
}
