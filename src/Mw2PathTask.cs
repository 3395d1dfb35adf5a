/*
 * Moves the object along a path of points, angles and tick times through PathMotion, driven by a
 * clock of 181 ticks per second. Each new pose is scaled by 0.01 into Unity space, and when a
 * child surface's world box changes, physics transforms are synced.
 */
using MW2.Formats;
using UnityEngine;
namespace MW2 { public sealed class Mw2PathTask : MonoBehaviour {
	public string PathName;
	public bool Rotate;
	public int Mode = 2;
	public Vector3[] Points;
	public Vector3[] Angles;
	public int[] Ticks;
	private PathMotion _motion;
	private double _clock;
	private Mw2Surface[] _surfaces;
	void Start()
	{
		// A path needs at least two points, so with fewer the component disables itself.
		if (Points == null || Points.Length < 2) { enabled = false; return; }
		var task = new PathTask {
			Node = -1, Mode = Mode, Rotate = Rotate, PathName = PathName,
			Path = new PathTable {Name = PathName, Points = Points, Angles = Angles, Ticks = Ticks}};
		_motion = new PathMotion(task, 0);
		Apply();
	}
	void Update()
	{
		_clock += Time.deltaTime * 181.0;
		// With no new pose, the transform is left alone, and the component is disabled only once
		// the motion has finished.
		if (!_motion.Update((int) _clock)) { if (_motion.Finished) enabled = false; return; }
		Apply();
	}
	private void Apply()
	{
		transform.localPosition = PolyMeshBuilder.ToUnity(_motion.Position * 0.01f);
		var euler = _motion.Angles;
		transform.localRotation = Quaternion.Euler(euler.x, euler.y, euler.z);
		// Surfaces are cached on the first Apply, inactive ones included.
		if (_surfaces == null) _surfaces = GetComponentsInChildren<Mw2Surface>(true);
		var moved = false;
		foreach (var surface in _surfaces) if (surface != null && surface.RefreshWorldBox()) moved = true;
		if (moved) Physics.SyncTransforms();
	}
} }
