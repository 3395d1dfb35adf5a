using System;
using System.Collections.Generic;
using System.IO;
using MW2.Formats;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>An animation on the shell's surface: a shape sequence or a Smacker movie.</summary>
    public sealed class ShellAnim
    {
        /// <summary>Optional resolver from a `shell/shapes/<name>.shp` name to a real path.
        /// Null (or a null result) keeps the path under the caller's folder.</summary>
        public static Func<string, string> ResolveShape;

        public readonly string Name;
        public int X, Y;
        int _oldX, _oldY;
        public uint Flags;
        public int W, H;
        public int Frame;
        int _oldFrame;
        public int FrameCount;

        readonly int _msPerFrame;
        long _nextTime;

        Shape[] _frames;
        Smacker _smk;
        byte[] _smkBytes;
        byte[] _buffer;
        AudioSource _audio;
        AudioClip _audioClip;
        double _smkNextTime;

        readonly ShellAnimList _list;
        readonly ShellSurface _surface;

        public const uint Stopped = 0x01;
        public const uint Direct = 0x02;
        public const uint Hold = 0x04;
        public const uint Loop = 0x08;
        public const uint Drawn = 0x10;
        public const uint Hidden = 0x20;
        public const uint BottomCentre = 0x80;
        public const uint Redraw = 0x100;
        public const uint GotoFirstAndStop = 0x200;
        public const uint IsSmacker = 0x2000;
        public const uint Remap = 0x10000000;
        public const uint FollowMouse = 0x20000000;
        public const uint Dead = 0x40000000;

        public bool Has(uint f) => (Flags & f) != 0;

        public ShellAnim(ShellAnimList list, string name, int x, int y, uint flags = 0, int fps = 0)
        {
            _list = list;
            _surface = list.Surface;
            Name = name;
            X = x;
            Y = y;
            // Remap is always cleared, and Redraw is set so the first Update draws the whole
            // animation.
            Flags = (flags & ~Remap) | Redraw;
            // Zero fps means 10, which is 100 ms a frame. The division is integer, so 15 fps gives
            // 66 ms.
            if (fps == 0) fps = 10;
            _msPerFrame = 1000 / fps;

            // A `.shp` wins. The `.smk` is only tried when no shape file exists. If neither
            // exists, every flag is replaced by Dead and the animation never joins the list.
            if (!LoadShape(list.SmkFolder))
            {
                if (!LoadSmacker(list.SmkFolder)) { Flags = Dead; }
            }
            _oldX = X; _oldY = Y;
            if (Flags != Dead) list.Add(this);
        }

        bool LoadShape(string folder)
        {
            string path = ResolveShape?.Invoke("shell/shapes/" + Name + ".shp") ?? Path.Combine(folder, Name + ".shp");
            if (!File.Exists(path)) return false;
            byte[] raw = File.ReadAllBytes(path);
            _frames = Shape.DecodeFrames(raw);
            FrameCount = _frames.Length;
            // The size is the largest frame's, read from the offset table.
            int maxW = -1, maxH = -1;
            for (int i = 0; i < FrameCount; i++)
            {
                // Frame i's offset sits at 8 + i*8. Each frame header holds the height at +0 and
                // the width at +2.
                int po = BitConverter.ToInt32(raw, 8 + i * 8);
                int fw = BitConverter.ToUInt16(raw, po + 2);
                int fh = BitConverter.ToUInt16(raw, po + 0);
                if (maxW < fw) maxW = fw;
                if (maxH < fh) maxH = fh;
            }
            // The stored values are one less than the size, so a widest value of 63 gives W = 64.
            // With no frames, W and H end up 0.
            W = maxW + 1;
            H = maxH + 1;
            if (Has(BottomCentre))
            {
                // X,Y were given as the bottom middle. For a 64x40 frame at (320,200), the
                // top-left becomes (288,160).
                X -= W / 2;
                Y -= H;
            }
            Frame = 0;
            _oldFrame = 0;
            _nextTime = 0;
            return true;
        }

        bool LoadSmacker(string folder)
        {
            string path = Path.Combine(folder, Name + ".smk");
            if (!File.Exists(path)) return false;
            _smkBytes = File.ReadAllBytes(path);
            _smk = new Smacker(_smkBytes);

            // Decode the whole soundtrack once, up front, into a clip.
            if (_smk.AudioRate[0] != 0 && _list.AudioHost != null)
            {
                // A second decoder walks every frame to collect the audio, so `_smk` itself stays
                // before its first frame.
                var probe = new Smacker(_smkBytes);
                while (probe.NextFrame()) { }
                if (probe.Audio.Count > 0 && probe.AudioHz > 0)
                {
                    float[] data = new float[probe.Audio.Count];
                    // 16-bit samples are scaled into -1..1, so -32768 becomes -1.
                    for (int i = 0; i < data.Length; i++) data[i] = probe.Audio[i] / 32768f;
                    int chans = probe.AudioChannels;
                    // The samples are interleaved, so the clip length is counted per channel: 2000
                    // stereo samples make 1000.
                    _audioClip = AudioClip.Create(Name, data.Length / chans, chans, probe.AudioHz, false);
                    _audioClip.SetData(data, 0);
                    _audio = _list.AudioHost.AddComponent<AudioSource>();
                    _audio.playOnAwake = false;
                    _audio.spatialBlend = 0;   // 2D -- this is not a world
                    _audio.clip = _audioClip;
                }
            }

            W = _smk.Width;
            H = _smk.Height;
            if (Has(BottomCentre))
            {
                X -= W / 2;
                Y -= H;
            }
            Flags |= IsSmacker;
            Frame = 0;
            FrameCount = _smk.FrameCount;
            _oldFrame = Frame;
            // Without Direct, frames go to a private buffer that is drawn on every update.
            if (!Has(Direct)) _buffer = new byte[W * H];
            return true;
        }

        void DoFrame()
        {
            if (_buffer != null)
            {
                Buffer.BlockCopy(_smk.Pixels, 0, _buffer, 0, _buffer.Length);
                return;
            }
            _surface.DrawBuffer(_smk.Pixels, X, Y, W, H, false);
        }

        void Goto(int n)
        {
            // The decoder only steps forward, so seeking rebuilds it and decodes from the start,
            // stopping early if the stream ends.
            _smk = new Smacker(_smkBytes);
            for (int i = 0; i < n; i++)
            {
                if (!_smk.NextFrame()) break;
            }
        }

        /// <summary>Restores what the animation covered when it moved, changed frame, is hidden or
        /// died. Returns true when the animation is dead and should leave the list.</summary>
        public bool PreUpdate()
        {
            if (Has(Dead) && !Has(Drawn))
            {
                ReleaseAudio(); // a track that dies by itself must not keep playing sound
                return true;
            }
            // First frame of a movie: decode it and start the sound.
            if (_smk != null && Frame == 0 && !Has(Stopped))
            {
                _smk.NextFrame();
                _audio?.Play();
                DoFrame();
                if (Has(Direct)) Flags |= Drawn;
                Frame = 1;
                _smkNextTime = _list.Now + _smk.MillisecondsPerFrame;
            }
            // A buffered movie is redrawn in place on every update, so a frame change alone does
            // not trigger a restore.
            if (_smk != null && !Has(Direct)) _oldFrame = Frame;
            if (X != _oldX || Y != _oldY || Frame != _oldFrame || (Flags & (Dead | Hidden)) != 0)
            {
                // The rectangle is restored at the old position, and only if the animation was
                // drawn there.
                if (Has(Drawn)) { _surface.Restore(_oldX, _oldY, W, H); Flags |= Redraw; }
                _oldX = X; _oldY = Y; _oldFrame = Frame;
                Flags &= ~Drawn;
                if (Has(Dead)) { ReleaseAudio(); return true; }
            }
            return false;
        }

        public void Update()
        {
            if (Has(Dead)) return;
            if (Has(FollowMouse)) { X = _list.MouseX; Y = _list.MouseY; }

            // A `.shp`.
            if (_smk == null)
            {
                if (_frames == null) return;
                if (!Has(Hidden))
                {
                    Flags |= Drawn;
                    _surface.DrawShape(_frames[Frame], X, Y, W, H, !Has(Redraw));
                    Flags &= ~Redraw;
                }
                if (!Has(Stopped))
                {
                    long now = _list.Now;
                    if (now >= _nextTime)
                    {
                        _nextTime = now + _msPerFrame;
                        Frame++;
                        // At the end the animation steps back to the last frame. Hold stops there
                        // and wins over Loop; Loop wraps to 0; otherwise the animation dies.
                        if (FrameCount <= Frame)
                        {
                            Frame--;
                            if (!Has(Hold))
                            {
                                if (Has(Loop)) Frame = 0;
                                else Flags |= Dead | Stopped;
                            }
                            else Flags |= Stopped;
                        }
                        Flags |= Redraw;
                    }
                }
                return;
            }

            // A buffered movie draws its last decoded frame on every update.
            if (_buffer != null && !Has(Hidden))
            {
                Flags |= Drawn;
                _surface.DrawBuffer(_buffer, X, Y, W, H, !Has(Redraw));
                Flags &= ~Redraw;
            }
            if (Has(Stopped) || _list.Now < _smkNextTime) return;

            _smkNextTime = _list.Now + _smk.MillisecondsPerFrame;
            Frame++;
            // Movie frames run 1..FrameCount, hence `<` here where shapes use `<=`.
            if (FrameCount < Frame)
            {
                Frame--;
                // GotoFirstAndStop takes precedence over Hold and Loop.
                if (Has(GotoFirstAndStop))
                {
                    // Back to the first frame, held.
                    Frame = 1;
                    Flags |= Stopped;
                    Goto(Frame);
                }
                else if (Has(Hold))
                {
                    // Hold = hold the last frame, not the first.
                    Flags |= Stopped;
                    return;
                }
                else if (!Has(Loop))
                {
                    Flags |= Dead | Stopped;
                    ReleaseAudio();
                    return;
                }
                else
                {
                    Frame = 1;
                    Goto(Frame);
                    _audio?.Play();
                }
            }
            else if (Frame != 1)
            {
                _smk.NextFrame();
            }
            DoFrame();
            Flags |= Redraw;
            if (Has(Direct)) Flags |= Drawn;
        }

        /// <summary>Shows a hidden, living animation and asks for a redraw.</summary>
        public void Show()
        {
            // A dead animation is never shown again.
            if (!Has(Dead) && Has(Hidden)) Flags = (Flags & ~Hidden) | Redraw;
        }
        public void Hide() => Flags |= Hidden;
        public void Kill()
        {
            Flags |= Dead;
            ReleaseAudio();
        }

        /// <summary>Freezes the animation. For a Smacker also pauses its audio, which otherwise keeps
        /// playing for as long as the source lives.</summary>
        public void Stop()
        {
            Flags |= Stopped;
            _audio?.Pause();
        }

        public void Run()
        {
            Flags &= ~Stopped;
            _audio?.UnPause();
        }

        void ReleaseAudio()
        {
            if (_audio != null)
            {
                _audio.Stop();
                UnityEngine.Object.Destroy(_audio);
                _audio = null;
            }
            // The AudioSource does not own the clip. Destroying the host GameObject would not
            // release it, so release it here as well.
            if (_audioClip != null)
            {
                UnityEngine.Object.Destroy(_audioClip);
                _audioClip = null;
            }
        }

        /// <summary>A frame at or past FrameCount falls back to 0; the next PreUpdate repaints.</summary>
        public void SetFrame(int f)
        {
            if (Has(Dead)) return;
            if (FrameCount <= f) f = 0;
            Frame = f;
            // -1 never equals a frame, so the next PreUpdate restores and repaints.
            _oldFrame = -1;
        }

        public void MoveTo(int x, int y)
        {
            if (Has(Dead)) return;
            if (Has(BottomCentre))
            {
                // The same bottom-centre offset as at load time, so callers always pass the anchor
                // point.
                x -= W / 2;
                y -= H;
            }
            X = x;
            Y = y;
        }

        /// <summary>True while neither stopped nor dead. Hide() does not affect it — hiding does not
        /// stop the animation, only what you see.</summary>
        public bool Running => !Has(Dead) && !Has(Stopped);

        public void Destroy()
        {
            ReleaseAudio();
            // Removes the animation from the list at once. Step runs Update over a copy, so a
            // removal from inside Update leaves that pass intact.
            _list.Remove(this);
        }

        /// <summary>Releases audio without destroying the animation (scene teardown).</summary>
        internal void Release() => ReleaseAudio();
    }
}
