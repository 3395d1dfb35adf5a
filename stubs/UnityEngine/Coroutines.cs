// Stand-in for Unity: coroutines and the values they yield (YieldInstruction, Coroutine,
// CustomYieldInstruction, WaitForEndOfFrame, WaitForSecondsRealtime, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base class of the values a coroutine yields to wait for something.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>
    /// A running coroutine. A coroutine that yields a nested enumerator runs that enumerator to its
    /// end before it goes on.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        /// <summary>Every coroutine still running, in start order.</summary>
        internal static readonly List<Coroutine> s_running = new List<Coroutine>();

        internal readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _waitingOn;
        internal int _yieldFrame;
        internal bool _done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        /// <summary>True when the coroutine waits for the end of the frame.</summary>
        internal bool WaitsForEndOfFrame
        {
            get { return _waitingOn is WaitForEndOfFrame; }
        }

        /// <summary>Whether the wait it yielded is over; a plain yield waits for the next frame.</summary>
        internal bool ReadyToResume()
        {
            object w = _waitingOn;
            if (w is WaitForEndOfFrame)
            {
                return false;
            }
            if (_yieldFrame == Time.frameCount)
            {
                return false;
            }
            if (w is CustomYieldInstruction custom)
            {
                return !custom.keepWaiting;
            }
            if (w is AsyncOperation op)
            {
                return op.isDone;
            }
            if (w is Coroutine other)
            {
                return other._done;
            }
            return true;
        }

        /// <summary>Runs the coroutine up to its next yield; an exception is logged and ends it.</summary>
        internal void Advance()
        {
            while (!_done)
            {
                IEnumerator top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    _stack.Push(nested);
                    continue;
                }
                _waitingOn = current;
                _yieldFrame = Time.frameCount;
                return;
            }
        }

        /// <summary>Ends the coroutine; it is not resumed again.</summary>
        internal void Stop()
        {
            _done = true;
            _waitingOn = null;
            _stack.Clear();
            _owner._coroutines.Remove(this);
        }
    }

    /// <summary>A wait of one's own: the coroutine waits while keepWaiting is true, checked once a frame.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        /// <summary>True while the coroutine must keep waiting.</summary>
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits until the end of the current frame, after OnGUI and before the frame's captures.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
        public WaitForEndOfFrame()
        {
        }
    }

    /// <summary>Waits for a number of seconds of wall-clock time, whatever Time.timeScale is.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private float _until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            _seconds = time;
        }

        /// <summary>True until the given seconds have passed since the wait was first checked.</summary>
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f)
                {
                    _until = Time.realtimeSinceStartup + _seconds;
                }
                if (Time.realtimeSinceStartup < _until)
                {
                    return true;
                }
                _until = -1f;
                return false;
            }
        }
    }

    /// <summary>Work that ends later; a coroutine that yields it waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private bool _isDone;
        private float _progress;
        private Action<AsyncOperation> _completed;

        /// <summary>True once the work has ended.</summary>
        public bool isDone
        {
            get { return _isDone; }
        }

        /// <summary>How far the work is, from 0 to 1.</summary>
        public float progress
        {
            get { return _progress; }
        }

        /// <summary>Called when the work ends; a handler added after that is called at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (_isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    _completed += value;
                }
            }
            remove
            {
                _completed -= value;
            }
        }

        /// <summary>Marks the work as ended (progress 1) and calls the completed handlers.</summary>
        internal void Complete()
        {
            if (_isDone)
            {
                return;
            }
            _isDone = true;
            _progress = 1f;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }

        /// <summary>Sets how far the work is.</summary>
        internal void SetProgress(float value)
        {
            _progress = value;
        }
    }
}
