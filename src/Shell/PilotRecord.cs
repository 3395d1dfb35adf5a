/*
 * Exposes a few fields of an 8294-byte pilot record: a 32-byte name, a linked mech id, the pilot
 * id and a player flag in byte 8292.
 */
namespace MW2.Shell
{
    public sealed class PilotRecord : ShellRecord
    {
        public const int Size = 8294;
        public PilotRecord() : base(Size) { }
        public PilotRecord(byte[] data) : base(data) { }
        public string Name => Str(0, 32);
        public int MechId { get => I32(32); set => SetI32(32, value); }
        public int Id { get => I32(36); set => SetI32(36, value); }
        public bool Player => Data[8292] != 0;
    }
}
