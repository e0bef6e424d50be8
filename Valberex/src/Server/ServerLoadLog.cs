/*
 * Each frame adds to a frame count, the unscaled elapsed time and the longest frame seen; once a
 * minute has passed, it logs average fps, the slowest frame, awake and total monsters and the
 * player count, then resets those counters.
 */
using System.Linq;
using UnityEngine;
using Valberex.Network;

namespace Valberex.Server
{
    /// <summary>Every minute: frame health plus what is hosted right now (awake monsters, players),
    /// the context needed to judge a slow minute.</summary>
    public sealed class ServerLoadLog : MonoBehaviour
    {
        private const float Interval = 60f;

        private float _since;

        private int _frames;

        private float _slowest;

        private void Update()
        {
            var dt = Time.unscaledDeltaTime;
            _frames++;
            _since += dt;
            _slowest = Mathf.Max(_slowest, dt);
            if (_since < Interval) return;

            var awake = 0;
            var monsters = 0;
            foreach (var brain in MonsterBrain.ServerAll)
            {
                if (brain == null) continue;
                monsters++;
                if (brain.ServerAwake) awake++;
            }

            // Fps uses the actual elapsed time, which can run past 60 s; for example, 3000 frames
            // over 60.02 s logs 50.0.
            Debug.Log($"[Valberex] Load: {_frames / _since:0.0} fps (target {Application.targetFrameRate}), slowest frame {_slowest * 1000f:0} ms, "
                + $"monsters awake {awake}/{monsters}, players {PlayerIdentity.ServerPlayers.Count()}.");
            // Clearing the counters starts the next minute's window.
            _since = 0f;
            _frames = 0;
            _slowest = 0f;
        }
    }
}
