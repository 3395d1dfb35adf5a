/*
 * Turns a spawned weapon effect into something that can ride a muzzle, stretch its lines out to
 * the shot's end, and then burn out and destroy itself. Setup must run first: it records the
 * effect's parts and their original widths, colours and light levels, and later frames scale these
 * by one strength value. Ride pins the effect to a muzzle, and Release gives it an end point. If
 * the effect is released before its Hold time has passed, Update waits and then calls LetGo.
 * Update destroys the object once its Life has run out and its particles have died, or after a
 * hard time cap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MW2
{
    public class Mw2ModPrefab : MonoBehaviour
    {
        /// <summary>
        /// Hard cap counted from birth; while riding and not yet released, it is extended by 60
        /// seconds, so the effect lives at most 90 seconds in all.
        /// </summary>
        private const float MaxLife = 30f;

        private Formats.WeaponLook.PrefabLook _look;
        private ParticleSystem[] _particles;
        private TrailRenderer[] _trails;
        private Line[] _lines;
        private Mw2ModLight[] _lights;
        /// <summary>
        /// Base intensities from Setup; each frame sets a light to its base times the strength, so
        /// the fade never builds on itself.
        /// </summary>
        private float[] _lightIntensity;
        private Transform[] _muzzles;
        private bool _riding;
        private bool _follows;
        private bool _stretch;
        private Vector3 _from;
        private Vector3 _to;
        private Mw2ModWeaponView.Muzzle _muzzle;
        private float _born;
        /// <summary>
        /// Below zero means not yet let go; otherwise this is the time LetGo ran.
        /// </summary>
        private float _released = -1f;
        /// <summary>
        /// Release has been asked for but may still be waiting for Hold to pass.
        /// </summary>
        private bool _ending;
        private Vector3 _end;
        private Action _then;

        internal void Setup(Formats.WeaponLook.PrefabLook look)
        {
            _look = look;
            _particles = GetComponentsInChildren<ParticleSystem>(true);
            _trails = GetComponentsInChildren<TrailRenderer>(true);
            LineRenderer[] lines = GetComponentsInChildren<LineRenderer>(true);
            _lines = new Line[lines.Length];
            for (int i = 0; i < lines.Length; i++)
                _lines[i] = new Line { R = lines[i], Width = lines[i].widthMultiplier, Colors = lines[i].colorGradient };
            _lights = GetComponentsInChildren<Mw2ModLight>(true);
            _lightIntensity = new float[_lights.Length];
            for (int i = 0; i < _lights.Length; i++)
                _lightIntensity[i] = _lights[i].Intensity;
            List<Transform> muzzles = new List<Transform>();
            // Children named "Muzzle" in any case are gathered, but not the root itself; while
            // riding they are moved to the muzzle each frame.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
                if (child != transform && string.Equals(child.name, "Muzzle", StringComparison.OrdinalIgnoreCase))
                    muzzles.Add(child);
            _muzzles = muzzles.ToArray();
            // Birth time, which Hold, the fade of an unridden effect and the hard cap are all
            // measured from.
            _born = Time.time;
        }

        /// <summary>Stay at <paramref name="muzzle"/> until the matching shot ends: the beam then
        /// runs from there to the end, lighting the muzzle from the first frame.</summary>
        public void Ride(Mw2ModWeaponView.Muzzle muzzle, bool stretch, bool follows)
        {
            _riding = true;
            _follows = follows;
            _stretch = stretch && _lines.Length > 0;
            _muzzle = muzzle;
            _from = muzzle != null ? muzzle.Position : transform.position;
            if (_stretch)
                foreach (Line line in _lines)
                    line.R.useWorldSpace = true;
            // Places the effect before its first render, so the muzzle is lit at once.
            LateUpdate();
        }

        /// <summary>End at <paramref name="point"/>: once held long enough, stop emitting, fade out
        /// and run <paramref name="then"/>.</summary>
        public void Release(Vector3 point, Action then = null)
        {
            // If the effect is not riding, or is already released or ending, the callback runs at
            // once, so the caller's follow-up still happens.
            if (!_riding || _released >= 0f || _ending)
            {
                then?.Invoke();
                return;
            }
            if (_follows)
            {
                // The effect is detached while keeping its world pose, so it stays at the end
                // point and no longer moves with the shot.
                transform.SetParent(null, true);
                transform.position = point;
            }
            _ending = true;
            _end = point;
            _then = then;
            // With Hold 0.2 and a release 0.05 s after birth, this waits, and Update lets go at
            // 0.2 s.
            if (Time.time - _born >= _look.Hold)
                LetGo();
        }

        private void LetGo()
        {
            _released = Time.time;
            // From here on the tip is fixed at the end point instead of following the transform.
            _to = _end;
            foreach (ParticleSystem particles in _particles)
                if (particles != null)
                    particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            foreach (TrailRenderer trail in _trails)
                if (trail != null)
                    trail.emitting = false;
            LateUpdate();
            // The callback is taken and cleared before it is invoked, so it runs at most once.
            Action spilt = _then;
            _then = null;
            spilt?.Invoke();
        }

        /// <summary>1 while held, then it burns out over <c>Life</c>.</summary>
        private float Strength()
        {
            // A negative Life means the effect never fades.
            if (_look.Life < 0f || (_riding && _released < 0f))
                return 1f;
            float end = _riding ? _released : _born;
            // With Life 2, a release at 10 s and the time now 10.5 s, the strength is 1 - 0.5 / 2
            // = 0.75; a Life of exactly 0 gives 0 at once.
            return _look.Life <= 0f ? 0f : Mathf.Clamp01(1f - (Time.time - end) / _look.Life);
        }

        private void LateUpdate()
        {
            // The muzzle is read again every frame so the beam's start follows a moving mech.
            if (_muzzle != null)
                _from = _muzzle.Position;
            if (_riding)
                foreach (Transform muzzle in _muzzles)
                    if (muzzle != null)
                        muzzle.position = _from;
            float strength = Strength();
            if (_look.Life >= 0f)
                for (int i = 0; i < _lights.Length; i++)
                    if (_lights[i] != null)
                        _lights[i].Intensity = _lightIntensity[i] * strength;
            if (_lines.Length == 0)
                return;
            Vector3 tip = _released >= 0f ? _to : transform.position;
            foreach (Line line in _lines)
            {
                if (line.R == null)
                    continue;
                // With Flicker 0.3 and a random value of 0.5, the width is 0.85 of its scaled
                // value.
                float width = _look.Flicker > 0f
                    ? 1f - _look.Flicker * Mw2WeaponLooks.RandomValue()
                    : 1f;
                line.R.widthMultiplier = line.Width * strength * width;
                if (_look.Life >= 0f)
                    line.R.colorGradient = Faded(line.Colors, strength);
                if (_stretch)
                {
                    // At least two points are used; with three, they sit at 0, 0.5 and 1 of the
                    // way from the muzzle to the tip.
                    int points = Mathf.Max(2, line.R.positionCount);
                    if (line.R.positionCount != points)
                        line.R.positionCount = points;
                    for (int i = 0; i < points; i++)
                        line.R.SetPosition(i, Vector3.Lerp(_from, tip, i / (float)(points - 1)));
                }
            }
        }

        /// <summary>
        /// Returns a new gradient with its alphas scaled by k, leaving the stored original
        /// untouched; a k of 1 or more returns the original itself.
        /// </summary>
        private static Gradient Faded(Gradient g, float k)
        {
            if (k >= 1f)
                return g;
            GradientAlphaKey[] keys = g.alphaKeys;
            for (int i = 0; i < keys.Length; i++)
                keys[i].alpha *= k;
            Gradient faded = new Gradient { mode = g.mode };
            faded.SetKeys(g.colorKeys, keys);
            return faded;
        }

        private void Update()
        {
            float now = Time.time;
            if (now - _born > MaxLife + (_riding && _released < 0f ? 60f : 0f))
            {
                Destroy(gameObject);
                return;
            }
            // A release that was deferred happens here, once Hold has passed.
            if (_ending && _released < 0f && now - _born >= _look.Hold)
                LetGo();
            if (_riding && _released < 0f)
                return;
            float end = _riding ? _released : _born;
            if (_look.Life >= 0f && now - end < _look.Life)
                return;
            if (_particles.Length == 0)
            {
                // Without particles, the effect goes when its Life ends; if Life is negative, it
                // goes one second after its end time.
                if (_look.Life >= 0f || now - end >= 1f)
                    Destroy(gameObject);
                return;
            }
            foreach (ParticleSystem particles in _particles)
                if (particles != null && particles.IsAlive(false))
                    return;
            Destroy(gameObject);
        }

        /// <summary>
        /// Tells the prefab registry that this effect is gone.
        /// </summary>
        private void OnDestroy() => Mw2ModPrefabs.Gone(this);

        private struct Line
        {
            public LineRenderer R;
            public float Width;
            public Gradient Colors;
        }
    }
}
