using System;

namespace MW2.Formats;

/// <summary>Fire-line geometry for the AI: the converged fire direction,
/// the pitch window, the aim-in-front test and the eye angles.</summary>
public static class AiFireGeometry
{
/// <summary>The point distance units along the aim line from the eye,
/// less the muzzle, normalized only when its length exceeds 1e-7.</summary>
public static AiLeadPoint.Vector ConvergedDirection(
AiLeadPoint.Vector eye, AiLeadPoint.Vector aim,
AiLeadPoint.Vector muzzle, int distance)
{
float nx = (float)((double)aim.X * distance + eye.X) - muzzle.X;
float ny = (float)((double)aim.Y * distance + eye.Y) - muzzle.Y;
float nz = (float)((double)aim.Z * distance + eye.Z) - muzzle.Z;
double length = MechSphereContact.Length(nx, ny, nz);
// At or below 1e-7 the near-zero vector is returned unnormalized.
if (length > 1e-07f)
{
float view = (float)length;
nx /= view;
ny /= view;
nz /= view;
}

return new AiLeadPoint.Vector(nx, ny, nz);
}

/// <summary>The summed pitch, modulo 360, must lie strictly within
/// (-10, 10) degrees.</summary>
public static bool FirePitchAllowed(float bodyPitch, float weaponPitch, float targetPitch)
{
// C# % keeps the dividend's sign, so -355 stays -355 and fails, while 365 becomes 5 and passes.
float offset = (float)(((double)bodyPitch + weaponPitch + targetPitch) % 360.0);
return offset < 10.0f && offset > -10.0f;
}

/// <summary>True when heading plus twist is within 90 degrees of the
/// target's bearing, or when the check is off.</summary>
public static bool AimInFront(
float heading, float twist, float targetBearing, bool checkAngle = true)
{
// Error in [270, 360) means within 90 degrees on the other side. Adding 360 keeps the operand
// non-negative down to -360.
float error = (float)(((double)heading + twist - targetBearing + 360.0) % 360.0);
return !checkAngle || error >= 270.0f || error <= 90.0f;
}

/// <summary>Pitch and yaw, in degrees, of a forward vector. A steep
/// vector with almost no horizontal extent gets pitch 0 and yaw -90 or
/// 90 by the sign of Y.</summary>
public static void EyeAngles(
AiLeadPoint.Vector forward, out float pitch, out float yaw)
{
// A steep vector with |Y| > 0.1 takes its pitch from the horizontal length; a shallower one uses
// asin of Y.
if (forward.Y > 0.1 || forward.Y < -0.1)
{
double flat = Math.Sqrt(
(double)forward.X * forward.X + (double)forward.Z * forward.Z);
float flatF = (float)flat;
if (flat <= 0.003725290298462)
{
pitch = 0.0f;
// This tests the sign bit, so -0.0 counts as negative.
yaw = BitConverter.SingleToInt32Bits(forward.Y) < 0
? 90.0f : -90.0f;
return;
}

pitch = (float)(Math.Acos((double)flatF) * (180.0 / Math.PI));
if (BitConverter.SingleToInt32Bits(forward.Y) < 0)
pitch = -pitch;
}
else
{
pitch = (float)(-Math.Asin(forward.Y) * (180.0 / Math.PI));
}

yaw = AiLeadPoint.Heading(forward.X, forward.Z);
}

/// <summary>The world fire direction for an eye yaw and a pitch: the
/// weapon pitch alone, or added to the eye pitch while falling.</summary>
public static AiLeadPoint.Vector Direction(
float eyePitch, float eyeYaw, float weaponPitch, bool falling)
{
// With Y = -sin(pitch), positive pitch points toward -Y. Yaw 0 points along +Z and 90 along +X,
// matching Heading.
double pitch = ((falling ? eyePitch + weaponPitch : weaponPitch)
* (Math.PI / 180.0));
double yaw = eyeYaw * (Math.PI / 180.0);
return new AiLeadPoint.Vector(
(float)(Math.Cos(pitch) * Math.Sin(yaw)),
(float)(-Math.Sin(pitch)),
(float)(Math.Cos(pitch) * Math.Cos(yaw)));
}
}
