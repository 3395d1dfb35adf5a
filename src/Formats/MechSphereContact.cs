using System;

namespace MW2.Formats
{
    /// <summary>
    /// Mech model-sphere proximity: an approximate length, the overlap test, and pushing the body out to
    /// touching distance with a speed of half the approximate relative speed, at least 1.
    /// </summary>
    public static class MechSphereContact
    {
        public enum Result { Miss, Contact, DeadImpact }

        public struct Body
        {
            public float X, Y, Z, Radius;
            public float Vx, Vy, Vz;
        }

        public static bool Eligible(int mechFlags, int gpFlags) =>
            (mechFlags & 0x100) == 0 && (gpFlags & 0x4000) == 0;

        public static double Length(float x, float y, float z)
        {
            var ax = Math.Abs(x); var az = Math.Abs(z); var ay = Math.Abs(y);
            if (ax < az) { var t = ax; ax = az; az = t; }
            if (ax < ay) { var t = ax; ax = ay; ay = t; }
            // This is the largest component plus a quarter of the other two; (3, 4, 0) gives 4.75
            // against a true 5.
            return (ax * 4.0 + az + ay) / 4.0;
        }

        /// <param name="cached">treat the bodies as touching even when they are apart</param>
        /// <param name="otherDead">report a dead impact without moving the body</param>
        public static Result Resolve(ref Body self, Body other, bool cached, bool otherDead)
        {
            var x = self.X - other.X; var y = self.Y - other.Y; var z = self.Z - other.Z;
            var line = Length(x, y, z); var combined = self.Radius + other.Radius;
            // An approximate distance equal to the combined radius counts as a miss.
            if (!cached && line >= combined) { return Result.Miss; }
            if (otherDead) { return Result.DeadImpact; }

            // Dividing by the approximate length gives a push direction that is not exactly unit
            // length: (3, 4, 0) / 4.75 has length ≈ 1.05.
            var distance = (float)line;
            float nx = 0f, ny = 0f, nz = 1f;
            // Coincident centres push along +Z.
            if (distance > 0.0000001f) { nx = x / distance; ny = y / distance; nz = z / distance; }
            self.X = nx * combined + other.X;
            self.Y = ny * combined + other.Y;
            self.Z = nz * combined + other.Z;

            var relative = Length(self.Vx - other.Vx, self.Vy - other.Vy, self.Vz - other.Vz) / 2.0;
            // Velocity is replaced along the push direction; an approximate relative speed of 6
            // gives 3, and anything under 2 gives 1.
            var speed = relative < 1.0 ? 1.0f : (float)relative;
            self.Vx = nx * speed; self.Vy = ny * speed; self.Vz = nz * speed;
            return Result.Contact;
        }
    }
}
