using System;

namespace MW2.Formats
{
    /// <summary>Per-tick palette crossfade. Each Fade call eases the current interpolated
    ///  palette toward the mode's palette, re-basing mid-flight when retargeted, and can
    ///  ease back to the mode it started from afterwards.</summary>
    public sealed class PaletteFade
    {
        public const int Count = 256;
        public int Mode = 16;             // palette currently shown
        public int FromMode = -1;         // palette a multi-phase fade started from
        public int Pending;               // mode committed when the current phase lands
        public int Group;                 // base mode for FadeOffset
        public int Target = 16;           // palette restored once a fade is done
        public int TicksPerFrame = 6;
        public int Remaining;
        public int BackSteps;             // steps of the return phase, 0 for none
        public bool Done;                 // final phase landed
        public bool Changed;              // Display was rewritten
        public readonly byte[] Display = new byte[768];

        /// <summary>Current interpolated palette (768 bytes), or null while nothing is fading.</summary>
        private byte[] _cur;
        private sbyte[] _delta;
        private short[] _acc;
        private int _steps;
        private int _step;

        /// <summary>Supplied by the owner; returns the 768-byte palette for a mode, or null.</summary>
        public Func<int, byte[]> Palettes;

        public bool Running => _cur != null;

        /// <summary>Shows mode 16 at once and clears any running fade.</summary>
        public void Begin()
        {
            byte[] black = Palettes?.Invoke(0x10);
            if (black != null) Show(black);
            Mode = 0x10;
            Target = 0x10;
            _cur = null;
            // Clearing Remaining makes the next Fade start from Mode's palette instead of the
            // discarded interpolation.
            Remaining = 0;
            Done = false;
        }

        private void Show(byte[] palette)
        {
            Buffer.BlockCopy(palette, 0, Display, 0, 768);
            Changed = true;
        }

        /// <summary>Jumps straight to a mode's palette without fading.</summary>
        public void Set(int mode)
        {
            byte[] palette = Palettes?.Invoke(mode);
            if (palette != null) Show(palette);
        }

        /// <summary>Fades to a mode and makes it the group and the target.</summary>
        public void FadeGroup(int mode, int ticks)
        {
            Fade(mode, ticks, 0);
            Group = mode;
            Target = mode;
        }

        /// <summary>Fades to a mode relative to Group.</summary>
        public void FadeOffset(int offset, int ticks, int flag)
        {
            Fade(Group + offset, ticks, flag);
        }

        public bool Fade(int mode, int ticks, int flag)
        {
            byte[] from = null;
            int fromMode = -1;
            // A flag-0 fade issued mid-flight continues from the interpolated palette. A non-zero
            // flag mid-flight finds no source, returns false and leaves the running fade
            // untouched.
            if (Remaining >= 1 && flag == 0) from = _cur;
            else if (Remaining < 1)
            {
                fromMode = Mode;
                byte[] current = Palettes?.Invoke(Mode);
                if (current != null) from = (byte[])current.Clone();
            }
            if (from == null) return false;
            byte[] to = Palettes?.Invoke(mode);
            if (to == null) return false;
            Pending = mode;
            FromMode = fromMode;

            // flag 1 halves the interval and fades back afterwards; flag 2 lands on the
            // target in a single step and then fades back.
            int totalSteps;
            if (TicksPerFrame == 0) totalSteps = 20;
            else {
                if (flag == 1) ticks >>= 1;
                int q = TicksPerFrame < 1 ? 10 : (int)(((long)ticks << 16) / TicksPerFrame);
                // Steps are ticks divided by TicksPerFrame, rounded down, with a minimum of 1. 30
                // ticks at 6 per frame give 5 steps, and 4 ticks give 1.
                totalSteps = q < 65536 ? 1 : q >> 16;
            }

            Remaining = flag == 2 ? 1 : totalSteps;
            // Every retarget sets BackSteps again, so a return phase still pending is dropped
            // unless the new call asks for one.
            BackSteps = flag == 1 || flag == 2 ? totalSteps : 0;

            // Per-component deltas; StepBlock spreads them over the steps with a remainder accumulator.
            var cur = new byte[768]; var delta = new sbyte[768];
            Buffer.BlockCopy(from, 0, cur, 0, 768);
            for (int i = 0; i < 768; i++) delta[i] = (sbyte)(to[i] - from[i]);
            _cur = cur; _delta = delta; _acc = new short[768]; _steps = Remaining; _step = 0;
            return true;
        }

        /// <summary>Advance the current phase one step and show the result.</summary>
        private void StepBlock()
        {
            if (_cur == null || _step >= _steps) return;
            for (int i = 0; i < 768; i++)
            {
                // The remainder carries into the next step, so after exactly _steps steps the
                // added parts sum to the delta and the palette lands on the target. Delta 10 over
                // 3 steps adds 3, 3 and 4.
                int acc = _acc[i] + _delta[i];
                _cur[i] = (byte)(_cur[i] + acc / _steps);
                _acc[i] = (short)(acc % _steps);
            }
            Show(_cur);
            _step++;
            if (_step >= _steps) { _cur = null; _delta = null; _acc = null; }
        }

        /// <summary>Per-tick update.</summary>
        public void Frame()
        {
            if (Remaining != 0)
            {
                StepBlock();
                Remaining--;
                if (Remaining == 0)
                {
                    Mode = Pending;
                    if (BackSteps == 0) Done = true;
                    else Fade(FromMode, BackSteps * TicksPerFrame, 0);
                }
            }
            // This runs in the same call that set Done, so Target's palette replaces the faded one
            // at once. FadeOffset leaves Target unchanged, so its fade is followed by Target's
            // palette.
            if (Done && Remaining < 1)
            {
                Done = false;
                Set(Target);
                Mode = Target;
            }
        }
    }
}
