using UnityEngine;
namespace MW2 {
	/// Pause state machine: tracks the pause and main-menu state, switches the audio and
	/// menu input with it, and publishes Time.timeScale.
	public static class Mw2Pause {
		public static bool MainMenuOpen;
		public static bool Paused { get; private set; }
		public static bool PauseMode { get; private set; }
		public static void RequestPause() { Paused = true; }
		/// <summary>
		/// Puts every flag back to the unpaused state and restores normal time.
		/// </summary>
		public static void ResetForMissionExit()
		{
			MainMenuOpen = false;
			PauseMode = false;
			Paused = false;
			Mw2Input.WindowTakesArrows = false;
			Mw2Input.WindowOpen = false;
			Mw2Input.MenuMode = false;
			Time.timeScale = 1f;
		}
		/// Advances the mode machine and publishes Time.timeScale; returns true when the
		/// key resumes the game from pause.
		public static bool Update(bool keyCode)
		{
			var resumed = false;
			var audio = Mw2Audio.Instance;
			if (Paused)
			{
				// A pause requested this frame cannot be resumed by the same key: PauseMode only
				// turns on further down.
				if (PauseMode && keyCode)
				{
					Paused = false;
					resumed = true;
					if (audio != null) audio.ResumeFromPause();
					if (audio != null && Camera.main != null) audio.Play(349, Camera.main.transform.position);
				}
				else if (MainMenuOpen)
					Paused = false; // leave *before the mode is decided* this frame
			}
			// PauseMode follows Paused or MainMenuOpen. Audio and menu input switch once per
			// transition, not every frame.
			if (!Paused && !MainMenuOpen)
			{
				if (PauseMode) { PauseMode = false; if (audio != null) audio.ResumeFromPause(); Mw2Input.MenuMode = false; }
			}
			else if (!PauseMode) { PauseMode = true; if (audio != null) audio.PauseForGame(); Mw2Input.MenuMode = true; }
			// An open window stops time without entering PauseMode.
			Time.timeScale = Paused || Mw2Input.WindowOpen ? 0f : 1f; // pause or an open window stops game time
			return resumed;
		}
	}
}
