namespace MW2.Simulation
{
	/// <summary>
	/// Locating and sizing the structural damage of a mech collision.
	/// </summary>
	public static class CollisionDamage
	{
		/// <summary>At or below this speed a collision does no damage.</summary>
		public const float NoDamageSpeed = 2f;

		/// <summary>Structural damage: (speed − 2) × 3 / 148 above
		/// NoDamageSpeed, otherwise 0.</summary>
		public static float Amount(float speed)
			=> speed > NoDamageSpeed ? (speed - NoDamageSpeed) / 148f * 3f : 0f;

		/// <summary>
		/// Location2 is set only for an upward hit and is 0 otherwise.
		/// </summary>
		public struct Hit { public int Location, Location2; public float Damage; }

		/// <param name="damage">Total structural damage amount.</param>
		/// <param name="normalY">Collision normal's world Y component.</param>
		/// <param name="bearing">Compass bearing hull-centre → point of contact.</param>
		/// <param name="heading">Hit mech's body heading.</param>
		/// <param name="torso">Its torso-twist angle.</param>
		/// <param name="tons">Hit mech's tonnage.</param>
		/// <param name="otherTons">Other party's tonnage; negative = none.</param>
		public static Hit Locate(float damage, float normalY, float bearing, float heading,
			float torso, int tons, int otherTons)
		{
			// Steep downward normal: location 1, scaled by the tonnage ratio but
			// never below the base amount.
			if (normalY < -0.866f)
			{
				float d = damage;
				if (otherTons >= 0)
				{
					// A tonnage below 1 counts as 1, which avoids a division by zero. For example,
					// damage 1, otherTons 50 and tons 25 give 4.
					float mass = tons < 1 ? 1f : tons;
					d = damage * 2f * otherTons / mass;
					if (d < damage) d = damage;
				}
				return new Hit { Location = 1, Damage = d };
			}
			// Steep upward normal: locations 7 and 8, half each.
			if (normalY > 0.7071f)
				return new Hit { Location = 7, Location2 = 8, Damage = damage / 2f };

			// This is the contact angle relative to where the torso faces.
			float r = bearing - heading - torso;
			// A single wrap expects the difference to lie within −540..540. For example, bearing
			// 10 with heading 350 gives −340, which wraps to 20: right side, location 2.
			if (r < -180) r += 360; else if (r > 180) r -= 360;
			// An angle of exactly 0 counts as left (location 4). −45 and −135 give 6, and 45 and
			// 135 give 5.
			if (r <= 0)
			{
				// Left side: location 6 between -135 and -45, else 4.
				return r > -45 || r < -135
					? new Hit { Location = 4, Damage = damage }
					: new Hit { Location = 6, Damage = damage };
			}
			// Right side: location 5 between 45 and 135, else 2.
			return r < 45 || r > 135
				? new Hit { Location = 2, Damage = damage }
				: new Hit { Location = 5, Damage = damage };
		}
	}
}
