// Stand-in for the engine's animation: clips hold their curves and sample transform curves for
// real; the legacy Animation component keeps its states, whose time runs from when they were
// played (Time.time); Animator holds its parameters and the state it was told to play. No pose is
// applied on its own each frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationBlendMode { Blend = 0, Additive = 1 }
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1, BasedOnClipBounds = 2, BasedOnUserBounds = 3 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, Fixed = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    public sealed class AnimationClip : Motion
    {
        internal List<(string path, Type type, string property, AnimationCurve curve)> m_Curves = new List<(string, Type, string, AnimationCurve)>();
        private List<AnimationEvent> m_Events = new List<AnimationEvent>();

        public AnimationClip() { }

        internal override Object CloneAsset()
        {
            var copy = (AnimationClip)base.CloneAsset();
            copy.m_Curves = new List<(string, Type, string, AnimationCurve)>(m_Curves);
            copy.m_Events = new List<AnimationEvent>(m_Events);
            return copy;
        }

        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public Bounds localBounds { get; set; }
        public bool humanMotion => false;
        public bool empty => m_Curves.Count == 0;
        public bool hasGenericRootTransform => false;

        /// <summary>The time of the last key of any curve.</summary>
        public float length
        {
            get
            {
                float end = 0f;
                foreach (var c in m_Curves)
                    if (c.curve != null && c.curve.length > 0) end = Math.Max(end, c.curve[c.curve.length - 1].time);
                return end;
            }
        }

        public AnimationEvent[] events
        {
            get => m_Events.ToArray();
            set { m_Events.Clear(); if (value != null) m_Events.AddRange(value); }
        }

        public void AddEvent(AnimationEvent evt) => m_Events.Add(evt);

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            m_Curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null) m_Curves.Add((relativePath ?? "", type, propertyName, curve));
        }

        public void ClearCurves() => m_Curves.Clear();

        /// <summary>Keeps each rotation key on the same hemisphere as the one before it.</summary>
        public void EnsureQuaternionContinuity()
        {
            var groups = new Dictionary<(string, Type, string), AnimationCurve[]>();
            foreach (var c in m_Curves)
            {
                int dot = c.property.LastIndexOf('.');
                if (dot < 0 || !c.property.StartsWith("localRotation", StringComparison.Ordinal) && !c.property.StartsWith("m_LocalRotation", StringComparison.Ordinal)) continue;
                string axis = c.property.Substring(dot + 1);
                int i = axis == "x" ? 0 : axis == "y" ? 1 : axis == "z" ? 2 : axis == "w" ? 3 : -1;
                if (i < 0) continue;
                var key = (c.path, c.type, c.property.Substring(0, dot));
                if (!groups.TryGetValue(key, out var g)) groups[key] = g = new AnimationCurve[4];
                g[i] = c.curve;
            }
            foreach (var g in groups.Values)
            {
                if (Array.Exists(g, c => c == null) || g[0].length != g[1].length || g[0].length != g[2].length || g[0].length != g[3].length) continue;
                var k = new Keyframe[4][];
                for (int i = 0; i < 4; i++) k[i] = g[i].keys;
                for (int j = 1; j < k[0].Length; j++)
                {
                    float d = 0f;
                    for (int i = 0; i < 4; i++) d += k[i][j - 1].value * k[i][j].value;
                    if (d >= 0f) continue;
                    for (int i = 0; i < 4; i++) k[i][j].value = -k[i][j].value;
                }
                for (int i = 0; i < 4; i++) g[i].keys = k[i];
            }
        }

        /// <summary>Applies the clip's transform curves at the given time to the object's hierarchy.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) return;
            var pending = new Dictionary<Transform, (Vector3? pos, Vector4? rot, Vector3? scale, Vector3? euler)>();
            foreach (var (path, type, property, curve) in m_Curves)
            {
                if (type != typeof(Transform) || curve == null) continue;
                Transform t = string.IsNullOrEmpty(path) ? go.transform : go.transform.Find(path);
                if (t == null) continue;
                int dot = property.LastIndexOf('.');
                if (dot < 0) continue;
                string field = property.Substring(0, dot).Replace("m_", "").ToLowerInvariant();
                string axis = property.Substring(dot + 1);
                float v = curve.Evaluate(time);
                pending.TryGetValue(t, out var p);
                switch (field)
                {
                    case "localposition": p.pos = SetAxis(p.pos ?? t.localPosition, axis, v); break;
                    case "localscale": p.scale = SetAxis(p.scale ?? t.localScale, axis, v); break;
                    case "localeuleranglesraw":
                    case "localeulerangles": p.euler = SetAxis(p.euler ?? t.localEulerAngles, axis, v); break;
                    case "localrotation":
                    {
                        Quaternion q = t.localRotation;
                        Vector4 r = p.rot ?? new Vector4(q.x, q.y, q.z, q.w);
                        if (axis == "x") r.x = v; else if (axis == "y") r.y = v; else if (axis == "z") r.z = v; else if (axis == "w") r.w = v;
                        p.rot = r;
                        break;
                    }
                }
                pending[t] = p;
            }
            foreach (var kv in pending)
            {
                var (pos, rot, scale, euler) = kv.Value;
                if (pos.HasValue) kv.Key.localPosition = pos.Value;
                if (scale.HasValue) kv.Key.localScale = scale.Value;
                if (rot.HasValue) kv.Key.localRotation = new Quaternion(rot.Value.x, rot.Value.y, rot.Value.z, rot.Value.w);
                else if (euler.HasValue) kv.Key.localEulerAngles = euler.Value;
            }
        }

        private static Vector3 SetAxis(Vector3 v, string axis, float value)
        {
            if (axis == "x") v.x = value; else if (axis == "y") v.y = value; else if (axis == "z") v.z = value;
            return v;
        }
    }

    public class Motion : Object
    {
        public bool isLooping => this is AnimationClip c && c.wrapMode == WrapMode.Loop;
        public float averageDuration => this is AnimationClip c ? c.length : 0f;
    }

    public sealed class AnimationState : TrackedReference
    {
        internal Animation m_Owner;
        internal double m_StartedAt = -1;   // Time.time when time was 0 while playing
        private float m_Time;

        public string name { get; set; }
        public AnimationClip clip { get; internal set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationBlendMode blendMode { get; set; }
        public float length => clip != null ? clip.length : 0f;
        public int playCount => 0;

        /// <summary>Runs from when the state was played, at its speed.</summary>
        public float time
        {
            get => m_StartedAt >= 0 ? (float)((Time.time - m_StartedAt) * speed) : m_Time;
            set
            {
                m_Time = value;
                if (m_StartedAt >= 0) m_StartedAt = Time.time - (speed != 0f ? value / speed : 0f);
            }
        }

        public float normalizedTime
        {
            get => length > 0f ? time / length : 0f;
            set => time = value * length;
        }

        public float normalizedSpeed
        {
            get => length > 0f ? speed / length : 0f;
            set => speed = value * length;
        }

        internal WrapMode EffectiveWrap => wrapMode != WrapMode.Default ? wrapMode : clip != null && clip.wrapMode != WrapMode.Default ? clip.wrapMode : m_Owner != null ? m_Owner.wrapMode : WrapMode.Default;

        internal bool Running
        {
            get
            {
                if (!enabled || m_StartedAt < 0) return false;
                WrapMode w = EffectiveWrap;
                return w == WrapMode.Loop || w == WrapMode.PingPong || w == WrapMode.ClampForever || time < length;
            }
        }

        internal void Start()
        {
            enabled = true;
            weight = 1f;
            m_StartedAt = Time.time - (speed != 0f ? m_Time / speed : 0f);
        }

        internal void Halt()
        {
            m_Time = 0f;
            m_StartedAt = -1;
            enabled = false;
            weight = 0f;
        }

        internal float SampleTime()
        {
            float t = time, len = length;
            if (len <= 0f) return 0f;
            switch (EffectiveWrap)
            {
                case WrapMode.Loop: return t % len;
                case WrapMode.PingPong: { float p = t % (2f * len); return p <= len ? p : 2f * len - p; }
                default: return Mathf.Clamp(t, 0f, len);
            }
        }

        /// <summary>
        /// The mixing-transform calls do nothing, so a state always drives the whole hierarchy. In
        /// Unity they limit the state to the given transform and its children.
        /// </summary>
        public void AddMixingTransform(Transform mix) { }
        public void AddMixingTransform(Transform mix, bool recursive) { }
        public void RemoveMixingTransform(Transform mix) { }
    }

    public class TrackedReference
    {
        protected TrackedReference() { }
        public static implicit operator bool(TrackedReference exists) => exists != null;
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        private List<AnimationState> m_States = new List<AnimationState>();

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            var states = new List<AnimationState>();
            foreach (var s in m_States)
                states.Add(new AnimationState { name = s.name, clip = s.clip, speed = s.speed, layer = s.layer, wrapMode = s.wrapMode, blendMode = s.blendMode, m_Owner = this });
            m_States = states;
        }

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool animatePhysics { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public Bounds localBounds { get; set; }
        public bool isPlaying => m_States.Exists(s => s.Running);

        public AnimationState this[string name] => m_States.Find(s => s.name == name);

        public IEnumerator GetEnumerator() => m_States.ToArray().GetEnumerator();

        public int GetClipCount() => m_States.Count;
        public AnimationClip GetClip(string name) => this[name]?.clip;

        /// <summary>
        /// firstFrame, lastFrame and addLoopFrame are ignored, so every overload adds the whole
        /// clip. Unity instead builds a new clip from that frame range.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName) => AddClip(clip, newName, int.MinValue, int.MaxValue, false);
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame) => AddClip(clip, newName, firstFrame, lastFrame, false);

        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame, bool addLoopFrame)
        {
            if (clip == null) throw new NullReferenceException("The clip to add is null.");
            m_States.RemoveAll(s => s.name == newName);
            m_States.Add(new AnimationState { name = newName, clip = clip, m_Owner = this });
        }

        public void RemoveClip(AnimationClip clip) => m_States.RemoveAll(s => s.clip == clip);
        public void RemoveClip(string clipName) => m_States.RemoveAll(s => s.name == clipName);

        public bool IsPlaying(string name) => this[name]?.Running ?? false;

        public bool Play() => Play(PlayMode.StopSameLayer);

        public bool Play(PlayMode mode)
        {
            if (clip == null) return false;
            var state = m_States.Find(s => s.clip == clip) ?? this[clip.name];
            return state != null && Play(state.name, mode);
        }

        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);

        public bool Play(string animation, PlayMode mode)
        {
            var state = this[animation];
            if (state == null) return false;
            foreach (var s in m_States)
                if (s != state && (mode == PlayMode.StopAll || s.layer == state.layer)) s.Halt();
            state.Start();
            return true;
        }

        public void CrossFade(string animation) => CrossFade(animation, 0.3f, PlayMode.StopSameLayer);
        public void CrossFade(string animation, float fadeLength) => CrossFade(animation, fadeLength, PlayMode.StopSameLayer);

        /// <summary>Without blending over time, a cross-fade switches at once.</summary>
        public void CrossFade(string animation, float fadeLength, PlayMode mode) => Play(animation, mode);

        public void Blend(string animation) => Blend(animation, 1f, 0.3f);
        public void Blend(string animation, float targetWeight) => Blend(animation, targetWeight, 0.3f);

        /// <summary>
        /// fadeLength is ignored and the weight jumps straight to targetWeight. Unity moves the
        /// weight toward it over fadeLength seconds.
        /// </summary>
        public void Blend(string animation, float targetWeight, float fadeLength)
        {
            var state = this[animation];
            if (state == null) return;
            if (!state.Running) state.Start();
            state.weight = targetWeight;
        }

        public AnimationState PlayQueued(string animation) => PlayQueued(animation, QueueMode.CompleteOthers, PlayMode.StopSameLayer);
        public AnimationState PlayQueued(string animation, QueueMode queue) => PlayQueued(animation, queue, PlayMode.StopSameLayer);

        /// <summary>
        /// Unity adds a new queued copy of the state and returns that copy. This stub returns the
        /// existing state, and while anything plays it neither starts nor queues it.
        /// </summary>
        public AnimationState PlayQueued(string animation, QueueMode queue, PlayMode mode)
        {
            if (queue == QueueMode.PlayNow || !isPlaying) Play(animation, mode);
            return this[animation];
        }

        public AnimationState CrossFadeQueued(string animation) => PlayQueued(animation);
        public AnimationState CrossFadeQueued(string animation, float fadeLength, QueueMode queue = QueueMode.CompleteOthers, PlayMode mode = PlayMode.StopSameLayer) => PlayQueued(animation, queue, mode);

        public void Stop() { foreach (var s in m_States) s.Halt(); }
        public void Stop(string name) => this[name]?.Halt();
        public void Rewind() { foreach (var s in m_States) s.time = 0f; }
        public void Rewind(string name) { var s = this[name]; if (s != null) s.time = 0f; }
        /// <summary>
        /// SyncLayer does nothing here. In Unity it keeps the states on that layer at a shared
        /// playback speed.
        /// </summary>
        public void SyncLayer(int layer) { }

        /// <summary>Applies the enabled states at their current times to the hierarchy.</summary>
        public void Sample()
        {
            foreach (var s in m_States)
                if (s.enabled && s.clip != null) s.clip.SampleAnimation(gameObject, s.SampleTime());
        }
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_Clips = Array.Empty<AnimationClip>();
        public AnimationClip[] animationClips => (AnimationClip[])m_Clips.Clone();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> m_Overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int overridesCount => runtimeAnimatorController != null ? runtimeAnimatorController.m_Clips.Length : 0;

        public AnimationClip this[AnimationClip clip]
        {
            get => m_Overrides.TryGetValue(clip, out var o) ? o : null;
            set => m_Overrides[clip] = value;
        }

        public AnimationClip this[string name]
        {
            get
            {
                foreach (var kv in m_Overrides) if (kv.Key.name == name) return kv.Value;
                return null;
            }
            set
            {
                if (runtimeAnimatorController == null) return;
                foreach (var c in runtimeAnimatorController.m_Clips) if (c != null && c.name == name) m_Overrides[c] = value;
            }
        }
    }

    public sealed class Avatar : Object
    {
        private Avatar() { }
        public bool isValid => false;
        public bool isHuman => false;
    }

    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path, m_Tag;
        internal float m_Length, m_NormalizedTime, m_Speed;
        internal bool m_Loop;

        public int fullPathHash => m_Path;
        public int shortNameHash => m_Name;
        public int nameHash => m_Path;
        public int tagHash => m_Tag;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => 1f;
        public bool loop => m_Loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_Path || h == m_Name; }
        public bool IsTag(string tag) => Animator.StringToHash(tag) == m_Tag;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class Animator : Behaviour
    {
        private Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        private Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        private HashSet<int> m_Triggers = new HashSet<int>();
        private Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        private int m_State;
        private float m_StateTime;
        private double m_StateStart = -1;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            m_Floats = new Dictionary<int, float>(m_Floats);
            m_Ints = new Dictionary<int, int>(m_Ints);
            m_Bools = new Dictionary<int, bool>(m_Bools);
            m_Triggers = new HashSet<int>(m_Triggers);
            m_LayerWeights = new Dictionary<int, float>(m_LayerWeights);
        }

        /// <summary>The engine's name hash (CRC-32 of the UTF-8 text).</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public bool stabilizeFeet { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => runtimeAnimatorController != null;
        public bool hasBoundPlayables => false;
        public bool hasRootMotion => false;
        public bool isOptimizable => false;
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;
        public int parameterCount => m_Floats.Count + m_Ints.Count + m_Bools.Count;
        /// <summary>
        /// This is always empty, and parameterCount counts only float, int and bool values that
        /// were set. Unity reports the controller's declared parameters, triggers included.
        /// </summary>
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 velocity => Vector3.zero;
        public Vector3 angularVelocity => Vector3.zero;
        public Vector3 rootPosition { get => transform.position; set => transform.position = value; }
        public Quaternion rootRotation { get => transform.rotation; set => transform.rotation = value; }
        public float playbackTime { get; set; }

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => m_Floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        /// <summary>
        /// dampTime and deltaTime are ignored, so the value is set at once. Unity eases the
        /// parameter toward it.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out var v) ? v : 0;
        public void SetInteger(string name, int value) => m_Ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out var v) && v;
        public void SetBool(string name, bool value) => m_Bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public void SetTrigger(string name) => m_Triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => m_Triggers.Add(id);
        public void ResetTrigger(string name) => m_Triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => m_Triggers.Remove(id);
        public bool IsParameterControlledByCurve(string name) => false;
        public bool IsParameterControlledByCurve(int id) => false;

        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : null;
        public int GetLayerIndex(string layerName) => layerName == "Base Layer" ? 0 : -1;

        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            m_State = stateNameHash;
            m_StateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            m_StateStart = Time.time;
        }

        /// <summary>
        /// fixedTime is ignored and the state starts at time 0. Unity starts it that many seconds
        /// in.
        /// </summary>
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => Play(stateName, layer, 0f);
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName, layer);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateHashName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1) => Play(stateName, layer);

        /// <summary>Advances the state's clock by deltaTime (at the animator's speed).</summary>
        public void Update(float deltaTime)
        {
            // Every pending trigger is dropped on each Update. In Unity a trigger stays set until
            // a transition consumes it.
            if (m_StateStart >= 0) m_StateStart -= deltaTime * speed;
            m_Triggers.Clear();
        }

        public void Rebind()
        {
            m_Floats.Clear(); m_Ints.Clear(); m_Bools.Clear(); m_Triggers.Clear();
            m_State = 0; m_StateStart = -1; m_StateTime = 0f;
        }

        public void WriteDefaultValues() { }
        public void StartPlayback() { }
        public void StopPlayback() { }
        public void StartRecording(int frameCount) { }
        public void StopRecording() { }

        /// <summary>
        /// The length is always 1, so normalizedTime here is seconds times speed and never wraps.
        /// Unity uses the playing state's real length.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo
        {
            m_Name = m_State,
            m_Path = m_State,
            m_Length = 1f,
            m_Speed = speed,
            m_NormalizedTime = m_StateStart >= 0 ? m_StateTime + (float)(Time.time - m_StateStart) * speed : m_StateTime,
        };

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => 0;
        /// <summary>
        /// This is always false, whatever the controller holds, unlike Unity, which looks the state
        /// up in the controller.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => false;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void SetLookAtPosition(Vector3 lookAtPosition) { }
        public void SetLookAtWeight(float weight) { }
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
    }

    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6, Spine = 7,
        Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21,
        RightEye = 22, Jaw = 23, UpperChest = 54, LastBone = 55,
    }
}
