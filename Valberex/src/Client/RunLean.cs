using UnityEngine;

namespace Valberex.Client
{
    /// <summary>
    /// Koşarken üst gövdeyi hızla orantılı olarak öne eğer. Eğim, animasyonun o kareye kadar hesapladığı pozun
    /// üstüne omurga ve göğüs kemikleri arasında paylaştırılarak eklenir; göğüs kemiği yoksa tamamı omurgaya verilir.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class RunLean : MonoBehaviour
    {
        /// <summary>
        /// Degrees of forward lean at or above _fullSpeed.
        /// </summary>
        [SerializeField] private float _maxLean = 14f;
        [SerializeField] private float _fullSpeed = 5f;

        private const float Smoothing = 8f;

        private UnityEngine.Transform _spine;
        private UnityEngine.Transform _chest;
        private Vector3 _lastPosition;
        private float _lean;

        private void Awake()
        {
            Animator animator = GetComponent<Animator>();
            _spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            _chest = animator.GetBoneTransform(HumanBodyBones.Chest);
        }

        private void OnEnable()
        {
            // Resetting here stops a move made while disabled from showing up as one large speed
            // spike.
            _lastPosition = transform.position;
        }

        private void LateUpdate()
        {
            // Speed comes from the transform's movement, so any source of motion produces lean.
            Vector3 movement = transform.position - _lastPosition;
            _lastPosition = transform.position;
            movement.y = 0f;

            float speed = Time.deltaTime > 0f ? movement.magnitude / Time.deltaTime : 0f;
            // For example, 2.5 m/s with _fullSpeed 5 and _maxLean 14 gives a target of 7°.
            float target = (_maxLean * Mathf.Clamp01(speed / _fullSpeed));
            // Exponential smoothing, so the approach rate does not depend on frame rate.
            _lean = Mathf.Lerp(_lean, target, 1f - Mathf.Exp(-Smoothing * Time.deltaTime));
            if (_spine == null || _lean < 0.01f) return;

            // Eğimin yarısı omurgaya, yarısı göğse.
            Quaternion pitch = Quaternion.AngleAxis(_lean * 0.5f, transform.right);
            // Runs in LateUpdate, after the Animator has posed the bones for the frame.
            _spine.rotation = pitch * _spine.rotation;
            // Without a chest bone the half pitch is applied to the spine twice, giving it the
            // full lean.
            if (_chest != null) _chest.rotation = pitch * _chest.rotation;
            else _spine.rotation = pitch * _spine.rotation;
        }
    }
}
