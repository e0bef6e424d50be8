using System;
using UnityEngine;

namespace Valberex.Core
{
    /// <summary>Dünya Canavarı kuralları.</summary>
    [Serializable]
    public struct BossAttack
    {
        /// <summary>
        /// Duration for MeteorRain spans every drop plus the last wind-up, e.g. Count 5, Interval
        /// 2, WindUp 1.5 gives 9.5 seconds; Count 0 is clamped to the wind-up alone.
        /// </summary>
        public BossAttackKind Kind;
        public string Name;
        public float WindUp; // saniye
        public float Cooldown; // saniye — bir sonraki saldırıya kadar
        public float Radius; // metre
        public float SafeRadius; // metre — güvenli alan yarıçapı
        public int Count; // MeteorRain: düşüş sayısı
        public float Interval; // MeteorRain: saniye — ardışık iki düşüş arası
        public float DamageFraction; // MaxHealth'ın bu kesri; 0.35 = Üçlü Vuruş

        /// <summary>İşaretin görünür kaldığı süre.</summary>
        public float Duration => Kind == BossAttackKind.MeteorRain
            ? Mathf.Max(0, Count - 1) * Interval + WindUp
            : WindUp;
    }

    public static class BossRules
    {
        public const float TripleHit = 0.35f;
        public static readonly int[] AnnounceMinutes = { 10, 1 };

        /// <summary>Azami canın kesri kadar hasar, en az 1.</summary>
        public static int Damage(int maxHealth, float fraction) =>
            Math.Max(1, (int)Math.Ceiling(maxHealth * fraction));

        /// <summary>
        /// Distances are compared squared to avoid a square root; a point exactly on the edge
        /// counts as inside.
        /// </summary>
        public static bool Hits(BossAttackKind kind, Vector2 player, Vector2 center, float radius, Vector2 safeCenter, float safeRadius)
        {
            var inRing = (player - center).sqrMagnitude <= radius * radius;
            if (kind != BossAttackKind.SafeZone) return inRing;
            // For SafeZone the player is hit only when inside the attack circle and outside the
            // safe circle.
            return inRing && (player - safeCenter).sqrMagnitude > safeRadius * safeRadius;
        }

        /// <summary>Güvenli alan canavarın tam üstünde çıkmasın diye en az 1,5 güvenli yarıçap uzakta seçilir.</summary>
        public static Vector2 SafeSpot(Vector2 boss, float radius, float safeRadius, System.Random rng)
        {
            var angle = (float)(rng.NextDouble() * Math.PI * 2);
            // güvenli alan saldırı çemberinin dışına taşmasın
            var min = safeRadius * 1.5f;
            // When the attack circle is too small for the safe circle to fit beyond 1.5 safe
            // radii, max is held at min so the distance is fixed rather than negative.
            var max = Math.Max(min, radius - safeRadius);
            var distance = min + (float)rng.NextDouble() * (max - min);
            return boss + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
        }

        /// <summary>Bir öncekini atlayan, eşit ağırlıklı seçim; tek saldırıda 0 döner.</summary>
        public static int NextAttack(int count, int last, System.Random rng)
        {
            if (count <= 1) return 0;
            // A last outside 0..count-1 gives no exclusion: every attack is drawn alike.
            if (last < 0 || last >= count) return rng.Next(count);
            // Drawing from count-1 values and shifting those at or above last skips it with equal
            // weight.
            var i = rng.Next(count - 1);
            return i < last ? i : i + 1;
        }

        /// <summary>
        /// Equal or inverted bounds return min rather than a negative span.
        /// </summary>
        public static float RespawnDelay(float min, float max, System.Random rng) =>
            max <= min ? min : min + (float)rng.NextDouble() * (max - min);

        /// <summary>Bu tick'te duyurulacak geri sayım dakikası, yoksa 0.</summary>
        public static int AnnouncementDue(double secondsLeftBefore, double secondsLeftNow)
        {
            // Checked in array order, so if one tick crosses both thresholds only 10 is returned.
            foreach (var minutes in AnnounceMinutes)
            {
                var threshold = minutes * 60d;
                // Crossing is detected between two ticks, so each threshold fires once even at
                // coarse tick rates.
                if (secondsLeftBefore >= threshold && secondsLeftNow < threshold) return minutes;
            }
            return 0;
        }
    }
}
