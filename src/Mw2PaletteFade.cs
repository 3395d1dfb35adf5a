/*
 * Keeps a live 256-entry palette texture, published as a global shader texture, that fades between
 * mission palettes by time of day, for infrared, for hit flashes and for the player's death. Add
 * loads one palette per mode from the archive into _modes and calls Begin, which builds a
 * PaletteFade that reads those modes through Raw and creates the texture. Update turns frame time
 * into ticks at 181 per second and queues flash, death, infrared and period fades. LateUpdate
 * advances the fade in whole TicksPerFrame steps and re-uploads the texture only when the fade
 * reports a change. OnDisable clears the shader globals and destroys the texture, and OnEnable
 * rebuilds it.
 */
using System.Collections.Generic;
using System.Linq;
using MW2.Formats;
using UnityEngine;
namespace MW2 { public sealed class Mw2PaletteFade : MonoBehaviour {
	[System.Serializable] public class Blob { public byte[] Data; }
	[SerializeField] private List<Blob> _modes = new List<Blob>();
	[SerializeField] private int _dayLength = 86400;
	[SerializeField] private int _startPeriod = -1;
	public static Mw2PaletteFade Instance;
	private Mw2MechCombat _player;
	private PaletteFade _fade;
	private Texture2D _texture;
	private readonly Color32[] _colors = new Color32[256];
	private readonly Dictionary<int, byte[]> _palettes = new Dictionary<int, byte[]>();
	private int _lastPeriod = -1;
	private bool _resume = true;
	private double _ticks, _carry;
	private int _frames;
	private double _next;
	private bool _infrared, _flashPending;
	private int _flashes;
	private bool _deathFaded;
	private int _nextSearch;
	private static readonly int PaletteId = Shader.PropertyToID("_Mw2Palette");
	private static readonly int InfraredId = Shader.PropertyToID("_Mw2Infrared");
	private static readonly int LiveId = Shader.PropertyToID("_Mw2PaletteLive");
	public bool InfraredOn => _infrared;
	public PaletteFade Fade => _fade;
	/// <summary>
	/// Fade length in ticks for each period, indexed by the period that SetPeriod receives.
	/// </summary>
	private static readonly int[] PeriodTicks = { 2715, 2715, 3620, 2715 };
	public static Mw2PaletteFade Add(GameObject root, PrjArchive prj, Mission mission)
	{
		var fade = root.AddComponent<Mw2PaletteFade>();
		fade._dayLength = mission.DayLength;
		fade._startPeriod = mission.StartPeriod;
		fade._modes.Clear();
		// A null id list leaves _modes empty, so Begin logs a warning and all fades stay off.
		var ids = mission.PaletteIds ?? new int[0];
		for (var i = 0; i < ids.Length; i++)
		{
			var id = ids[i];
			byte[] bytes = null;
			// Ids of zero or less keep a null entry, so mode indices still line up with positions
			// in PaletteIds and Raw returns null for them.
			if (id > 0)
			{
				var entry = prj.Entries("PAL").FirstOrDefault(e => e.Id == id);
				// The Id comparison is what confirms that a match was found.
				if (entry.Id == id) bytes = prj.Read(entry);
				// 768 bytes is what Publish reads: 256 entries of three bytes each.
				if (bytes != null && bytes.Length < 768) bytes = null;
			}
			fade._modes.Add(new Blob {Data = bytes});
		}
		fade.Begin();
		return fade;
	}
	void OnEnable() { if (_modes != null && _modes.Count > 0) Begin(); }
	void Begin()
	{
		if (_modes == null || _modes.Count == 0) { Debug.LogWarning("MW2 palette: no PALG, palette fades off"); return; }
		// Begin runs from both Add and OnEnable; the second call must not rebuild the fade, and
		// rebuilds the texture only after OnDisable destroyed it.
		if (_fade != null && _texture != null) return;
		Instance = this;
		// The fade pulls mode data through Raw, so an unloaded mode reads as null.
		if (_fade == null) { _fade = new PaletteFade { Palettes = Raw }; _fade.Begin(); }
		// Point filtering and clamping keep each index lookup from blending with neighbouring
		// entries.
		_texture = new Texture2D(256, 1, TextureFormat.RGBA32, false) { name = "MW2 live palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
		Publish();
		Shader.SetGlobalTexture(PaletteId, _texture);
		Shader.SetGlobalFloat(LiveId, 1f);
	}
	void OnDisable()
	{
		if (Instance == this) Instance = null;
		Shader.SetGlobalFloat(LiveId, 0f);
		Shader.SetGlobalFloat(InfraredId, 0f);
		if (_texture != null) { Destroy(_texture); _texture = null; }
	}
	private byte[] Raw(int mode) { return mode >= 0 && mode < _modes.Count ? _modes[mode].Data : null; }
	private void Publish()
	{
		for (var i = 0; i < 256; i++)
			_colors[i] = new Color32(Palette.Expand(_fade.Display[i * 3]), Palette.Expand(_fade.Display[i * 3 + 1]), Palette.Expand(_fade.Display[i * 3 + 2]), 255);
		_texture.SetPixels32(_colors);
		_texture.Apply();
		// Clearing Changed means LateUpdate re-uploads only after the fade alters Display again.
		_fade.Changed = false;
	}
	private Mw2MechCombat Player
	{
		get
		{
			// While no player is found, the scene search runs at most once every 30 frames.
			if (_player == null && Time.frameCount >= _nextSearch)
			{
				_nextSearch = Time.frameCount + 30;
				_player = Object.FindObjectsByType<Mw2MechCombat>(FindObjectsSortMode.None).FirstOrDefault(c => c.IsPlayer);
			}
			return _player;
		}
	}
	private bool SensorsDamaged => Player != null && Player.GaugeDamage != null && Player.GaugeDamage[0] > 0;
	void Update()
	{
		if (_fade == null) return;
		var dt = Time.deltaTime;
		_ticks += dt * 181.0;
		// Each pending flash raises _flashes, so successive flashes get intensities 3, 6, 9 and so
		// on; from the sixth flash (18) on, HitFlash uses the full 362 ticks.
		if (_flashPending) { _flashes++; HitFlash(_flashes * 3); _flashPending = false; }
		var player = Player;
		// The death sequence adds PAL16 over 362 ticks and never removes it - the wreck stays red.
		if (player != null && player.Destroyed && !_deathFaded && player.PowerState == 4) // 4 destroyed, not 5 ejected
		{
			_deathFaded = true;
			SetTicksPerFrame();
			_fade.Fade(16, 362, 1);
		}
		if (Mw2Input.Command(191)) SetInfrared(!_infrared); // $402638; 191 is Light Amplification, as in Systems Status
		TimeOfDay();
	}
	void LateUpdate()
	{
		if (_fade == null) return;
		// Fade frames advance in whole steps of TicksPerFrame ticks.
		_carry += Time.deltaTime * 181.0 / Mathf.Max(1, _fade.TicksPerFrame);
		// At most 64 fade frames run per LateUpdate, which bounds the catch-up after a long frame.
		for (var guard = 0; _carry >= 1.0 && guard < 64; guard++) { _carry -= 1.0; _fade.Frame(); }
		if (_carry > 64.0) _carry = 0; // timeScale 0 (window open) must not replay the queue
		if (_fade.Changed) Publish();
		// The shader infrared flag follows the fade's current group, which is 12 to 15 for the
		// thermal palettes.
		Shader.SetGlobalFloat(InfraredId, _fade.Group >= 12 && _fade.Group <= 15 ? 1f : 0f);
	}
	private void SetTicksPerFrame()
	{
		// TicksPerFrame changes only while the fade is idle, so a running fade keeps one step
		// size; at 60 fps, 0.0167 s × 181 rounds to 3 ticks per frame.
		if (_fade.Running || _fade.Remaining > 0) return;
		var dt = Mathf.Max(Time.smoothDeltaTime, 0.001f);
		_fade.TicksPerFrame = Mathf.Max(1, Mathf.RoundToInt(dt * 181f));
	}
	private void TimeOfDay()
	{
		SetTicksPerFrame();
		// SetInfrared(false) only re-arms the period fade, so the flag is cleared here as well.
		if (SensorsDamaged && _infrared) { SetInfrared(false); _infrared = false; }
		// The period check is skipped for the first two frames; after that, SetPeriod's first fade
		// uses 362 ticks.
		if (_frames < 2) { _frames++; _next = 0; return; }
		if (_next > _ticks) return;
		_next = _ticks + 1810.0; // re-checked every 1810 ticks (~10 s)
		SetPeriod(Mission.PeriodAt(_dayLength, _startPeriod, (int) (_ticks / 181.0)));
	}
	private void SetPeriod(int period)
	{
		// While infrared is on, _resume is false and period changes are held back.
		if (!_resume || period == _lastPeriod) return;
		var ticks = PeriodTicks[period];
		// Leaving infrared fades back over 181 ticks and finishes clearing the flag.
		if (_infrared) { ticks = 181; _infrared = false; }
		if (_frames == 2) { _frames = 3; ticks = 362; } // the first period fade runs over 362 ticks
		_fade.FadeGroup(Mission.PeriodPaletteMode[period], ticks);
		_lastPeriod = period;
	}
	// Toggles the thermal palette group (PAL12+ over 181 ticks); refused while the sensors are damaged.
	public void SetInfrared(bool on)
	{
		Debug.Log($"MW2 palette: infrared {(on ? "on" : "off")} requested (now {_infrared}, sensors damaged {SensorsDamaged}, mode {_fade.Mode}, PAL12 {Raw(12) != null})");
		if (_infrared == on) return;
		if (on)
		{
			if (SensorsDamaged) return;
			_infrared = true;
			_resume = false;
			SetTicksPerFrame();
			_fade.FadeGroup(12, 181);
			Mw2Audio audio = Mw2Audio.Instance;
			if (audio != null) { audio.Play(149, transform.position); audio.Computer(28, 1); }
		}
		else { _resume = true; _lastPeriod = -1; _next = 0; }
	}
	public void RequestHitFlash() { _flashPending = true; }
	// Intensity below 16 scales the 362-tick flash by intensity/15.
	private void HitFlash(int intensity)
	{
		// For intensity 3, step is (3<<16)/15 = 13107, and Mul16(362, 13107) gives a 72-tick
		// flash.
		var step = intensity < 16 ? ((long) intensity << 16) / 15 : 65536;
		var peak = Mul16(362, (int) step);
		SetTicksPerFrame();
		_fade.Fade(16, peak, 1);
	}
	/// <summary>
	/// 16.16 fixed-point multiply, rounded to nearest by adding bit 15 of the product.
	/// </summary>
	private static int Mul16(int a, int b) { var p = (long) a * b; return (int) ((p >> 16) + ((p >> 15) & 1)); }
	/// <summary>
	/// Does nothing until Begin has built the fade.
	/// </summary>
	public void EffectFlash(int offset, int ticks) { if (_fade != null) { SetTicksPerFrame(); _fade.FadeOffset(offset, ticks, 1); } }
	public int FramesLeft => _fade != null ? _fade.Remaining : 0;
} }
