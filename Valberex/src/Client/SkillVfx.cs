/*
 * Turns skill casts and damage events into short-lived visuals on the client. OnEnable hooks Play
 * to PlayerSkills.ClientCast and OnDamageShown to Health.DamageShown. Play chooses a recipe from
 * the skill's Vfx kind and builds it from builder helpers, each of which spawns a fresh
 * GameObject. Particle builders share NewSystem's setup and Emit's single delayed burst. Mesh and
 * line effects derive from Timed, which hides them until a delay passes and then drives a 0..1
 * progress. Projectile and Lob hand their bodies to ProjectileMover, whose arrival callback spawns
 * the impact pieces where the body ends up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Valberex.Data;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Client-side presentation for cast skills. Each skill kind gets its own readable effect:
    /// a sweeping weapon arc, expanding shockwave, light pillar, lightning bolt, multi-layer
    /// burst, thrown projectile, AoE field and more — all built from procedural meshes and
    /// particles with one shared material. Effects are cosmetic and fully local: the server
    /// keeps owning all skill outcomes.
    /// </summary>
    public sealed class SkillVfx : MonoBehaviour
    {
        /// <summary>
        /// Offset from a character's root up to where impacts, arcs and drip emitters sit;
        /// ProjectileMover also adds it to a live target's position while homing.
        /// </summary>
        private const float ChestHeight = 1f;
        // Characters are ~1.8m tall: effect geometry is authored at a smaller per-channel size
        // and every generated style scales it up to read at that height.
        private const float SizeScale = 2.4f;
        // Projectile skills use a physical travel time from origin to target rather than a fixed
        // flight duration: casting from range looks like a real throw/shoot, while casting at
        // point-blank is nearly instant like a melee swing.
        private const float ProjectileSpeed = 20f;

        // The shared skill VFX material the catalog assigns.
        private static Material Material => SkillCatalog.Instance != null ? SkillCatalog.Instance.VfxMaterial : null;

        /// <summary>
        /// The handlers are static, so every enabled instance adds another subscription to the same
        /// methods, and each cast or damage event then runs once per enabled instance.
        /// </summary>
        private void OnEnable()
        {
            PlayerSkills.ClientCast += Play;
            Health.DamageShown += OnDamageShown;
        }

        /// <summary>
        /// Undoes exactly what OnEnable added; the static events outlive this component, so without
        /// this the handlers would stay registered after it is disabled or destroyed.
        /// </summary>
        private void OnDisable()
        {
            PlayerSkills.ClientCast -= Play;
            Health.DamageShown -= OnDamageShown;
        }

        private static void OnDamageShown(Health health, int amount)
        {
            // Zero or negative damage spawns nothing.
            if (health == null || amount <= 0) return;
            // Strength is damage relative to 15% of max health. Max 200 gives a divisor of 30, so
            // 15 damage gives 0.5 and 60 damage clamps to 1; a Max of 0 falls back to a divisor of
            // 1.
            float strength = Mathf.Clamp01(amount / Mathf.Max(1f, health.Max * 0.15f));
            // Player victims get a red spark and everything else gets orange, decided only by
            // whether a PlayerIdentity component is present.
            bool player = health.GetComponent<PlayerIdentity>() != null;
            HitSpark(health.transform.position + Vector3.up * ChestHeight, player ? new Color(1f, 0.25f, 0.2f) : new Color(1f, 0.75f, 0.35f), strength);
        }

        /// <summary>
        /// The anchor points are computed once here and shared by every recipe. A kind with no case
        /// below spawns nothing.
        /// </summary>
        private static void Play(SkillDefinition skill, PlayerSkills caster, Transform target, Vector3 center)
        {
            // Batch mode skips every effect, and so does a catalog that has no material, since
            // nothing could be drawn with it.
            if (Application.isBatchMode || Material == null) return;
            Color color = skill.Color;
            Transform t = caster.transform;
            Vector3 origin = t.position;
            // A live target wins over the cast center. Toward is at ground level, and impact lifts
            // it to chest height.
            Vector3 toward = target != null ? target.position : center;
            Vector3 impact = toward + Vector3.up * ChestHeight;
            // The launch point for thrown effects is 1.2 above the caster's root and 0.5 ahead
            // along its facing.
            Vector3 muzzle = origin + Vector3.up * 1.2f + t.forward * 0.5f;
            // This is the horizontal direction from caster to aim point. When the aim point sits
            // on the caster, as with a self-cast, Flat falls back to the caster's current facing.
            Vector3 forward = Flat(toward - origin, t.forward);

            switch (skill.Vfx)
            {
                // --- simple melee / impacts ---
                case SkillVfxKind.Slash:
                    // Arc arguments are radius, width, degrees, tilt, seconds and delay. A wide
                    // colored band starts 0.12 s in, and a narrower white band follows 0.02 s
                    // later. The sparks and flash wait 0.2 s so they land as the sweep reaches the
                    // target.
                    Arc(origin, forward, color, 2.3f, 0.9f, 170f, -50f, 0.32f, 0.12f);
                    Arc(origin, forward, Color.white, 2f, 0.35f, 150f, -50f, 0.28f, 0.14f);
                    Sparks(impact, color, 40, 11f, 0.45f, 0.2f);
                    Flash(impact, color, 5f, 0.3f, 0.2f);
                    break;

                case SkillVfxKind.Whirlwind:
                    // Three arcs rotated 0, 120 and 240 degrees about the vertical axis start 0.08
                    // s apart, so together they read as a spin.
                    for (int i = 0; i < 3; i++)
                        Arc(origin, Quaternion.Euler(0f, i * 120f, 0f) * forward, color, skill.Radius * 0.75f, 1.1f, 200f, 8f, 0.45f, i * 0.08f);
                    // The last argument makes the ring grow from 0.3 out to the skill's radius.
                    Shockwave(origin, color, skill.Radius, 0.45f, 0.9f, 0f, true);
                    // The swirl adds orbital velocity, so the motes circle as they spread outward
                    // at 3 units per second.
                    Ring(origin + Vector3.up * 0.8f, color, skill.Radius * 0.8f, 160, 0.22f, 0.5f, 3f, true);
                    Flash(origin + Vector3.up, color, 4f, 0.35f);
                    break;

                // Both kinds share the same self-centered rings, pillar and motes, tinted by the
                // skill's color.
                case SkillVfxKind.Shout:
                case SkillVfxKind.Bless:
                    Shockwave(origin, color, 7f, 0.6f, 0.6f, 0f);
                    Shockwave(origin, Color.white, 4.5f, 0.45f, 0.4f, 0.1f);
                    Pillar(origin, color, 1.2f, 3.5f, 0.9f);
                    // The motes are parented to the caster, so they stay on a moving caster for
                    // their 1.2 s.
                    Rising(origin, color, 1.1f, 60, 0.2f, 1.2f, t);
                    Flash(origin + Vector3.up * 1.5f, color, 5f, 0.6f);
                    break;

                case SkillVfxKind.Quake:
                    // The whole quake is centered 1.2 ahead of the caster, and every piece,
                    // including the shake, waits 0.25 s so they all land together.
                    Shockwave(origin + forward * 1.2f, color, skill.Radius, 0.55f, 1.6f, 0.25f);
                    Shockwave(origin + forward * 1.2f, Color.white, skill.Radius * 0.6f, 0.4f, 0.6f, 0.25f);
                    Debris(origin + forward * 1.2f, new Color(0.9f, 0.6f, 0.3f), skill.Radius * 0.6f, 60, 0.25f);
                    Sparks(origin + forward * 1.2f + Vector3.up * 0.3f, color, 50, 9f, 0.5f, 0.25f, true);
                    Flash(origin + forward * 1.2f + Vector3.up, color, 7f, 0.4f, 0.25f);
                    // A positive delay routes the shake through a DelayedAction object instead of
                    // firing it at once.
                    Shake(origin, 0.35f, 0.4f, 0.25f);
                    break;

                case SkillVfxKind.Charge:
                    // A straight streak, since Streak uses no jitter, runs from 1.5 behind the
                    // caster to the target, then an arc faces back toward the caster from the
                    // target.
                    Streak(origin - forward * 1.5f, toward, color, 0.35f);
                    Arc(toward, -forward, color, 2.4f, 1f, 180f, -35f, 0.3f, 0.12f);
                    Sparks(impact, color, 60, 13f, 0.5f, 0.15f);
                    Shockwave(toward, color, 3f, 0.3f, 0.6f, 0.15f);
                    Flash(impact, color, 6f, 0.35f, 0.15f);
                    Shake(toward, 0.25f, 0.25f, 0.15f);
                    break;

                case SkillVfxKind.BladeStorm:
                    // Hits and Delay are floored at 1 and 0.1. For example, Hits 3 and Delay 0.05
                    // give waves at 0, 0.1 and 0.2 s.
                    int hits = Mathf.Max(1, skill.Hits);
                    float interval = Mathf.Max(0.1f, skill.Delay);
                    for (int i = 0; i < hits; i++)
                    {
                        float at = i * interval;
                        // Each wave draws four arcs 90 degrees apart, and each wave is turned 45
                        // degrees further than the last. Odd arcs are lightened halfway toward
                        // white. The direction is a world vector that Arc converts into the
                        // caster's local frame.
                        for (int j = 0; j < 4; j++)
                            Arc(t, Quaternion.Euler(0f, j * 90f + i * 45f, 0f) * Vector3.forward, Color.Lerp(color, Color.white, (j % 2) * 0.5f), skill.Radius * 0.8f, 1.2f, 160f, 12f, 0.35f, at + j * 0.04f, false);
                        // Passing the caster parents the ring, so every wave's shockwave travels
                        // with a moving caster.
                        Shockwave(origin, color, skill.Radius, 0.35f, 0.7f, at, true, t);
                        Sparks(origin + Vector3.up, color, 30, 12f, 0.35f, at);
                    }
                    Flash(origin + Vector3.up, color, 5f, 1f);
                    break;

                case SkillVfxKind.Stab:
                    // Two jabs start 0.15 s apart, and each is matched by sparks 0.02 s after it.
                    Thrust(origin, forward, color, 0.1f);
                    Thrust(origin, forward, color, 0.25f);
                    Sparks(impact, color, 25, 9f, 0.3f, 0.12f);
                    Sparks(impact, color, 25, 9f, 0.3f, 0.27f);
                    break;

                case SkillVfxKind.Poison:
                    Thrust(origin, forward, color, 0.12f);
                    Burst(impact, color, 35, 4f, 0.2f, 0.45f, 0.3f, 0.15f);
                    // This call loops motes for PoisonSeconds and parents them to the target when
                    // there is one. Without a target they stay at the world aim point.
                    Rising(toward, color, 0.5f, 6, 0.18f, skill.PoisonSeconds, target, true);
                    break;

                case SkillVfxKind.Bleed:
                    Arc(origin, forward, color, 1.9f, 0.5f, 120f, 60f, 0.22f, 0.1f);
                    Arc(origin, forward, color, 1.9f, 0.5f, 120f, -60f, 0.22f, 0.2f);
                    // Dark red sparks with gravity 1.5 instead of the default 0.6, so they fall
                    // quickly.
                    Sparks(impact, new Color(0.8f, 0.02f, 0.03f), 50, 7f, 0.6f, 0.2f, false, 1.5f);
                    // Dripping does nothing without a target or a positive duration.
                    Dripping(target, new Color(0.7f, 0.02f, 0.03f), skill.PoisonSeconds);
                    break;

                case SkillVfxKind.Shadow:
                    // One burst at the caster's chest and a second at the target 0.05 s later
                    // frame the streak between them.
                    Burst(origin + Vector3.up * ChestHeight, color, 60, 3f, 0.45f, 0.6f, 0.5f);
                    Streak(origin, toward, color, 0.25f);
                    Burst(impact, color, 50, 3f, 0.45f, 0.6f, 0.5f, 0.05f);
                    Arc(toward, -forward, color, 2f, 0.7f, 200f, 0f, 0.3f, 0.08f);
                    Sparks(impact, Color.white, 25, 10f, 0.25f, 0.1f);
                    break;

                case SkillVfxKind.Smoke:
                    // Only the smoke globe flies. The cloud, ring and flash wait for the lob's
                    // arrival callback, and the cloud lasts roughly SlowSeconds.
                    Lob(muzzle, toward, color, 0.45f, () =>
                    {
                        Smoke(toward, color, skill.Radius, skill.SlowSeconds);
                        Shockwave(toward, color, skill.Radius, 0.4f, 0.8f);
                        Flash(toward + Vector3.up, new Color(1f, 0.8f, 0.6f), 5f, 0.25f);
                    });
                    break;

                case SkillVfxKind.DeathDance:
                    // Slash tilts alternate in sign and widen by 12 degrees each time: +25, -37,
                    // +49 and so on. Each slash is also turned 70 degrees further and starts 0.09
                    // s after the previous one.
                    int slashes = Mathf.Max(1, skill.Hits);
                    for (int i = 0; i < slashes; i++)
                    {
                        float angle = (i % 2 == 0 ? 1f : -1f) * (25f + i * 12f);
                        Arc(toward, Quaternion.Euler(0f, i * 70f, 0f) * -forward, i % 2 == 0 ? color : Color.white, 1.8f, 0.55f, 160f, angle, 0.2f, 0.05f + i * 0.09f);
                        Sparks(impact, color, 18, 10f, 0.25f, 0.08f + i * 0.09f);
                    }
                    // The closing burst at 0.45 s reads as the finish of a three-slash dance; with
                    // more Hits, the later slashes start after it.
                    Burst(impact, color, 70, 2f, 0.5f, 0.7f, 0.6f, 0.45f);
                    Flash(impact, color, 5f, 0.5f);
                    break;

                // --- thrown / AoE ---
                case SkillVfxKind.Fireball:
                    // Travel time comes from distance at ProjectileSpeed, so a target 10 m from
                    // the muzzle gives 0.5 s. The distance is measured once at cast time even
                    // though the mover keeps homing.
                    float flight = Vector3.Distance(muzzle, toward) / ProjectileSpeed;
                    // The callback receives the body's final position, which is chest height on a
                    // live target; the shockwave is dropped by 1 so it sits on the ground.
                    Projectile(muzzle, target, impact, color, flight, 0.5f, hit =>
                    {
                        Sparks(hit, color, 70, 12f, 0.5f);
                        Burst(hit, new Color(1f, 0.8f, 0.3f), 40, 3f, 0.6f, 0.4f, 0.4f);
                        Shockwave(hit + Vector3.down, color, 2.5f, 0.35f, 0.6f);
                        Flash(hit, color, 7f, 0.4f);
                    });
                    break;

                case SkillVfxKind.Frost:
                    Shockwave(origin, color, skill.Radius, 0.5f, 1.2f, 0f);
                    Shockwave(origin, Color.white, skill.Radius * 0.7f, 0.4f, 0.4f, 0.08f);
                    Shards(origin, color, skill.Radius, 26);
                    Rising(origin, Color.white, skill.Radius * 0.6f, 60, 0.15f, 0.8f);
                    Flash(origin + Vector3.up, color, 6f, 0.4f);
                    break;

                case SkillVfxKind.Meteor:
                    // The fall time equals the skill's delay, floored at 0.2 s, so the strike
                    // lands when the skill resolves.
                    float delay = Mathf.Max(0.2f, skill.Delay);
                    // The meteor starts 20 above and 4 back on both horizontal axes. A null target
                    // gives it a fixed landing point 0.2 above the ground.
                    Projectile(toward + new Vector3(-4f, 20f, -4f), null, toward + Vector3.up * 0.2f, color, delay, 1.2f, hit =>
                    {
                        Shockwave(toward, color, skill.Radius * 1.2f, 0.55f, 1.8f);
                        Shockwave(toward, Color.white, skill.Radius * 0.7f, 0.4f, 0.8f);
                        Sparks(hit + Vector3.up * 0.3f, color, 90, 15f, 0.7f, 0f, true);
                        Debris(toward, new Color(1f, 0.45f, 0.15f), skill.Radius * 0.5f, 50);
                        Burst(hit + Vector3.up, new Color(1f, 0.7f, 0.2f), 60, 4f, 1f, 0.8f, 1f);
                        Flash(hit + Vector3.up, color, 10f, 0.6f);
                        Shake(toward, 0.55f, 0.5f);
                    });
                    // Pulsing ground ring marking where the strike lands until it hits.
                    Shockwave(toward, color, skill.Radius, delay, 0.25f, 0f, false);
                    break;

                case SkillVfxKind.Lightning:
                    // The bolt's top point is 16 above the target with a random horizontal offset
                    // of up to 2 on each axis, so repeated casts do not strike from the same spot.
                    Vector3 skyPoint = toward + new Vector3(UnityEngine.Random.Range(-2f, 2f), 16f, UnityEngine.Random.Range(-2f, 2f));
                    // Two bolts share one sky point, with the white one shifted 0.4 to the right
                    // and starting 0.03 s later. A short bolt rising from the muzzle adds a
                    // casting spark with no delay.
                    Bolt(skyPoint, toward + Vector3.up * 0.1f, color, 0.35f, 0.15f);
                    Bolt(skyPoint + Vector3.right * 0.4f, toward + Vector3.up * 0.1f, Color.white, 0.25f, 0.18f);
                    Bolt(muzzle, muzzle + Vector3.up * 1.2f, color, 0.2f);
                    Shockwave(toward, color, 2.8f, 0.35f, 0.7f, 0.15f);
                    Sparks(impact, Color.white, 50, 12f, 0.35f, 0.15f);
                    Flash(toward + Vector3.up * 2f, color, 12f, 0.35f, 0.15f);
                    Shake(toward, 0.2f, 0.2f, 0.15f);
                    break;

                case SkillVfxKind.FireRing:
                    // Flames take 0.7 s and start after 0.2 s, the same as the shockwave, so the
                    // fire spreads with the ring.
                    Shockwave(origin, color, skill.Radius, 0.7f, 1.6f, 0.2f);
                    Flames(origin, color, skill.Radius, 0.7f, 0.2f);
                    Pillar(origin, color, 1f, 3f, 0.6f);
                    Flash(origin + Vector3.up, color, 8f, 0.6f, 0.2f);
                    Shake(origin, 0.2f, 0.3f, 0.2f);
                    break;

                case SkillVfxKind.IceLance:
                    // Travel time uses a fixed speed of 26, faster than ProjectileSpeed. The final
                    // true turns on stretched trail particles for a lance look.
                    Projectile(muzzle, target, impact, color, Vector3.Distance(muzzle, toward) / 26f, 0.35f, hit =>
                    {
                        Shards(hit + Vector3.down, color, 2.2f, 14);
                        Sparks(hit, Color.white, 60, 10f, 0.5f, 0f, false, 1f);
                        Shockwave(hit + Vector3.down, color, 3f, 0.35f, 0.6f);
                        Flash(hit, color, 8f, 0.4f);
                    }, true);
                    break;

                // --- protector magic ---
                case SkillVfxKind.Heal:
                    // The pillar, motes and ring are all centered on the caster.
                    Pillar(origin, color, 0.9f, 3f, 1.0f);
                    Rising(origin, color, 0.9f, 70, 0.2f, 1.3f, t);
                    Shockwave(origin, color, 2.5f, 0.6f, 0.5f, 0f);
                    Flash(origin + Vector3.up * 1.2f, color, 4f, 0.6f);
                    break;

                case SkillVfxKind.Renew:
                    Pillar(origin, color, 1.1f, 4f, 1.2f);
                    // Three motes spiral up around the caster over 1.4 s while the pillar and two
                    // rings fade.
                    Spiral(t, color, 1.1f, 1.4f);
                    Shockwave(origin, color, 3.5f, 0.7f, 0.6f);
                    Shockwave(origin, Color.white, 2f, 0.5f, 0.4f, 0.2f);
                    Flash(origin + Vector3.up * 1.2f, color, 6f, 0.9f);
                    break;

                case SkillVfxKind.Holy:
                    // A 9-unit pillar stands on the target, with a short-lived beam of particles
                    // in a 0.6 ring at its base.
                    Pillar(toward, color, 0.8f, 9f, 0.7f);
                    Beam(toward, color, 0.6f, 90, 0.8f);
                    Shockwave(toward, color, 2.5f, 0.4f, 0.6f);
                    Flash(toward + Vector3.up * 1.5f, color, 7f, 0.4f);
                    break;

                case SkillVfxKind.HolyHammer:
                    // The pillar waits 0.2 s, a bolt drops from 14 above with low jitter and a
                    // wide line, and the impact pieces land at 0.3 s.
                    Pillar(toward, color, 1.2f, 12f, 0.5f, 0.20f);
                    Bolt(toward + Vector3.up * 14f, toward, Color.white, 0.20f, 0.20f, 0.15f, 0.9f);
                    Shockwave(toward, color, 3.5f, 0.4f, 1.2f, 0.3f);
                    Sparks(impact, color, 70, 12f, 0.5f, 0.3f, true);
                    Flash(toward + Vector3.up * 2f, color, 10f, 0.5f, 0.3f);
                    Shake(toward, 0.3f, 0.3f, 0.3f);
                    break;

                case SkillVfxKind.Nova:
                    // Two bursts gather at the target at 0.2 s; the ring, sparks, pillar and shake
                    // follow at 0.5 s as the detonation.
                    Burst(impact, color, 120, 0.5f, 1.4f, 0.6f, 0.5f, 0.2f);
                    Burst(impact, Color.white, 40, 0.2f, 2.2f, 0.4f, 0.3f, 0.2f);
                    Shockwave(toward, color, skill.Radius, 0.55f, 1.4f, 0.5f);
                    Sparks(impact, color, 100, 14f, 0.6f, 0.5f);
                    Pillar(toward, color, 2f, 7f, 0.6f, 0.5f);
                    Flash(impact, color, 12f, 0.7f, 0.2f);
                    Shake(toward, 0.35f, 0.35f, 0.5f);
                    break;
            }
        }

        /// <summary>One weapon swing: a sweeping arc per swing.</summary>
        public static void Swing(Transform attacker, Color color, int swing, float reach)
        {
            // The same guards as Play apply, plus a missing attacker, because the arc is parented
            // to it.
            if (Application.isBatchMode || Material == null || attacker == null) return;
            // Alternate diagonal sweeps: first top-down, second bottom-up.
            float tilt = swing == 0 ? -40f : 10f;
            // Swing 0 tilts the arc -40 degrees and any other value tilts it 10. With local set to
            // true, the arc faces the attacker's own forward and the direction argument is
            // ignored.
            Arc(attacker, attacker.forward, color, reach, 0.7f, 150f, tilt, 0.24f, 0.12f, true);
        }

        public static void HitSpark(Vector3 point, Color color, float strength)
        {
            if (Application.isBatchMode || Material == null) return;
            // Spark count and speed scale with strength: 0 gives 10 sparks at speed 7, 0.5 gives
            // 18 at 9, and 1 gives 26 at 11.
            Sparks(point, color, Mathf.RoundToInt(10f + 16f * strength), 7f + 4f * strength, 0.22f);
        }

        // --- builders ---

        private static ParticleSystem NewSystem(string name, Vector3 position, Color color, float size, float lifetime, int max)
        {
            // Every system gets its own unparented object named "VFX " plus the given name;
            // callers parent it when it must move with something.
            GameObject go = new GameObject("VFX " + name);
            go.transform.position = position;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared right away. Unity accepts changes to main.duration
            // only while a system is stopped, and the builders and Emit change it before calling
            // Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.2f;
            // Lifetime and size are randomized between 60% and 100% of the given values. Size is
            // also scaled by SizeScale, so the 0.07 spark size becomes roughly 0.10 to 0.17.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.6f, lifetime);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f * SizeScale, size * SizeScale);
            main.startColor = color;
            // World simulation leaves emitted particles where they spawned even if their object
            // moves; Rising switches to Local when it follows a transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            // A non-looping system removes its own object once its cycle ends and its last
            // particle dies. The looping trails switch this off and go away with their parent.
            main.stopAction = ParticleSystemStopAction.Destroy;

            ParticleSystem.EmissionModule emission = ps.emission;
            // Emission starts at zero; each caller then adds a burst through Emit or sets its own
            // rate.
            emission.rateOverTime = 0f;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            // The color keys are white, so the start color passes through unchanged, while alpha
            // fades from 1 to 0.8 at mid-life and to 0 at death.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;

            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Particles shrink linearly to 20% of their start size over their life.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = Material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return ps;
        }

        private static void Emit(ParticleSystem ps, int count, float delay)
        {
            // Any existing bursts are replaced by a single burst at the delay. Count is cast to
            // short, so it must stay below 32768.
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(delay, (short)count) });
            ParticleSystem.MainModule main = ps.main;
            // The duration is set just past the burst time, so the burst falls inside the single
            // cycle and the system stops soon after.
            main.duration = delay + 0.1f;
            ps.Play();
        }

        private static void Burst(Vector3 position, Color color, int count, float speed, float size, float lifetime, float radius, float delay = 0f)
        {
            // The particle cap equals the burst count, so the sphere burst fits exactly. Start
            // speed varies from 40% to 100% of the given speed.
            ParticleSystem ps = NewSystem("Burst", position, color, size, lifetime, count);
            ParticleSystem.MainModule main = ps.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            Emit(ps, count, delay);
        }

        private static void Sparks(Vector3 position, Color color, int count, float speed, float lifetime, float delay = 0f, bool upward = false, float gravity = 0.6f)
        {
            // Sparks are doubled in brightness and rendered stretched along their velocity, which
            // makes them read as streaks.
            ParticleSystem ps = NewSystem("Sparks", position, color * 2f, 0.07f, lifetime, count);
            ParticleSystem.MainModule main = ps.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            main.gravityModifier = gravity;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = upward ? ParticleSystemShapeType.Hemisphere : ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;
            // A hemisphere faces +Z by default, and a -90 degree turn about X points it up, which
            // is why upward sparks fountain instead of scattering.
            if (upward) shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.06f;
            renderer.lengthScale = 1.5f;
            Emit(ps, count, delay);
        }

        private static void Ring(Vector3 center, Color color, float radius, int count, float size, float lifetime, float outward, bool swirl = false)
        {
            // The 90 degree turn lays the circle flat on the ground. Zero radius thickness emits
            // from the rim only, and the start speed pushes particles outward.
            ParticleSystem ps = NewSystem("Ring", center, color, size, lifetime, count);
            ParticleSystem.MainModule main = ps.main;
            main.startSpeed = outward;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            if (swirl)
            {
                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.orbitalZ = new ParticleSystem.MinMaxCurve(9f);
            }
            Emit(ps, count, 0f);
        }

        private static void Rising(Vector3 position, Color color, float radius, int count, float size, float duration, Transform follow = null, bool loop = false)
        {
            // Lifetime is capped at 1.2 s. A looping emitter needs count × 8 slots, because it
            // keeps spawning while older motes are still alive; a one-shot needs count × 3 for
            // its three bursts.
            ParticleSystem ps = NewSystem("Rising", position, color, size, Mathf.Min(1.2f, duration), loop ? count * 8 : count * 3);
            ParticleSystem.MainModule main = ps.main;
            main.startSpeed = 0f;
            main.gravityModifier = -0.25f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.rotation = new Vector3(90f, 0f, 0f);
            // Parenting keeps the current world position, and Local simulation then carries
            // existing motes along as the followed character moves.
            if (follow != null)
            {
                ps.transform.SetParent(follow, true);
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
            }
            // Main.loop stays false from NewSystem, so this mode emits continuously for one cycle
            // of length duration and then stops and cleans up. Poison at 6 per second therefore
            // emits for PoisonSeconds with a cap of 48.
            if (loop)
            {
                // Re-stamp the motes over the whole duration so the caster/target keeps glowing.
                main.duration = duration;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = count;
                ps.Play();
            }
            else
            {
                ParticleSystem.EmissionModule emission = ps.emission;
                // The burst fires count motes three times, spaced duration / 3 apart. Shout's 60
                // motes over 1.2 s fire at 0, 0.4 and 0.8 s, within the 180 cap.
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count, 3, duration / 3f) });
                main.duration = duration;
                ps.Play();
            }
        }

        /// <summary>A damage DoT on its target: red droplets falling off them for the status's life.</summary>
        private static void Dripping(Transform target, Color color, float seconds)
        {
            if (target == null || seconds <= 0f) return;
            // A 200-particle cap at 18 per second with lives up to 0.6 s leaves ample room. The
            // emitter is parented to the target, so it moves with the target and is removed along
            // with it.
            ParticleSystem ps = NewSystem("Drip", target.position + Vector3.up * ChestHeight, color, 0.09f, 0.6f, 200);
            ps.transform.SetParent(target, true);
            ParticleSystem.MainModule main = ps.main;
            // Emission runs for the status's seconds; strong gravity then pulls the droplets down
            // off the body.
            main.duration = seconds;
            main.startSpeed = 0.5f;
            main.gravityModifier = 2f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 18f;
            ps.Play();
        }

        private static void Beam(Vector3 ground, Color color, float radius, int count, float lifetime)
        {
            // The emitter is a flat ring at the ground point, and all count particles leave in one
            // burst at 5 to 9 units per second.
            ParticleSystem ps = NewSystem("Beam", ground, color, 0.35f, lifetime, count);
            ParticleSystem.MainModule main = ps.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 9f);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            // A zero random direction amount keeps every particle on the shape's own emission
            // direction, so the beam stays tidy.
            shape.randomDirectionAmount = 0f;
            Emit(ps, count, 0f);
        }

        private static void Debris(Vector3 ground, Color color, float radius, int count, float delay = 0f)
        {
            // A -90 degree turn points the 35 degree cone upward. Chunks leave at 3 to 8 units per
            // second, and a gravity of 2.2 pulls them back down within their 1 s life.
            ParticleSystem ps = NewSystem("Debris", ground + Vector3.up * 0.2f, color, 0.16f, 1f, count);
            ParticleSystem.MainModule main = ps.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 8f);
            main.gravityModifier = 2.2f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = radius;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            Emit(ps, count, delay);
        }

        private static void Smoke(Vector3 ground, Color color, float radius, float seconds)
        {
            ParticleSystem ps = NewSystem("Smoke", ground + Vector3.up * 0.6f, color * 0.6f, 0.9f, 2f, 160);
            ParticleSystem.MainModule main = ps.main;
            // Emission stops a second before the effect time, floored at 0.5 s, and particles live
            // up to 2 s. SlowSeconds 4 gives 3 s of emission, with the cloud thinning out by about
            // 5 s.
            main.duration = Mathf.Max(0.5f, seconds - 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1f);
            main.gravityModifier = -0.05f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius * 0.8f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            // This curve replaces NewSystem's shrink curve, so puffs grow from 0.6 to 1.6 times
            // their start size.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 60f;
            // An opening burst of 50 fills the cloud at once, and 60 per second after that keeps
            // it dense within the 160 cap.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 50) });
            ps.Play();
        }

        private static void Flames(Vector3 ground, Color color, float radius, float seconds, float delay = 0f)
        {
            ParticleSystem ps = NewSystem("Flames", ground + Vector3.up * 0.2f, color * 1.5f, 0.45f, 0.6f, 400);
            ParticleSystem.MainModule main = ps.main;
            // Speed is set so flames reach the ring's radius over the given time. Radius 5 over
            // 0.7 s gives about 7.1 per second, randomized between 5.7 and 7.9.
            main.startSpeed = new ParticleSystem.MinMaxCurve(radius / seconds * 0.8f, radius / seconds * 1.1f);
            main.gravityModifier = -0.6f;
            main.startDelay = delay;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.6f;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            // The start delay already holds the flames back, so the burst fires as the run begins.
            Emit(ps, 320, 0f);
        }

        private static void Shards(Vector3 ground, Color color, float radius, int count)
        {
            // The colors are brightened and three times count is emitted, with the cap matching.
            // Frost's 26 shards become 78 particles.
            ParticleSystem ps = NewSystem("Shards", ground + Vector3.up * 0.1f, color * 1.6f, 0.12f, 0.8f, count * 3);
            ParticleSystem.MainModule main = ps.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 9f);
            main.gravityModifier = 1.4f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius * 0.7f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule up = ps.velocityOverLifetime;
            up.enabled = true;
            // An added upward velocity of 4 to 8 fights the 1.4 gravity, so shards leap up before
            // falling.
            up.y = new ParticleSystem.MinMaxCurve(4f, 8f);
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.08f;
            renderer.lengthScale = 2f;
            Emit(ps, count * 3, 0f);
        }

        private static void Arc(Vector3 origin, Vector3 forward, Color color, float radius, float width, float degrees, float tilt, float seconds, float delay = 0f)
        {
            GameObject go = new GameObject("VFX Arc");
            // The arc is placed at chest height facing the flattened direction, then rolled by
            // tilt around that facing, which slants the plane of the sweep. This overload is not
            // parented and stays where it was cast.
            go.transform.SetPositionAndRotation(origin + Vector3.up * ChestHeight, Quaternion.LookRotation(Flat(forward, Vector3.forward)) * Quaternion.Euler(0f, 0f, tilt));
            go.AddComponent<SweepArc>().Init(color, radius, width, degrees, seconds, delay);
        }

        /// <summary>Arc that follows its owner (a skill swing) in local orbit.</summary>
        private static void Arc(Transform follow, Vector3 forward, Color color, float radius, float width, float degrees, float tilt, float seconds, float delay = 0f, bool local = false)
        {
            GameObject go = new GameObject("VFX Arc");
            // Passing false to SetParent makes the pose below local, so the arc rides along as its
            // owner moves and turns.
            go.transform.SetParent(follow, false);
            go.transform.localPosition = Vector3.up * ChestHeight;
            // With local set, the arc always points along the owner's forward. Otherwise the world
            // direction is converted into the owner's frame, so it keeps its offset from the
            // owner's facing.
            Vector3 localForward = local ? Vector3.forward : follow.InverseTransformDirection(Flat(forward, follow.forward));
            go.transform.localRotation = Quaternion.LookRotation(Flat(localForward, Vector3.forward)) * Quaternion.Euler(0f, 0f, tilt);
            go.AddComponent<SweepArc>().Init(color, radius, width, degrees, seconds, delay);
        }

        private static void Thrust(Vector3 origin, Vector3 forward, Color color, float delay)
        {
            GameObject go = new GameObject("VFX Thrust");
            go.transform.SetPositionAndRotation(origin + Vector3.up * ChestHeight, Quaternion.LookRotation(Flat(forward, Vector3.forward)));
            // Every thrust is a 2.6-long, 0.35-wide jab lasting 0.18 s; only the delay differs
            // between callers.
            go.AddComponent<SweepArc>().InitThrust(color, 2.6f, 0.35f, 0.18f, delay);
        }

        private static void Shockwave(Vector3 ground, Color color, float radius, float seconds, float width, float delay = 0f, bool grow = true, Transform follow = null)
        {
            GameObject go = new GameObject("VFX Shockwave");
            // The ring sits 0.15 above the ground point so it draws over the floor.
            go.transform.position = ground + Vector3.up * 0.15f;
            // Parenting keeps the world position at the moment of parenting, and the ring then
            // moves with the followed transform.
            if (follow != null) go.transform.SetParent(follow, true);
            go.AddComponent<GroundWave>().Init(color, radius, width, seconds, delay, grow);
        }

        private static void Pillar(Vector3 ground, Color color, float radius, float height, float seconds, float delay = 0f)
        {
            // The pillar is placed at the ground point without a parent, so it stays put for its
            // whole life.
            new GameObject("VFX Pillar") { transform = { position = ground } }.AddComponent<LightPillar>().Init(color, radius, height, seconds, delay);
        }

        private static void Spiral(Transform follow, Color color, float radius, float seconds)
        {
            // Three motes start 120 degrees apart, so they rise as three interleaved spirals
            // around the followed transform.
            for (int i = 0; i < 3; i++)
            {
                GameObject go = new GameObject("VFX Spiral");
                go.transform.SetParent(follow, false);
                go.AddComponent<SpiralMote>().Init(color, radius, seconds, i * 120f);
            }
        }

        /// <summary>A lightning bolt that flickers (re-jitters) for its lifetime.</summary>
        private static void Bolt(Vector3 from, Vector3 to, Color color, float seconds, float delay = 0f, float jitter = 0.7f, float width = 0.45f)
        {
            GameObject go = new GameObject("VFX Bolt");
            go.AddComponent<LightningBolt>().Init(from, to, color, seconds, delay, jitter, width);
        }

        private static void Streak(Vector3 from, Vector3 to, Color color, float seconds)
        {
            GameObject go = new GameObject("VFX Streak");
            // A streak is a bolt lifted to chest height with zero jitter and a 0.9 width, which
            // makes it a straight, fading line.
            go.AddComponent<LightningBolt>().Init(from + Vector3.up * ChestHeight, to + Vector3.up * ChestHeight, color, seconds, 0f, 0f, 0.9f);
        }

        /// <summary>
        /// A travelling body: a trail particle system on a body that flies from
        /// <paramref name="from"/> to the target (or a fallback point) over the given time,
        /// orienting itself along its motion, then detonates via <paramref name="onArrive"/>.
        /// </summary>
        private static void Projectile(Vector3 from, Transform target, Vector3 fallbackTo, Color color, float seconds, float size, Action<Vector3> onArrive, bool stretch = false)
        {
            GameObject go = new GameObject("VFX Projectile");
            go.transform.position = from;

            // The trail system rides the moving body and keeps emitting in world space so the
            // particles left behind stay where the projectile was.
            ParticleSystem trail = NewSystem("Trail", from, color, size, 0.45f, 600);
            trail.transform.SetParent(go.transform, false);
            trail.transform.localPosition = Vector3.zero;
            ParticleSystem.MainModule trailMain = trail.main;
            trailMain.loop = true;
            trailMain.duration = 1f;
            trailMain.startSpeed = 0.3f;
            // The trail and core loop with no stop action, so they never end on their own and are
            // removed only when ProjectileMover destroys the parent body.
            trailMain.stopAction = ParticleSystemStopAction.None;
            ParticleSystem.EmissionModule trailEmission = trail.emission;
            trailEmission.rateOverDistance = stretch ? 14f : 8f;
            trailEmission.rateOverTime = 60f;
            ParticleSystem.ShapeModule trailShape = trail.shape;
            trailShape.shapeType = ParticleSystemShapeType.Sphere;
            trailShape.radius = 0.12f;
            ParticleSystemRenderer trailRenderer = trail.GetComponent<ParticleSystemRenderer>();
            trail.Play();

            // The core itself: a bright little point system emitted locally at the nose.
            ParticleSystem core = NewSystem("Core", from, Color.Lerp(color, Color.white, 0.5f) * 2f, size * 1.4f, 0.08f, 50);
            core.transform.SetParent(go.transform, false);
            core.transform.localPosition = Vector3.zero;
            ParticleSystem.MainModule coreMain = core.main;
            coreMain.loop = true;
            coreMain.startSpeed = 0f;
            coreMain.stopAction = ParticleSystemStopAction.None;
            coreMain.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.EmissionModule coreEmission = core.emission;
            coreEmission.rateOverTime = 60f;

            // The stretch option renders trail particles as fixed-length streaks, because velocity
            // scale is zero and length scale is 4, and it emits more per unit of distance.
            if (stretch)
            {
                trailRenderer.renderMode = ParticleSystemRenderMode.Stretch;
                trailRenderer.lengthScale = 4f;
                trailRenderer.velocityScale = 0f;
                trailMain.startSpeed = 0.8f;
            }
            core.Play();

            // A point light on the body lights the surroundings as it flies.
            Light glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = color;
            glow.range = 6f;
            glow.intensity = 4f;

            // The lambda reads the body's position at arrival time, so the impact spawns where the
            // projectile actually ended, including a moved target's chest.
            go.AddComponent<ProjectileMover>().Init(target, fallbackTo, seconds, () => onArrive?.Invoke(go.transform.position));
        }

        /// <summary>A high lobbed throw (e.g. smoke globes) that arcs upward before descending.</summary>
        private static void Lob(Vector3 from, Vector3 to, Color color, float seconds, Action onArrive)
        {
            GameObject go = new GameObject("VFX Lob");
            go.transform.position = from;
            ParticleSystem trail = NewSystem("Trail", from, color, 0.2f, 0.3f, 200);
            trail.transform.SetParent(go.transform, false);
            trail.transform.localPosition = Vector3.zero;
            ParticleSystem.MainModule main = trail.main;
            main.loop = true;
            main.stopAction = ParticleSystemStopAction.None;
            ParticleSystem.EmissionModule emission = trail.emission;
            emission.rateOverTime = 80f;
            trail.Play();
            // An arc height of 3 lifts the globe 3 units above the straight line at mid-flight,
            // since 4 × 3 × 0.5 × 0.5 = 3. The null target makes it land on a fixed point 0.3
            // above the ground.
            go.AddComponent<ProjectileMover>().Init(null, to + Vector3.up * 0.3f, seconds, onArrive, arc: 3f);
        }

        private static void Flash(Vector3 position, Color color, float intensity, float seconds, float delay = 0f)
        {
            GameObject go = new GameObject("VFX Flash") { transform = { position = position } };
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 8f;
            // Intensity starts at 0 so the light is dark during the delay. The fade fields are set
            // right after AddComponent, before FadeLight's Start reads them on its first frame.
            light.intensity = 0f;
            FadeLight fade = go.AddComponent<FadeLight>();
            fade.Seconds = seconds;
            fade.Delay = delay;
            fade.Intensity = intensity;
        }

        private static void Shake(Vector3 at, float strength, float seconds, float delay = 0f)
        {
            // With no delay the shake runs immediately, and no helper object is created.
            if (delay <= 0f)
            {
                CameraController.Shake(at, strength, seconds);
                return;
            }
            GameObject go = new GameObject("VFX Shake");
            go.AddComponent<DelayedAction>().Init(delay, () => CameraController.Shake(at, strength, seconds));
        }

        private static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            // The vertical part is dropped before normalizing. A horizontal length under 0.01
            // returns the fallback unchanged, without flattening or normalizing it.
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : fallback;
        }

        // --- effect implementations ---

        /// <summary>Base for procedural effects: builds a mesh with the VFX material.</summary>
        private abstract class Timed : MonoBehaviour
        {
            /// <summary>
            /// StartTime, Seconds and Delay are set only by Begin, which each subclass calls at the
            /// end of its Init.
            /// </summary>
            protected float StartTime;
            protected float Seconds;
            protected float Delay;

            /// <summary>0..1 progress, -1 while waiting out the delay.</summary>
            protected float Progress
            {
                get
                {
                    // Progress counts from the end of the delay. With Seconds 0.3 and Delay 0.12,
                    // a read 0.27 s after Begin gives (0.27 - 0.12) / 0.3 = 0.5.
                    float t = Time.time - StartTime - Delay;
                    return t < 0f ? -1f : Mathf.Clamp01(t / Seconds);
                }
            }

            protected void Begin(float seconds, float delay)
            {
                StartTime = Time.time;
                // The floor of 0.05 s keeps the progress division away from zero.
                Seconds = Mathf.Max(0.05f, seconds);
                Delay = delay;
            }

            protected MeshRenderer AddMesh(out Mesh mesh)
            {
                mesh = new Mesh { name = "VFX" };
                // The mesh is marked dynamic because every subclass rebuilds it each frame.
                mesh.MarkDynamic();
                gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // The renderer starts hidden so an empty mesh is not drawn during the delay;
                // subclasses enable it once progress reaches 0.
                renderer.enabled = false;
                return renderer;
            }

            protected void Finish(Mesh mesh)
            {
                // A mesh created in code is not freed with its GameObject, so it is destroyed
                // explicitly before the object.
                if (mesh != null) Destroy(mesh);
                Destroy(gameObject);
            }
        }

        /// <summary>Weapon-swing arc: a thin band sweeping through an angle and fading.</summary>
        private sealed class SweepArc : Timed
        {
            /// <summary>
            /// These lists are reused every frame and cleared at the start of each rebuild.
            /// </summary>
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Color> _c = new List<Color>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();
            private Mesh _mesh;
            private MeshRenderer _renderer;
            private Color _color;
            private float _radius;
            private float _width;
            private float _degrees;
            private bool _thrust;
            private const int Steps = 24;

            public void Init(Color color, float radius, float width, float degrees, float seconds, float delay)
            {
                // The color is tripled so the band blooms above normal brightness.
                _color = color * 3f;
                _radius = radius;
                _width = width;
                _degrees = degrees;
                _renderer = AddMesh(out _mesh);
                Begin(seconds, delay);
            }

            public void InitThrust(Color color, float length, float width, float seconds, float delay)
            {
                _thrust = true;
                Init(color, length, width, 0f, seconds, delay);
            }

            private void Update()
            {
                float p = Progress;
                if (p < 0f) return;
                _renderer.enabled = true;
                _v.Clear(); _c.Clear(); _uv.Clear(); _t.Clear();

                // The sweep reaches the full angle at about p = 0.45, since 1 / 2.2 is about 0.45.
                // The fade holds until p = 0.35 and then falls linearly to 0 at p = 1.
                float sweep = Mathf.Clamp01(p * 2.2f); // trails behind the swing
                float fade = 1f - Mathf.Clamp01((p - 0.35f) / 0.65f);
                for (int i = 0; i <= Steps; i++)
                {
                    float u = i / (float)Steps * sweep;             // sweep progress
                    // Because u / sweep equals i / Steps, taper grows from 0 at the tail to fade
                    // at the leading edge. Step 12 gets 0.5^1.5, about 0.35 of the brightness.
                    float taper = Mathf.Pow(u / Mathf.Max(0.001f, sweep), 1.5f) * fade;
                    // The band narrows toward the tips so the streak reads like slashes of light.
                    float halfWidth = _width * Mathf.Lerp(0.25f, 1f, taper);
                    Vector3 inner, outer;
                    if (_thrust)
                    {
                        // A forward jab: the band lengthens along the weapon axis.
                        Vector3 along = Vector3.forward * (0.4f + u * _radius);
                        // A thrust band is vertical and extends forward from 0.4 to 0.4 + u ×
                        // length, so the jab lengthens as the sweep grows.
                        inner = along + Vector3.up * -halfWidth * 0.5f;
                        outer = along + Vector3.up * halfWidth * 0.5f;
                    }
                    else
                    {
                        // Angles run from -degrees / 2 toward +degrees / 2, so a 170 degree arc
                        // starts at -85 and reaches +85 when the sweep completes.
                        float angle = (-_degrees / 2f + u * _degrees) * Mathf.Deg2Rad;
                        // Sin goes on x and cos on z, so angle 0 is the object's forward.
                        Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                        // The band runs inward from the radius by the half-width.
                        inner = direction * (_radius - halfWidth);
                        outer = direction * _radius;
                    }
                    _v.Add(inner);
                    _v.Add(outer);
                    Color c = _color * taper;
                    // Both color and alpha scale with taper, so the dim tail is also transparent.
                    c.a = taper;
                    _c.Add(c);
                    _c.Add(c);
                    // Every vertex uses fixed UVs, with the inner edge at v 0.1 and the outer edge
                    // at v 0.5, so the shared material is sampled at two points rather than
                    // stretched along the band.
                    _uv.Add(new Vector2(0.5f, 0.1f));
                    _uv.Add(new Vector2(0.5f, 0.5f));
                    if (i > 0)
                    {
                        // Each step adds an inner and outer vertex at index k = 2i; the two
                        // triangles join the previous pair to this one. 24 steps give 50 vertices
                        // and 48 triangles.
                        int k = i * 2;
                        _t.AddRange(new[] { k - 2, k, k - 1, k - 1, k, k + 1 });
                    }
                }
                // Clear drops the old triangles before the new vertices are set, so stale indices
                // are never checked against a different vertex count.
                _mesh.Clear();
                _mesh.SetVertices(_v);
                _mesh.SetColors(_c);
                _mesh.SetUVs(0, _uv);
                _mesh.SetTriangles(_t, 0);
                _mesh.RecalculateBounds();
                // The final frame draws at p = 1 with fade 0, and the arc then destroys itself and
                // its mesh.
                if (p >= 1f) Finish(_mesh);
            }
        }

        /// <summary>Expanding ground shockwave ring (or a pulsing fixed ring when not growing).</summary>
        private sealed class GroundWave : Timed
        {
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Color> _c = new List<Color>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();
            private Mesh _mesh;
            private MeshRenderer _renderer;
            private Color _color;
            private float _radius;
            private float _width;
            private bool _grow;
            private const int Segments = 48;

            public void Init(Color color, float radius, float width, float seconds, float delay, bool grow)
            {
                // The color is scaled by 1.6 so the ring reads brighter than the base skill color.
                _color = color * 1.6f;
                _radius = radius;
                _width = width;
                _grow = grow;
                _renderer = AddMesh(out _mesh);
                Begin(seconds, delay);
            }

            private void Update()
            {
                float p = Progress;
                if (p < 0f) return;
                _renderer.enabled = true;
                // Ease-out growth gives a fast start: at p = 0.5 the ring is already 75% of the
                // way from 0.3 to the full radius.
                float eased = 1f - (1f - p) * (1f - p);
                float outer = _grow ? Mathf.Lerp(0.3f, _radius, eased) : _radius;
                // A growing ring fades linearly and thins to 40% of its width. A fixed ring pulses
                // between 0.35 and 0.85 brightness, two full pulses per run, since PingPong runs
                // on p × 4.
                float intensity = _grow ? 1f - p : 0.35f + 0.5f * Mathf.PingPong(p * 4f, 1f);
                float thickness = _grow ? _width * (1f - 0.6f * p) : _width;
                BuildRing(outer, thickness, intensity);
                if (p >= 1f) Finish(_mesh);
            }

            private void BuildRing(float outer, float thickness, float intensity)
            {
                _v.Clear(); _c.Clear(); _uv.Clear(); _t.Clear();
                Color c = _color * intensity;
                c.a = intensity;
                // The 48 segments produce 49 vertex pairs, and the last pair repeats angle 0 so
                // the ring closes without a gap.
                for (int i = 0; i <= Segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / Segments;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // The inner radius is floored at 0, so a ring thicker than its radius becomes
                    // a filled disc instead of folding inside out.
                    _v.Add(direction * Mathf.Max(0f, outer - thickness));
                    _v.Add(direction * outer);
                    _c.Add(c);
                    _c.Add(c);
                    _uv.Add(new Vector2(0.5f, 0.05f));
                    _uv.Add(new Vector2(0.5f, 0.5f));
                    if (i > 0)
                    {
                        int k = i * 2;
                        _t.AddRange(new[] { k - 2, k, k - 1, k - 1, k, k + 1 });
                    }
                }
                _mesh.Clear();
                _mesh.SetVertices(_v);
                _mesh.SetColors(_c);
                _mesh.SetUVs(0, _uv);
                _mesh.SetTriangles(_t, 0);
                _mesh.RecalculateBounds();
            }
        }

        /// <summary>Vertical light pillar/wall rising from the ground, fading as it dissipates.</summary>
        private sealed class LightPillar : Timed
        {
            private Mesh _mesh;
            private MeshRenderer _renderer;
            private Color _color;
            private float _radius;
            private float _height;
            private const int Segments = 32;

            public void Init(Color color, float radius, float height, float seconds, float delay)
            {
                _color = color * 1.5f;
                _radius = radius;
                _height = height;
                _renderer = AddMesh(out _mesh);
                Begin(seconds, delay);
            }

            private void Update()
            {
                float p = Progress;
                if (p < 0f) return;
                _renderer.enabled = true;
                // Intensity follows sin(pπ), rising from 0 to 1 at p = 0.5 and back to 0. Radius
                // scales between 40% and 100% of its set value, and height between 60% and 100%.
                float intensity = Mathf.Sin(p * Mathf.PI); // fade in then out
                float r = _radius * Mathf.Lerp(0.4f, 1f, intensity);
                // Unlike the other mesh effects, this one allocates fresh lists every frame.
                List<Vector3> v = new List<Vector3>();
                List<Color> c = new List<Color>();
                List<Vector2> uv = new List<Vector2>();
                List<int> tris = new List<int>();
                // A tapered cylinder, bright at the base and fading out toward the top.
                Color bottom = _color * intensity;
                bottom.a = intensity;
                // The top ring is 70% of the bottom radius and has zero alpha, so the color fades
                // out toward the top of the pillar.
                BuildCylinder(v, c, uv, tris, r, r * 0.7f, 0f, _height * Mathf.Lerp(0.6f, 1f, intensity), bottom, new Color(_color.r, _color.g, _color.b, 0f));
                _mesh.Clear();
                _mesh.SetVertices(v);
                _mesh.SetColors(c);
                _mesh.SetUVs(0, uv);
                _mesh.SetTriangles(tris, 0);
                _mesh.RecalculateBounds();
                if (p >= 1f) Finish(_mesh);
            }

            private static void BuildCylinder(List<Vector3> v, List<Color> c, List<Vector2> uv, List<int> tris, float radiusBottom, float radiusTop, float y0, float y1, Color bottom, Color top)
            {
                // The loop adds 33 bottom and top vertex pairs, closing the seam, and joins them
                // with the same two-triangle pattern as the rings.
                for (int i = 0; i <= Segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / Segments;
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    v.Add(new Vector3(cos * radiusBottom, y0, sin * radiusBottom));
                    v.Add(new Vector3(cos * radiusTop, y1, sin * radiusTop));
                    c.Add(bottom);
                    c.Add(top);
                    uv.Add(new Vector2(0.5f, 0.5f));
                    uv.Add(new Vector2(0.5f, 0.5f));
                    if (i > 0)
                    {
                        int k = i * 2;
                        tris.AddRange(new[] { k - 2, k, k - 1, k - 1, k, k + 1 });
                    }
                }
            }
        }

        /// <summary>Procedural lightning line: a jagged line re-rolled each flicker.</summary>
        private sealed class LightningBolt : Timed
        {
            private LineRenderer _line;
            private Vector3 _from;
            private Vector3 _to;
            private float _jitter;
            private float _width;
            private Color _color;
            /// <summary>
            /// This starts at 0, so the first visible frame always rolls a fresh shape.
            /// </summary>
            private float _nextJag;
            private const int Points = 14;

            public void Init(Vector3 from, Vector3 to, Color color, float seconds, float delay, float jitter, float width)
            {
                _from = from;
                _to = to;
                _color = color * 2.2f;
                _jitter = jitter;
                _width = width;
                _line = gameObject.AddComponent<LineRenderer>();
                _line.sharedMaterial = Material;
                _line.positionCount = Points;
                _line.useWorldSpace = true;
                _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _line.textureMode = LineTextureMode.Stretch;
                _line.enabled = false;
                Begin(seconds, delay);
            }

            private void Update()
            {
                float p = Progress;
                if (p < 0f) return;
                _line.enabled = true;

                // The shape is re-rolled every 0.04 s, about 25 times a second, which makes the
                // bolt flicker.
                if (Time.time >= _nextJag)
                {
                    _nextJag = Time.time + 0.04f;
                    // Across is horizontal and perpendicular to the bolt. A nearly vertical bolt
                    // gives an almost zero cross product, so world right is used instead.
                    Vector3 across = Vector3.Cross((_to - _from).normalized, Vector3.up);
                    if (across.sqrMagnitude < 0.01f) across = Vector3.right;
                    for (int i = 0; i < Points; i++)
                    {
                        float t = i / (Points - 1f);
                        // The bulge is 0 at both ends, so the endpoints stay fixed and the jitter
                        // is largest in the middle.
                        float bulge = Mathf.Sin(t * Mathf.PI);
                        // The offset mixes random amounts along two axes perpendicular to the
                        // bolt, scaled by the jitter. A jitter of 0, as Streak uses, gives a
                        // straight line.
                        Vector3 offset = (across * UnityEngine.Random.Range(-1f, 1f) + Vector3.Cross(across, (_to - _from).normalized) * UnityEngine.Random.Range(-1f, 1f)) * (_jitter * bulge);
                        _line.SetPosition(i, Vector3.Lerp(_from, _to, t) + offset);
                    }
                }
                float fade = 1f - p;
                Color c = _color * fade;
                c.a = fade;
                _line.startColor = _line.endColor = c;
                // Color and alpha fade linearly every frame, while the width narrows to 30% of its
                // start value.
                _line.widthMultiplier = _width * Mathf.Lerp(1f, 0.3f, p);
                // No mesh is created here, so destroying the object is enough.
                if (p >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>Single mote that spirals upward around a follow point (renew).</summary>
        private sealed class SpiralMote : Timed
        {
            private ParticleSystem _trail;
            private float _radius;
            private float _phase;

            public void Init(Color color, float radius, float seconds, float phase)
            {
                _radius = radius;
                _phase = phase;
                // The trail is a child of the mote and simulates in world space, so particles left
                // behind trace the helix.
                _trail = NewSystem("Spiral", transform.position, color * 1.6f, 0.18f, 0.5f, 300);
                _trail.transform.SetParent(transform, false);
                _trail.transform.localPosition = Vector3.zero;
                ParticleSystem.MainModule main = _trail.main;
                main.loop = true;
                main.startSpeed = 0f;
                main.stopAction = ParticleSystemStopAction.None;
                ParticleSystem.EmissionModule emission = _trail.emission;
                emission.rateOverTime = 90f;
                _trail.Play();
                Begin(seconds, 0f);
            }

            private void Update()
            {
                float p = Progress;
                // The delay is 0, so progress is never -1. The mote makes two full turns (720
                // degrees) from its phase while climbing 2.6 units in the followed transform's
                // local space.
                float angle = (_phase + p * 720f) * Mathf.Deg2Rad;
                transform.localPosition = new Vector3(Mathf.Cos(angle) * _radius, p * 2.6f, Mathf.Sin(angle) * _radius);
                // Destroying the mote also removes its child trail.
                if (p >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>A point light that fades out over its time after an optional delay.</summary>
        private sealed class FadeLight : MonoBehaviour
        {
            public float Delay;
            /// <summary>
            /// These defaults apply only if the creator does not set the fields before Start runs.
            /// </summary>
            public float Seconds = 0.3f;
            public float Intensity = 4f;
            private Light _light;
            private float _start;

            private void Start()
            {
                _light = GetComponent<Light>();
                // Start runs on the first frame after creation, so the delay counts from there
                // rather than from the moment the component was added.
                _start = Time.time + Delay;
            }

            private void Update()
            {
                if (Time.time < _start) return;
                // Intensity falls linearly from the set value to 0, and the object is destroyed
                // instead of drawing the last step.
                float p = (Time.time - _start) / Seconds;
                if (p >= 1f) { Destroy(gameObject); return; }
                _light.intensity = Intensity * (1f - p);
            }
        }

        /// <summary>Runs an action after a delay (used for delayed screen shake).</summary>
        private sealed class DelayedAction : MonoBehaviour
        {
            private float _at;
            private Action _action;

            public void Init(float delay, Action action)
            {
                // The run time is absolute game time fixed at Init.
                _at = Time.time + delay;
                _action = action;
            }

            private void Update()
            {
                if (Time.time < _at) return;
                // The action runs exactly once, and the object is then removed; a null action just
                // removes it.
                _action?.Invoke();
                Destroy(gameObject);
            }
        }

        /// <summary>Pure-motion body: arcs (optionally) from launch to its target, then detonates once there.</summary>
        private sealed class ProjectileMover : MonoBehaviour
        {
            private Transform _target;
            private Vector3 _fallback;
            private Vector3 _from;
            private float _seconds;
            private float _start;
            private float _arc;
            private Action _onArrive;

            public void Init(Transform target, Vector3 fallback, float seconds, Action onArrive, float arc = 0f)
            {
                _target = target;
                _fallback = fallback;
                _from = transform.position;
                // Duration is floored at 0.05 s to keep the progress division nonzero. The start
                // point is captured from the body's position when Init runs.
                _seconds = Mathf.Max(0.05f, seconds);
                _start = Time.time;
                _onArrive = onArrive;
                _arc = arc;
            }

            private void Update()
            {
                // The target is re-read every frame, so the body homes on a moving target's chest.
                // Once the target is destroyed, Unity's null check switches it to the fixed
                // fallback point.
                Vector3 to = _target != null ? _target.position + Vector3.up * ChestHeight : _fallback;
                float t = Mathf.Clamp01((Time.time - _start) / _seconds);
                // The vertical lift 4 × arc × t × (1 - t) is 0 at both ends and equals arc at t =
                // 0.5, giving a parabolic lob on top of the straight path.
                Vector3 next = Vector3.Lerp(_from, to, t) + Vector3.up * (_arc * 4f * t * (1f - t));
                Vector3 step = next - transform.position;
                // The body turns to face its movement only when the step is long enough for
                // LookRotation to have a direction.
                if (step.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(step);
                transform.position = next;
                // On the last frame t is 1, so the body sits exactly on the destination before the
                // arrival action fires once and the body is destroyed.
                if (t < 1f) return;
                _onArrive?.Invoke();
                Destroy(gameObject);
            }
        }
    }
}
