// Stand-in for Unity: MonoBehaviour, the base of scripts, which receive the frame loop's messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, ...) and run coroutines.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base class of scripts. Message methods are found by name, public or private, on the script's type.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;
        internal bool _enabledCalled;
        internal long _seq;
        internal Lifecycle.Messages _messages;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        /// <summary>
        /// Starts a coroutine: it runs at once up to its first yield, then continues as its yields ask
        /// (next frame, end of frame, a wait, a nested enumerator, an async operation). It stops when
        /// the script is destroyed or its GameObject becomes inactive. On an inactive GameObject it is
        /// not started and an error is logged.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            _coroutines.Add(c);
            Coroutine.s_running.Add(c);
            c.Advance();
            return c;
        }
    }
}
