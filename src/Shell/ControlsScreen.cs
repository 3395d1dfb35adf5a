/*
 * Runs a modal bindings editor from static state, so only one can be open at a time. Open records
 * the host, the close callback and a fresh ControlsEditor. The host then calls Draw from its GUI
 * pass, and each call first feeds the current event to HandleCapture, then lays out the title, the
 * action rows, the raw command rows, the legend and the three bottom buttons. A capture started by
 * a row's ADD KEY button stays in _captureAction or _captureCommand until a key, a mouse button,
 * Esc or a left click ends it. Close optionally saves, clears the host and runs the callback.
 */
#nullable enable
using System;
using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>
    /// The in-game controls editor: a full-screen menu over the paused mission that
    /// lists every action and raw command binding, lets the player add keys or mouse
    /// buttons, remove them by clicking, reset them to the defaults, and save the result.
    /// </summary>
    public static class ControlsScreen
    {
        private static readonly Color White = new Color32(236, 236, 236, 255);
        private static readonly Color Red = new Color32(230, 32, 32, 255);
        private static readonly Color Grey = new Color32(140, 140, 140, 255);
        private static readonly Color TitleShadow = new Color32(90, 0, 0, 255);

        /// <summary>A label style with one text colour for every state.</summary>
        internal static GUIStyle LabelStyle(Color c, int fontSize, FontStyle style = FontStyle.Normal)
        {
            // Copying GUI.skin.label ties this to an OnGUI pass. The null background drops the
            // skin's label backdrop, and zero margin with one-pixel vertical padding keeps rows
            // tight.
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize, fontStyle = style,
                normal = { textColor = c, background = null },
                hover = { textColor = c }, active = { textColor = c },
                padding = new RectOffset(0, 0, 1, 1), margin = new RectOffset(0, 0, 0, 0),
                wordWrap = false,
            };
        }

        /// <summary>
        /// A non-null host marks the editor as open, and Draw answers only this object.
        /// </summary>
        static object? _host;
        static Action? _closed;
        static ControlsEditor? _editor;
        static Vector2 _scroll;
        static string? _message;
        /// <summary>The bind being captured: an action id, or one raw binding command.</summary>
        static string? _captureAction;
        /// <summary>
        /// Row assigns both from its own arguments; action rows pass no command and command rows
        /// pass no action.
        /// </summary>
        static string? _captureCommand;
        /// <summary>
        /// A modifier pressed during capture, kept until its release so a lone tap can be bound;
        /// KeyCode.None when nothing is pending.
        /// </summary>
        static KeyCode _pendingModifier;
        /// <summary>
        /// Set by a left click during capture and checked only at the end of Draw, after Row has
        /// had the chance to treat the click as a left-mouse binding.
        /// </summary>
        static bool _leftClickCancels;
        /// <summary>
        /// Built and cached by Styles; null until the first Draw.
        /// </summary>
        static GUIStyle? _title, _titleShadow, _grey, _greyWrap, _header, _red;
        static GUIStyle? _option, _optionRed, _legendWhite, _legendRed, _legendGrey;
        /// <summary>
        /// The font size the cached styles were built for, so they are rebuilt only when it
        /// changes.
        /// </summary>
        static int _fontSize;
        static Texture2D? _black;

        public static bool IsOpen { get { return _host != null; } }

        /// <summary>Opens the editor over a paused mission of <paramref name="s"/>.
        /// The shell's hook closes it unsaved on pass 0; closing clears the hook and
        /// enables the two pause menu items again.</summary>
        public static void Open(Mw2Shell s)
        {
            // This callback runs from Close whether or not the changes were saved.
            Open(s, s.GameFolder, delegate
            {
                s.Hook = null;
                s.Menu.Enable(40011, true);
                s.Menu.Enable(40087, true);
            });
            // The hook is set after Open; on pass 0 it closes the editor without saving.
            s.Hook = delegate(int pass) { if (pass == 0) Close(false); };
        }

        /// <summary>Opens the editor on any host, which must call Draw while it is open.</summary>
        public static void Open(object host, string gameFolder, Action closed)
        {
            _host = host;
            _closed = closed;
            _captureCommand = null;
            _captureAction = null;
            _scroll = Vector2.zero;
            // A new editor is built on every open, and its Error, if any, becomes the first
            // message shown.
            _editor = new ControlsEditor(gameFolder);
            _message = _editor.Error;
        }

        public static void Close(bool save)
        {
            // A second Close returns here and does nothing.
            if (_host == null) return;
            // The editor is saved before the fields are cleared; it is kept after closing and
            // replaced by the next Open.
            if (save) _editor!.Save();
            // The fields are cleared before the callback runs. IsOpen is already false inside it,
            // and a callback that opens the editor again keeps its new host and callback.
            Action? onClosed = _closed;
            _host = null; _closed = null;
            StopCapture();
            onClosed?.Invoke();
        }

        static bool Capturing { get { return _captureAction != null || _captureCommand != null; } }

        static void StopCapture()
        {
            _captureCommand = null;
            _captureAction = null;
            // Clearing the pending modifier as well stops a later key release from binding it.
            _pendingModifier = KeyCode.None;
        }

        /// <summary>
        /// The AddKey and AddMouse results arrive here as the message to show; a null result clears
        /// the message line.
        /// </summary>
        static void Done(string? error)
        {
            _message = error;
            StopCapture();
        }

        /// <summary>Key capture: a key press is bound with the held modifiers, a modifier
        /// tapped alone is bound by itself, any mouse button but the left binds directly,
        /// Esc cancels.</summary>
        static void HandleCapture(Event e)
        {
            // Outside a capture, keys and clicks pass straight on to the buttons.
            if (!Capturing) return;
            if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
            {
                // Esc only cancels, and a modifier press is only remembered. Any other key is
                // bound with the event's Ctrl, Alt and Shift flags. Holding Ctrl and pressing F
                // binds F with Ctrl, and Done then clears the pending modifier, so releasing Ctrl
                // binds nothing more.
                if (e.keyCode == KeyCode.Escape)
                    StopCapture();
                else if (ControlsEditor.IsModifier(e.keyCode))
                    _pendingModifier = e.keyCode;
                else
                    Done(_editor!.AddKey(_captureAction, _captureCommand, e.keyCode,
                        e.control, e.alt, e.shift));
                // Using the event keeps the key from reaching the controls laid out later in this
                // Draw.
                e.Use();
            }
            else if (e.type == EventType.KeyUp && e.keyCode != KeyCode.None && e.keyCode == _pendingModifier)
            {
                // The modifier was tapped alone: bind it by itself.
                Done(_editor!.AddKey(_captureAction, _captureCommand, e.keyCode, false, false, false));
                e.Use();
            }
            else if (e.type == EventType.MouseDown && e.button != 0)
            {
                // Any button other than the left one binds at once; left clicks are left to the
                // flag and to Row.
                Done(_editor!.AddMouse(_captureAction, _captureCommand, e.button));
                e.Use();
            }
            else if (e.type == EventType.MouseDown && e.button == 0)
                _leftClickCancels = true;   // a left click elsewhere cancels the capture
        }

        // ------------------------------------------------------------ drawing

        static void Styles(float pictureHeight)
        {
            // Every font scales with the picture height; the styles are rebuilt only
            // when that size changes.
            int px = Mathf.Clamp(Mathf.RoundToInt(pictureHeight / 42f), 12, 30);
            // For example, a 1080-pixel picture gives 1080 / 42 ≈ 25.7, rounded to 26. A 480-pixel
            // one gives 11, clamped up to 12, and heights of about 1239 and above cap at 30.
            if (_title != null && px == _fontSize) return;
            _fontSize = px;
            // The 1x1 black texture is made once, hidden and left out of scene saving, and it
            // survives font size changes.
            if (_black == null) { _black = new Texture2D(1, 1); _black.hideFlags = HideFlags.HideAndDontSave; _black.SetPixel(0, 0, Color.black); _black.Apply(); }
            // The title is twice the body size; its shadow copy differs only in colour.
            _title = LabelStyle(Red, px * 2, FontStyle.Bold); _title.alignment = TextAnchor.MiddleCenter;
            _titleShadow = new GUIStyle(_title) { normal = { textColor = TitleShadow } };
            _grey = LabelStyle(Grey, px); _greyWrap = new GUIStyle(_grey) { wordWrap = true };
            _header = LabelStyle(White, px, FontStyle.Bold);
            _red = LabelStyle(Red, px);
            // The buttons: red on hover and press, spaced by a right margin.
            _option = LabelStyle(White, px); _option.hover.textColor = Red; _option.active.textColor = Red;
            // A right margin of one font size spaces the buttons apart.
            _option.margin = new RectOffset(0, px, 0, 0);
            // The red variant marks the row whose capture is running.
            _optionRed = new GUIStyle(_option) { normal = { textColor = Red } };
            _legendWhite = LabelStyle(White, px);
            _legendRed = LabelStyle(Red, px);
            _legendGrey = LabelStyle(Grey, px);
            foreach (GUIStyle legend in new[] { _legendWhite, _legendRed, _legendGrey })
                legend.alignment = TextAnchor.MiddleCenter;
        }

        static bool Option(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // The caller translates the text.
            return GUILayout.Button(text, style, options);
        }

        public static void Draw(object host)
        {
            // Calls while closed, or from another host, draw nothing.
            if (_host == null || host != _host) return;

            Event e = Event.current;
            // Capture runs before any control is laid out, so an event it uses cannot also press a
            // button.
            HandleCapture(e);

            Rect area = (host is Mw2Shell hostShell) ? hostShell.ScreenRect() : new Rect(0, 0, Screen.width, Screen.height);
            Styles(area.height);
            // The whole display goes black behind the menu.
            if (e.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _black!);

            // For example, a 1920x1080 area gives an inner area offset by 57.6 and 21.6 pixels,
            // sized 1804.8 by 1036.8.
            GUILayout.BeginArea(new Rect(area.x + area.width * 0.03f, area.y + area.height * 0.02f,
                area.width * 0.94f, area.height * 0.96f));
            string heading = Mw2Lang.Tr("COCKPIT CONTROLS");
            Rect title = GUILayoutUtility.GetRect(new GUIContent(heading), _title!, GUILayout.ExpandWidth(true));
            // The shadow offset grows with the font: size 26 gives 3.25 pixels, while small sizes
            // stay at 2.
            float sd = Mathf.Max(2f, _fontSize / 8f);
            // The shadow is drawn first so the red title lies on top of it.
            GUI.Label(new Rect(title.x + sd, title.y + sd, title.width, title.height), heading, _titleShadow!);
            GUI.Label(title, heading, _title!);
            GUILayout.Space(_fontSize * 0.5f);
            // A custom config once the player has changed any binding.
            GUILayout.Label(Mw2Lang.Format("Current Config:  %s", Mw2Lang.Tr(
                (_editor!.Changes().Actions.Count + _editor.Changes().Commands.Count == 0)
                    ? "Default Config" : "Custom Config")), _grey);
            {
                GUILayout.Label(Mw2Lang.Format(
                    "Click ADD KEY and press a key or mouse button; click a key to remove it. Esc cancels. " +
                    "Saved to %s; the game's map files are not changed. In a mission: Esc, Cockpit Controls.", "controls.json"), _greyWrap!);
            }
            // Messages, including the restore notice set below, are translated only when shown.
            if (_message != null) GUILayout.Label(Mw2Lang.Tr(_message), _red!);
            GUILayout.Space(_fontSize * 0.5f);

            // Without Shipped nothing can be edited, so only ABORT is offered. The area is ended
            // before returning to keep GUILayout's begin and end calls paired.
            if (_editor!.Shipped == null)
            {
                if (Option(Mw2Lang.Tr("ABORT"), _option!)) Close(false);
                GUILayout.EndArea();
                return;
            }

            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
            string? group = null;
            foreach (ControlBindings.ControlAction action in ControlBindings.Actions)
            {
                // A header is drawn only when the group differs from the previous action's group,
                // so a group that comes back after another one gets a second header.
                if (action.Group != group)
                {
                    group = action.Group;
                    Header(group);
                }
                // Action rows pass only the id and command rows pass only the command, which is
                // how Row tells them apart.
                Row(Mw2Lang.Tr(action.Label), action.Id, null);
            }
            // The other raw input bindings, by group.
            string? more = null;
            foreach (string command in _editor.Commands)
            {
                // Raw commands get headers by the same change-of-group rule as actions.
                string commandGroup = ControlsEditor.CommandGroup(command);
                if (commandGroup != more)
                {
                    more = commandGroup;
                    Header(commandGroup);
                }
                Row(Mw2Lang.Tr(ControlsEditor.CommandText(command)), null, command);
            }
            GUILayout.EndScrollView();

            // The colour legend, centred under the list.
            GUILayout.Space(_fontSize * 0.5f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label(Mw2Lang.Tr("WHITE = Selectable Option"), _legendWhite!);
            GUILayout.Space(_fontSize * 2f);
            GUILayout.Label(Mw2Lang.Tr("RED = Selected Option"), _legendRed!);
            GUILayout.Space(_fontSize * 2f);
            GUILayout.Label(Mw2Lang.Tr("GREY = Unselectable"), _legendGrey!);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(_fontSize * 0.5f);
            GUILayout.BeginHorizontal();
            if (Option(Mw2Lang.Tr("ACCEPT"), _option!))
            {
                StopCapture();
                Close(true);
            }
            if (Option(Mw2Lang.Tr("RESTORE DEFAULTS"), _option!))
            {
                StopCapture();
                // RestoreAll changes only the editor; nothing is written until ACCEPT.
                _editor.RestoreAll();
                _message = "All bindings restored to the game's defaults. ACCEPT to keep them.";
            }
            if (Option(Mw2Lang.Tr("ABORT"), _option!))
            {
                StopCapture();
                Close(false);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // This runs after every row. A left click on an action's own capture button, which Row
            // handles by clearing this flag, binds the mouse; any other left click ends the
            // capture here.
            if (_leftClickCancels)
            {
                _leftClickCancels = false;
                StopCapture();
            }
        }

        static void Header(string text)
        {
            GUILayout.Space(_fontSize * 0.6f);
            GUILayout.Label(Mw2Lang.Tr(text.ToUpperInvariant()), _header!);
        }

        static void Row(string label, string? action, string? command)
        {
            GUILayout.BeginHorizontal();
            // A fixed label column of 16 font sizes (416 pixels at size 26) keeps the key buttons
            // aligned across rows.
            GUILayout.Label(label, _grey!, GUILayout.Width(_fontSize * 16f));
            // The existing keys, each removable by clicking it.
            if (action != null)
            {
                List<string> chords = _editor!.Chords(action);
                // A clicked key is removed by index, and the loop stops at once because the list
                // no longer matches the buttons already drawn.
                for (int i = 0; i < chords.Count; i++)
                    if (Option(_editor.ChordText(chords[i], false), _option!))
                    { _editor.RemoveChord(action, i); break; }
            }
            else
            {
                List<int> codes = _editor!.Codes(command!);
                for (int i = 0; i < codes.Count; i++)
                    if (Option(_editor.CodeText(codes[i]), _option!))
                    { _editor.RemoveCode(command!, i); break; }
            }
            // A row is capturing when its own action id or command is the one stored.
            bool capturing = action != null ? _captureAction == action : _captureCommand == command;
            GUIContent button = new GUIContent(Mw2Lang.Tr(!capturing ? "ADD KEY"
                : action != null ? "PRESS A KEY (or click here for Mouse left)"
                : "PRESS A KEY"));
            GUIStyle style = capturing ? _optionRed! : _option!;
            // The rect is reserved first so the raw MouseDown can be tested against it before
            // GUI.Button sees the event.
            Rect buttonRect = GUILayoutUtility.GetRect(button, style, GUILayout.ExpandWidth(false));
            Event e = Event.current;
            if (capturing && action != null && e.type == EventType.MouseDown && e.button == 0 && buttonRect.Contains(e.mousePosition))
            {
                // A left click on the capture button itself binds the left mouse
                // button for actions; a raw-command row cancels instead.
                _leftClickCancels = false;
                Done(_editor!.AddMouse(action, null, 0));
                e.Use();
            }
            else if (GUI.Button(buttonRect, button, style))
            {
                StopCapture();
                // On a capturing row the button only stops the capture. On an idle row it ends any
                // other row's capture and starts this one.
                if (!capturing) { _captureAction = action; _captureCommand = command; _leftClickCancels = false; }
            }
            GUILayout.FlexibleSpace();
            // DEFAULT appears only on rows the editor reports as changed.
            if (action != null ? _editor!.ActionChanged(action) : _editor!.CommandChanged(command!))
                if (Option(Mw2Lang.Tr("DEFAULT"), _option!))
                {
                    if (action != null) _editor.ResetAction(action); else _editor.ResetCommand(command!);
                }
            GUILayout.EndHorizontal();
            // Other bindings sharing this row's keys are listed under it in red, with their names
            // translated.
            List<string> sameKeys = _editor!.Conflicts(action, command);
            if (sameKeys.Count > 0)
                GUILayout.Label(Mw2Lang.Format("      Same keys as: %s", string.Join(", ", sameKeys.ConvertAll(Mw2Lang.Tr))), _red!);
        }
    }
}
