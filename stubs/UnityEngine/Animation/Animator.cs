// Stand-in of the engine's Animator, curves and gradients: values set are kept and read back, no poses are played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A controller: here only the parameters it declares (the host fills them).</summary>
    public class RuntimeAnimatorController : Object
    {
        public List<AnimatorControllerParameter> parameters { get; } = new List<AnimatorControllerParameter>();
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>No state plays here: every query answers an untagged state at its start.</summary>
    public struct AnimatorStateInfo
    {
        public int tagHash => 0;
        public float normalizedTime => 0f;
    }

    public enum HumanBodyBones { Spine = 7, Chest = 8 }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController == null ? new AnimatorControllerParameter[0] : runtimeAnimatorController.parameters.ToArray();

        /// <summary>The engine's name hash (CRC-32 of the text).</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        /// <summary>
        /// Any id is stored, even one the controller does not declare; Unity ignores a parameter
        /// that does not exist and logs a warning.
        /// </summary>
        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(int id, int value) => _ints[id] = value;
        public void SetBool(int id, bool value) => _bools[id] = value;
        /// <summary>A trigger stays set until reset (no transition consumes it here).</summary>
        public void SetTrigger(int id) => _bools[id] = true;
        public void ResetTrigger(int id) => _bools[id] = false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        /// <summary>
        /// Always null; Unity returns the bone's Transform on a humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public sealed class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}
