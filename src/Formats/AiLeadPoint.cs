using System;

namespace MW2.Formats;

/// <summary>The lead point -- the target's projected position at the time
/// a shot from self's position would arrive -- with its bearing and pitch,
/// using table-based heading and sine lookups.</summary>
public static class AiLeadPoint
{
public struct Vector
{
public float X, Y, Z;

public Vector(float x, float y, float z)
{
X = x;
Y = y;
Z = z;
}
}

/// <summary>
/// Both tables are built once when the type initializes.
/// </summary>
private static readonly float[] Atan = BuildTable(false);
private static readonly float[] Sin = BuildTable(true);

/// <summary>513 entries: sine of b steps of a quarter circle over 512,
/// or atan(b/512) in degrees; index 512 holds 1 or 45.</summary>
private static float[] BuildTable(bool sine)
{
float[] table = new float[513];
for (int b = 0; b < 512; ++b)
{
table[b] = (float)(sine
? Math.Sin(b * 0.003067961572265625)
: Math.Atan(b / 512.0) * 57.29577957855229);
}
table[512] = sine ? 1.0f : 45.0f;
return table;
}

/// <summary>Heading in degrees of (x, z): 0 along +Z, 90 along +X,
/// negative for negative x; 45 for a zero vector.</summary>
public static float Heading(float x, float z)
{
float ax = Math.Abs(x);
float az = Math.Abs(z);
if (ax < 1e-07f)
{
if (az < 1e-07f)
return 45.0f;
return z < 0.0f ? 180.0f : 0.0f;
}
if (az < 1e-07f)
return x < 0.0f ? -90.0f : 90.0f;

float angle;
if (Math.Abs((double)ax - az) < 1e-07f)
angle = 45.0f;
else if (ax < az)
angle = Atan[(int)((double)ax / az * 512.0 + 0.5)];
else
angle = 90.0f - Atan[(int)((double)az / ax * 512.0 + 0.5)];
if (z < 0.0f)
angle = 180.0f - angle;
return x < 0.0f ? -angle : angle;
}

/// <summary>Table sine of an angle in degrees.</summary>
private static float Sine(float angle)
{
if (Math.Abs(angle) < 1e-07f)
return 0.0f;
bool negative = angle < 0.0f;
angle = Math.Abs(angle) % 360.0f;
if (angle > 180.0f)
{
angle -= 180.0f;
negative = !negative;
}
double folded = angle > 90.0f ? 180.0 - angle : angle;
// There are 512 entries per 90 degrees, about 5.6889 per degree, so 45 degrees reads index 256.
float value = Sin[(int)(folded * 5.688889026641846 + 0.5)];
return negative ? -value : value;
}

/// <summary>Splits a delta into yaw, horizontal length, pitch and
/// distance.</summary>
public static void Spherical(Vector delta, out float yaw, out float distance, out float flat, out float pitch)
{
yaw = Heading(delta.X, delta.Z);
// Dividing by the larger horizontal component keeps the divisor away from zero. Sine(yaw + 90)
// acts as the cosine.
bool useX = Math.Abs(delta.X) > Math.Abs(delta.Z);
float s = Sine(useX ? yaw : yaw + 90.0f);
flat = Math.Abs(s) < 1e-07f ? 0.0f : (useX ? delta.X : delta.Z) / s;
pitch = Heading(delta.Y, flat);
s = Sine(pitch + 90.0f);
// A near-zero cosine gives distance 0.
distance = Math.Abs(s) < 1e-07f ? 0.0f : flat / s;
}

/// <summary>Projects a moving target to the shot's arrival time. Returns
/// false for a still target, or when the flight time is zero, beyond the
/// weapon's lifetime or not beyond one frame; otherwise sets the lead
/// point, its bearing relative to heading (within +-180) and its
/// pitch.</summary>
public static bool Predict(Vector self, Vector target, Vector velocity, float cachedDistance, float weaponSpeed,
int lifetime, int frameTicks, float heading, ref Vector point, ref float bearing, ref float pitch)
{
if (Math.Abs(velocity.X) < 1e-07f && Math.Abs(velocity.Y) < 1e-07f && Math.Abs(velocity.Z) < 1e-07f)
return false;
float dx = target.X - self.X;
float dy = target.Y - self.Y;
float dz = target.Z - self.Z;
float closing = (float)((double)dx * velocity.X + (double)dy * velocity.Y + (double)dz * velocity.Z);
float speed = (float)Math.Sqrt((double)velocity.X * velocity.X + (double)velocity.Y * velocity.Y
+ (double)velocity.Z * velocity.Z);
// A negative or -0.0 closing value flips the sign of speed before the time division.
if (BitConverter.SingleToInt32Bits(closing) < 0)
speed = -speed;
// For example, distance 1000, weapon speed 50 and speed 10 give 25 ticks. An exact speed match
// fixes the time at 2.
float time = Math.Abs(speed) == weaponSpeed ? 2.0f : (float)(cachedDistance / ((double)weaponSpeed - speed));
// !(time <= lifetime) also rejects NaN.
if (time == 0.0f || !(time <= lifetime) || !(frameTicks < time))
return false;
// The cast truncates toward zero, so the projection uses whole ticks.
int ticks = (int)time;
point = new Vector(
(float)((double)velocity.X * ticks + target.X),
(float)((double)velocity.Y * ticks + target.Y),
(float)((double)velocity.Z * ticks + target.Z));
Spherical(new Vector(point.X - self.X, point.Y - self.Y, point.Z - self.Z),
out float yaw, out _, out _, out pitch);
// The wrap runs once. Yaw 170 with heading -170 gives 340, which becomes -20.
bearing = yaw - heading;
if (bearing > 180.0f)
bearing -= 360.0f;
else if (bearing < -180.0f)
bearing += 360.0f;
return true;
}
}
