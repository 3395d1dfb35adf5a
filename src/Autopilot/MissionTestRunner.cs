/*
 * Runs automated mission attempts in either a batch role or a child role. Bootstrap reads launch
 * flags: three of them hand off to separate check components, while --mw2-tests or --mw2-child
 * create a persistent runner whose parsed plan decides the role; StartInteractive instead builds a
 * batch plan from the loaded mission. In the batch role, Batch writes the series plan, then
 * launches one child Player process per mission attempt and gathers each child's result.json into
 * runs.jsonl and summary.json. In the child role, Child loads one mission, drives the autopilot
 * until RunOutcome reports an ending, writes result.json and quits with an exit code the parent
 * checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MW2.Formats;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MW2.Autopilot
{
	// Parent and child both run the standalone Player.
	public sealed class MissionTestRunner : MonoBehaviour
	{
		/// <summary>
		/// Set for the three check modes and for child plans; ClockDelta and WriteError branch on
		/// it.
		/// </summary>
		public static bool IsTestChild { get; private set; }
		/// <summary>
		/// Children use scaled deltaTime, which follows the fixed 60-per-second capture step set in
		/// Child; other runs use real elapsed time.
		/// </summary>
		public static float ClockDelta => IsTestChild ? Time.deltaTime : Time.unscaledDeltaTime;
		/// <summary>
		/// While this is set, StartInteractive does nothing; OnDestroy clears it only if it still
		/// points at this runner.
		/// </summary>
		static MissionTestRunner s_instance;
		MissionTestPlan _plan;
		string _status = "";
		/// <summary>
		/// Filled by LoadingLog during mission loading and capped at 100 entries.
		/// </summary>
		readonly List<string> _startupErrors = new List<string>();
		/// <summary>
		/// The currently running child; it is disposed after each attempt, or killed and disposed
		/// in OnDestroy.
		/// </summary>
		System.Diagnostics.Process _process;
		/// <summary>
		/// Set to null after a successful Finish, so OnDestroy disposes only telemetry that was
		/// never finished.
		/// </summary>
		MissionTelemetry _telemetry;

		/// <summary>
		/// Returns true for any test launch and false for a normal one. The first matching flag
		/// wins. Even when setup throws, it still returns true after requesting quit with code 2.
		/// </summary>
		public static bool Bootstrap()
		{
			var args = Environment.GetCommandLineArgs();
			if (args.Contains("--mw2-mute"))
			{
				// Audio is a device sink; the serialized sound options remain whatever the player configured.
				AudioListener.volume = 0f;
				Debug.Log("MW2: launch audio muted; saved sound options unchanged");
			}
			if (args.Contains("--mw2-career-playthrough"))
			{
				IsTestChild = true;
				var checks = new GameObject("Career playthrough checks").AddComponent<CareerPlaythroughChecks>();
				checks.Plan = MissionTestPlan.Parse(args);
				return true;
			}
			if (args.Contains("--mw2-mission-checks"))
			{
				IsTestChild = true;
				var checks = new GameObject("Mission behavior checks").AddComponent<MissionBehaviorChecks>();
				checks.Plan = MissionTestPlan.Parse(args);
				return true;
			}
			if (args.Contains("--mw2-selftest"))
			{
				IsTestChild = true;
				var checks = new GameObject("Autopilot integration checks").AddComponent<AutopilotRuntimeChecks>();
				checks.Plan = MissionTestPlan.Parse(args);
				return true;
			}
			if (!args.Contains("--mw2-tests") && !args.Contains("--mw2-child"))
				return false;
			try
			{
				var runner = new GameObject("Mission test runner").AddComponent<MissionTestRunner>();
				DontDestroyOnLoad(runner.gameObject);
				runner._plan = MissionTestPlan.Parse(args);
				s_instance = runner;
				// The role comes from the parsed plan's child field, not directly from which flag
				// was present.
				IsTestChild = runner._plan.child;
				// Lets the parent keep polling its children while the window is unfocused.
				Application.runInBackground = true;
			}
			catch (Exception e)
			{
				Debug.LogError("MW2 test startup: " + e);
				Application.Quit(2);
			}
			return true;
		}

		/// <summary>
		/// Needs MissionId and PlayerModel to be set; otherwise it logs an error and starts
		/// nothing. The plan runs ten headless attempts into a timestamped folder under
		/// persistentDataPath.
		/// </summary>
		public static void StartInteractive(Mw2MissionDirector director)
		{
			if (s_instance != null) return;
			if (string.IsNullOrEmpty(director.MissionId) || string.IsNullOrEmpty(director.PlayerModel))
			{
				Debug.LogError("Reload the mission to populate mission/MEK metadata before running tests");
				return;
			}
			var gameObject = new GameObject("Mission test series");
			var runner = gameObject.AddComponent<MissionTestRunner>();
			runner._plan = new MissionTestPlan
			{
				gameFolder = director.GameFolder,
				missions = director.MissionId,
				mech = director.PlayerModel,
				mek = director.PlayerMek,
				attempts = 10,
				headless = true,
				output = Path.Combine(Application.persistentDataPath, "MissionTests", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"))
			};
			// Preserve the exact armament of the interactive player by passing a copy of its serialized MEK.
			runner._plan.Validate();
			Directory.CreateDirectory(runner._plan.output);
			// The MEK copy is written only when the player's combat component has bytes; children
			// receive its path through --mek-file.
			if (director.Player != null && director.Player.TryGetComponent<Mw2MechCombat>(out var combat) && combat.MekBytes != null)
			{
				runner._plan.mekFile = Path.Combine(runner._plan.output, "player-loadout.mek");
				File.WriteAllBytes(runner._plan.mekFile, combat.MekBytes);
			}
			s_instance = runner;
			DontDestroyOnLoad(gameObject);
		}

		/// <summary>
		/// _plan stays null if MissionTestPlan.Parse threw in Bootstrap, and in that case nothing
		/// runs.
		/// </summary>
		IEnumerator Start()
		{
			if (_plan == null) yield break;
			if (_plan.child) yield return Child();
			else yield return Batch();
		}

		IEnumerator Child()
		{
			// Captures errors that loading code only logs without throwing, so a load that logs an
			// error still fails as LoadError.
			Application.logMessageReceived += LoadingLog;
			Mw2MissionDirector director = null;
			MechAutopilot pilot = null;
			Mission mission = null;
			Exception failure = null;
			try
			{
				Directory.CreateDirectory(_plan.output);
				// An existing result.json means this folder was already used, and refusing it
				// keeps one report per attempt.
				if (File.Exists(Path.Combine(_plan.output, "result.json")))
					throw new IOException("Attempt already exists; choose a new output directory");
				Time.timeScale = 1f;
				// Each rendered frame advances game time by 1/60 s, so mission time depends on
				// frame count rather than wall-clock speed.
				Time.captureFramerate = 60;
				DifficultyConfig.UserFolder = Application.persistentDataPath;
				Mw2Input.GameFolder = _plan.gameFolder;
				var difficulty = Mw2Options.GameOptions;
				// Fair mode only checks the saved Combat Variables and throws if they don't match;
				// it never changes them.
				if (_plan.mode == "Fair" && (difficulty.Invulnerable || difficulty.UnlimitedAmmo || !difficulty.PlayerHeat))
					throw new InvalidOperationException("Fair mode requires invulnerability OFF, unlimited ammo OFF and player heat ON in Combat Variables. Configuration was not changed.");
				if (_plan.mode == "Validation" && _plan.invulnerable)
				{
					difficulty.Bytes[1] = 1;
				}
				if (Camera.main == null)
				{
					var obj = new GameObject("Test main camera") { tag = "MainCamera" };
					obj.AddComponent<Camera>().farClipPlane = 8000f;
				}
				UnityEngine.Random.InitState(_plan.seed);
				// The archive is disposed when the try block ends, after the mission and scene
				// have been built from it.
				using var prj = new PrjArchive(Path.Combine(_plan.gameFolder, "MW2.PRJ"));
				var mapName = MissionCatalog.Prefix(_plan.missions);
				if (!prj.TryFind("BWD", mapName + "SCN1", out _))
					throw new InvalidOperationException("Missing original mission " + mapName);
				mission = Mission.Load(prj, mapName);
				var mek = string.IsNullOrEmpty(_plan.mekFile) ? null : File.ReadAllBytes(_plan.mekFile);
				var root = Mw2MissionBuilder.Build(prj, _plan.gameFolder, mapName, _plan.mech, 1, _plan.mek, null, mek, null);
				if (root == null || !root.TryGetComponent(out director) || director.Player == null)
					throw new InvalidOperationException("Mission builder did not create a player/director");
				pilot = director.Player.GetComponent<MechAutopilot>();
				if (pilot == null)
					throw new InvalidOperationException("Missing player test pilot");
			}
			catch (Exception e) { failure = e; }
			// Lets the built objects run two frames, so errors they log reach _startupErrors
			// before the check below.
			yield return null; yield return null;
			if (failure != null || _startupErrors.Count > 0)
			{
				WriteError(_plan.output, _plan, "LoadError", failure != null ? failure.ToString() : string.Join("\n", _startupErrors), null, 0, 0);
				Application.Quit(2);
				yield break;
			}
			try
			{
				_telemetry = new MissionTelemetry(_plan, director, pilot, _plan.output);
				_telemetry.Record.missingResources = mission.Missing.ToArray();
				pilot.Tactic = (PilotTactic)Enum.Parse(typeof(PilotTactic), _plan.tactic);
				pilot.Begin();
				// A speed of 16 or more removes the frame cap; otherwise the cap is 60 × speed.
				// For example, speed 2 gives 120 fps, and at 1/60 s per frame the mission runs at
				// about twice real time.
				Application.targetFrameRate = _plan.speed >= 16f ? -1 : Mathf.RoundToInt(60f * _plan.speed);
			}
			catch (Exception e) { failure = e; }
			// Logging after this point no longer counts as a startup error; run errors come from
			// telemetry instead.
			Application.logMessageReceived -= LoadingLog;
			if (failure != null)
			{
				WriteError(_plan.output, _plan, "InitializationError", failure.ToString(), null, 0, 0);
				Application.Quit(2);
				yield break;
			}
			string result = null, classification = null, reason = null;
			while (result == null)
			{
				yield return null;
				_telemetry.Sample();
				_status = $"{director.MissionId} {director.MissionTime:0.0}s {pilot.State}";
				// Evaluate returns null until the run reaches an ending: errors, destruction, a
				// mission result, the timeout, or a stuck case.
				var outcome = RunOutcome.Evaluate(_telemetry.HasErrors, pilot.Combat.Destroyed, director.MissionResult.ToString(), director.MissionTime, _plan.timeout, pilot.Sensors.HasTarget, pilot.Navigation.Recoveries, pilot.Combat.DeathSourceName);
				if (outcome != null) { result = outcome.result; classification = outcome.classification; reason = outcome.reason; }
			}
			try { _telemetry.Finish(result, classification, reason); _telemetry = null; }
			catch (Exception e)
			{
				Debug.LogError("Cannot save mission telemetry: " + e);
				Application.Quit(2);
				yield break;
			}
			pilot.StopPilot();
			Debug.Log("MW2 TEST RESULT: " + result + " " + classification + " -> " + _plan.output);
			// The parent treats a nonzero exit code as valid only when the reported result is
			// "Error".
			Application.Quit(result == "Error" ? 2 : 0);
		}

		void LoadingLog(string message, string trace, LogType type)
		{
			if ((type == LogType.Error || type == LogType.Exception || type == LogType.Assert) && _startupErrors.Count < 100)
				_startupErrors.Add(message + "\n" + trace);
		}

		IEnumerator Batch()
		{
			List<string> list = null;
			Exception error = null;
			// Each mode gets its own subfolder, so series in different modes can share one output
			// directory.
			var folder = Path.Combine(_plan.output, _plan.mode);
			try
			{
				Directory.CreateDirectory(folder);
				// Either file already present means an earlier series wrote here, and appending to
				// runs.jsonl would mix the two series.
				if (File.Exists(Path.Combine(folder, "runs.jsonl")) || File.Exists(Path.Combine(folder, "plan.json")))
					throw new IOException("Series already exists; choose a new output directory");
				using (var prj = new PrjArchive(Path.Combine(_plan.gameFolder, "MW2.PRJ")))
				{
					list = _plan.MissionList(prj);
					if (!string.IsNullOrEmpty(_plan.campaign))
					{
						// Keep both reports beside the series.
						var references = MissionCatalog.ReferencedStoryMissions(prj);
						File.WriteAllText(Path.Combine(folder, "campaign-references.json"), ReportJson.Write(references));
						// Lists campaign-referenced missions that are absent from the mission list
						// about to be run.
						File.WriteAllText(Path.Combine(folder, "unreachable-campaign-references.json"), ReportJson.Write(references.Except(list, StringComparer.OrdinalIgnoreCase).ToList()));
					}
				}
				if (list.Count == 0) throw new InvalidOperationException("No supported story missions in archive");
				File.WriteAllText(Path.Combine(folder, "plan.json"), ReportJson.Write(_plan));
				File.WriteAllText(Path.Combine(folder, "missions.json"), ReportJson.Write(list));
			}
			catch (Exception e) { error = e; }
			if (error != null)
			{
				Debug.LogError("MW2 test series: " + error);
				if (_plan.quit) Application.Quit(2);
				Destroy(gameObject);
				yield break;
			}
			var records = new List<MissionRunRecord>();
			int serial = 0;
			foreach (var mission in list)
			for (int attempt = 1; attempt <= _plan.attempts; attempt++)
			{
				// Seeds increase by one per attempt across the whole series, while attempt numbers
				// restart for each mission. For example, with seed 100, two missions and three
				// attempts, the seeds are 100 to 105.
				var seed = _plan.seed + serial++;
				// For example, attempt-0003-seed-102.
				var attemptFolder = Path.Combine(folder, mission, "attempt-" + attempt.ToString("D4") + "-seed-" + seed);
				Directory.CreateDirectory(attemptFolder);
				_status = $"{mission}: attempt {attempt}/{_plan.attempts}, seed {seed}";
				error = null;
				try { _process = System.Diagnostics.Process.Start(StartInfo(mission, attempt, seed, attemptFolder)); if (_process == null) throw new IOException("Player did not start"); }
				catch (Exception e) { error = e; }
				var started = Time.realtimeSinceStartup;
				bool watchdog = false;
				if (error == null) while (!_process.HasExited)
				{
					// The watchdog allows timeout plus 180 real seconds; a timeout of 600 kills
					// the child after 780 s and records ProcessWatchdog.
					if (Time.realtimeSinceStartup - started > _plan.timeout + 180f) { _process.Kill(); watchdog = true; break; }
					yield return null;
				}
				MissionRunRecord attemptRecord = null;
				try
				{
					var resultPath = Path.Combine(attemptFolder, "result.json");
					if (!watchdog && error == null && File.Exists(resultPath))
						attemptRecord = JsonUtility.FromJson<MissionRunRecord>(File.ReadAllText(resultPath));
					// A report is discarded if its identity does not match this attempt, or if the
					// child exited nonzero without reporting Error.
					if (attemptRecord != null && (attemptRecord.mission != mission || attemptRecord.seed != seed || attemptRecord.attempt != attempt || attemptRecord.mode != _plan.mode || (_process.ExitCode != 0 && attemptRecord.result != "Error")))
						attemptRecord = null;
					// WriteError writes result.json only when none exists, so a discarded child
					// report stays on disk while the series records the error.
					if (attemptRecord == null)
						attemptRecord = WriteError(attemptFolder, _plan, watchdog ? "ProcessWatchdog" : "ProcessError", error != null ? error.ToString() : "Child exited without a complete report; inspect Player.log", mission, attempt, seed);
					File.AppendAllText(Path.Combine(folder, "runs.jsonl"), attemptRecord.ToJson() + "\n");
					records.Add(attemptRecord);
					// The summary is rebuilt after every attempt, so an interrupted series still
					// leaves a current summary.json.
					File.WriteAllText(Path.Combine(folder, "summary.json"), ReportJson.Write(SeriesSummary.Build(records, _plan.mode)));
				}
				catch (Exception e)
				{
					Debug.LogError("MW2 series reporting: " + e);
					if (_plan.quit) Application.Quit(2);
					yield break;
				}
				if (_process != null) { _process.Dispose(); _process = null; }
				Debug.Log("MW2 TEST: " + _status + " -> " + attemptRecord.result + " / " + attemptRecord.classification);
			}
			_status = "Finished: " + folder;
			Debug.Log("MW2 TEST SERIES: " + ReportJson.Write(SeriesSummary.Build(records, _plan.mode)));
			// Exit code 2 if any attempt ended in Error, otherwise 0.
			if (_plan.quit) Application.Quit(records.Any(r => r.result == "Error") ? 2 : 0);
			else Destroy(gameObject);
		}

		/// <summary>
		/// In the editor it expects a Windows build under Build/Windows. In a Player it derives the
		/// executable from the data folder, so "Game_Data" becomes "Game.exe" beside it.
		/// </summary>
		ProcessStartInfo StartInfo(string mission, int attempt, int seed, string folder)
		{
			var exe = Application.isEditor
				? Path.GetFullPath(Path.Combine(Application.dataPath, "../Build/Windows/MW2Mercs.exe"))
				: Path.Combine(Directory.GetParent(Application.dataPath).FullName, Path.GetFileName(Application.dataPath).Replace("_Data", "") + ".exe");
			if (!File.Exists(exe)) throw new FileNotFoundException("Build the Windows Player first", exe);
			var args = new List<string>
			{
				"--mw2-child", "--mission", mission, "--mech", _plan.mech, "--mek", _plan.mek,
				"--game-folder", _plan.gameFolder, "--output", folder, "--attempt", attempt.ToString(), "--seed", seed.ToString(),
				"--timeout", _plan.timeout.ToString(CultureInfo.InvariantCulture), "--speed", _plan.speed.ToString(CultureInfo.InvariantCulture),
				"--mode", _plan.mode, "--tactic", _plan.tactic, "-logFile", Path.Combine(folder, "Player.log")
			};
			if (!string.IsNullOrEmpty(_plan.mekFile))
			{
				args.Add("--mek-file");
				args.Add(_plan.mekFile);
			}
			if (_plan.invulnerable) args.Add("--invulnerable");
			// Mute and close-navigation flags given to the parent are passed through to each
			// child.
			if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mw2-mute") >= 0) args.Add("--mw2-mute");
			if (Array.IndexOf(Environment.GetCommandLineArgs(), "--pilot-close-nav") >= 0) args.Add("--pilot-close-nav");
			// Headless children run Unity without graphics and without a visible window.
			if (_plan.headless) { args.Add("-batchmode"); args.Add("-nographics"); }
			return new ProcessStartInfo
			{
				FileName = exe, Arguments = string.Join(" ", args.Select(Quote)), UseShellExecute = false,
				CreateNoWindow = _plan.headless, WindowStyle = _plan.headless ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
			};
		}

		/// <summary>
		/// Quotes one argument for the Windows command line. Backslashes are doubled only when they
		/// come before a quote or the closing quote. For example, C:\dir\ becomes "C:\dir\\" and
		/// a"b becomes "a\"b".
		/// </summary>
		public static string Quote(string value)
		{
			var sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (var c in value)
			{
				if (c == '\\') backslashes++;
				else { sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes); sb.Append(c); backslashes = 0; }
			}
			return sb.Append('\\', backslashes * 2).Append('"').ToString();
		}

		/// <summary>
		/// An attempt above zero means the caller supplied the mission identity; otherwise the
		/// plan's attempt and seed are used. Inside a child it also records the process id and the
		/// current game options. It always returns the record, but writes result.json only if none
		/// exists.
		/// </summary>
		static MissionRunRecord WriteError(string folder, MissionTestPlan p, string classification, string reason, string mission = null, int attempt = 0, int seed = 0)
		{
			var record = new MissionRunRecord
			{
				mission = mission ?? p.missions, mode = p.mode, tactic = p.tactic, mech = p.mech, mek = p.mek,
				attempt = attempt > 0 ? attempt : p.attempt, seed = attempt > 0 ? seed : p.seed, invulnerable = p.invulnerable,
				result = "Error", classification = classification, reason = reason, errors = new[] { reason }
			};
			if (IsTestChild)
			{
				record.processId = System.Diagnostics.Process.GetCurrentProcess().Id;
				var o = Mw2Options.GameOptions;
				record.difficulty = o.Difficulty; record.invulnerable = o.Invulnerable; record.unlimitedAmmo = o.UnlimitedAmmo; record.playerHeat = o.PlayerHeat;
				record.fairEligible = p.mode == "Fair" && !o.Invulnerable && !o.UnlimitedAmmo && o.PlayerHeat;
			}
			Directory.CreateDirectory(folder);
			var path = Path.Combine(folder, "result.json");
			if (!File.Exists(path)) File.WriteAllText(path, record.ToJson());
			return record;
		}

		void OnGUI()
		{
			// The status box appears only in the batch role outside batch mode.
			if (!_plan.child && !Application.isBatchMode)
				GUI.Box(new Rect(20, Screen.height - 60, 850, 40), "Mission tests: " + _status);
		}

		void OnDestroy()
		{
			Application.logMessageReceived -= LoadingLog;
			// Kills a child still running when the runner is destroyed, so an interrupted series
			// leaves no orphan process.
			if (_process != null) { if (!_process.HasExited) _process.Kill(); _process.Dispose(); }
			if (_telemetry != null) _telemetry.Dispose();
			if (s_instance == this) s_instance = null;
		}
	}
}
