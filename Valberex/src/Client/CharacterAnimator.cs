using UnityEngine;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Drives a character's Animator from Valberex state — movement speed, alive/dead,
    /// attack and hit events. Each character prefab places the Animator on its model
    /// child with a controller bound to the shared parameter set; the motions inside
    /// are edited per character. Characters without a rigged animator are untouched.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public sealed class CharacterAnimator : MonoBehaviour
    {
        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int AttackId = Animator.StringToHash("Attack");
        private static readonly int DeadId = Animator.StringToHash("Dead");
        private static readonly int HitId = Animator.StringToHash("Hit");
        private static readonly int AttackIndexId = Animator.StringToHash("AttackIndex");
        private static readonly int SkillId = Animator.StringToHash("Skill");
        private static readonly int SkillAnimId = Animator.StringToHash("SkillAnim");
        private static readonly int SkillTag = Animator.StringToHash("Skill");
        private Animator _animator;
        private Health _health;
        private IAttackEvents _attacks;
        private PlayerSkills _skills;
        private PlayerIdentity _identity;
        private int _swing;
        private const float SpeedSmoothing = 10f;
        private Vector3 _lastPosition;
        private float _speed;

        private void Awake()
        {
            // Batch mode means no rendering, so animators and this script are switched off
            // entirely.
            if (Application.isBatchMode)
            {
                // Dedicated server: keep animators silent.
                foreach (var animator in GetComponentsInChildren<Animator>(true))
                    animator.enabled = false;
                enabled = false;
                return;
            }

            _health = GetComponent<Health>();
            // Melee and ranged share one attack event.
            _attacks = GetComponent<IAttackEvents>();
            _skills = GetComponent<PlayerSkills>();
            _identity = GetComponent<PlayerIdentity>();
            _lastPosition = transform.position;
        }

        private void OnEnable()
        {
            if (_attacks != null) _attacks.AttackPerformed += OnAttackPerformed;
            Health.DamageShown += OnDamageShown;
            PlayerSkills.ClientCast += OnCast;
        }

        private void OnDisable()
        {
            if (_attacks != null) _attacks.AttackPerformed -= OnAttackPerformed;
            Health.DamageShown -= OnDamageShown;
            PlayerSkills.ClientCast -= OnCast;
        }

        private void Update()
        {
            // The animator lives on the chosen class model — the right one only appears once
            // CharacterModelSelector has run on this player, often after Awake or even after the
            // first frame if the class arrived over the network.
            if (_animator == null || !_animator.isActiveAndEnabled)
                _animator = GetComponentInChildren<Animator>();
            // Models without a controller are left alone.
            if (_animator == null || _animator.runtimeAnimatorController == null) return;

            // Speed from observed movement, so it covers player input and AI alike.
            var delta = transform.position - _lastPosition;
            // Vertical movement is ignored, so falls and jumps do not read as running.
            delta.y = 0f;
            _lastPosition = transform.position;
            // Guards against division by zero on a paused or zero-length frame.
            float real = Time.deltaTime > 0f ? delta.magnitude / Time.deltaTime : 0f;
            _speed = Mathf.Lerp(_speed, real, 1f - Mathf.Exp(-SpeedSmoothing * Time.deltaTime));
            _animator.SetFloat(SpeedId, _speed);

            // Dead is only set once Health is networked, so the default value before sync does not
            // show a corpse.
            bool synced = _health.IsClientInitialized || _health.IsServerInitialized;
            _animator.SetBool(DeadId, synced && !_health.IsAlive);
        }

        private bool CanAnimate => _animator != null && _animator.runtimeAnimatorController != null;

        private void OnAttackPerformed()
        {
            if (!CanAnimate) return;
            // A blow does nothing while a skill is playing — leave that take to finish.
            var playing = _animator.GetCurrentAnimatorStateInfo(0);
            // Attacks are dropped during the first 80% of a Skill-tagged state on layer 0.
            if (playing.tagHash == SkillTag && playing.normalizedTime < 0.8f) return;
            // Alternate between the model's two slash takes so rapid swings read as a combo.
            if (HasParameter(AttackIndexId)) _animator.SetInteger(AttackIndexId, _swing);
            // A mage draws no swing arc.
            if (_identity != null && _identity.Class != Shared.CharacterClass.Mage)
                SkillVfx.Swing(transform, SwingColor(_identity.Class), _swing, 2.1f);
            // Toggles between 0 and 1 for the next swing.
            _swing = 1 - _swing;
            _animator.SetTrigger(AttackId);
        }

        /// <summary>Swing arc colour per class; white for any other.</summary>
        private static Color SwingColor(Shared.CharacterClass characterClass) => characterClass switch
        {
            Shared.CharacterClass.Warrior => new Color(1f, 0.85f, 0.60f),
            Shared.CharacterClass.Rogue => new Color(0.85f, 0.60f, 1f),
            Shared.CharacterClass.Priest => new Color(1f, 0.95f, 0.60f),
            _ => Color.white,
        };

        /// <summary>Plays the taken skill's take when the model has one, the plain slash when it does not.</summary>
        private void OnCast(Data.SkillDefinition skill, PlayerSkills caster, Transform target, Vector3 point)
        {
            // The cast event is static, so each animator reacts only to its own caster.
            if (caster != _skills || skill == null || !CanAnimate) return;
            if (!HasParameter(SkillId))
            {
                _animator.SetTrigger(AttackId);
                return;
            }
            // Clears a pending attack trigger so it cannot fire after the skill take.
            _animator.ResetTrigger(AttackId);
            _animator.SetInteger(SkillAnimId, (int)skill.Animation);
            _animator.SetTrigger(SkillId);
        }

        private bool HasParameter(int id)
        {
            foreach (var parameter in _animator.parameters)
                if (parameter.nameHash == id) return true;
            return false;
        }

        private void OnDamageShown(Health health, int amount)
        {
            // No hit reaction on a character that is already dead.
            if (health != _health || !CanAnimate || !_health.IsAlive) return;
            _animator.SetTrigger(HitId);
        }
    }
}
