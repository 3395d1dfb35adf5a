/*
 * Runs each team's mission orders as a per-frame state machine and turns the player team's
 * mandatory orders into one mission result. Update moves every order whose CanEvaluate gate passes
 * from Waiting to Active and stamps its start second. It then asks Evaluate for the order's next
 * state and stamps a finish second when the order stops being Active. Order states and their start
 * and finish seconds live in dictionaries keyed by (team, order index), and several order types
 * overwrite or erase other orders' entries. After the orders, UpdateResult settles success,
 * failure or timeout once, and UpdateCurrentOrders picks each team's current order and tells the
 * AI when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
	// The mission's teams and navpoints as the builder wrote them, the order
	// statuses and the win/lose decision.
	public class Mw2MissionDirector : MonoBehaviour
	{
		public List<TeamOrders> Teams = new List<TeamOrders>();
		public List<NavInfo> Navs = new List<NavInfo>();
		public List<FormationInfo> Formations = new List<FormationInfo>();
		/// <summary>
		/// Formation names indexed by team number; FormationOf looks them up in Formations only
		/// while SetFormation has recorded nothing for that team.
		/// </summary>
		public string[] InitialFormationNames = new string[16];
		[Tooltip("AIT rule tables 1..9 (index 0 unused); read from the game's MW2.PRJ when the scene was built without them.")]
		public AiTable[] AiTables = new AiTable[0];
		public string GameFolder = Mw2GameFolder.Default;
		/// <summary>
		/// One bit mask per navpoint, with bit (team &amp; 31) set for each team that passed it;
		/// MarkNavVisited reallocates it whenever its length differs from Navs.Count.
		/// </summary>
		[NonSerialized] public int[] NavVisitedTeams;
		[Tooltip("The player's mech; team 0 and the 'userstar' target.")]
		public Transform Player;
		public string MissionId;
		public string PlayerModel;
		public string PlayerMek;
		public static int PlayerTeam = 0;

		/// <summary>
		/// Static and shared across scenes; Start replaces both this and Salvage with fresh
		/// instances at each mission start.
		/// </summary>
		public static CombatCareer Stats = new CombatCareer();
		public static SalvageFile Salvage = new SalvageFile();

		[Header("Read-only")]
		public Result MissionResult = Result.Running;

		[Tooltip("DAT_100a70b0: the result is decided and the radio fell silent; the cockpit leaves the mission.")]
		public bool ExitRequested;

		public enum State { Waiting, Active, Succeeded, Failed, FailedOther }

		public enum Result { Running, Success, Failure, TimeExceeded }

		[Serializable]
		public struct FormationInfo
		{
			public string Name;
			public Vector3[] Slots;
		}

		[Serializable]
		public struct NavInfo
		{
			public string File;
			public string Name;
			public Vector3 Position;
			public float Radius;
			public int Type;
			public int Flags;
			public int Team;
		}

		// userbase.h MISS_FILE_MISS_FAIL
		private const uint FailMission = 0x20000;

		/// <summary>
		/// Explicit formation per team, written by SetFormation; FormationOf falls back to the
		/// initial names when a team has no entry.
		/// </summary>
		private readonly Dictionary<int, int> _formation = new Dictionary<int, int>();
		/// <summary>
		/// Current order per team; -1 means no order qualifies, and a missing key means
		/// UpdateCurrentOrders has not visited the team yet.
		/// </summary>
		private readonly Dictionary<int, int> _currentOrder = new Dictionary<int, int>();
		/// <summary>
		/// A missing entry reads as Waiting through StateOf, so removing a key is how an order is
		/// reset.
		/// </summary>
		private readonly Dictionary<(int team, int order), State> _states = new Dictionary<(int team, int order), State>();
		/// <summary>
		/// Whole mission seconds at which an order became active or stopped being active;
		/// BuildReport writes -1 for a missing entry.
		/// </summary>
		private readonly Dictionary<(int team, int order), int> _started = new Dictionary<(int team, int order), int>();
		private readonly Dictionary<(int team, int order), int> _finished = new Dictionary<(int team, int order), int>();
		private float _missionClock;
		/// <summary>
		/// Indices of team 0 orders already voiced; a reset order is not voiced a second time.
		/// </summary>
		private readonly HashSet<int> _voicedOrders = new HashSet<int>();
		private readonly Dictionary<int, Transform> _leaders = new Dictionary<int, Transform>();
		private Mw2Destructible[] _structures = new Mw2Destructible[0];
		private Mw2MechCombat[] _units = new Mw2MechCombat[0];
		/// <summary>
		/// Gives MissionOrder.CanEvaluate the numeric state of any (team, order) so it can test
		/// conditions on other orders; built in Awake.
		/// </summary>
		private Func<int, int, int> _conditionState;

		/// <summary>
		/// Cached on first read: the player team's navpoints with a nonzero type and bit 0 of Flags
		/// clear. Later changes to Navs do not show up here.
		/// </summary>
		public List<NavInfo> PlayerNavs => _playerNavs ?? (_playerNavs = Navs.FindAll(
			n => n.Team == PlayerTeam && n.Type != 0 && (n.Flags & 1) == 0));
		List<NavInfo> _playerNavs;

		public float MissionTime => _missionClock;
		/// <summary>
		/// Returns 0 for a team with no entry in Teams.
		/// </summary>
		public int TimeLimit(int team) => Teams.Find(t => t.Team == team)?.TimeLimit ?? 0; // seconds

		/// <summary>
		/// With no recorded formation, the team's initial name is matched case-insensitively
		/// against Formations; no match, or a team outside the names array, gives formation 0.
		/// </summary>
		public int FormationOf(int team) => _formation.TryGetValue(team, out var f)
			? f
			: Formations.FindIndex(x => string.Equals(x.Name,
					InitialFormationNames != null && team >= 0 && team < InitialFormationNames.Length ? InitialFormationNames[team] : null,
					StringComparison.OrdinalIgnoreCase)) is var f0 && f0 >= 0 ? f0 : 0;

		// Recorded per team; each lance member then takes its formation slot.
		public void SetFormation(int team, int formation)
		{
			// Only indices 0..31 are recorded; an index beyond Formations is still stored, but
			// there are no slots to apply.
			if (formation < 0 || formation >= 32) return;
			_formation[team] = formation;
			if (formation >= Formations.Count || Formations[formation].Slots == null) return;
			var slots = Formations[formation].Slots;
			// Position 0 and positions past the slot array keep their current offset; with 4
			// slots, members at positions 1, 2 and 3 take slots[1..3].
			foreach (var ai in Mw2MechAI.LanceOf(team))
				if (ai.LancePosition > 0 && ai.LancePosition < slots.Length)
					ai.FormationOffset = slots[ai.LancePosition];
		}

		// The AIT rule tables, read from the game folder when the scene has fewer than ten.
		public AiTable[] Rules
		{
			get
			{
				// A failed read leaves ten empty entries, so later reads do not retry the game
				// folder.
				if (AiTables == null || AiTables.Length < 10)
					AiTables = MW2.Formats.AiTables.FromGame(GameFolder) ?? new AiTable[10];
				return AiTables;
			}
		}

		/// <summary>
		/// -1 both for a team with no qualifying order and for a team not yet seen.
		/// </summary>
		public int CurrentOrder(int team) => _currentOrder.TryGetValue(team, out var i) ? i : -1;
		public MissionOrder Order(int team, int index)
		{
			var teamOrders = Teams.Find(x => x.Team == team);
			// Null for an unknown team or an index outside that team's order list.
			return teamOrders == null || index < 0 || index >= teamOrders.Orders.Count ? null : teamOrders.Orders[index];
		}

		// The navpoints, units and structures an order names.
		public List<AiTarget> OrderTargets(int team, int index)
		{
			var targets = new List<AiTarget>();
			var order = Order(team, index);
			if (order == null || string.IsNullOrEmpty(order.Target)) return targets;
			// Navpoints match on file name alone; units additionally need an objective-mask bit in
			// common with the order's mask, or be the player when the target is "userstar".
			foreach (var nav in Navs)
				if (string.Equals(nav.File, order.Target, StringComparison.OrdinalIgnoreCase))
					targets.Add(AiTarget.ForNav(nav));
			foreach (var unit in _units)
				if (unit != null && (unit.ObjectiveMask & order.Mask) != 0 &&
				    (string.Equals(unit.SourceFile, order.Target, StringComparison.OrdinalIgnoreCase) ||
				     unit.IsPlayer && string.Equals(order.Target, "userstar", StringComparison.OrdinalIgnoreCase)))
					targets.Add(AiTarget.ForUnit(unit));
			foreach (var structure in StructuresFor(order))
				targets.Add(AiTarget.ForStructure(structure));
			// At most 40: navpoints first, then units, then structures
			return targets.Count <= 40 ? targets
				: targets.OrderBy(t => t.Kind == AiTarget.TargetKind.Nav ? 0 : t.Kind == AiTarget.TargetKind.Unit ? 1 : 2)
					.ThenBy(t => t.Kind == AiTarget.TargetKind.Unit ? t.Unit.GamepieceIndex
							: t.Kind == AiTarget.TargetKind.Structure ? t.Structure.Index : 0)
					.Take(40).ToList();
		}

		/// <summary>
		/// LeaderReached measures reach-nav orders from this transform; Start registers the player
		/// for PlayerTeam.
		/// </summary>
		public void RegisterLeader(int team, Transform leader) { _leaders[team] = leader; }

		public State StateOf(int team, int order) =>
			_states.TryGetValue((team, order), out var s) ? s : State.Waiting;

		private void Awake()
		{
			// Created here so it exists before the first Update calls CanEvaluate.
			_conditionState = (team, order) => SourceState(StateOf(team, order));
			QualitySettings.vSyncCount = 0;
			Application.targetFrameRate = 60;
		}

		private void Start()
		{
			if (Player != null) _leaders[PlayerTeam] = Player;
			// Scanned once, so units or structures spawned later never become order targets or
			// stat entries.
			_structures = FindObjectsByType<Mw2Destructible>(FindObjectsSortMode.None);
			_units = FindObjectsByType<Mw2MechCombat>(FindObjectsSortMode.None);
			// Each machine is another Stat 56/60/58 instance, each structure another 62/66/64.
			Stats = new CombatCareer();
			Salvage = new SalvageFile();
			foreach (var unit in _units) Stats.AddBySide(unit.Side, 56, 60, 58);
			foreach (var structure in _structures) Stats.AddBySide(structure.Side, 62, 66, 64);
			// Gives the player a source file so file-based matching treats it as the "userstar"
			// target.
			if (Player != null && Player.TryGetComponent(out Mw2MechCombat hunter) && string.IsNullOrEmpty(hunter.SourceFile))
				hunter.SourceFile = "userstar";
		}

		// The first order that can run and has no high-half mask bits is the team's current one
		private void UpdateCurrentOrders()
		{
			foreach (var team in Teams)
			{
				// Orders with any of the upper 16 mask bits set, such as 0x40000, can never become
				// a team's current order.
				int current = -1;
				for (int i = 0; i < team.Orders.Count && current < 0; i++)
					if (CanEvaluate(team.Team, i, team.Orders[i]) && (team.Orders[i].Mask & 0xFFFF0000u) == 0)
						current = i;
				// The ContainsKey test forces one notification on the first pass even when no
				// order qualifies, because CurrentOrder already returns -1 for a missing key.
				if (CurrentOrder(team.Team) != current || !_currentOrder.ContainsKey(team.Team))
				{
					_currentOrder[team.Team] = current;
					Mw2MechAI.TeamOrderChanged(this, team.Team);
				}
			}
		}

		private void Update()
		{
			// The clock stops while paused and advances by the test runner's delta, not by frame
			// time.
			if (!Mw2Pause.PauseMode) _missionClock += MW2.Autopilot.MissionTestRunner.ClockDelta;
			foreach (var team in Teams)
			{
				for (int i = 0; i < team.Orders.Count; i++)
				{
					var key = (team.Team, i);
					var order = team.Orders[i];
					var state = StateOf(team.Team, i);
					// An order that fails its gate keeps its stored state and is neither started
					// nor evaluated this frame.
					if (!CanEvaluate(team.Team, i, order)) continue;
					if (state == State.Waiting)
					{
						// MissOrderActive (MISSION.CPP:550-557): order_id = MissionTime, state = 3
						_states[key] = State.Active;
						_started[key] = Mathf.FloorToInt(MissionTime);
						state = State.Active;
					}
					// Succeeded and Failed are final until something erases the entry; FailedOther
					// keeps being evaluated and can still change.
					if (state == State.Active || state == State.FailedOther)
					{
						var next = Evaluate(team.Team, i, order);
						// The finish second is written on every non-Active result, but
						// OrderFinished runs only when the state actually changes.
						if (next != State.Active) _finished[key] = Mathf.FloorToInt(MissionTime);
						if (next != state)
						{
							_states[key] = next;
							if (next != State.Active) OrderFinished(team.Team, i, order, next);
						}
					}
				}
			}
			// The result and current orders are updated after every order has been stepped, so
			// both see this frame's states.
			UpdateResult();
			UpdateCurrentOrders();
		}

		// Only for team 0, once per order
		private void OrderFinished(int team, int index, MissionOrder order, State state)
		{
			// An empty or null Text gives the subtitle " successful", which starts with a space,
			// so the voice plays without a subtitle; runs of whitespace collapse to single spaces.
			if (team != 0 || Mw2Audio.Instance == null || !_voicedOrders.Add(index)) return;
			bool success = state == State.Succeeded;
			var subtitle = order.Text + (success ? " successful" : " failed");
			Mw2Audio.Instance.PlayVoice(success ? order.StartSound : order.FinishSound,
				order.Vital && subtitle[0] != ' ' ? Regex.Replace(subtitle, @"\s+", " ") : null);
		}

		// Reset the orders of a team; an order that succeeded by toggling another order's
		// vitality first toggles it back
		public void NetResetTeam(int team)
		{
			var teamOrders = Teams.Find(t => t.Team == team);
			if (teamOrders == null) return;
			for (int i = 0; i < teamOrders.Orders.Count; i++)
			{
				var order = teamOrders.Orders[i];
				// A succeeded 0x40000 order toggled its target's Vital once, so toggling again
				// restores it before the order returns to Waiting.
				if (order.Mask == 0x40000 && StateOf(team, i) == State.Succeeded &&
				    TryGetOrder(order.TargetTeam, order.TargetOrder, out var target)) target.Vital = !target.Vital;
				_states.Remove((team, i));
				_started.Remove((team, i));
				_finished.Remove((team, i));
			}
			if (team == PlayerTeam) MissionResult = Result.Running;
		}

		private void FinishMission(Result result)
		{
			// Only the first result counts; later calls leave MissionResult and FinishTime
			// untouched.
			if (MissionResult != Result.Running) return;
			MissionResult = result;
			FinishTime = MissionTime;
			if (result == Result.Success && Mw2MechCombat.NetGame && Mw2NetGame.Instance != null)
				Mw2NetGame.Instance.LocalSuccess();
			var player = Teams.Find(t => t.Team == PlayerTeam);
			string text = result == Result.Failure ? "Mission failed"
				: result == Result.Success ? "Mission successful" : "Mission time exceeded";
			if (player != null && Mw2Audio.Instance != null)
				Mw2Audio.Instance.PlayVoice(result == Result.TimeExceeded ? "BET68" /* four_mins_left */ : result == Result.Success ? player.SuccessSound : player.FailureSound, text);
			Debug.Log("MW2: " + text);
		}
		[Tooltip("Seconds after the start when the result was decided (team +0x8, DAT_10200788); -1 while running.")]
		public float FinishTime = -1f;

		/// <summary>
		/// Passes the order's own numeric state together with the delegate that reads any other
		/// order's state.
		/// </summary>
		private bool CanEvaluate(int team, int index, MissionOrder order) =>
			order.CanEvaluate(SourceState(StateOf(team, index)), _conditionState);

		/// <summary>
		/// Encodes states as the numbers order conditions use: Active 3, Succeeded 5, Failed 6,
		/// FailedOther 8, Waiting 0.
		/// </summary>
		private static int SourceState(State state) => state == State.Active ? 3
			: state == State.Succeeded ? 5 : state == State.Failed ? 6
			: state == State.FailedOther ? 8 : 0; // State.Waiting

		// What state an order should take, by its order type
		private State Evaluate(int team, int index, MissionOrder o)
		{
			uint type = o.Mask;
			// timedOut stays false until the order has a start second.
			bool timedOut = _started.TryGetValue((team, index), out var started) &&
				MissionOrder.TimedOut(o.TimeLimit, started, Mathf.FloorToInt(MissionTime));
			switch (type)
			{
				case 0x10: // MSK_DO_NOTHING
					return State.Succeeded;
				case 0x0: // MSK_WAIT_UNTIL
				case 0x200: // MSK_WAIT_DESTROYED
				case 0x400: // no usage found
				case 0x800: // MSK_WAIT_REST: waits as long as its time limit
					// These orders only wait, so running out of time counts as success.
					return timedOut ? State.Succeeded : State.Active;
				case 0x4: // MSK_PROTECT
				{
					// Navpoint targets are dropped; with no targets left, both All tests are true.
					// The numbers returned match SourceState's encoding.
					var targets = OrderTargets(team, index).Where(t => t.Kind != AiTarget.TargetKind.Nav).ToList();
					switch (ObjectiveProtection.State(
						timedOut,
						targets.All(t => !t.Destroyed),
						targets.All(t => t.Destroyed),
						team == PlayerTeam))
					{
						case 5: return State.Succeeded;
						case 6: return State.Failed;
						case 8: return State.FailedOther;
						default: return State.Active;
					}
				}
				case 0x8: // MSK_DESTROY: every target identified by this team
				{
					// Team 3 gives bit 8, and team 33 wraps to bit 2; an empty target list
					// succeeds at once because All is true on no items.
					int teamBit = 1 << (team & 31);
					bool destroyed = OrderTargets(team, index).Where(t => t.Kind != AiTarget.TargetKind.Nav)
						.All(t => t.Kind == AiTarget.TargetKind.Unit
							? t.Unit != null && (t.Unit.IdentifiedTeams & teamBit) != 0
							: t.Structure != null && (t.Structure.IdentifiedTeams & teamBit) != 0);
					return destroyed ? State.Succeeded : timedOut ? State.Failed : State.Active;
				}
				case 0x10000: // MSK_TEAM_VIT_CHG
				case 0x20000: // MSK_TEAM_VIT_CHG_FAILS
					// Each of these orders ends the mission when it targets the player team:
					// 0x20000 as a failure, 0x10000 as a success.
					if (o.TargetTeam == PlayerTeam && MissionResult == Result.Running)
						FinishMission(type == FailMission ? Result.Failure : Result.Success);
					return State.Succeeded;
				case 0x40000: // MSK_TEAM_VIT_CHG_ORDER
					// The order succeeds on its first evaluation and is not evaluated again, so
					// the toggle happens once per activation.
					if (TryGetOrder(o.TargetTeam, o.TargetOrder, out var targetOrder)) targetOrder.Vital = !targetOrder.Vital;
					return State.Succeeded;
				// MSK_CHNG_*_STATE: sets the target order's state, unless it already succeeded or
				// failed, and succeeds itself
				case 0x80000: // MSK_CHNG_ACTIVE_STATE
				case 0x100000: // MSK_CHNG_PASSIVE_STATE
				{
					// 0x100000 forces the target to Succeeded and 0x80000 forces it to Failed;
					// OrderFinished voices it only when the target belongs to team 0.
					var key = (o.TargetTeam, o.TargetOrder);
					var before = StateOf(o.TargetTeam, o.TargetOrder);
					if (TryGetOrder(o.TargetTeam, o.TargetOrder, out _) && before != State.Succeeded && before != State.Failed)
					{
						var next = type == 0x100000 ? State.Succeeded : State.Failed;
						_states[key] = next;
						_finished[key] = Mathf.FloorToInt(MissionTime);
						OrderFinished(o.TargetTeam, o.TargetOrder, Order(o.TargetTeam, o.TargetOrder), next);
					}
					return State.Succeeded;
				}
				case 0x400000: // MSK_CHNG_WAIT_STATE: forgets the target order's state
					// Erasing the entries sends the target back to Waiting, so it restarts with a
					// new start second once its gate passes again.
					_states.Remove((o.TargetTeam, o.TargetOrder));
					_started.Remove((o.TargetTeam, o.TargetOrder));
					_finished.Remove((o.TargetTeam, o.TargetOrder));
					return State.Succeeded;
				case 0x200000: // MSK_CHNG_WAIT_STATE_TEAM
				{
					// forgets every order of the target team
					foreach (var key in _states.Keys.Where(k => k.Item1 == o.TargetTeam).ToList())
					{
						_states.Remove(key);
						_started.Remove(key);
						_finished.Remove(key);
					}
					return State.Succeeded;
				}
				default:
				{
					bool done;
					// The player's leader counts at any time, an AI team's leader only while this
					// is its current order. A target with no matching navpoints succeeds at once.
					if ((type & 0x100) != 0) // MSK_REACH_NAV
						done = (team == PlayerTeam || CurrentOrder(team) == index) &&
							NavIndices(o.Target).ToList().All(n => LeaderReached(team, n));
					else if ((type & 0x2000) != 0) // MSK_REACH_ALL_NAVS
						done = NavIndices(o.Target).ToList().All(n => !LeaderReached(team, n));
					else if ((type & 0x3) != 0) // MSK_SEE_UNITS and MSK_SEE_UNITS_CONT
						done = OrderTargets(team, index).Where(t => t.Kind != AiTarget.TargetKind.Nav).ToList()
							.All(t => t.Destroyed);
					// MSK_NORMAL succeeds once its targets are identified and every other
					// mandatory order of the team has succeeded
					else if (type == 0x20)
					{
						int teamBit = 1 << (team & 31);
						bool destroyed = OrderTargets(team, index).Where(t => t.Kind != AiTarget.TargetKind.Nav)
							.All(t => t.Kind == AiTarget.TargetKind.Unit
								? t.Unit != null && (t.Unit.IdentifiedTeams & teamBit) != 0
								: t.Structure != null && (t.Structure.IdentifiedTeams & teamBit) != 0);
						var team0 = Teams.Find(x => x.Team == team);
						for (int i = 0; team0 != null && i < team0.Orders.Count; i++)
							if (i != index && team0.Orders[i].Mandatory && StateOf(team, i) != State.Succeeded) destroyed = false;
						done = destroyed;
					}
					else done = true;
					return done ? State.Succeeded : timedOut ? State.Failed : State.Active;
				}
			}
		}

		private bool TryGetOrder(int team, int index, out MissionOrder order)
		{
			order = null;
			var teamOrders = Teams.Find(x => x.Team == team);
			if (teamOrders == null || index < 0 || index >= teamOrders.Orders.Count) return false;
			order = teamOrders.Orders[index];
			return true;
		}

		// The structures whose objective mask and file match the order
		private IEnumerable<Mw2Destructible> StructuresFor(MissionOrder o) =>
			_structures.Where(s => s != null && (s.ObjectiveMask & o.Mask) != 0 &&
				string.Equals(s.File, o.Target, StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// Lazy; callers materialise it before applying All.
		/// </summary>
		private IEnumerable<int> NavIndices(string file)
		{
			for (int i = 0; i < Navs.Count; i++)
				if (string.Equals(Navs[i].File, file, StringComparison.OrdinalIgnoreCase)) yield return i;
		}

		private bool LeaderReached(int team, int navIndex)
		{
			if (!_leaders.TryGetValue(team, out var leader) || leader == null) return false;
			var nav = Navs[navIndex];
			// A radius of zero or less falls back to 200; with Radius 0, a leader 150 units away
			// counts as inside. The test compares squared distances.
			float range = nav.Radius > 0 ? nav.Radius : 200f;
			if ((leader.position - nav.Position).sqrMagnitude > range * range) return false;
			// Checkpoints announce themselves once
			if (leader == Player && nav.Type != 0 && Player.TryGetComponent(out Mw2MechCombat hunter) &&
			    hunter.PowerState == 2 && !hunter.ShutDown && MarkNavVisited(navIndex, hunter.Team) &&
			    Mw2Audio.Instance != null)
				Mw2Audio.Instance.Play(252 /* FX_CHECK_POINT */, Player.position, true);
			return true;
		}

		// nav_visited: which teams passed
		public bool NavVisited(int navIndex) =>
			NavVisitedTeams != null && navIndex >= 0 && navIndex < NavVisitedTeams.Length && NavVisitedTeams[navIndex] != 0;

		// One record per order for the player's team
		public byte[] BuildReport()
		{
			// Visible comes from Vital, so a vitality toggle changes what the report shows.
			var player = Teams.Find(t => t.Team == PlayerTeam);
			var items = new List<MissionObjectiveResult>();
			if (player != null)
				for (int i = 0; i < player.Orders.Count; i++)
				{
					var order = player.Orders[i];
					items.Add(new MissionObjectiveResult
					{
						Visible = order.Vital,
						Complete = StateOf(PlayerTeam, i) == State.Succeeded,
						Mandatory = order.Mandatory,
						Group = order.Kind,
						Text = order.Text,
						Started = _started.TryGetValue((PlayerTeam, i), out var s) ? s : -1,
						Finished = _finished.TryGetValue((PlayerTeam, i), out var f) ? f : -1,
					});
				}
			// Result codes for the report: Success 2, Failure 3, TimeExceeded 4, and 0 while
			// running.
			int state = MissionResult == Result.Success ? 2
				: MissionResult == Result.Failure ? 3
				: MissionResult == Result.TimeExceeded ? 4 : 0;
			return MissionReportFile.Write(0, FinishTime >= 0 ? Mathf.FloorToInt(FinishTime) : -1, state, items);
		}

		// nav_has_been_used: true for the first team to pass
		public bool MarkNavVisited(int navIndex, int team)
		{
			// A change in the number of navpoints reallocates the array and drops earlier marks.
			if (navIndex < 0 || navIndex >= Navs.Count) return false;
			if (NavVisitedTeams == null || NavVisitedTeams.Length != Navs.Count)
				NavVisitedTeams = new int[Navs.Count];
			// If team 1 passes and then team 2, the mask goes 2 then 6; only the first call
			// returns true. Team 0 sets bit 1, and so does team 32.
			bool first = NavVisitedTeams[navIndex] == 0;
			NavVisitedTeams[navIndex] |= 1 << (team & 31);
			return first;
		}

		private void UpdateResult()
		{
			if (MissionResult != Result.Running)
			{
				// The result is decided: leave once the radio is idle
				if (!ExitRequested && (Mw2Audio.Instance == null || Mw2Audio.Instance.RadioIdle)) ExitRequested = true;
				return;
			}
			var player = Teams.Find(t => t.Team == PlayerTeam);
			if (player == null) return;
			// Only mandatory orders decide: one failed fails the mission, all succeeded win it
			bool complete = true, anyFailed = false;
			for (int i = 0; i < player.Orders.Count; i++)
			{
				var order = player.Orders[i];
				var state = StateOf(PlayerTeam, i);
				if (!order.Mandatory) continue;
				if (state == State.Failed || state == State.FailedOther) anyFailed = true;
				if (state != State.Succeeded) complete = false;
			}
			// Failure takes precedence over success, and the time limit is checked only when
			// neither applies. A player team with no mandatory orders succeeds on the first frame.
			if (anyFailed) FinishMission(Result.Failure);
			else if (complete) FinishMission(Result.Success);
			else if (player.TimeLimit > 0 && Mathf.FloorToInt(MissionTime) >= player.TimeLimit)
				FinishMission(Result.TimeExceeded);
		}

		public bool TryGetNav(string file, out NavInfo nav)
		{
			// Returns the first navpoint whose file matches, ignoring case.
			foreach (var candidate in Navs)
				if (string.Equals(candidate.File, file, StringComparison.OrdinalIgnoreCase))
				{ nav = candidate; return true; }
			nav = default;
			return false;
		}

		public enum Goal { None, Hold, Move, Attack }

		// Where the team's current order sends it: the player for an attack on "userstar",
		// the order's navpoint for a move or a hold.
		public Goal GetGoal(int team, out Vector3 point, out string description)
		{
			point = default;
			description = "no orders";
			var teamOrders = Teams.Find(t => t.Team == team);
			if (teamOrders == null) return Goal.None;
			int order = CurrentOrder(team);
			if (order < 0 || order >= teamOrders.Orders.Count) return Goal.None;
			var o = teamOrders.Orders[order];
			// The checks run in this order, so an order carrying both attack and move bits becomes
			// an attack. Hold covers either 0x200 or 0x400.
			if ((o.Mask & 0x3) != 0 && string.Equals(o.Target, "userstar", StringComparison.OrdinalIgnoreCase) && Player != null)
			{ point = Player.position; description = $"#{order} Attack {o.Target}"; return Goal.Attack; }
			if ((o.Mask & 0x100) != 0 && TryGetNav(o.Target, out var move))
			{ point = move.Position; description = $"#{order} Move {o.Target}"; return Goal.Move; }
			if ((o.Mask & 0x600) != 0 && TryGetNav(o.Target, out var hold))
			{ point = hold.Position; description = $"#{order} Hold {o.Target}"; return Goal.Hold; }
			return Goal.None;
		}

		private void OnGUI()
		{
			// Debug overlay in the top-right corner: orders with empty text are left out, and
			// Waiting orders show as "[-]".
			if (!Mw2MechCombat.ShowDebug)
				return;
			const float width = 330;
			var player = Teams.Find(x => x.Team == PlayerTeam);
			if (player == null) return;
			var lines = new List<string> { MissionResult == Result.Running ? "Objectives" : $"Objectives ({MissionResult})" };
			for (int i = 0; i < player.Orders.Count; i++)
			{
				var order = player.Orders[i];
				if (string.IsNullOrEmpty(order.Text)) continue;
				var state = StateOf(PlayerTeam, i);
				string mark = state == State.Succeeded ? "[x]" :
					state == State.Failed || state == State.FailedOther ? "[!]" : state == State.Active ? "[ ]" : "[-]";
				lines.Add(mark + " " + order.Text + (order.Mandatory ? "" : " (optional)"));
			}
			var content = new GUIContent(string.Join("\n", lines));
			float height = GUI.skin.label.CalcHeight(content, width);
			GUI.Box(new Rect(Screen.width - width - 20, 10, width + 12, height + 12), GUIContent.none);
			GUI.Label(new Rect(Screen.width - width - 14, 16, width, height), content);
		}
	}

}
