/*
 * Lets the player switch mods on and off, reorder them and start a weapon-effects test, drawn with
 * Unity's immediate-mode GUI. Open takes an editable copy of the catalogue from Mw2Mods.Edit and
 * installs a shell hook. Draw is called on every GUI pass to lay out the list and buttons. Close
 * either applies the copy through Mw2Mods.Apply or drops it. Edits touch only _edit until ACCEPT
 * or TEST RANGE. RELOAD and LANGUAGE TEMPLATE rebuild the catalogue from disk while carrying the
 * current choices over through SaveSettings. IsOpen is true exactly while _host is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    // The MODS screen: which mods are switched on, in what order they take effect, and a way into the
    // mission that tests a mod's weapon effects. The screen is drawn with Unity's immediate-mode GUI over
    // a black texture, so the panel can show who made a mod, what it does and which mods conflict.
    public static class ModsScreen
    {
        /// <summary>
        /// Colours are given as 0..255 bytes through Color32 and converted to Color.
        /// </summary>
        static readonly Color White = new Color32(236, 236, 236, 255);
        static readonly Color Red = new Color32(230, 32, 32, 255);
        static readonly Color Grey = new Color32(140, 140, 140, 255);
        static readonly Color TitleShadow = new Color32(90, 0, 0, 255);

        static Mw2Shell _host;
        /// <summary>
        /// The working copy of the catalogue; null while the screen is closed.
        /// </summary>
        static MW2.Formats.ModCatalog _edit;
        static Vector2 _scroll;
        /// <summary>
        /// Shown in red under the instructions until RELOAD clears it or another button replaces
        /// it.
        /// </summary>
        static string _message;

        static GUIStyle _title, _titleShadow, _grey, _greyWrap, _white, _redWrap, _option, _optionGrey;
        /// <summary>
        /// The size the styles were last built for; Styles compares against it to skip rebuilding.
        /// </summary>
        static int _fontSize;
        /// <summary>
        /// Created once, not saved with the scene, and reused by every later Open.
        /// </summary>
        static Texture2D _black;

        public static bool IsOpen { get { return _host != null; } }

        public static void Open(Mw2Shell s)
        {
            _host = s;
            _scroll = Vector2.zero;
            _message = null;
            _edit = Mw2Mods.Edit();
            // A hook call with pass 0 closes the screen without applying the edits.
            s.Hook = pass => { if (pass == 0) Close(false); };
        }

        public static void Close(bool save)
        {
            // A second call does nothing, because _host is already null.
            if (_host == null) return;
            if (save) Mw2Mods.Apply(_edit);
            Mw2Shell s = _host;
            // Clearing _host first makes IsOpen false and makes Draw return at once on later
            // passes.
            _host = null;
            _edit = null;
            s.Hook = null;
            // Re-enables two shell menu entries, given by their ids.
            s.Menu.Enable(40960, true);
            s.Menu.Enable(40087, true);
        }

        // The texts are built from the window's height, because the row heights of the immediate-mode
        // layout are font heights. Rebuilt on a change only, so OnGUI can run every frame.
        static void Styles(float pictureHeight)
        {
            // One pixel of font per 42 pixels of picture height. For example, 840 gives 20, 480
            // gives 11.4, which rounds to 11 and is clamped to 12, and anything above 1260 gives
            // 30.
            int size = Mathf.Clamp(Mathf.RoundToInt(pictureHeight / 42f), 12, 30);
            // Skips the rebuild when styles exist and the size is unchanged.
            if (_title != null && size == _fontSize) return;
            _fontSize = size;
            if (_black == null)
            {
                // A 1x1 texture, stretched by DrawTexture to cover the whole screen.
                _black = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                _black.SetPixel(0, 0, Color.black);
                _black.Apply();
            }
            _title = LabelStyle(Red, size * 2, FontStyle.Bold);
            _title.alignment = TextAnchor.MiddleCenter;
            // A copy of the title style with only the text colour changed, so the shadow matches
            // the title's size and alignment.
            _titleShadow = new GUIStyle(_title) { normal = { textColor = TitleShadow } };
            _grey = LabelStyle(Grey, size, FontStyle.Normal);
            _greyWrap = new GUIStyle(_grey) { wordWrap = true };
            _white = LabelStyle(White, size, FontStyle.Bold);
            _redWrap = LabelStyle(Red, size, FontStyle.Normal);
            _redWrap.wordWrap = true;
            _option = LabelStyle(White, size, FontStyle.Normal);
            // Only the option buttons change colour under the mouse; LabelStyle otherwise keeps
            // one colour in all states.
            _option.hover.textColor = Red;
            _option.active.textColor = Red;
            // A right margin of one font size spaces the buttons in a row apart.
            _option.margin = new RectOffset(0, size, 0, 0);
            _optionGrey = new GUIStyle(_option) { normal = { textColor = Grey } };
        }

        /// <summary>
        /// Translates the label and returns true on the pass in which the button is clicked. A
        /// positive width fixes the button's width; otherwise the button only takes the width of
        /// its text.
        /// </summary>
        static bool Option(string text, GUIStyle style = null, float width = 0f)
        {
            return width > 0f
                ? GUILayout.Button(Mw2Lang.Tr(text), style ?? _option, GUILayout.Width(width))
                : GUILayout.Button(Mw2Lang.Tr(text), style ?? _option, GUILayout.ExpandWidth(false));
        }

        /// <summary>
        /// Returns a message for the panel rather than throwing. Read errors in single files are
        /// skipped, and an I/O or access error while writing becomes an error message.
        /// </summary>
        static string WriteLanguageTemplate(Mw2Shell host, MW2.Formats.ModCatalog edit)
        {
            if (host.Data == null) return "The game's files are not loaded.";
            // The template is written into a mod folder named my-language inside the Mods folder.
            string folder = Path.Combine(edit.Folder, "my-language");
            try
            {
                List<ValueTuple<string, IEnumerable<string>>> lines =
                    new List<ValueTuple<string, IEnumerable<string>>>();
                foreach (MW2.Formats.ModCatalog.Mod mod in Mw2Mods.Catalog.Active)
                {
                    // The template mod itself is skipped, so its earlier output is not read back
                    // as a source.
                    if (string.Equals(Path.GetFileName(mod.Folder), "my-language",
                        StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string file in mod.Files)
                    {
                        // Only files directly under lang/ that end in .json are used.
                        // "lang/de.json" gives "de.json", stored under the key "de";
                        // "lang/x/de.json" is dropped by the slash check.
                        string name = file.StartsWith("lang/", StringComparison.OrdinalIgnoreCase)
                            ? file.Substring("lang".Length + 1) : null;
                        if (name == null || name.Contains("/")
                            || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                        // An unparsable or unreadable file is skipped and the loop goes on with
                        // the next one.
                        try
                        {
                            var parsed = MiniJson.Parse(
                                File.ReadAllText(Path.Combine(mod.Folder,
                                    file.Replace('/', Path.DirectorySeparatorChar))), true)
                                as Dictionary<string, object>;
                            // Only a JSON object at the top level counts, and only its keys are
                            // kept.
                            if (parsed != null)
                                lines.Add((Path.GetFileNameWithoutExtension(name), parsed.Keys));
                        }
                        catch (Exception e) when (e is MiniJson.Error
                            || e is IOException || e is UnauthorizedAccessException) { }
                    }
                }
                // Null when no missing-texts file exists yet.
                string[] missing = File.Exists(Mw2Lang.MissingPath) ? File.ReadAllLines(Mw2Lang.MissingPath) : null;
                List<string> weapons = null;
                try
                {
                    // Left null if the weapon table cannot be read, and passed on to Write as
                    // null.
                    weapons = WeaponTable.Get(host.GameFolder, null).ConvertAll(w => w.Name);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                LangTemplate.Result r = LangTemplate.Write(folder, host.Data, host.Db, weapons,
                    lines, missing);
                // Every problem goes to the log, but only the first is added to the message.
                foreach (string p in r.Problems)
                    Debug.LogWarning("MW2 language template: " + p);
                string message = Mw2Lang.Format(
                    "Language template in %s: %d texts (%d new), %d briefings, %d news. " +
                    "Switch it on and play to note more texts, then press LANGUAGE TEMPLATE again.",
                    folder, r.Texts, r.Added, r.Briefings, r.News);
                if (r.Problems.Count > 0) message += " " + Mw2Lang.Format("%s (and more in the log)",
                    r.Problems[0]);
                // The check needs the shell's database; without it, the message has no check part.
                if (host.Db != null)
                {
                    // Reads back the lang folder just written and checks it against the game data.
                    LangReport.Result report = LangReport.Check(LangReport.Load(
                        Path.Combine(folder, "lang")), host.Data, host.Db);
                    LangReport.Write(Path.Combine(folder, "lang-report.txt"), folder, report);
                    message += " " + Mw2Lang.Format("Check: %d problems, %d letters the fonts lack (%s).",
                        report.Problems.Count, report.Letters.Count, "lang-report.txt");
                }
                return message;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Mw2Lang.Format("Cannot write the language template to %s: %s", folder, e.Message);
            }
        }

        public static void Draw(Mw2Shell host)
        {
            // Ignores passes while closed or for another shell.
            if (_host == null || host != _host) return;
            Event e = Event.current;
            // Escape is handled before any layout group begins, so returning here leaves nothing
            // unbalanced, and Use stops other GUI code from seeing the key.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                Close(false);
                return;
            }
            // The on-screen rectangle of the game picture; all sizes below follow it.
            Rect art = host.ScreenRect();
            Styles(art.height);
            // The black background is painted on Repaint passes only, over the whole screen.
            if (e.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _black);
            // The panel is inset 3% of the width on each side and 2% of the height at top and
            // bottom.
            GUILayout.BeginArea(new Rect(art.x + art.width * 0.03f, art.y + art.height * 0.02f,
                art.width * 0.94f, art.height * 0.96f));
            // A hard shadow in its own colour, offset down and to the right.
            string title = Mw2Lang.Tr("MODS");
            // The layout reserves the title's rectangle, and both labels are then drawn into it by
            // hand.
            Rect r = GUILayoutUtility.GetRect(new GUIContent(title), _title, GUILayout.ExpandWidth(true));
            // The shadow offset is a sixteenth of the title's doubled size, at least 2 pixels:
            // size 20 gives 2.5, and size 12 gives 1.5, raised to 2.
            float shadow = Mathf.Max(2f, _fontSize / 8f);
            GUI.Label(new Rect(r.x + shadow, r.y + shadow, r.width, r.height), title, _titleShadow);
            GUI.Label(r, title, _title);
            GUILayout.Space(_fontSize * 0.5f);
            GUILayout.Label(Mw2Lang.Format("Folder:  %s", _edit.Folder), _greyWrap);
            GUILayout.Label(Mw2Lang.Tr(
                "Click ON / OFF to switch a mod, UP / DOWN to change the order: a mod lower in the list " +
                "wins when two mods change the same file. ACCEPT applies the choice at once; TEST RANGE " +
                "keeps it and opens a mission to try weapon effects in."), _greyWrap);
            if (Mw2Mods.Translocated)
                GUILayout.Label(Mw2Lang.Tr(
                    "macOS runs this app from a hidden copy, so it cannot see the Mods folder next to " +
                    "it. Quit, run xattr -dr com.apple.quarantine MW2Mercs.app in Terminal and start " +
                    "the game again."), _redWrap);
            if (_message != null) GUILayout.Label(Mw2Lang.Tr(_message), _redWrap);
            GUILayout.Space(_fontSize * 0.5f);
            // Vertical scroll bar only, with no background or horizontal bar.
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none,
                GUI.skin.verticalScrollbar, GUIStyle.none);
            if (!_edit.FolderExists)
                GUILayout.Label(Mw2Lang.Tr(
                    "There is no Mods folder yet. OPEN MODS FOLDER creates it; unpack each mod into its " +
                    "own folder there."), _greyWrap);
            else if (_edit.Mods.Count == 0)
                GUILayout.Label(Mw2Lang.Tr("No mods in the folder. Unpack each mod into its own folder there."), _greyWrap);
            // UP and DOWN are only recorded here and applied after the scroll view, so the list
            // keeps its order while this pass lays it out.
            MW2.Formats.ModCatalog.Mod swap = null, above = null;
            // A row that cannot be switched has an empty place where the choice would be, so the names
            // stay in one column.
            float choice = Mathf.Max(_option.CalcSize(new GUIContent(Mw2Lang.Tr("OFF"))).x,
                _option.CalcSize(new GUIContent(Mw2Lang.Tr("ON"))).x) + _option.margin.right;
            for (int i = 0; i < _edit.Mods.Count; i++)
            {
                MW2.Formats.ModCatalog.Mod mod = _edit.Mods[i];
                GUILayout.Space(_fontSize * 0.4f);
                GUILayout.BeginHorizontal();
                if (mod.Problem != null) GUILayout.Label("", GUILayout.Width(choice));
                else if (Option(mod.Enabled ? "ON" : "OFF", mod.Enabled ? _option : _optionGrey,
                    choice)) _edit.SetEnabled(mod, !mod.Enabled);
                // Active mods are shown in white, all others in grey.
                GUILayout.Label(mod.Title, mod.Active ? _white : _grey);
                if (mod.Author.Length > 0) GUILayout.Label(Mw2Lang.Format("   by %s", mod.Author), _grey);
                GUILayout.FlexibleSpace();
                // The first row gets no UP button and the last row gets no DOWN button.
                if (i > 0 && Option("UP")) above = mod;
                if (i + 1 < _edit.Mods.Count && Option("DOWN")) swap = mod;
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Space(choice);
                GUILayout.BeginVertical();
                if (mod.Description.Length > 0) GUILayout.Label(mod.Description, _greyWrap);
                // At most one of the problem, incompatibility and file-count lines is shown, in
                // that order of priority.
                if (mod.Problem != null) GUILayout.Label(Mw2Lang.Tr(mod.Problem), _redWrap);
                else if (mod.Incompatible != null)
                    GUILayout.Label(Mw2Lang.Tr(mod.Incompatible)
                        + Mw2Lang.Tr(mod.Forced
                            ? " Turned on anyway: it may not work."
                            : " Turned off; ON loads it anyway."), _redWrap);
                else if (mod.Files.Count > 0)
                    GUILayout.Label(Mw2Lang.Format(mod.Files.Count == 1 ? "%d file" : "%d files",
                        mod.Files.Count), _grey);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
            // The summary is built only when there is at least one conflict.
            List<string> conflicts = _edit.Conflicts().Count > 0 ? _edit.ConflictSummary() : null;
            if (conflicts != null)
            {
                GUILayout.Space(_fontSize);
                GUILayout.Label(Mw2Lang.Tr("CONFLICTS"), _white);
                foreach (string c in conflicts) GUILayout.Label(Mw2Lang.Tr(c), _redWrap);
            }
            GUILayout.EndScrollView();
            // Applied after EndScrollView, once the rows of this pass are laid out.
            if (above != null) _edit.Move(above, -1);
            if (swap != null) _edit.Move(swap, +1);
            GUILayout.Space(_fontSize * 0.5f);
            // Button results are only collected here; Close runs after EndArea, so every layout
            // group is closed first.
            bool accept = false;
            bool abort = false;
            bool play = false;
            GUILayout.BeginHorizontal();
            if (Option("ACCEPT")) accept = true;
            if (Option("OPEN MODS FOLDER")) _message = Mw2Mods.OpenFolder();
            if (Option("RELOAD"))
            {
                // Rebuilds from disk, keeping the current on/off and order choices.
                _edit = MW2.Formats.ModCatalog.Load(_edit.Folder, _edit.SaveSettings());
                _message = null;
            }
            if (Option("LANGUAGE TEMPLATE"))
            {
                _message = WriteLanguageTemplate(host, _edit);
                // Reloaded so the template folder just written shows up in the list.
                _edit = MW2.Formats.ModCatalog.Load(_edit.Folder, _edit.SaveSettings());
            }
            if (Option("TEST RANGE")) play = true;
            if (Option("ABORT")) abort = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            if (play)
            {
                // The edits are saved and the hook is removed before the test range opens.
                Close(true);
                Mw2EffectsRange.Open(host);
            }
            else if (accept || abort) Close(accept);
        }

        /// <summary>
        /// Builds a fresh style from the skin's label, with the same colour in the normal, hover
        /// and active states, no background, no wrapping and a 1-pixel top and bottom padding.
        /// </summary>
        internal static GUIStyle LabelStyle(Color c, int fontSize, FontStyle style = FontStyle.Normal)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                fontStyle = style,
                normal = { textColor = c, background = null },
                hover = { textColor = c },
                active = { textColor = c },
                padding = new RectOffset(0, 0, 1, 1),
                margin = new RectOffset(0, 0, 0, 0),
                wordWrap = false,
            };
        }
    }
}
