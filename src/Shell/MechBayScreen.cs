/*
 * Five static classes drive shell screens: a bay hub, a mech trading screen, an operations menu, a
 * high-score display and a mission command room. Each Open resets its class's static fields and
 * loads a background from the shell database. It then builds animations, sounds and clickable
 * regions and registers a Tick handler with the shell; the score screen sets a Close hook instead.
 * On Mw2Ev.Tick a handler steps animations, keeps background chatter going and reads the mouse,
 * and a click rewrites the event into an exit code. Any non-tick event tears the screen down and
 * posts that event. All state is static, so only one copy of each screen can be open, and Open
 * must run before its handler.
 */
using System;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>
    /// MechWarrior 2 'Mech Bay screen.
    /// </summary>
    public static class MechBayScreen
    {
        /// <summary>
        /// The ambient loop starts at once, while the ops and office sounds are only created here
        /// and later played to the end when their region is clicked. Tick and Chat read _shell and
        /// _regions, so this must run first.
        /// </summary>
        public static void Open(Mw2Shell shell)
        {
            _shell = shell;
            _chat = null;
            shell.Anims.Clear();
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(14)));
            _ambient = Sound(58, 10);
            _ambient.LoopForever();
            _ambient.Play();
            _officeSound = Sound(67, 25);
            _opsSound = Sound(62, 40);

            new ShellAnim(shell.Anims, "mmon", 0, 234, 40, 0).Show();
            new ShellAnim(shell.Anims, "mlighta", 0, 192, 40, 0).Show();
            new ShellAnim(shell.Anims, "mlightb", 322, 220, 40, 0).Show();
            new ShellAnim(shell.Anims, "mlightc", 455, 246, 40, 0).Show();

            // Tick reacts only to hits 0, 2 and 5, so the three entries disabled below lead
            // nowhere from this screen even though they keep their labels.
            _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots, () => true);
            _regions.Disable(1); // MECH FACTORY
            _regions.Disable(3); // CUSTOMIZE
            _regions.Disable(4); // ARMS DEALER
            shell.FlushKeys();
            shell.Register(Tick);
        }

        /// <summary>
        /// Chat picks from this table by index with equal weight; 119 fills 9 of the 23 slots, so
        /// it comes up about 39% of the time.
        /// </summary>
        readonly static int[] Chatter =
        {
            106, 107, 108, 109, 110, 111, 112, 113, 114, 115, 97, 98, 99,
            118, 119, 119, 119, 119, 119, 119, 119, 119, 119
        };

        /// <summary>
        /// Position matters: the Disable calls in Open and the hit numbers Tick tests refer to
        /// entries by index (0 MECH OPS, 2 OFFICE, 5 the unlabelled spot).
        /// </summary>
        static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(0, 191, 98, 431, 12, 214, "MECH OPS"),
            new ShellRegions.Entry(72, 107, 153, 200, 82, 104, "MECH FACTORY"),
            new ShellRegions.Entry(0, 432, 639, 479, 321, 443, "OFFICE"),
            new ShellRegions.Entry(75, 203, 163, 288, 150, 244, "CUSTOMIZE"),
            new ShellRegions.Entry(164, 198, 258, 278, 164, 178, "ARMS DEALER"),
            new ShellRegions.Entry(391, 116, 456, 169, 0, 0, "")
        };

        static ShellRegions _regions;
        static ShellSound _ambient;
        static ShellSound _officeSound;
        static ShellSound _opsSound;
        /// <summary>
        /// Chatter clip now playing, or null between clips; Chat releases it once it stops, and
        /// teardown releases it if still held.
        /// </summary>
        static ShellSound _chat;
        static Mw2Shell _shell;

        /// <summary>
        /// Builds a sound from a database record at the given volume; it reads _shell, so it needs
        /// Open to have set it.
        /// </summary>
        static ShellSound Sound(int record, int volume)
        {
            var sound = new ShellSound(_shell.gameObject, _shell.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        static void Tick(uint ev)
        {
            // On a click over region 0 or 2, the matching sound is played to its end before ev is
            // rewritten, so the teardown below runs in this same call.
            var s = _shell;
            // Any event other than Mw2Ev.Tick, whether passed in or set by a click below, tears the
            // screen down.
            if (ev == Mw2Ev.Tick)
            {
                s.TickCounter++;
                s.Anims.Step();
                Chat();
                int hit = _regions.Hit(s.MouseX, s.MouseY);
                if (s.MouseClicked)
                {
                    if (hit == 0)
                    {
                        s.BlockUntilEnd(_opsSound);
                        ev = 49202u;
                    }
                    else if (hit == 2)
                    {
                        s.BlockUntilEnd(_officeSound);
                        ev = 49178u;
                    }
                    else if (hit == 5)
                    {
                        ev = 49176u;
                    }
                }
            }

            if (ev != Mw2Ev.Tick)
            {
                // Teardown disposes the regions, clears animations and both draw lists, releases
                // every sound still held, unregisters, then posts ev together with 49179u.
                _regions.Dispose();
                _regions = null;
                s.Anims.Clear();
                s.Surface.DrawAfter.Clear();
                s.Surface.DrawBefore.Clear();
                if (_ambient != null) _ambient.Release();
                if (_officeSound != null) _officeSound.Release();
                if (_opsSound != null) _opsSound.Release();
                if (_chat != null) _chat.Release();
                s.Unregister();
                s.Post(ev, 49179u);
            }
        }

        /// <summary>
        /// Keeps one chatter clip going: while it plays nothing happens, and on the first call
        /// after it stops it is released and a new record is started. For example, if Rand()
        /// returns 50, then 50 % 23 = 4 and record 110 plays. Every record in the table is at least
        /// 97, so the volume is always 15.
        /// </summary>
        static void Chat()
        {
            if (_chat != null)
            {
                if (_chat.Playing) return;
                _chat.Release();
                _chat = null;
            }
            int record = Chatter[_shell.Rand() % Chatter.Length];
            if (record == 1) return;
            _chat = Sound(record, record < 10 ? 5 : 15);
            _chat.Play();
        }
    }

    /// <summary>
    /// MechWarrior 2 mech factory: sell from the unit list, buy from the
    /// market list; shows the mech picture or its subsystem figures.
    /// </summary>
    public static class MechFactoryScreen
    {
        /// <summary>
        /// Marker values that Figures assigns as Y instead of a pixel position: row 6 gets Same,
        /// and every row after row 0 other than 6 gets Below.
        /// </summary>
        const int Below = int.MinValue + 17;
        const int Same = int.MinValue;

        /// <summary>
        /// Every field is reset first because statics keep their values from an earlier visit. If
        /// both the unit and market lists are empty, a dialog is shown, the exit is posted, and the
        /// method returns without registering Tick or creating any of the later objects.
        /// </summary>
        public static void Open(Mw2Shell s)
        {
            _s = s;
            Career career = s.Career;
            _normal = ShellSurface.MakeRemap(22);
            _selected = ShellSurface.MakeRemap(17);
            _list = null;
            _mech = null;
            _index = 0;
            _name = null;
            _picture = null;
            _chat = null;
            // One false value seeds three flags: the screen opens showing the picture rather than
            // the figures, with no button held down, and with Leave still able to run.
            bool closed = false;
            _closed = closed;
            _buttonsDown = closed;
            _showFigures = closed;
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(17)));
            if (career.UnitMechs.Count == 0 && career.MarketMechs.Count == 0)
            {
                s.Dialog("There are no transactions to be made!#Ok", null);
                s.Post(career.Msg23C3, 49181u);
                return;
            }
            _f = new MechFactory(career, s.Data.Tables);
            s.Anims.Clear();
            _sell = Button("mfbs", 495, 386);
            _buy = Button("mfbb", 292, 386);
            _exitButton = Button("mfbe", 510, 440);
            _prev = Button("mfbp", 47, 428);
            _next = Button("mfbn", 136, 430);
            _frame = Button("mfbd", 50, 135);
            _figuresFrame = new ShellAnim(s.Anims, "mfbc", 49, 133, 33, 0);
            _click = Sound(53, 20);
            _select = Sound(52, 20);
            _ambient = Sound(59, 20);
            _ambient.LoopForever();
            _ambient.Play();
            _exit = Sound(57, 55);
            // The unit list sits at x=461 and the market at x=257. The side value goes into each
            // entry's Data2, and only side 0 adds the load footer.
            _own = List(461, career.UnitMechs, 0);
            _market = List(257, career.MarketMechs, 1);
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            // Build returns the price and balance entries through out parameters; ShowInfo later
            // writes into their Data and calls ShowPrice.
            _funds = ShellFunds.Build(s, 23, 36, out _price, out _balance);
            _funds.Init();
            _own.Init();
            _market.Init();
            // The figures rows are built now but drawn only when the hardpoints toggle in Tick
            // calls Init.
            _figures = Figures();
            // The first market mech is preferred, otherwise the first unit. One list is non-empty
            // because of the early return above.
            if (career.MarketMechs.Count > 0)
                Select(_market, career.MarketMechs, 0);
            else if (career.UnitMechs.Count > 0)
                Select(_own, career.UnitMechs, 0);
            s.Register(Tick);
        }

        /// <summary>
        /// Marks the entry as selected (state 1, which the row's Draw turns into the selected
        /// colours), points _list and _mech at the mech, and shows its name, prices and picture.
        /// _index is left alone; it matches only because Open sets it to 0 and passes index 0.
        /// </summary>
        static void Select(ShellItemList list, System.Collections.Generic.List<MechRecord> mechs, int index)
        {
            list.Entries[index].State = 1;
            list.Refresh();
            _list = mechs;
            _mech = mechs[index];
            ShowInfo();
            ShowPicture();
        }

        static ShellSound Sound(int record, int volume)
        {
            var sound = new ShellSound(_s.gameObject, _s.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        /// <summary>
        /// Buttons rest on frame 0; Press switches to frame 1, and the next tick in Tick puts every
        /// button back to frame 0.
        /// </summary>
        static ShellAnim Button(string name, int x, int y)
        {
            var anim = new ShellAnim(_s.Anims, name, x, y, 33, 0);
            anim.Show();
            return anim;
        }

        /// <summary>
        /// The returned text is kept by callers that must hide it later, as ShowInfo does with
        /// _name.
        /// </summary>
        static ShellText Draw(ShellFont font, string text, int x, int y, byte[] remap)
        {
            var drawn = new ShellText(_s.Surface, font, text, x, y, remap);
            drawn.Show(1);
            return drawn;
        }

        /// <summary>Player units at x=461, market at 257.</summary>
        static ShellItemList List(int x, System.Collections.Generic.List<MechRecord> mechs, int side)
        {
            var list = new ShellItemList();
            // Rows sit one Font11 line apart from y=94; with a 14-pixel font the third mech is
            // drawn at 94 + 2 * 14 = 122.
            int step = _s.Font11.Height;
            for (int i = 0; i < mechs.Count; i++)
            {
                // Data is the index into mechs that Pick and Step use to find the mech. The name
                // is looked up each time the row draws. Click plays the select sound and sets
                // state 2, after which Tick calls Pick.
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = x, Y = 94 + i * step, W = 100, H = step,
                    Remap = _normal, Data = i, Data2 = side,
                    Draw = e => Draw(_s.Font11, _f.ListName(mechs[e.Data]), e.X, e.Y,
                                     e.State == 1 ? _selected : e.Remap),
                    Click = e => { _select.Play(); e.State = 2; }
                });
            }
            // Footer rows have no Click, which Step relies on to keep them out of the highlight.
            // Both rows read mechs.Count when drawn: 9 units show a load of 9 and a remaining
            // space of 3, out of the 12 that BuySelected also enforces.
            if (side == 0)
            {
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = x, Y = 339, H = 0,
                    Draw = e => Draw(_s.Font11,
                        string.Format("Current Load                 : {0}", mechs.Count),
                        e.X, e.Y, _normal)
                });
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = x, Y = 357, H = 0,
                    Draw = e => Draw(_s.Font11,
                        string.Format("Remaining Space           : {0}", 12 - mechs.Count),
                        e.X, e.Y, _normal)
                });
            }
            return list;
        }

        /// <summary>23 subsystem lines at x=43.</summary>
        static ShellItemList Figures()
        {
            var list = new ShellItemList();
            for (int i = 0; i < 23; i++)
            {
                int n = i;
                int line = i < 6 ? i : i - 1;   // slot 6 unused
                list.Entries.Add(new ShellItemList.Entry
                {
                    X = 43, Y = i == 0 ? 206 : (i == 6 ? Same : Below),
                    Remap = _normal,
                    Draw = e =>
                    {
                        if (_mech == null || n == 6) return null;
                        // Row 0 reloads the cached lines for the current mech and later rows reuse
                        // that cache, so they match _mech only when row 0 has drawn first in the
                        // same pass.
                        if (n == 0) _figureLines = _f.Figures(_mech);
                        // A mech with fewer figure lines leaves the remaining rows blank.
                        if (line >= _figureLines.Count) return null;
                        return Draw(_s.Font11, _figureLines[line], e.X, e.Y, e.Remap);
                    }
                });
            }
            return list;
        }

        static void ShowPicture()
        {
            // The old picture is destroyed on every mech change. The new one, named "a" plus the
            // mech code, stays hidden while figures are shown, so the toggle in Tick only needs
            // Show. _mech must be set, as each caller does just before.
            if (_picture != null)
            {
                _picture.Hide();
                _picture.Destroy();
            }
            _picture = new ShellAnim(_s.Anims, "a" + _mech.Code, 44, 207, 40, 0);
            if (!_showFigures) _picture.Show();
        }

        /// <summary>
        /// Name + buy/sell price + resulting balance. A name too wide for
        /// the label loses its first word.
        /// </summary>
        static void ShowInfo()
        {
            // Hiding the old name first means a null _mech, as after a trade, simply clears the
            // label.
            if (_name != null) { _name.Hide(); _name = null; }
            if (_mech == null) return;
            string text = _mech.Str(256, 58);
            // The mech's own string is shortened to fit 164 pixels; when that string is empty the
            // table name is used as is. The result is centred on x=126, so a 100-pixel name starts
            // at x=76.
            text = text.Length == 0 ? _f.TableName(_mech) : SkipFirstWord(text, _s.Font6, 164);
            _name = Draw(_s.Font6, text, 126 - _s.Font6.Width(text) / 2, 93, _selected);
            // A mech found in the market list is priced for buying and its price is taken off the
            // funds; any other mech is priced for selling and the price is added. With funds of
            // 5000 and a buy price of 1200, the balance shows 3800.
            bool selling = _s.Career.MarketMechs.Contains(_mech);
            int price = selling ? _f.BuyPrice(_mech) : _f.SellPrice(_mech);
            _price.Data = price;
            _balance.Data = selling ? _s.Career.Funds - price : _s.Career.Funds + price;
            ShellFunds.ShowPrice(_funds, true);
        }

        static string SkipFirstWord(string text, ShellFont font, int width)
        {
            // Drops at most one word. For "Mad Cat Prime" the first loop stops at index 3 and the
            // second at 4, giving "Cat Prime", even if that is still too wide. Text with no space
            // runs i to the end and is returned whole.
            if (font.Width(text) <= width) return text;
            int i = 0;
            while (i < text.Length && text[i] != ' ') i++;
            while (i < text.Length && text[i] == ' ') i++;
            return i >= text.Length ? text : text.Substring(i);
        }

        static void RefreshFigures()
        {
            // Does nothing while the picture is shown. Otherwise, freeing and re-initialising the
            // rows makes row 0 reload the cache for the new _mech.
            if (!_showFigures) return;
            _figures.Free();
            _figures.Init();
        }

        /// <summary>
        /// After a buy or sell: clears the selection and prices and rebuilds
        /// both mech lists.
        /// </summary>
        static void AfterTrade()
        {
            // Both lists are rebuilt rather than refreshed because the trade changed the career
            // lists and every row captured a fixed index. Clearing _list makes Step, SellSelected
            // and BuySelected do nothing until the next pick.
            var career = _s.Career;
            _mech = null;
            if (_name != null) { _name.Hide(); _name = null; }
            ShellFunds.ShowPrice(_funds, false);
            _figures.Free();
            if (_picture != null) _picture.Hide();
            _own.Free();
            _own = List(461, career.UnitMechs, 0);
            _own.Init();
            _market.Free();
            _market = List(257, career.MarketMechs, 1);
            _market.Init();
            _list = null;
        }

        static void Press(ShellAnim button)
        {
            // The animation step runs at once so the pressed frame is visible before any dialog
            // opens; _buttonsDown makes the next tick restore every button.
            button.SetFrame(1);
            _s.Anims.Step();
            _click.Play();
            _buttonsDown = true;
        }

        static void SellSelected()
        {
            var career = _s.Career;
            // Acts only when a unit, not a market mech, is selected. The callback captures mech so
            // the sale applies to the mech shown when asked. Answer 0 confirms, and if the
            // remaining funds cannot buy any mech the screen leaves with 49207u.
            if (_list == null || _list == career.MarketMechs
                || career.UnitMechs.Count == 0 || _mech == null) return;
            Press(_sell);
            var mech = _mech;
            _s.Dialog("Sell this Mech?#Yes|No", answer =>
            {
                if (answer != 0) return;
                _f.SellMech(mech);
                AfterTrade();
                if (!ShellEconomy.CanAffordAnyMech(career, _s.Data.Tables))
                    Leave(49207u);
            });
        }

        static void BuySelected()
        {
            var career = _s.Career;
            if (_list == null || _list == career.UnitMechs
                || career.MarketMechs.Count == 0 || _mech == null) return;
            Press(_buy);
            // The space check comes before the funds check, so with 12 units the player sees the
            // dropship message even when also short of money.
            if (career.UnitMechs.Count == 12)
            {
                _s.Dialog("Insufficent space on dropship!|#Ok", null);
                return;
            }
            if (_f.CanAfford(_mech))
            {
                var mech = _mech;
                _s.Dialog("Buy this Mech?#Yes|No", answer =>
                {
                    if (answer != 0) return;
                    _f.BuyMech(mech);
                    AfterTrade();
                });
            }
            else _s.Dialog("Insufficient Funds!#Ok", null);
        }

        static void Step(int step)
        {
            if (_list == null) return;
            Press(step > 0 ? _next : _prev);
            _index += step;
            // Wraps both ways: in a 3-mech list, index 2 stepping +1 becomes 3 and wraps to 0, and
            // index 0 stepping -1 becomes -1 and wraps to 2.
            if (_index >= _list.Count) _index = 0;
            if (_index < 0) _index = _list.Count - 1;
            _mech = _list[_index];
            ShowPicture();
            ShowInfo();
            // The list on screen is chosen by which career list _list is, compared by reference.
            // The row whose Data equals _index and that has a Click is highlighted, which skips
            // the footer rows.
            var list = _list == _s.Career.UnitMechs ? _own : _market;
            list.ClearStates();
            foreach (var e in list.Entries)
                if (e.Data == _index && e.Click != null) e.State = 1;
            list.Refresh();
            RefreshFigures();
        }

        static void Chat()
        {
            if (_chat != null)
            {
                if (_chat.Playing) return;
                _chat.Release();
                _chat = null;
            }
            // (Rand() % 16) / 4 gives 0 to 3 for a non-negative Rand, so the four records are
            // equally likely and 119 comes up half the time. For example, 13 % 16 = 13 and 13 / 4
            // = 3, which selects 119.
            int record = Chatter[_s.Rand() % 16 / 4];
            if (record == 1) return;
            _chat = Sound(record, 15);
            _chat.Play();
        }

        static void Tick(uint ev)
        {
            var s = _s;
            var career = s.Career;
            if (ev == Mw2Ev.Tick)
            {
                Chat();
                // Buttons pressed on the previous tick return to frame 0 here, so a pressed frame
                // lasts about one tick.
                if (_buttonsDown)
                {
                    _buttonsDown = false;
                    foreach (var b in new[] { _sell, _buy, _exitButton, _prev, _next, _frame })
                        b.SetFrame(0);
                }
                s.Anims.Step();
                // Without a click nothing below runs, so only clicks and non-tick events reach the
                // region switch and teardown.
                if (!s.MouseClicked) return;

                // Mouse directly over one of the mech lists picks (and sells
                // or buys on a double click).
                var hit = _own.Hit(s.MouseX, s.MouseY);
                if (hit != null)
                {
                    // _list is set before Click and Pick because Pick indexes _list with the row's
                    // Data.
                    _list = career.UnitMechs;
                    hit.Click(hit);
                    // On the unit list a double click opens the sale prompt before Pick runs. On
                    // the market list Pick runs first and then the buy prompt opens.
                    if (s.MouseDouble) { SellSelected(); return; }
                    Pick(hit, _own, _market);
                }
                else if ((hit = _market.Hit(s.MouseX, s.MouseY)) != null)
                {
                    _list = career.MarketMechs;
                    hit.Click(hit);
                    Pick(hit, _market, _own);
                    if (s.MouseDouble) { BuySelected(); return; }
                }

                // Hit numbers follow Spots order: 0 exit, 1 sell, 2 buy, 3 hardpoints, 4 next, 5
                // previous.
                switch (_regions.Hit(s.MouseX, s.MouseY))
                {
                    case 0: // exit
                        _exitButton.SetFrame(1);
                        s.Anims.Step();
                        // The exit sound plays to its end, then ev becomes 49202u so Leave runs at
                        // the bottom of this call.
                        s.BlockUntilEnd(_exit);
                        ev = 49202u;
                        break;
                    case 1: SellSelected(); break;
                    case 2: BuySelected(); break;
                    case 3: // visual hardpoints
                        // The toggle is ignored with nothing selected, as right after a trade.
                        if (_mech == null) break;
                        _click.Play();
                        _showFigures = !_showFigures;
                        // Turning figures on swaps the plain frame for the figures frame, hides
                        // the picture and draws the rows; turning them off reverses each step and
                        // frees the rows.
                        if (_showFigures)
                        {
                            _figuresFrame.Show();
                            _frame.Hide();
                            if (_picture != null) _picture.Hide();
                            _figures.Init();
                        }
                        else
                        {
                            _figuresFrame.Hide();
                            _frame.Show();
                            if (_picture != null) _picture.Show();
                            _figures.Free();
                        }
                        break;
                    case 4: Step(1); break;
                    case 5: Step(-1); break;
                }
            }
            if (ev != Mw2Ev.Tick) Leave(ev);
        }

        static void Pick(ShellItemList.Entry e, ShellItemList list, ShellItemList other)
        {
            // _index comes from the row's Data. The other list's states are cleared so its
            // highlight goes away when this list is picked.
            _mech = _list[e.Data];
            ShowPicture();
            RefreshFigures();
            _index = e.Data;
            list.Refresh();
            other.ClearStates();
            other.Refresh();
            ShowInfo();
        }

        /// <summary>
        /// Tears the screen down once and posts the exit event.
        /// </summary>
        static void Leave(uint ev)
        {
            // The flag makes any later call a no-op, because both the sell callback and Tick can
            // call this method.
            if (_closed) return;
            _closed = true;
            var s = _s;
            _regions.Dispose();
            _regions = null;
            s.Anims.Clear();
            _funds.Free(); _figures.Free(); _own.Free(); _market.Free();
            if (_name != null) _name.Hide();
            s.Surface.DrawAfter.Clear();
            s.Surface.DrawBefore.Clear();
            // These sounds are released without null checks. Leave is reached only from Tick and
            // its dialogs, which exist only after Open has created the sounds.
            _ambient.Release();
            _exit.Release();
            _click.Release();
            if (_chat != null) _chat.Release();
            _select.Release();
            s.Post(ev, 49181u);
            s.Unregister();
        }

        static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(498, 432, 601, 473, 0, 0, ""),
            new ShellRegions.Entry(488, 381, 583, 417, 0, 0, ""),
            new ShellRegions.Entry(284, 381, 380, 415, 0, 0, ""),
            new ShellRegions.Entry(45, 148, 209, 185, 0, 0, ""),      // visual hardpoints
            new ShellRegions.Entry(130, 422, 225, 462, 0, 0, ""),     // M>
            new ShellRegions.Entry(34, 422, 129, 462, 0, 0, "")       // <M
        };

        static readonly int[] Chatter = { 100, 101, 119, 119 };

        static Mw2Shell _s;
        static MechFactory _f;
        static ShellRegions _regions;
        static ShellSound _click, _select, _ambient, _exit, _chat;
        static ShellAnim _sell, _buy, _exitButton, _prev, _next, _frame, _figuresFrame;
        static ShellAnim _picture;
        static ShellItemList _own, _market, _figures, _funds;
        /// <summary>
        /// Funds rows from ShellFunds.Build; ShowInfo stores the price and the resulting balance in
        /// their Data.
        /// </summary>
        static ShellItemList.Entry _price, _balance;
        static ShellText _name;
        /// <summary>
        /// The career list the current selection comes from, compared by reference to tell units
        /// from market; null means nothing is picked.
        /// </summary>
        static System.Collections.Generic.List<MechRecord> _list;
        static MechRecord _mech;
        /// <summary>
        /// Position of _mech within _list, kept in step by Pick and Step.
        /// </summary>
        static int _index;
        static bool _showFigures, _buttonsDown, _closed;
        /// <summary>
        /// Text remaps for normal and selected rows, built from 22 and 17 in Open.
        /// </summary>
        static byte[] _normal, _selected;
        static System.Collections.Generic.List<string> _figureLines;   // cached per mech
    }

    /// <summary>
    /// MechWarrior 2 'Mech Ops screen.
    /// </summary>
    public static class MechOpsScreen
    {
        /// <summary>
        /// _buttons follows the same order as Spots, so one hit number indexes both. Animations are
        /// stepped once so the buttons appear before the first tick.
        /// </summary>
        public static void Open(Mw2Shell shell)
        {
            _shell = shell;
            _hover = -1;
            _chat = null;
            shell.Anims.Clear();
            shell.Surface.LoadBackground(ShellPcx.Decode(shell.Db.Unpack(18)));
            new ShellAnim(shell.Anims, "mbay", 352, 113, 40, 0).Show();
            _buttons = new[]
            {
                new ShellAnim(shell.Anims, "bmarms", 19, 11, 33, 0),
                new ShellAnim(shell.Anims, "bmmech", 19, 104, 33, 0),
                new ShellAnim(shell.Anims, "bmcust", 19, 198, 33, 0),
                new ShellAnim(shell.Anims, "bmrepr", 19, 292, 33, 0),
                new ShellAnim(shell.Anims, "bmwgrp", 19, 385, 33, 0),
                new ShellAnim(shell.Anims, "bmexit", 525, 437, 33, 0)
            };
            foreach (var b in _buttons) b.Show();
            shell.Anims.Step();
            _regions = new ShellRegions(shell.Surface, shell.Font7, false, Spots, () => true);
            _select = Sound(53, 50);
            _exit = Sound(57, 50);
            _ambient = Sound(58, 10);
            _ambient.LoopForever();
            _ambient.Play();
            shell.FlushKeys();
            shell.Register(Tick);
        }

        static ShellSound Sound(int record, int volume)
        {
            var sound = new ShellSound(_shell.gameObject, _shell.Db, record);
            sound.SetVolume(volume);
            return sound;
        }

        /// <summary>
        /// Drawn from by index with equal weight; 119 fills 15 of the 29 slots, just over half.
        /// Every record is at least 97, so Chat always uses volume 15.
        /// </summary>
        readonly static int[] Chatter =
        {
            106, 107, 108, 109, 110, 111, 112, 113, 114, 115, 97, 98, 99,
            118, 119, 119, 119, 119, 119, 119, 119, 119, 119, 119, 119, 119,
            119, 119, 119
        };

        static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(13, 7, 238, 97, 0, 0, ""),        // ARMS DEALER
            new ShellRegions.Entry(13, 98, 238, 191, 0, 0, ""),      // MECH FACTORY
            new ShellRegions.Entry(13, 192, 238, 286, 0, 0, ""),     // CUSTOMIZE
            new ShellRegions.Entry(13, 287, 238, 378, 0, 0, ""),     // REPAIR BAY
            new ShellRegions.Entry(13, 379, 238, 469, 0, 0, ""),     // GROUP LEADER
            new ShellRegions.Entry(512, 426, 618, 471, 0, 0, "")     // DISCONNECT
        };

        /// <summary>Exit destination per region.</summary>
        static readonly uint[] Destinations =
        { 49182u, 49181u, 49199u, 49192u, 49200u, 49179u };

        static ShellRegions _regions;
        static ShellAnim[] _buttons;
        static ShellSound _select, _exit, _ambient, _chat;
        /// <summary>
        /// Region under the mouse on the last tick; -1 at open means no button starts lit.
        /// </summary>
        static int _hover;
        static Mw2Shell _shell;

        static void Tick(uint ev)
        {
            var s = _shell;
            if (ev == Mw2Ev.Tick)
            {
                s.TickCounter++;
                s.Anims.Step();
                Chat();
                int hit = _regions.Hit(s.MouseX, s.MouseY);
                // Only regions 0 to 4 light on hover; the exit button (5) shows its pressed frame
                // only when clicked. Leaving region 2 for empty space puts button 2 back to frame
                // 0 and stores whatever Hit returned.
                if (hit != _hover)
                {
                    if (_hover >= 0 && _hover < 5) _buttons[_hover].SetFrame(0);
                    _hover = hit;
                    if (hit >= 0 && hit < 5) _buttons[hit].SetFrame(1);
                }
                // Hits outside the six regions are ignored. Clicking REPAIR BAY (3) plays the
                // select sound to its end and leaves with 49192u.
                if (s.MouseClicked && hit >= 0 && hit < Destinations.Length)
                {
                    if (hit == 5)
                    {
                        _buttons[5].SetFrame(1);
                        s.Anims.Step();
                        s.BlockUntilEnd(_exit);
                    }
                    else s.BlockUntilEnd(_select);
                    ev = Destinations[hit];
                }
            }

            if (ev != Mw2Ev.Tick)
            {
                _regions.Dispose();
                _regions = null;
                s.Anims.Clear();
                s.Surface.DrawAfter.Clear();
                s.Surface.DrawBefore.Clear();
                if (_select != null) _select.Release();
                if (_exit != null) _exit.Release();
                if (_ambient != null) _ambient.Release();
                if (_chat != null) _chat.Release();
                s.Unregister();
                // Posts the chosen destination together with 49202u after unregistering.
                s.Post(ev, 49202u);
            }
        }

        static void Chat()
        {
            if (_chat != null)
            {
                if (_chat.Playing) return;
                _chat.Release();
                _chat = null;
            }
            int record = Chatter[_shell.Rand() % Chatter.Length];
            if (record == 1) return;
            _chat = Sound(record, record < 10 ? 5 : 15);
            _chat.Play();
        }
    }

    /// <summary>
    /// MechWarrior 2 hall-of-fame screen.
    /// </summary>
    public static class MercLordsScreen
    {
        public static void Open(Mw2Shell s)
        {
            _s = s;
            // Copies the current 768-byte palette into _palette so Close can put it back when the
            // screen closes.
            System.Buffer.BlockCopy(s.Surface.Palette6, 0, _palette, 0, 768);
            var gold = ShellSurface.MakeRemap(220);
            var green = ShellSurface.MakeRemap(17);

            s.FlushKeys();
            s.Surface.ShowPicture(ShellPcx.Decode(s.Db.Unpack(26)));
            s.Surface.RestoreKey = 0;

            var hi = s.LoadHighScores();
            s.Surface.DrawString(s.Font7, 91, 150, "Pilot", green);
            s.Surface.DrawString(s.Font7, 270, 150, "Mercenary Group", green);
            s.Surface.DrawString(s.Font7, 570 - s.Font7.Width("Funds at Cash Out"), 150,
                "Funds at Cash Out", green);
            // Ten rows start at y=182 and step by 16, so the last is drawn at y=326. A row for
            // which NewRecord is true uses the gold remap, the rest green.
            int y = 182;
            for (int i = 0; i < 10; i++)
            {
                var row = hi.NewRecord(i) ? gold : green;
                s.Surface.DrawString(s.Font11, 91, y, hi.Pilot(i), row);
                s.Surface.DrawString(s.Font11, 270, y, hi.Unit(i), row);
                string money = Debriefing.Money(hi.Score(i));
                // Funds are right-aligned on x=570; a 60-pixel string starts at x=510.
                s.Surface.DrawString(s.Font11, 570 - s.Font11.Width(money), y, money, row);
                y += 16;
            }
            s.Surface.MarkAll();
            // No Tick is registered here. The shell calls this hook instead until Close sets Hook
            // to null.
            s.Hook = Close;
        }

        static void Close(int pass)
        {
            var s = _s;
            // Pass 0 closes at once, and short-circuit evaluation means ReadKey is not called
            // then. On other passes the screen closes on key code 3 or a right click, and
            // otherwise stays up.
            if (pass == 0 || s.ReadKey(out int key) == 3 || s.MouseRightClicked)
            {
                s.Hook = null;
                // Closing re-enables two menu entries, restores the full 640x480 surface, copies
                // the saved palette back and marks it dirty. The animation step runs only when
                // pass is not 0.
                s.Menu.Enable(40089, true);
                s.Menu.Enable(40087, true);
                s.Surface.RestoreKey = -1;
                s.Surface.Restore(0, 0, 640, 480);
                System.Buffer.BlockCopy(_palette, 0, s.Surface.Palette6, 0, 768);
                s.Surface.PaletteDirty = true;
                if (pass != 0) s.Anims.Step();
            }
        }

        static Mw2Shell _s;
        /// <summary>
        /// Reused across visits; Open overwrites it each time before the score picture is shown.
        /// </summary>
        static readonly byte[] _palette = new byte[768];
    }

    /// <summary>
    /// MechWarrior 2 Mission Command screen.
    /// </summary>
    public static class MissionCommandScreen
    {
        public static void Open(Mw2Shell s)
        {
            _s = s;
            _confirm = false;
            _question = null;
            // The career flag is set before the scene is built. In Career.Mode 0 region 0 (ABORT
            // CAMPAIGN) is disabled below.
            s.Career.Byte23B9 = true;
            s.Anims.Clear();
            s.Surface.LoadBackground(ShellPcx.Decode(s.Db.Unpack(43)));
            _ambient = new ShellSound(s.gameObject, s.Db, 64);
            _ambient.SetVolume(30);
            _ambient.LoopForever();
            _ambient.Play();
            _select = new ShellSound(s.gameObject, s.Db, 62);
            _select.SetVolume(40);
            new ShellAnim(s.Anims, "ocbed", 283, 48, 33, 0);
            new ShellAnim(s.Anims, "dmon", 220, 211, 104, 0).Show();
            new ShellAnim(s.Anims, "dthing", 302, 98, 104, 0).Show();
            new ShellAnim(s.Anims, "drop", 575, 233, 104, 0).Show();
            _regions = new ShellRegions(s.Surface, s.Font7, false, Spots, () => true);
            if (s.Career.Mode == 0) _regions.Disable(0);
            s.Register(Tick);
        }

        static readonly ShellRegions.Entry[] Spots =
        {
            new ShellRegions.Entry(563, 232, 639, 313, 490, 216, "ABORT CAMPAIGN"),
            new ShellRegions.Entry(208, 209, 351, 297, 230, 201, "MISSION COMMAND")
        };

        static ShellRegions _regions;
        static ShellSound _ambient, _select;
        static ShellText _question;
        /// <summary>
        /// True while the Y/N prompt is up; Tick then reads the keyboard and does not hit-test
        /// regions.
        /// </summary>
        static bool _confirm;
        static Mw2Shell _s;

        static void Tick(uint ev)
        {
            var s = _s;
            if (ev == Mw2Ev.Tick)
            {
                s.TickCounter++;
                s.Anims.Step();
                if (_confirm)
                {
                    if (Input.GetKeyDown(KeyCode.Y))
                    {
                        // Abort receives the shell data and whether movies are on.
                        ev = s.Career.Abort(s.Data, Mw2Shell.MoviesOn == 1);
                        // When Abort returns Mw2Ev.Tick the screen stays open and the prompt is
                        // dropped. Any other value leaves the screen with that event.
                        if (ev == Mw2Ev.Tick) _confirm = false;
                    }
                    else if (Input.GetKeyDown(KeyCode.N) || Input.GetKeyDown(KeyCode.Escape))
                        _confirm = false;
                    // The prompt is removed when confirming ends through N, Escape or an Abort
                    // that returned Mw2Ev.Tick. On any other result _confirm stays set and the
                    // teardown below hides it.
                    if (!_confirm)
                    {
                        if (_question != null) _question.Hide();
                        _question = null;
                    }
                }
                else
                {
                    int hit = _regions.Hit(s.MouseX, s.MouseY);
                    if (s.MouseClicked && hit == 0)
                    {
                        // When aborting is not allowed only a debug log line is written, and
                        // nothing appears on screen.
                        if (!s.Career.CanAbortCampaign())
                            Debug.Log("You cannot abort this campaign.");
                        else
                        {
                            _confirm = true;
                            _question = new ShellText(s.Surface, s.Font6, "Are you sure? Y/N", 240, 442,
                                ShellSurface.MakeRemap(22));
                            _question.Show(1);
                        }
                    }
                    else if (s.MouseClicked && hit == 1)
                    {
                        // The select sound plays to its end before ev becomes 49206u.
                        s.BlockUntilEnd(_select);
                        ev = 49206u;
                    }
                }
            }
            if (ev != Mw2Ev.Tick)
            {
                // The prompt is hidden here too, since an Abort result can leave the screen while
                // it is still shown.
                if (_question != null) _question.Hide();
                _question = null;
                _regions.Dispose();
                _regions = null;
                s.Anims.Clear();
                s.Surface.DrawAfter.Clear();
                s.Surface.DrawBefore.Clear();
                if (_ambient != null) _ambient.Release();
                if (_select != null) _select.Release();
                // Posts ev with 49174u, then unregisters.
                s.Post(ev, 49174u);
                s.Unregister();
            }
        }
    }

}
