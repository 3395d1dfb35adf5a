using MW2.Formats;

namespace MW2.Simulation
{
	/// <summary>
	/// Eased manual look: while one of the look keys (input block 118–121) is
	/// held it sets the input's float slot 84 (yaw) or 80 (pitch); once all
	/// are released both slots are reset to 0. Yaw and pitch ease towards
	/// those slots.
	/// </summary>
	public sealed class CockpitLook
	{
		readonly ApproachBlock _yaw = new(), _pitch = new();
		bool _glanceReleased;

		public float Yaw => _yaw.Current;
		public float Pitch => _pitch.Current;

		public void Enter(int now)
		{
			_yaw.Init(0, 0, 0.2, now);
			_pitch.Init(0, 0, 0.2, now);
		}

		public void Step(InputSystem input, int now)
		{
			bool down = input.Block[118] != 0, up = input.Block[119] != 0;
			bool cw = input.Block[120] != 0, ccw = input.Block[121] != 0;
			// Keys take priority in order: down, up, clockwise, anticlockwise. Only one slot is
			// written per step.
			if (down) input.SetFloat(84, -70);
			else if (up) input.SetFloat(84, 70);
			else if (cw) input.SetFloat(80, -50);
			else if (ccw) input.SetFloat(80, 40);
			else if (!_glanceReleased) { input.SetFloat(80, 0); input.SetFloat(84, 0); }
			_glanceReleased = !down && !up && !cw && !ccw;
			_yaw.Target = input.Float(84);
			_pitch.Target = input.Float(80);
			_yaw.Update(now);
			_pitch.Update(now);
		}
	}
}
