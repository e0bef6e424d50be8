// Stand-in of the engine's MonoBehaviour: script components with coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            // Unity logs an error on an inactive object; here the routine just ends.
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            EngineLoop.AddCoroutine(co);
            co.Step(CoroutinePhase.Start);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in coroutines.ToArray()) co.Finish();
            coroutines.Clear();
        }
    }
}
