using UnityEngine;
using Valberex.Data;
using Valberex.Network;

// No floating window on phones: the stub only refuses.
namespace Valberex.Client
{
    public sealed class AndroidPip : MonoBehaviour
    {
        /// <summary>
        /// PipFps and PollSeconds are not read by Enter.
        /// </summary>
        public const int PipFps = 10;
        private const float PollSeconds = 0.5f;

        public static bool InPip { get; private set; }

        // The button asks; the device says no and says why in plain words.
        public static void Enter()
        {
            // Enter only shows the refusal; InPip is never set here.
            PlayerStats.ShowLocalMessage(Loc.T("Bu telefon yüzen pencereyi desteklemiyor."));
        }
    }
}
