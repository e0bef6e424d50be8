// Stand-in of the engine's Awaitable: waits resolved by the frame loop's time, and async methods returning Awaitable<T>.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// No async method builder is attached, so a method cannot be declared async Awaitable; Unity
    /// allows that. Waits only finish when the frame loop calls Resume.
    /// </summary>
    public class Awaitable
    {
        static readonly List<Awaitable> s_pending = new List<Awaitable>();
        Func<bool> _ready;
        Action _continuation;
        bool _done;

        public bool IsCompleted => _done;

        static Awaitable Until(Func<bool> ready)
        {
            var a = new Awaitable { _ready = ready };
            s_pending.Add(a);
            return a;
        }

        public static Awaitable WaitForSecondsAsync(float seconds)
        {
            double at = Time.timeAsDouble + seconds;
            return Until(() => Time.Reached(at));
        }

        /// <summary>Called by the frame loop: finishes the waits whose time has come and runs what awaited them.</summary>
        internal static void Resume()
        {
            foreach (var a in s_pending.ToArray())
            {
                if (!a._ready()) continue;
                s_pending.Remove(a);
                a._done = true;
                var c = a._continuation;
                a._continuation = null;
                c?.Invoke();
            }
        }

        internal static void Clear() => s_pending.Clear();

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable _a;
            public Awaiter(Awaitable a) { _a = a; }
            public bool IsCompleted => _a._done;
            public void OnCompleted(Action continuation) { if (_a._done) continuation(); else _a._continuation += continuation; }
            public void GetResult() { }
        }
    }

    [AsyncMethodBuilder(typeof(AwaitableMethodBuilder<>))]
    public class Awaitable<T>
    {
        T _result;
        Exception _error;
        bool _done;
        Action _continuation;

        public bool IsCompleted => _done;

        internal void Complete(T result, Exception error)
        {
            _result = result;
            _error = error;
            _done = true;
            var c = _continuation;
            _continuation = null;
            c?.Invoke();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable<T> _a;
            public Awaiter(Awaitable<T> a) { _a = a; }
            public bool IsCompleted => _a._done;
            public void OnCompleted(Action continuation) { if (_a._done) continuation(); else _a._continuation += continuation; }
            public T GetResult()
            {
                if (_a._error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_a._error).Throw();
                return _a._result;
            }
        }
    }

    public sealed class AwaitableMethodBuilder<T>
    {
        IAsyncStateMachine _machine;

        public static AwaitableMethodBuilder<T> Create() => new AwaitableMethodBuilder<T>();
        public Awaitable<T> Task { get; } = new Awaitable<T>();

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _machine = stateMachine;
        public void SetResult(T result) => Task.Complete(result, null);
        /// <summary>
        /// A faulted method finishes like a successful one; the exception surfaces only when
        /// awaited, through GetResult.
        /// </summary>
        public void SetException(Exception exception) => Task.Complete(default, exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _machine ??= stateMachine;
            awaiter.OnCompleted(_machine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _machine ??= stateMachine;
            awaiter.UnsafeOnCompleted(_machine.MoveNext);
        }
    }
}
