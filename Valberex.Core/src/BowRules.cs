using System;
using UnityEngine;

namespace Valberex.Core
{
    /// <summary>
    /// Uzak dövüş hareketi.
    /// </summary>
    public static class BowRules
    {
        /// <summary>
        /// Release needs the full draw time, and the draw is cancelled by moving more than 0.35
        /// during it.
        /// </summary>
        public const float DrawSeconds = 0.49f;
        public const float StillSpeed = 0.6f;
        public const float CancelDistance = 0.35f;
        /// <summary>Çekiş sürerken menzile eklenen pay.</summary>
        public const float ReleaseSlack = 4f;

        /// <summary>Uzak saldırıda kovalarken menzilden bu kadar içeride durulur.</summary>
        public const float RangedApproachMargin = 2.5f;

        public static bool CanDraw(float speed) => speed <= StillSpeed;
        public static bool Released(float secondsDrawing) => secondsDrawing >= DrawSeconds;
        public static bool Cancelled(float movedSinceDraw) => movedSinceDraw > CancelDistance;

        /// <summary>Çekiş sürerken bu aşıldıysa hedef menzilden çıkmıştır.</summary>
        public static bool LostDuringDraw(float distance, float range) => distance > range + ReleaseSlack;

        /// <summary>Kovalarken nereye kadar koşulur.</summary>
        public static float ChaseStop(float range, bool ranged) =>
            ranged ? Math.Max(range * 0.6f, range - RangedApproachMargin) : range - 0.3f;
    }
}
