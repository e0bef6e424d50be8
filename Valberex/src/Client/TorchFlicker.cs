/*
 * Makes a Light flicker. Awake stores its starting intensity and a random seed from 0 to 100. Each
 * frame reads Perlin noise along the seed's row, maps it roughly to -1..1 and scales the intensity
 * by 1 ± amplitude.
 */
using UnityEngine;

namespace Valberex.Client
{
    /// <summary>Işığın şiddetini Perlin gürültüsüyle titretir; her meşale kendi tohumunu alır.</summary>
    [RequireComponent(typeof(Light))]
    public sealed class TorchFlicker : MonoBehaviour
    {
        [SerializeField] private float _amplitude = 0.25f;
        [SerializeField] private float _speed = 6f;

        private Light _light;
        private float _baseIntensity;
        private float _seed;

        private void Awake()
        {
            _light = GetComponent<Light>();
            _baseIntensity = _light.intensity;
            _seed = Random.value * 100f;
        }

        private void Update()
        {
            float noise = Mathf.PerlinNoise(_seed, Time.time * _speed) * 2f - 1f;
            // Example: with a base of 2 and amplitude 0.25, the intensity moves between about 1.5
            // and 2.5.
            _light.intensity = _baseIntensity * (1f + _amplitude * noise);
        }
    }
}
