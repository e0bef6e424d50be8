/*
 * Holds one authored quest step as serializable fields; Spec copies the fields the step needs at
 * run time into a QuestStepSpec, leaving TargetName, Objective and Talk out.
 */
using System;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Data
{
    /// <summary>One step of a quest as authored on the quest asset.</summary>
    [Serializable]
    public sealed class QuestStep
    {
        public QuestStepKind Kind;
        [Tooltip("Kill / Collect: MonsterTypes id. Talk: NPC id.")]
        public int Target;
        [Tooltip("Kill / Collect: monster name. Collect: what drops is in Objective.")]
        public string TargetName = "";
        public int Required = 1;
        [Tooltip("Collect: drop chance in percent.")]
        public int Chance = 100;
        public Vector3 Place;
        public float Radius = 8f;
        [Tooltip("Tracker / dialog line, e.g. \"Mavi Toz topla\" or \"Merkez Kamp'a git\".")]
        public string Objective = "";
        [TextArea]
        [Tooltip("Talk: what the NPC says when you reach this step.")]
        public string Talk = "";

        /// <summary>
        /// Builds a new spec on each read, so later edits to these fields show up in the next read.
        /// </summary>
        public QuestStepSpec Spec => new QuestStepSpec(Kind, Target, Required, Chance, Place, Radius);
    }
}
