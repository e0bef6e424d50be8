using System;
using System.Collections.Generic;
using UnityEngine;
using Valberex.Network;

namespace Valberex.Client
{
    // Everything a boss shows the instant it starts a telegraphed attack, through this one
    // place: an announcement event with the boss's name and the attack, a pulsing glow on the
    // boss for the windup, and a cast pose on its animator.
    public sealed class BossCastEffect : MonoBehaviour
    {
        public const float WarnDistance = 50f;

        private MaterialPropertyBlock _block;
        private Light _light;
        private float _start, _seconds;

        // (renderer, submesh, resting colour, property id) for every lit surface the creature has.
        private readonly List<(Renderer r, int slot, Color rest, int id)> _slots = new List<(Renderer, int, Color, int)>();
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly Color Glow = new Color(1f, 0.25f, 0.2f);
        private static readonly int CastId = Animator.StringToHash("Cast");
        private static readonly int SkillId = Animator.StringToHash("Skill");
        private static readonly int SkillAnimId = Animator.StringToHash("SkillAnim");

        // Raised with the boss's position, its name, the attack's name and the windup seconds.
        public static event Action<Vector3, string, string, float> Cast;

        public static void Play(Transform boss, string attackName, float seconds)
        {
            // Nothing is shown in batch mode; a missing boss also raises no event.
            if (Application.isBatchMode || boss == null) return;
            var targetable = boss.GetComponent<Targetable>();
            // A boss without Targetable is announced with an empty name.
            Cast?.Invoke(boss.position, targetable != null ? targetable.DisplayName : "", attackName, seconds);
            var effect = boss.GetComponent<BossCastEffect>();
            if (effect == null) effect = boss.gameObject.AddComponent<BossCastEffect>();
            effect.Begin(seconds);
            PlayCastPose(boss.GetComponentInChildren<Animator>());
        }

        // A controller with a Cast trigger plays it; one with a skill animation index plays
        // skill 4 instead.
        private static void PlayCastPose(Animator animator)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return;
            bool hasCast = false, hasSkill = false;
            foreach (var parameter in animator.parameters)
            {
                // Only the parameter names are checked; a controller without either has no cast
                // pose.
                hasCast |= parameter.nameHash == CastId;
                hasSkill |= parameter.nameHash == SkillAnimId;
            }
            if (hasCast) animator.SetTrigger(CastId);
            else if (hasSkill) { animator.SetInteger(SkillAnimId, (int)Data.SkillAnim.Cast); animator.SetTrigger(SkillId); }
        }

        private void Begin(float seconds)
        {
            _start = Time.time;
            // Windups shorter than 0.3 s are stretched, which also keeps Update from dividing by
            // zero.
            _seconds = Mathf.Max(0.3f, seconds);
            if (_light == null)
            {
                // A light tints what is around the boss as well as the boss itself.
                var go = new GameObject("Boss Glow");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.up * 2f;
                _light = go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = Glow;
                _light.range = 12f;
                _light.shadows = LightShadows.None;
            }
            // Once, not per cast: the shared materials are read and tinted through property
            // blocks, so no material copies are made.
            if (_slots.Count == 0)
            {
                foreach (var renderer in GetComponentsInChildren<Renderer>())
                {
                    // Particle renderers are skipped so effects keep their own colours.
                    if (renderer is ParticleSystemRenderer) continue;
                    var materials = renderer.sharedMaterials;
                    for (int slot = 0; slot < materials.Length; slot++)
                    {
                        var material = materials[slot];
                        if (material == null) continue;
                        // Shaders with _BaseColor use it; the others use _Color.
                        int id = material.HasProperty(BaseColorId) ? BaseColorId
                            : material.HasProperty(ColorId) ? ColorId : 0;
                        // Surfaces with neither colour property cannot be tinted and are left out.
                        if (id != 0) _slots.Add((renderer, slot, material.GetColor(id), id));
                    }
                }
            }
            if (_block == null) _block = new MaterialPropertyBlock();
            // Enabling restarts Update, which Stop turned off.
            enabled = true;
        }

        // Pulses faster as the windup runs out, the way a charge builds, and tints the body.
        private void Update()
        {
            float t = (Time.time - _start) / _seconds;
            if (t >= 1f) { Stop(); return; }
            // The pulse speeds from 8 to 22 rad/s over the windup; halfway, for example, about 15
            // rad/s, about 2.4 pulses a second.
            float pulse = 0.5f + 0.5f * Mathf.Sin((Time.time - _start) * Mathf.Lerp(8f, 22f, t));
            _light.enabled = true;
            _light.intensity = Mathf.Lerp(3f, 9f, pulse);
            // The tint swings between 35% and 75% toward the glow colour with the pulse.
            float mix = Mathf.Lerp(0.35f, 0.75f, pulse);
            foreach (var (renderer, slot, rest, id) in _slots)
            {
                if (renderer == null) continue;
                renderer.GetPropertyBlock(_block, slot);
                _block.SetColor(id, Color.Lerp(rest, Glow, mix));
                renderer.SetPropertyBlock(_block, slot);
            }
        }

        private void Stop()
        {
            if (_light != null) _light.enabled = false;
            foreach (var (renderer, slot, _, _) in _slots)
                if (renderer != null) renderer.SetPropertyBlock(null, slot);
            enabled = false;
        }

        // Nothing must still glow on a disabled boss.
        private void OnDisable()
        {
            // Property blocks are left alone here, and enabled is cleared before Update can run
            // again.
            if (_light != null) _light.enabled = false;
        }
    }
}
