/*
 * Wraps an 8286-byte record whose only exposed field is a 32-byte name at offset 0.
 */
namespace MW2.Shell
{
    public sealed class TechRecord : ShellRecord
    {
        public const int Size = 8286;
        public TechRecord() : base(Size) { }
        public TechRecord(byte[] data) : base(data) { }
        public string Name => Str(0, 32);
    }
}
