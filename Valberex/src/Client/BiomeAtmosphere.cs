using UnityEngine;
using Valberex.Core;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Shifts the air — fog, ambient light and sun — toward the biome the local player
    /// stands in, easing between biomes so leaving one never jumps. Other scenes ease back
    /// to the RenderSettings the scene started with, so only Avlak's lands change.
    /// </summary>
    [RequireComponent(typeof(UnityEngine.Camera))]
    public sealed class BiomeAtmosphere : MonoBehaviour
    {
        private const float BlendSpeed = 0.8f;

        /// <summary>Biome under the local player, null outside Avlak.</summary>
        public static Biome? Current { get; private set; }

        /// <summary>
        /// One full set of atmosphere values, so a whole look can be blended with a single Lerp.
        /// </summary>
        private struct Air
        {
            public Color Fog;
            public Color Ambient;
            public Color Sun;
            public float FogStart;
            public float FogEnd;
            public float SunIntensity;

            public static Air Lerp(Air a, Air b, float t) => new()
            {
                Fog = Color.Lerp(a.Fog, b.Fog, t),
                Ambient = Color.Lerp(a.Ambient, b.Ambient, t),
                Sun = Color.Lerp(a.Sun, b.Sun, t),
                FogStart = Mathf.Lerp(a.FogStart, b.FogStart, t),
                FogEnd = Mathf.Lerp(a.FogEnd, b.FogEnd, t),
                SunIntensity = Mathf.Lerp(a.SunIntensity, b.SunIntensity, t),
            };
        }

        private Air _baseline;   // scene defaults
        private Air _now;        // what the screen shows — eases toward target
        private Light _sun;

        private void Start()
        {
            // Captured once at start, so the baseline is whatever the scene had before this script
            // first wrote to RenderSettings.
            _sun = RenderSettings.sun;
            _baseline = new Air
            {
                Fog = RenderSettings.fogColor,
                Ambient = RenderSettings.ambientSkyColor,
                FogStart = RenderSettings.fogStartDistance,
                FogEnd = RenderSettings.fogEndDistance,
                Sun = _sun != null ? _sun.color : Color.white,
                SunIntensity = _sun != null ? _sun.intensity : 1f,
            };
            _now = _baseline;
        }

        private static Air For(Biome biome) => biome switch
        {
            // Forest: leaf-green canopy light, soft mist.
            Biome.Forest => new Air
            {
                Fog = new Color(0.36f, 0.46f, 0.40f), Ambient = new Color(0.45f, 0.55f, 0.50f),
                Sun = new Color(0.90f, 0.95f, 0.80f), FogStart = 45f, FogEnd = 250f, SunIntensity = 1.05f,
            },
            // Desert: hazy warm dust under a bright sun.
            Biome.Desert => new Air
            {
                Fog = new Color(0.88f, 0.76f, 0.58f), Ambient = new Color(0.80f, 0.70f, 0.56f),
                Sun = new Color(1.00f, 0.88f, 0.70f), FogStart = 90f, FogEnd = 430f, SunIntensity = 1.55f,
            },
            // Snow: cold pale blue air.
            Biome.Snow => new Air
            {
                Fog = new Color(0.84f, 0.88f, 0.95f), Ambient = new Color(0.72f, 0.80f, 0.92f),
                Sun = new Color(0.92f, 0.96f, 1.00f), FogStart = 55f, FogEnd = 300f, SunIntensity = 1.25f,
            },
            // Volcano: rust-red light and dark fog.
            Biome.Volcano => new Air
            {
                Fog = new Color(0.48f, 0.32f, 0.26f), Ambient = new Color(0.78f, 0.58f, 0.52f),
                Sun = new Color(1.00f, 0.72f, 0.55f), FogStart = 60f, FogEnd = 320f, SunIntensity = 1.30f,
            },
            // Meadow: crisp clear heights.
            _ => new Air
            {
                Fog = new Color(0.68f, 0.75f, 0.83f), Ambient = new Color(0.62f, 0.70f, 0.82f),
                Sun = new Color(1.00f, 0.94f, 0.84f), FogStart = 140f, FogEnd = 520f, SunIntensity = 1.35f,
            },
        };

        private void LateUpdate()
        {
            var player = PlayerController.Local;
            var zone = player != null ? Zone.At(player.transform.position) : null;
            // Underground leaves the render settings untouched so the camera's black fog owns
            // them; only Current is cleared.
            if (zone != null && zone.Underground)
            {
                Current = null;
                return;
            }

            var target = _baseline;
            Current = null;
            // Only zone 2 blends biomes; every other zone eases toward the scene baseline.
            if (zone != null && zone.Id == Zone.FieldsId)
            {
                // Biome layout is measured relative to the zone origin, on the ground plane only.
                var local = player.transform.position - zone.transform.position;
                Current = AvlakLayout.BiomeAt(local.x, local.z);
                // Blend by weight so ring borders and the centre mix instead of stepping.
                target = For(Biome.Meadow);
                float total = AvlakLayout.Weight(Biome.Meadow, local.x, local.z);
                foreach (var biome in new[] { Biome.Forest, Biome.Desert, Biome.Snow, Biome.Volcano })
                {
                    float w = AvlakLayout.Weight(biome, local.x, local.z);
                    if (w <= 0) continue;
                    total += w;
                    // Running weighted average: each biome pulls the blend by its share of the
                    // weight seen so far. With Meadow at 1 and Forest at 1, t is 1/2, an even mix.
                    // The 0.0001 floor keeps a zero total from dividing by zero.
                    target = Air.Lerp(target, For(biome), w / Mathf.Max(0.0001f, total));
                }
            }

            // Frame-rate independent easing: with BlendSpeed 0.8 about 55% of the gap closes per
            // second, so a 60 fps and a 30 fps client reach the same air at the same time.
            _now = Air.Lerp(_now, target, 1f - Mathf.Exp(-BlendSpeed * Time.deltaTime));
            Apply(_now);
        }

        private void Apply(Air air)
        {
            RenderSettings.fogColor = air.Fog;
            RenderSettings.fogStartDistance = air.FogStart;
            RenderSettings.fogEndDistance = air.FogEnd;
            RenderSettings.ambientSkyColor = air.Ambient;
            // Without a scene sun only fog and ambient change.
            if (_sun == null) return;
            _sun.color = air.Sun;
            _sun.intensity = air.SunIntensity;
        }
    }
}
