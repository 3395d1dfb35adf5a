namespace MW2.Shell
{
/// <summary>Weapon group numbers in the mech record: bits 8-10 of the
/// dword at 0x2f4 + slot * 8, the second dword of the
/// slot's weapon entry (0x2f0 + slot * 8).</summary>
public static class WeaponGroups
{
public static int Group(MechRecord m, int slot) { return (m.I32(0x2f4 + slot * 8) & 0x700) >> 8; }
/// <summary>
/// The group is written at bit 8 and the other bits of the dword are kept.
/// </summary>
private static void Set(MechRecord m, int slot, int group) { m.SetI32(0x2f4 + slot * 8, m.I32(0x2f4 + slot * 8) & ~0xF00 | group << 8); }

/// <summary>Resets a slot whose group is above 4 to group 0.</summary>
public static void Clamp(MechRecord m, int slot) { if (Group(m, slot) > 4) Set(m, slot, 0); }

/// <summary>Advances 0,1,2,3,4,0 and returns the new index.</summary>
public static int Next(MechRecord m, int slot)
{
int g = Group(m, slot) + 1;
if (g > 4) g = 0;
Set(m, slot, g);
return g;
}

/// <summary>
/// Slots 0 through 13 are reset.
/// </summary>
public static void Clear(MechRecord m) { for (int i = 0; i < 14; i++) Set(m, i, 0); }
}
}
