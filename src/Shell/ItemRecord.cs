/*
 * Wraps a 26-byte item record as properties over fixed offsets: six integer fields through the
 * base accessors and a one-byte Kind at offset 8; no property reads byte 9, and Field16 ends
 * exactly at Size.
 */
using System;
namespace MW2.Shell
{
    public sealed class ItemRecord : ShellRecord
    {
        public const int Size = 26;
        public ItemRecord() : base(Size) { }
        public ItemRecord(byte[] data) : base(data) { }
        public int Index { get => I32(0); set => SetI32(0, value); }
        public int Price { get => I32(4); set => SetI32(4, value); }
        public int Kind { get => Data[8]; set => Data[8] = (byte)value; }
        public int FieldA { get => I32(10); set => SetI32(10, value); }
        public int FieldE { get => I32(14); set => SetI32(14, value); }
        public int Field12 { get => I32(18); set => SetI32(18, value); }
        public int Field16 { get => I32(22); set => SetI32(22, value); }
    }
}
