using System;
using UnityEngine;
using MW2.Formats;

namespace MW2.Shell
{
    // One FLIC intro movie. It owns its decoder and plays at its own rate. The audio is
    // decoded once into an AudioClip and played from the start.
    public sealed class ShellFlic
    {
        private readonly Smacker     _smk;
        private readonly AudioSource _audio;
        private readonly AudioClip   _clip;

        public readonly uint Msg;
        public readonly uint WParam;
        public bool Finished;

        private double _next;
        private int    _shown;

        public int Width  => _smk.Width;
        public int Height => _smk.Height;

        public ShellFlic(Mw2Shell shell, byte[] data, uint msg, uint wParam)
        {
            _smk   = new Smacker(data);
            Msg    = msg;
            WParam = wParam;
            _next  = shell.Now;

            if (_smk.AudioRate[0] != 0)
            {
                // Drain a second decoder to pull every frame's audio out in order.
                var drain = new Smacker(data);
                while (drain.NextFrame()) {}
                if (drain.Audio.Count > 0)
                {
                    var f = new float[drain.Audio.Count];
                    for (int i = 0; i < f.Length; i++)
                    {
                        // Signed 16-bit to -1..1: -32768 maps to -1, 16384 to 0.5.
                        f[i] = drain.Audio[i] / 32768f;
                    }

                    // Length is in samples per channel: 88200 interleaved stereo samples give
                    // 44100.
                    _clip = AudioClip.Create("flic", f.Length / drain.AudioChannels,
                                             drain.AudioChannels, drain.AudioHz, false);
                    _clip.SetData(f, 0);

                    _audio = shell.gameObject.AddComponent<AudioSource>();
                    _audio.clip = _clip;
                    _audio.Play();
                }
            }
        }

        // Decodes the next frame once its time has come, and finishes after the last one.
        public void Step(Mw2Shell shell)
        {
            if (Finished || shell.Now < _next)
            {
                return;
            }

            // Advances from the previous due time, not from Now, so a late call doesn't shift the
            // schedule; a caller that fell behind gets one frame per call until it catches up.
            _next += _smk.MillisecondsPerFrame;
            if (!_smk.NextFrame())
            {
                Finished = true;
                return;
            }

            var s = shell.Surface;
            // 256 colours times three components.
            for (int i = 0; i < 768; i++)
            {
                byte p = (byte)(_smk.Palette[i] >> 2);     // 8-bit palette down to the surface's 6-bit values
                if (s.Palette6[i] != p)
                {
                    s.Palette6[i]  = p;
                    s.PaletteDirty = true;
                }
            }
            s.DrawBuffer(_smk.Pixels, 0, 0, _smk.Width, _smk.Height, false);

            // Ends after FrameCount frames even if the decoder would go on.
            if (++_shown >= _smk.FrameCount)
            {
                Finished = true;
            }
        }

        public void Stop()
        {
            if (_audio != null) { _audio.Stop(); UnityEngine.Object.Destroy(_audio); }
            if (_clip  != null) UnityEngine.Object.Destroy(_clip);
        }
    }
}
