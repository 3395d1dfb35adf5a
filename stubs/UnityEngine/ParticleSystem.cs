// Stand-in for Unity: ParticleSystem and its modules. The settings are kept and Play/Stop keep a plain
// playing state in game time; no particle is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How particles are drawn.</summary>
    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
    }

    /// <summary>The shape particles are emitted from.</summary>
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
    }

    /// <summary>The space particles move in once emitted.</summary>
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
    }

    /// <summary>What happens to a system when it has stopped and its last particle has died.</summary>
    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
    }

    /// <summary>Whether stopping a system also removes its living particles.</summary>
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    /// <summary>
    /// A particle system: keeps the values set through its modules. Play and Stop keep a playing
    /// state that ends, in game time, when the duration is over (never while looping); particles
    /// are counted as living until the longest start lifetime after that.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // main module
        internal bool _loop = true;
        internal bool _playOnAwake = true;
        internal float _duration = 5f;
        internal int _maxParticles = 1000;
        internal MinMaxCurve _gravityModifier = 0f;
        internal MinMaxCurve _startLifetime = 5f;
        internal MinMaxCurve _startRotation = 0f;
        internal MinMaxCurve _startSize = 1f;
        internal MinMaxCurve _startSpeed = 5f;
        internal MinMaxGradient _startColor = new Color(1f, 1f, 1f, 1f);
        internal ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        internal ParticleSystemStopAction _stopAction = ParticleSystemStopAction.None;

        // emission module
        internal MinMaxCurve _rateOverTime = 10f;
        internal Burst[] _bursts = new Burst[0];

        // shape module
        internal bool _shapeEnabled = true;
        internal float _shapeAngle = 25f;
        internal float _shapeRadius = 1f;
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;

        // colour and size over lifetime modules
        internal bool _colorOverLifetimeEnabled;
        internal MinMaxGradient _colorOverLifetime = new Color(1f, 1f, 1f, 1f);
        internal bool _sizeOverLifetimeEnabled;
        internal MinMaxCurve _sizeOverLifetime = 1f;

        // sub-emitters module
        internal readonly List<ParticleSystem> _subEmitters = new List<ParticleSystem>();

        private bool _started;
        private float _playTime;
        private bool _stopped;
        private float _stopTime;

        /// <summary>The main settings.</summary>
        public MainModule main
        {
            get { return new MainModule(this); }
        }

        /// <summary>The emission settings.</summary>
        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        /// <summary>The emission shape settings.</summary>
        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        /// <summary>The colour over the particles' lifetime.</summary>
        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        /// <summary>The size over the particles' lifetime.</summary>
        public SizeOverLifetimeModule sizeOverLifetime
        {
            get { return new SizeOverLifetimeModule(this); }
        }

        /// <summary>The systems born from this system's particles.</summary>
        public SubEmittersModule subEmitters
        {
            get { return new SubEmittersModule(this); }
        }

        /// <summary>True from Play until Stop or, when not looping, until the duration has passed.</summary>
        public bool isPlaying
        {
            get { return _started && !_stopped && (_loop || Time.time - _playTime < _duration); }
        }

        /// <summary>Starts (or restarts after Stop) the system at the current game time.</summary>
        public void Play(bool withChildren)
        {
            if (!isPlaying)
            {
                _started = true;
                _stopped = false;
                _playTime = Time.time;
            }
        }

        /// <summary>Starts (or restarts after Stop) the system and its children.</summary>
        public void Play()
        {
            Play(true);
        }

        /// <summary>
        /// Stops emitting; with StopEmittingAndClear the living particles go at once, with
        /// StopEmitting they live out their lifetime.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (!_started || _stopped)
            {
                return;
            }
            float end = _playTime + _duration;
            _stopped = true;
            _stopTime = _loop ? Time.time : Mathf.Min(Time.time, end);
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                _started = false;
            }
        }

        /// <summary>
        /// True while the system plays or particles it emitted may still live (the longest start
        /// lifetime after emission ended).
        /// </summary>
        public new bool IsAlive(bool withChildren)
        {
            if (!_started)
            {
                return false;
            }
            if (isPlaying)
            {
                return true;
            }
            float end = _stopped ? _stopTime : _playTime + _duration;
            return Time.time - end < _startLifetime.Largest;
        }

        /// <summary>A value that is a constant, a random pick between two constants, or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            /// <summary>The constant value.</summary>
            public float constant;

            /// <summary>The lower of two constants.</summary>
            public float constantMin;

            /// <summary>The higher of two constants.</summary>
            public float constantMax;

            /// <summary>The multiplier of the curve.</summary>
            public float curveMultiplier;

            /// <summary>The curve, or null.</summary>
            public AnimationCurve curve;

            /// <summary>A constant value.</summary>
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            /// <summary>A random pick between two constants.</summary>
            public MinMaxCurve(float min, float max)
            {
                constant = max;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            /// <summary>A curve times a multiplier.</summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constant = multiplier;
                constantMin = 0f;
                constantMax = multiplier;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            /// <summary>The largest value the setting can give.</summary>
            internal float Largest
            {
                get { return Mathf.Max(constant, constantMax); }
            }

            /// <summary>A constant value.</summary>
            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>A colour that is a constant or a gradient.</summary>
        public struct MinMaxGradient
        {
            /// <summary>The constant colour.</summary>
            public Color color;

            /// <summary>The gradient, or null.</summary>
            public Gradient gradient;

            /// <summary>A constant colour.</summary>
            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            /// <summary>A gradient.</summary>
            public MinMaxGradient(Gradient gradient)
            {
                color = new Color(1f, 1f, 1f, 1f);
                this.gradient = gradient;
            }

            /// <summary>A constant colour.</summary>
            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            /// <summary>A gradient.</summary>
            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        /// <summary>A number of particles emitted at a time after the start.</summary>
        public struct Burst
        {
            /// <summary>Seconds after the start.</summary>
            public float time;

            /// <summary>How many particles.</summary>
            public MinMaxCurve count;

            /// <summary>A burst of a count of particles at a time.</summary>
            public Burst(float _time, short _count)
            {
                time = _time;
                count = _count;
            }
        }

        /// <summary>The main settings; writes go straight to the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            /// <summary>Whether the system starts again when its duration is over.</summary>
            public bool loop
            {
                get { return _ps._loop; }
                set { _ps._loop = value; }
            }

            /// <summary>Whether the system plays when its GameObject becomes active.</summary>
            public bool playOnAwake
            {
                get { return _ps._playOnAwake; }
                set { _ps._playOnAwake = value; }
            }

            /// <summary>Seconds the system emits for.</summary>
            public float duration
            {
                get { return _ps._duration; }
                set { _ps._duration = value; }
            }

            /// <summary>The most particles alive at once.</summary>
            public int maxParticles
            {
                get { return _ps._maxParticles; }
                set { _ps._maxParticles = value; }
            }

            /// <summary>The share of gravity that pulls the particles.</summary>
            public MinMaxCurve gravityModifier
            {
                get { return _ps._gravityModifier; }
                set { _ps._gravityModifier = value; }
            }

            /// <summary>Seconds a particle lives.</summary>
            public MinMaxCurve startLifetime
            {
                get { return _ps._startLifetime; }
                set { _ps._startLifetime = value; }
            }

            /// <summary>A particle's rotation at birth, in radians.</summary>
            public MinMaxCurve startRotation
            {
                get { return _ps._startRotation; }
                set { _ps._startRotation = value; }
            }

            /// <summary>A particle's size at birth.</summary>
            public MinMaxCurve startSize
            {
                get { return _ps._startSize; }
                set { _ps._startSize = value; }
            }

            /// <summary>A particle's speed at birth.</summary>
            public MinMaxCurve startSpeed
            {
                get { return _ps._startSpeed; }
                set { _ps._startSpeed = value; }
            }

            /// <summary>A particle's colour at birth.</summary>
            public MinMaxGradient startColor
            {
                get { return _ps._startColor; }
                set { _ps._startColor = value; }
            }

            /// <summary>The space the particles move in.</summary>
            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return _ps._simulationSpace; }
                set { _ps._simulationSpace = value; }
            }

            /// <summary>What happens when the system has finished.</summary>
            public ParticleSystemStopAction stopAction
            {
                get { return _ps._stopAction; }
                set { _ps._stopAction = value; }
            }
        }

        /// <summary>The emission settings; writes go straight to the system.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            /// <summary>Particles emitted per second.</summary>
            public MinMaxCurve rateOverTime
            {
                get { return _ps._rateOverTime; }
                set { _ps._rateOverTime = value; }
            }

            /// <summary>Replaces the bursts (a copy is kept).</summary>
            public void SetBursts(Burst[] bursts)
            {
                _ps._bursts = (Burst[])bursts.Clone();
            }
        }

        /// <summary>The emission shape settings; writes go straight to the system.</summary>
        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;

            internal ShapeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            /// <summary>Whether the shape is used (off: particles start at the centre).</summary>
            public bool enabled
            {
                get { return _ps._shapeEnabled; }
                set { _ps._shapeEnabled = value; }
            }

            /// <summary>The cone's half angle in degrees.</summary>
            public float angle
            {
                get { return _ps._shapeAngle; }
                set { _ps._shapeAngle = value; }
            }

            /// <summary>The shape's radius.</summary>
            public float radius
            {
                get { return _ps._shapeRadius; }
                set { _ps._shapeRadius = value; }
            }

            /// <summary>The kind of shape.</summary>
            public ParticleSystemShapeType shapeType
            {
                get { return _ps._shapeType; }
                set { _ps._shapeType = value; }
            }
        }

        /// <summary>The colour over the particles' lifetime; writes go straight to the system.</summary>
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            /// <summary>Whether the module is used.</summary>
            public bool enabled
            {
                get { return _ps._colorOverLifetimeEnabled; }
                set { _ps._colorOverLifetimeEnabled = value; }
            }

            /// <summary>The colour over the lifetime.</summary>
            public MinMaxGradient color
            {
                get { return _ps._colorOverLifetime; }
                set { _ps._colorOverLifetime = value; }
            }
        }

        /// <summary>The size over the particles' lifetime; writes go straight to the system.</summary>
        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            /// <summary>Whether the module is used.</summary>
            public bool enabled
            {
                get { return _ps._sizeOverLifetimeEnabled; }
                set { _ps._sizeOverLifetimeEnabled = value; }
            }

            /// <summary>The size over the lifetime.</summary>
            public MinMaxCurve size
            {
                get { return _ps._sizeOverLifetime; }
                set { _ps._sizeOverLifetime = value; }
            }
        }

        /// <summary>The systems born from this system's particles.</summary>
        public struct SubEmittersModule
        {
            private readonly ParticleSystem _ps;

            internal SubEmittersModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            /// <summary>How many sub-emitters there are.</summary>
            public int subEmittersCount
            {
                get { return _ps._subEmitters.Count; }
            }

            /// <summary>The sub-emitter at an index.</summary>
            public ParticleSystem GetSubEmitterSystem(int index)
            {
                return _ps._subEmitters[index];
            }
        }
    }
}
