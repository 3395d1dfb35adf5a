using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Stationary positional ambient loop: an SNDS sample by name, looped on a
    /// positional source while the camera is within the audible range (task
    /// value * 100), stopped when out of range, when the owning unit is
    /// destroyed or when the component is disabled.
    /// </summary>
    public class Mw2AmbientSound : MonoBehaviour
    {
        [Tooltip("SNDS sample name (task string, e.g. HELICPTR, MECFIRE1, WINDMILL).")]
        public string Sound;
        [Tooltip("Audible range in model units (task value * 100).")]
        public int RangeUnits;

        /// <summary>
        /// Upper limit of ambient loops playing at the same time, so the loops
        /// do not take all source voices from the other sounds.
        /// </summary>
        private const int Channels = 8;
        /// <summary>
        /// Shared by all instances; counts live sources, raised when one starts and lowered in
        /// Stop.
        /// </summary>
        private static int s_playing;

        private bool _firstUpdate = true;

        private AudioSource _source;
        private Mw2MechCombat _unit;

        private void Update()
        {
            // The first frame only clears the flag, so nothing plays before the second Update.
            if (_firstUpdate) { _firstUpdate = false; return; }
            if (_unit == null) _unit = GetComponentInParent<Mw2MechCombat>();
            if (_unit != null && _unit.Destroyed)
            {
                Stop();
                enabled = false;
                return;
            }
            Camera cam = Camera.main;
            if (cam == null || Mw2Audio.Instance == null) return;
            float distance = Vector3.Distance(cam.transform.position, transform.position) / Mw2Coords.Scale;
            // Distance is in model units; either the task range or the fixed cap of 500 * 500 =
            // 250000 units stops the loop.
            if (distance > RangeUnits || distance > 500f * 500f)
            {
                Stop();
                return;
            }
            if (_source == null)
            {
                // At the cap, or with an unknown sample name, no source is made and the start is
                // retried next frame.
                if (s_playing >= Channels) return;
                AudioClip clip = Mw2Audio.Instance.ClipByName(Sound);
                if (clip == null) return;
                _source = gameObject.AddComponent<AudioSource>();
                _source.clip = clip;
                _source.loop = true;
                _source.pitch = Mw2Audio.Instance.Pitch(clip);
                _source.spatialBlend = 1f;
                _source.rolloffMode = AudioRolloffMode.Linear;
                _source.minDistance = 0.01f;
                _source.maxDistance = 2500f;
                _source.volume = 0.25f;
                _source.Play();
                s_playing++;
            }
        }

        private void Stop()
        {
            // The guard keeps the shared count matched, since Stop runs again from OnDisable after
            // the destroyed branch.
            if (_source == null) return;
            Destroy(_source);
            _source = null;
            s_playing--;
        }

        /// <summary>Disabled by the mission deactivation; the sound stops.</summary>
        private void OnDisable()
        {
            Stop();
        }
    }
}
