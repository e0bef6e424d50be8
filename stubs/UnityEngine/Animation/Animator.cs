// Stand-in of the engine's Animator: parameters set and read back, no poses are played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        /// <summary>Stand-in only: the parameters the controller declares.</summary>
        public List<AnimatorControllerParameter> parameters { get; } = new List<AnimatorControllerParameter>();
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash;
        public bool IsTag(string tag) => Animator.StringToHash(tag) == tagHash;
    }

    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck = 9, Head = 10, UpperChest = 54 }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController == null ? new AnimatorControllerParameter[0] : runtimeAnimatorController.parameters.ToArray();
        public int parameterCount => parameters.Length;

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

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => _floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => _ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => _ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => _bools[id] = true;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => _bools[id] = false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { }
        public void CrossFade(string stateName, float normalizedTransitionDuration) { }
        public void Rebind() { _floats.Clear(); _ints.Clear(); _bools.Clear(); }
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid { get; set; }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>Keys evaluated by straight lines between them.</summary>
    [Serializable]
    public sealed class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length => keys.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => Linear(timeStart, valueStart, timeEnd, valueEnd);

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                {
                    var a = keys[i - 1]; var b = keys[i];
                    return Mathf.Lerp(a.value, b.value, Mathf.InverseLerp(a.time, b.time, time));
                }
            return keys[keys.Length - 1].value;
        }

        public int AddKey(float time, float value)
        {
            var list = new List<Keyframe>(keys) { new Keyframe(time, value) };
            list.Sort((p, q) => p.time.CompareTo(q.time));
            keys = list.ToArray();
            return list.FindIndex(k => k.time == time);
        }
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

    /// <summary>Colour and alpha keys evaluated by straight lines between them.</summary>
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

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                if (i == 0 || time <= colorKeys[0].time) c = colorKeys[0].color;
                if (i > 0 && time >= colorKeys[i - 1].time)
                    c = Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, time));
            }
            float a = 1f;
            for (int i = 0; i < alphaKeys.Length; i++)
            {
                if (i == 0) a = alphaKeys[0].alpha;
                if (i > 0 && time >= alphaKeys[i - 1].time)
                    a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, time));
            }
            c.a = a;
            return c;
        }
    }
}
