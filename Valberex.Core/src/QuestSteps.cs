/*
 * Describes a quest step as a kind, target, required count, drop chance and optional place and
 * radius, built through the Kill, Collect, Talk and GoTo factories. QuestProgress packs a quest's
 * progress into one int holding the step index and the count within it.
 */
using UnityEngine;

namespace Valberex.Core
{
    /// <summary>One step's rules.</summary>
    public readonly struct QuestStepSpec
    {
        public readonly QuestStepKind Kind;
        /// <summary>Monster id for kills and drops, npc id for talking.</summary>
        public readonly int Target;
        public readonly int Required;
        /// <summary>0-100.</summary>
        public readonly int Chance;
        public readonly Vector3 Place;
        public readonly float Radius;

        public QuestStepSpec(QuestStepKind kind, int target, int required = 1, int chance = 100,
                             Vector3 place = default(Vector3), float radius = 0f)
        {
            Kind = kind;
            Target = target;
            // Required is at least 1, so a count of 0 or less becomes 1.
            Required = System.Math.Max(1, required);
            Chance = chance;
            Place = place;
            Radius = radius;
        }

        public static QuestStepSpec Kill(int monster, int count)
        {
            return new QuestStepSpec(QuestStepKind.Kill, monster, count);
        }

        public static QuestStepSpec Collect(int monster, int count, int chance)
        {
            return new QuestStepSpec(QuestStepKind.Collect, monster, count, chance);
        }

        public static QuestStepSpec Talk(int npc)
        {
            return new QuestStepSpec(QuestStepKind.Talk, npc);
        }

        public static QuestStepSpec GoTo(Vector3 place, float radius)
        {
            return new QuestStepSpec(QuestStepKind.GoTo, 0, 1, 100, place, radius);
        }
    }

    /// <summary>
    /// Progress is one int: the step index and the count inside it.
    /// </summary>
    public static class QuestProgress
    {
        public const int StepFactor = 1000;

        public static int Pack(int step, int count)
        {
            // Pack(2, 15) gives 2015, which Step and Count split back into 2 and 15; the split
            // only round-trips while count stays within 0–999.
            return step * StepFactor + count;
        }

        public static int Step(int progress)
        {
            return progress / StepFactor;
        }

        public static int Count(int progress)
        {
            return progress % StepFactor;
        }
    }
}
