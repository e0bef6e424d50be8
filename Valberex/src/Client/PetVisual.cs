using UnityEngine;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// The pet around its owner: a fairy hovering at the owner's shoulder
    /// with a wing-flutter and a soft glow, lobbing a short hop toward a
    /// drop when it fetches one (see PlayerPet.ClientFetched). Nobody's
    /// gameplay logic lives here. Built at runtime (no prefab) so nothing
    /// has to be wired in the editor.
    /// </summary>
    [RequireComponent(typeof(PlayerPet))]
    public sealed class PetVisual : MonoBehaviour
    {
        [SerializeField] private Material _material;

        private PlayerPet _pet;
        private Transform _fairy, _wingLeft, _wingRight;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly Color GlowColor = new Color(0.8f, 2.4f, 1.9f);
        private static readonly Color WingColor = new Color(1.6f, 1.9f, 2.2f);

        private void Awake() => _pet = GetComponent<PlayerPet>();

        private Vector3 _fetchTarget;
        private float _fetchStart = -1f;
        private const float FollowSharpness = 6f;
        private const float FetchSeconds = 0.9f;

        private void OnEnable() => PlayerPet.ClientFetched += OnFetched;
        private void OnDisable()
        {
            PlayerPet.ClientFetched -= OnFetched;
            // The fairy is a root object, not a child, so it has to be destroyed explicitly; it is
            // rebuilt on the next enable.
            if (_fairy != null) Destroy(_fairy.gameObject);
            _fairy = null;
        }

        private void OnFetched(PlayerPet pet, Vector3 at)
        {
            // The event is static and shared by every pet, so only this component's own pet
            // reacts.
            if (pet != _pet) return;
            // Lift the pickup target slightly so the fairy lands "on" the
            // drop rather than half inside the floor mesh.
            _fetchTarget = at + Vector3.up * 0.7f;
            _fetchStart = Time.time;
        }

        private void LateUpdate()
        {
            if (Application.isBatchMode) return;
            if (!_pet.Summoned)
            {
                if (_fairy != null) _fairy.gameObject.SetActive(false);
                return;
            }
            if (_fairy == null) Build();
            _fairy.gameObject.SetActive(true);

            // The idle spot sits at the owner's right shoulder, bobbing 0.12 above and below a
            // height of 1.9.
            Vector3 idle = transform.position + transform.right * 0.7f
                         + Vector3.up * (1.9f + Mathf.Sin(Time.time * 2.6f) * 0.12f);
            Vector3 target = idle;
            if (_fetchStart >= 0f)
            {
                float t = (Time.time - _fetchStart) / FetchSeconds;
                if (t >= 1f)
                {
                    // The hop is over; back to following.
                    _fetchStart = -1f;
                }
                else
                {
                    // The sine curve reaches the drop halfway through and comes back by the end;
                    // at t 0.5 the target is exactly the drop.
                    target = Vector3.Lerp(idle, _fetchTarget,
                        Mathf.Sin(t * Mathf.PI));
                }
            }
            // A sharper follow during a fetch keeps the hop close to its path; the exponential
            // form stays independent of frame rate.
            float sharpness = _fetchStart >= 0f ? 20f : FollowSharpness;
            _fairy.position = Vector3.Lerp(_fairy.position, target,
                1f - Mathf.Exp(-sharpness * Time.deltaTime));

            Vector3 heading = target - _fairy.position;
            heading.y = 0f;
            // Below 0.02 units of horizontal distance the heading is too small to give a stable
            // LookRotation, so the facing is held.
            if (heading.sqrMagnitude > 0.0004f)
                _fairy.rotation = Quaternion.Slerp(_fairy.rotation,
                    Quaternion.LookRotation(heading), 8f * Time.deltaTime);

            // Wings: a small, fast flap on top of a fixed spread.
            float flutter = Mathf.Sin(Time.time * 28f) * 35f;
            _wingLeft.localRotation = Quaternion.Euler(0f, 0f, 25f + flutter);
            _wingRight.localRotation = Quaternion.Euler(0f, 0f, -25f - flutter);
        }

        private void Build()
        {
            _fairy = new GameObject("Pet Fairy").transform;
            _fairy.position = transform.position + Vector3.up * 2f;
            Part("Glow", _fairy, Vector3.zero, Vector3.one * 0.22f, GlowColor);
            _wingLeft = Part("Wing L", _fairy, new Vector3(-0.08f, 0.04f, -0.02f),
                new Vector3(0.22f, 0.12f, 0.02f), WingColor, -0.1f);
            _wingRight = Part("Wing R", _fairy, new Vector3(0.08f, 0.04f, -0.02f),
                new Vector3(0.22f, 0.12f, 0.02f), WingColor, 0.1f);
            Light light = new GameObject("Light").AddComponent<Light>();
            light.transform.SetParent(_fairy, false);
            light.type = LightType.Point;
            light.color = new Color(0.55f, 1f, 0.85f);
            light.intensity = 1.6f;
            light.range = 3f;
        }

        private Transform Part(string name, Transform parent, Vector3 position,
            Vector3 scale, Color color, float pivotOffset = 0f)
        {
            Transform pivot = new GameObject(name).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = position;
            GameObject shape = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removing the collider keeps the fairy out of physics and ground raycasts.
            Destroy(shape.GetComponent<Collider>());
            shape.transform.SetParent(pivot, false);
            // Offset the shape within its pivot so a wing can hinge from
            // its inner edge instead of its center.
            shape.transform.localPosition = new Vector3(pivotOffset, 0f, 0f);
            shape.transform.localScale = scale;
            MeshRenderer renderer = shape.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Without an assigned material the primitive keeps its default material.
            if (_material != null) renderer.sharedMaterial = _material;
            var block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, color);
            renderer.SetPropertyBlock(block);
            return pivot;
        }
    }
}
