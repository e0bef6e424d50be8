// Stand-in of the engine's player loop: the host drives frames; this runs the messages, coroutines and destruction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<ScriptableObject> s_assets = new List<ScriptableObject>();
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> s_destroy = new List<(Object, double)>();
        // Reused each frame for the copies the passes walk, so a frame allocates no new lists.
        static readonly List<Behaviour> s_behaviourPass = new List<Behaviour>();
        static readonly List<Coroutine> s_coroutinePass = new List<Coroutine>();
        static readonly MainThreadContext s_context = new MainThreadContext();

        /// <summary>Raised once per frame after LateUpdate and the end-of-frame coroutines.</summary>
        public static event Action FrameEnded;

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void Unregister(GameObject go) => s_objects.Remove(go);
        internal static void Register(ScriptableObject so) => s_assets.Add(so);
        internal static void Unregister(ScriptableObject so) => s_assets.Remove(so);
        internal static IEnumerable<GameObject> AllGameObjects() => s_objects.ToArray();
        internal static IEnumerable<ScriptableObject> AllScriptableObjects() => s_assets.ToArray();
        internal static void AddBehaviour(Behaviour b) => s_behaviours.Add(b);
        internal static void RemoveBehaviour(Behaviour b) => s_behaviours.Remove(b);
        internal static void AddCoroutine(Coroutine c) => s_coroutines.Add(c);
        internal static void QueueDestroy(Object obj, double at) => s_destroy.Add((obj, at));

        /// <summary>Runs the static methods marked [RuntimeInitializeOnLoadMethod] of the given load type.</summary>
        public static void RunLoadHooks(RuntimeInitializeLoadType type, params Assembly[] assemblies)
        {
            using (ContextScope.Enter())
            {
                foreach (var asm in assemblies)
                    foreach (var t in SafeTypes(asm))
                        foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                            if (attr == null || attr.loadType != type || m.GetParameters().Length != 0) continue;
                            try { m.Invoke(null, null); }
                            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                        }
            }
        }

        static IEnumerable<Type> SafeTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static bool Live(Behaviour b) => !b.destroyed && b.onEnabledCalled;

        /// <summary>One frame: time, Start, Update, coroutines, LateUpdate, end of frame, then pending destruction.</summary>
        public static void Frame(float deltaTime)
        {
            // Unlike Unity's player loop, a frame here sends no FixedUpdate or OnGUI; only Start,
            // Update and LateUpdate reach scripts.
            using (ContextScope.Enter())
            {
                Time.Advance(deltaTime);
                s_context.RunPending();
                foreach (var b in Copy(s_behaviours, s_behaviourPass))
                    if (Live(b) && !b.started) { b.started = true; Lifecycle.Send(b, "Start"); }
                foreach (var b in Copy(s_behaviours, s_behaviourPass))
                    if (Live(b) && b.started) Lifecycle.Send(b, "Update");
                StepCoroutines(CoroutinePhase.Update);
                Awaitable.Resume();
                foreach (var b in Copy(s_behaviours, s_behaviourPass))
                    if (Live(b) && b.started) Lifecycle.Send(b, "LateUpdate");
                StepCoroutines(CoroutinePhase.EndOfFrame);
                foreach (Action handler in FrameEnded?.GetInvocationList() ?? Array.Empty<Delegate>())
                {
                    try { handler(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                DestroyDue();
            }
        }

        /// <summary>The items as they are now, so a pass is not disturbed by what it adds or removes.</summary>
        static List<T> Copy<T>(List<T> items, List<T> pass)
        {
            pass.Clear();
            pass.AddRange(items);
            return pass;
        }

        static void StepCoroutines(CoroutinePhase phase)
        {
            foreach (var c in Copy(s_coroutines, s_coroutinePass)) c.Step(phase);
            s_coroutines.RemoveAll(c => c.done);
        }

        static void DestroyDue()
        {
            if (s_destroy.Count == 0) return;
            var due = s_destroy.Where(d => Time.Reached(d.at)).ToList();
            s_destroy.RemoveAll(d => Time.Reached(d.at));
            foreach (var d in due) Lifecycle.DestroyNow(d.obj);
        }

        /// <summary>Destroys every object and clears the stand-in's statics.</summary>
        public static void Reset()
        {
            using (ContextScope.Enter())
            {
                foreach (var go in s_objects.ToArray())
                    if (go.transform.parent == null) Lifecycle.DestroyNow(go);
                foreach (var so in s_assets.ToArray()) Lifecycle.DestroyNow(so);
            }
            s_objects.Clear();
            s_assets.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_destroy.Clear();
            s_context.Clear();
            Awaitable.Clear();
            Resources.Reset();
            PlayerPrefs.Reset();
            Application.Reset();
            Camera.Reset();
            SceneManagement.SceneManager.Reset();
            Time.Reset();
        }

        /// <summary>While it lasts, awaits begun on this thread come back to the loop; the caller's context is restored after.</summary>
        internal readonly struct ContextScope : IDisposable
        {
            readonly SynchronizationContext _previous;
            readonly bool _swapped;

            ContextScope(SynchronizationContext previous)
            {
                _previous = previous;
                _swapped = previous != s_context;
                if (_swapped) SynchronizationContext.SetSynchronizationContext(s_context);
            }

            internal static ContextScope Enter() => new ContextScope(SynchronizationContext.Current);

            public void Dispose()
            {
                if (_swapped) SynchronizationContext.SetSynchronizationContext(_previous);
            }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> _queue = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) { lock (_queue) _queue.Enqueue((d, state)); }
            /// <summary>
            /// The callback runs at once on whatever thread calls Send; Unity's context, when
            /// called off the main thread, queues it and blocks until the main thread has run it.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;

            internal void Clear() { lock (_queue) _queue.Clear(); }

            internal void RunPending()
            {
                int n;
                lock (_queue) n = _queue.Count;
                for (int i = 0; i < n; i++)
                {
                    (SendOrPostCallback d, object state) item;
                    lock (_queue) item = _queue.Dequeue();
                    try { item.d(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
