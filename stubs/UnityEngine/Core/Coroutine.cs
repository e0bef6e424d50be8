// Stand-in of the engine's coroutines and yield instructions, resumed by the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    internal enum CoroutinePhase { Start, Update, EndOfFrame }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waiting;
        double _resumeAt;
        int _steppedFrame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal void Finish() { done = true; _stack.Clear(); }

        bool OwnerAlive => _owner != null && !_owner.destroyed && _owner.gameObject != null && _owner.gameObject.activeInHierarchy;

        bool Ready(CoroutinePhase phase)
        {
            switch (_waiting)
            {
                case WaitForEndOfFrame _: return phase == CoroutinePhase.EndOfFrame;
                case WaitForSeconds _: return phase == CoroutinePhase.Update && Time.Reached(_resumeAt);
                case Coroutine c: return phase == CoroutinePhase.Update && c.done;
                case AsyncOperation op: return phase == CoroutinePhase.Update && op.isDone;
                default: return phase == CoroutinePhase.Update && _steppedFrame != Time.frameCount;
            }
        }

        /// <summary>Runs the routine up to its next yield when what it waits for has come.</summary>
        internal void Step(CoroutinePhase phase)
        {
            if (done) return;
            if (!OwnerAlive) { Finish(); _owner?.coroutines.Remove(this); return; }
            if (phase != CoroutinePhase.Start && !Ready(phase)) return;
            _steppedFrame = Time.frameCount;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (done) return;
                if (!moved) { _stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { _stack.Push(nested); continue; }
                _waiting = current;
                if (current is WaitForSeconds w) _resumeAt = Time.timeAsDouble + w.seconds;
                return;
            }
            Finish();
            _owner.coroutines.Remove(this);
        }
    }

    /// <summary>
    /// Unlike Unity's AsyncOperation, this one is abstract and offers only isDone, with no
    /// progress, priority, allowSceneActivation or completed event.
    /// </summary>
    public abstract class AsyncOperation : YieldInstruction
    {
        public abstract bool isDone { get; }
    }
}
