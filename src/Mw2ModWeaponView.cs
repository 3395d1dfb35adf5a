using System;
using UnityEngine;

namespace MW2
{
    /// <summary>Draws the mods' looks for a weapon's firing, its shots and their hits, and
    /// tells the game whether the original ones are drawn as well.</summary>
    public sealed class Mw2ModWeaponView : IWeaponView
    {
        /// <summary>
        /// Returns true to keep the original muzzle flash.
        /// </summary>
        public bool Fired(Formats.WeaponDef def, Mw2MechCombat owner, Vector3 muzzle, Vector3 direction)
        {
            Formats.WeaponLook look = Mw2WeaponLooks.Get(def);
            if (look == null)
                return true;
            Mw2WeaponLooks.Muzzle(look, muzzle, direction);
            return look.Muzzle?.HideOriginal != true;
        }

        public IShotView Shot(Formats.WeaponDef def, Mw2MechCombat owner, Vector3 muzzle, Vector3 direction, float reach)
        {
            Formats.WeaponLook look = Mw2WeaponLooks.Get(def);
            // Null when the look has nothing for shots, lasers or impacts. The game then handles
            // the shot alone.
            if (look == null || (look.Shot == null && look.Laser == null && look.Impact == null))
                return null;
            return new ShotView(look, owner, muzzle, direction, reach);
        }

        /// <summary>A point on a mech, remembered as its place on the section it is on: the
        /// bolt is spawned before there is anything to aim at and must still start right.</summary>
        public sealed class Muzzle
        {
            private readonly Transform _node;
            private readonly Vector3 _local;
            private readonly Vector3 _world;

            /// <summary>
            /// Attaches to the nearest weapon section within 0.05 units, else to the unit's root.
            /// Without an owner, the point stays fixed in the world.
            /// </summary>
            public Muzzle(Mw2MechCombat owner, Vector3 point)
            {
                _world = point;
                if (owner == null)
                    return;
                Transform node = null;
                // Squared, to compare with sqrMagnitude: 0.05 units is 0.0025.
                float best = 0.05f * 0.05f;
                if (owner.TryGetComponent(out Mw2WeaponMounts mounts))
                    foreach (Transform section in mounts.Sections)
                    {
                        if (section == null)
                            continue;
                        float distance = (section.position - point).sqrMagnitude;
                        if (distance <= best)
                        {
                            best = distance;
                            node = section;
                        }
                    }
                _node = node != null ? node : owner.transform;
                // Stored locally, so Position follows the section as the mech moves and turns.
                _local = _node.InverseTransformPoint(point);
            }

            public Vector3 Position => _node != null ? _node.TransformPoint(_local) : _world;
        }

        private sealed class ShotView : IShotView
        {
            private readonly Formats.WeaponLook _look;
            private readonly Mw2MechCombat _owner;
            private readonly Vector3 _muzzle;
            private readonly Vector3 _direction;
            private readonly float _reach;
            private Mw2ModLaser _laser;
            private Mw2ModPrefab _prefab;
            private bool _gone;

            public ShotView(Formats.WeaponLook look, Mw2MechCombat owner, Vector3 muzzle, Vector3 direction, float reach)
            {
                _look = look;
                _owner = owner;
                _muzzle = muzzle;
                _direction = direction;
                _reach = reach;
            }

            /// <summary>
            /// The original shot is drawn unless the shot look or the laser hides it.
            /// </summary>
            public bool DrawsOriginal => _look.Shot?.HideOriginal != true && _look.Laser?.HideShot != true;

            /// <summary>
            /// Puts the look on the shot the game has just made: the laser from the muzzle, and the
            /// shot's beam, light and riding prefab on the bolt. An instant prefab is placed where
            /// the shot will stop and lets go there at once, as an instant laser does.
            /// </summary>
            public void Started(Transform shot)
            {
                var muzzle = new Muzzle(_owner, _muzzle);
                if (_look.Laser != null)
                    _laser = Mw2ModLaser.Fire(_look.Laser, muzzle, _direction, _reach, shot, _owner);
                Formats.WeaponLook.ShotLook look = _look.Shot;
                if (look == null)
                    return;
                if (look.Beam != null)
                    Mw2ModShot.Attach(shot.gameObject, look.Beam, _muzzle);
                if (look.Light != null)
                    Mw2WeaponLooks.Light(look.Light, shot.position, shot);
                if (look.Prefab == null)
                    return;
                bool instant = look.Prefab.Instant;
                Vector3 at = instant ? Mw2ModLaser.Aim(_owner, _muzzle, _direction.normalized, _reach) : shot.position;
                _prefab = Mw2ModPrefabs.Place(look.Prefab, at, shot.rotation, instant ? null : shot);
                if (_prefab == null)
                    return;
                _prefab.Ride(muzzle, look.Prefab.Stretch, !instant);
                if (instant)
                    _prefab.Release(at);
            }

            public bool Hit(Vector3 point, Vector3 back)
            {
                // The impact is passed on so that it is drawn only once the effect lets go, after
                // its hold.
                End(point, () => Mw2WeaponLooks.Impact(_look, point, back));
                return _look.Impact?.HideOriginal != true;
            }

            public void Gone(Vector3 point)
            {
                End(point, null);
            }

            private void End(Vector3 point, Action then)
            {
                // The first Hit or Gone wins. Later calls are ignored, and so is their impact.
                if (_gone)
                    return;
                _gone = true;
                if (_laser != null)
                    _laser.End(point);
                if (_prefab != null)
                    _prefab.Release(point, then);
                else
                    then?.Invoke();
            }
        }
    }
}
