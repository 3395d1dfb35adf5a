using MW2.Formats;

namespace MW2.Shell
{
    // The shell's rand/srand: a linear congruential generator with the C runtime's constants,
    // so a mission seed always yields the same mission.
    public sealed class ShellRandom
    {
        public uint State = 1;

        public int Rand()
        {
            State = State * 214013 + 2531011;
            // Bits 16 to 30 of the new state, so the result is always 0 to 32767.
            return (int)(State >> 16) & 0x7FFF;
        }

        public void Srand(uint seed)
        {
            State = seed;
        }
    }
}
