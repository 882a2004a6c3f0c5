// Stand-in for the Unity engine: EngineHost drives it. It is not part of the engine's API: the host
// (example, tests) calls Init once, registers the scenes and then calls Frame (or RunFrames) to run
// frames: time advances by Step, behaviours get their messages, coroutines resume, objects marked for
// destruction go.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Seconds of game time per frame (unscaled).</summary>
        public static float Step { get; set; } = 1f / 60f;

        /// <summary>True once Application.Quit went through; Frame does nothing more.</summary>
        public static bool QuitRequested => s_QuitDone;

        /// <summary>Sets the data folder (Application paths and the PlayerPrefs file live under it).</summary>
        public static void Init(string dataFolder)
        {
            Application.s_DataFolder = Path.GetFullPath(dataFolder);
            Application.s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            foreach (var dir in new[] { Application.dataPath, Application.persistentDataPath, Application.streamingAssetsPath, Application.temporaryCachePath })
                Directory.CreateDirectory(dir);
            PlayerPrefs.Reload();
        }

        /// <summary>
        /// Registers a scene that SceneManager can load; its build index is the order of registration.
        /// Loading it makes an empty scene and calls populate with it: the objects populate makes belong to
        /// that scene, and their Awake/OnEnable run once populate returns, before sceneLoaded.
        /// </summary>
        public static void RegisterScene(string name, Action<Scene> populate) => SceneManager.Register(name, populate);

        /// <summary>Runs n frames, stopping early when the application quits.</summary>
        public static void RunFrames(int n)
        {
            for (int i = 0; i < n && !QuitRequested; i++) Frame();
        }

        /// <summary>
        /// Filled by the IMGUI part of the stand-in: called once per frame with the action that calls every
        /// OnGUI, so that it can set Event.current around it (and call it more than once).
        /// </summary>
        internal static Action<Action> GuiPass;

        /// <summary>
        /// Also filled by the IMGUI part: wraps the OnGUI call of one behaviour (given its instance id), so
        /// that each behaviour gets its own GUI state and layout.
        /// </summary>
        internal static Action<int, Action> GuiCall;

        // ---- the frame ----

        static bool s_QuitDone;
        static int s_PhaseSerial;

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            if (s_QuitDone) return;
            if (Application.s_MainThreadId < 0) Application.s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (Application.s_QuitRequested) { DoQuit(); return; }

            float dt = Step;
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = dt;
            Time.s_UnscaledTime += dt;
            Time.s_DeltaTime = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_Time += Time.s_DeltaTime;

            Application.FlushPendingLogs();
            SceneManager.Process();
            RunStarts();
            // The frame's script phases run where the current player loop holds their systems, so
            // a loop without them (a frozen world) skips them.
            UnityEngine.LowLevel.PlayerLoop.RunFrame(system =>
            {
                if (system == typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)) RunFixedSteps();
                else if (system == typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate))
                {
                    RunStarts();
                    Broadcast(m => m.Update);
                    RunInvokes();
                }
                else if (system == typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)) ResumeCoroutines(CoroutineWait.NextFrame);
                else if (system == typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)) Broadcast(m => m.LateUpdate);
            });
            RunOnGUI();
            UnityEngine.Rendering.RenderPipelineManager.RenderFrame();
            ResumeCoroutines(CoroutineWait.EndOfFrame);
            // Here objects marked for destruction go after rendering and after the end-of-frame
            // coroutines. Unity destroys them after the Update loop but before rendering.
            ProcessDestroyQueue();
            s_Coroutines.RemoveAll(c => c.m_Done);
            if (Application.s_QuitRequested) DoQuit();
        }

        static void RunFixedSteps()
        {
            float fixedStep = Time.fixedDeltaTime;
            int steps = 0;
            // At most 50 fixed steps run per frame, and any remaining lag is then dropped by the
            // line after the loop. Unity limits catch-up only through Time.maximumDeltaTime.
            while (Time.s_FixedTime + fixedStep <= Time.s_Time + 1e-9 && steps++ < 50)
            {
                Time.s_FixedTime += fixedStep;
                Time.s_FixedUnscaledTime += fixedStep;
                Time.s_InFixedTimeStep = true;
                try
                {
                    Broadcast(m => m.FixedUpdate);
                    ResumeCoroutines(CoroutineWait.FixedUpdate);
                }
                finally { Time.s_InFixedTimeStep = false; }
            }
            if (steps >= 50) Time.s_FixedTime = Time.s_Time;
        }

        static void RunOnGUI()
        {
            if (!s_Behaviours.Any(b => Messages.For(b.GetType()).OnGUI != null)) return;
            Action run = () =>
            {
                foreach (var b in SortedBehaviours())
                {
                    var m = Messages.For(b.GetType()).OnGUI;
                    if (m == null || !b.m_Started || !b.m_OnEnableCalled || b.m_Destroyed || !b.m_GameObject.activeInHierarchy) continue;
                    var call = GuiCall;
                    if (call == null) { Invoke(b, m, null); continue; }
                    try { call(b.m_InstanceID, () => Invoke(b, m, null)); }
                    catch (Exception e) { Debug.LogException(e, b); }
                }
            };
            // Without GuiPass, each OnGUI runs once a frame with no event. Unity sends it several
            // events a frame, such as Layout and Repaint.
            if (GuiPass != null)
            {
                try { GuiPass(run); }
                catch (Exception e) { Debug.LogException(e); }
            }
            else run();
        }

        static void DoQuit()
        {
            SendToAll("OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var go in AllGameObjects().Where(g => g.m_Transform.m_Parent == null).ToList()) go.DestroyNow();
            PlayerPrefs.Save();
            s_QuitDone = true;
        }

        /// <summary>Calls a message without arguments on every live behaviour that has it.</summary>
        internal static void SendToAll(string message)
        {
            foreach (var b in SortedBehaviours())
            {
                if (!Object.IsAlive(b)) continue;
                var m = FindMethod(b.GetType(), message, null);
                if (m != null) Invoke(b, m, null);
            }
        }

        // ---- objects ----

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();

        internal static void AddGameObject(GameObject go) => s_GameObjects.Add(go);
        internal static GameObject[] AllGameObjects() => s_GameObjects.ToArray();

        internal static int RootSiblingIndex(GameObject go)
        {
            int handle = go.m_SceneHandle, i = 0;
            foreach (var g in s_GameObjects)
            {
                if (g == go) return i;
                if (g.m_Transform.m_Parent == null && g.m_SceneHandle == handle) i++;
            }
            return 0;
        }
        internal static void SetRootSiblingIndex(GameObject go, int index)
        {
            int handle = go.m_SceneHandle;
            s_GameObjects.Remove(go);
            var roots = s_GameObjects.Where(g => g.m_Transform.m_Parent == null && g.m_SceneHandle == handle).ToList();
            if (index < 0) index = 0;
            if (index >= roots.Count) s_GameObjects.Add(go);
            else s_GameObjects.Insert(s_GameObjects.IndexOf(roots[index]), go);
        }

        // ---- behaviours and their messages ----

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Sorted;
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly Dictionary<Type, int> s_OrderCache = new Dictionary<Type, int>();

        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;

            public static Messages For(Type type)
            {
                if (s_Cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = FindMethod(type, "Awake", null),
                    OnEnable = FindMethod(type, "OnEnable", null),
                    Start = FindMethod(type, "Start", null),
                    FixedUpdate = FindMethod(type, "FixedUpdate", null),
                    Update = FindMethod(type, "Update", null),
                    LateUpdate = FindMethod(type, "LateUpdate", null),
                    OnGUI = FindMethod(type, "OnGUI", null),
                    OnDisable = FindMethod(type, "OnDisable", null),
                    OnDestroy = FindMethod(type, "OnDestroy", null),
                };
                s_Cache[type] = m;
                return m;
            }
        }

        /// <summary>
        /// The method a message of this name reaches on the type: any visibility, the most derived one,
        /// taking no argument or (if an argument is given) one argument that accepts it.
        /// </summary>
        internal static MethodInfo FindMethod(Type type, string name, object argument)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo fallback = null;
                foreach (var m in t.GetMethods(flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0)
                    {
                        if (argument == null) return m;
                        fallback ??= m;
                    }
                    else if (ps.Length == 1 && argument != null && ps[0].ParameterType.IsInstanceOfType(argument)) return m;
                }
                if (fallback != null) return fallback;
            }
            return null;
        }

        static object Invoke(Object target, MethodInfo method, object[] args)
        {
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        static int ExecutionOrder(Type type)
        {
            if (s_OrderCache.TryGetValue(type, out int order)) return order;
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            order = attr?.order ?? 0;
            s_OrderCache[type] = order;
            return order;
        }

        static MonoBehaviour[] SortedBehaviours()
        {
            if (s_Sorted == null)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                s_Sorted = s_Behaviours.OrderBy(b => b.m_ExecutionOrder).ThenBy(b => b.m_InstanceID).ToArray();
            }
            return s_Sorted;
        }

        static void Broadcast(Func<Messages, MethodInfo> message)
        {
            foreach (var b in SortedBehaviours())
            {
                var m = message(Messages.For(b.GetType()));
                if (m == null || !b.m_Started || !b.m_OnEnableCalled || b.m_Destroyed || !b.m_GameObject.activeInHierarchy) continue;
                Invoke(b, m, null);
            }
        }

        static int s_DeferDepth;
        static readonly List<MonoBehaviour> s_Deferred = new List<MonoBehaviour>();

        /// <summary>Holds back Awake/OnEnable of what is added until the matching EndDeferAwake.</summary>
        internal static void BeginDeferAwake() => s_DeferDepth++;
        internal static void EndDeferAwake()
        {
            if (--s_DeferDepth > 0) return;
            while (s_Deferred.Count > 0)
            {
                var list = s_Deferred.ToArray();
                s_Deferred.Clear();
                foreach (var b in list) Wake(b);
            }
        }

        /// <summary>Awake if not yet done, then OnEnable if enabled, for a behaviour of an active object.</summary>
        static void Wake(MonoBehaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (s_DeferDepth > 0) { s_Deferred.Add(b); return; }
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                s_Behaviours.Add(b);
                s_Sorted = null;
                var awake = Messages.For(b.GetType()).Awake;
                if (awake != null) Invoke(b, awake, null);
                if (b.m_Destroyed || !b.m_GameObject.activeInHierarchy) return;
            }
            if (b.m_Enabled) Enable(b);
        }

        static void Enable(MonoBehaviour b)
        {
            if (b.m_OnEnableCalled || !b.m_Awoken) return;
            b.m_OnEnableCalled = true;
            if (!b.m_Started && !b.m_StartPending)
            {
                b.m_StartPending = true;
                s_StartQueue.Add(b);
            }
            var onEnable = Messages.For(b.GetType()).OnEnable;
            if (onEnable != null) Invoke(b, onEnable, null);
        }

        static void Disable(MonoBehaviour b)
        {
            if (!b.m_OnEnableCalled) return;
            b.m_OnEnableCalled = false;
            var onDisable = Messages.For(b.GetType()).OnDisable;
            if (onDisable != null) Invoke(b, onDisable, null);
        }

        static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                var list = s_StartQueue.OrderBy(b => b.m_ExecutionOrder).ThenBy(b => b.m_InstanceID).ToArray();
                s_StartQueue.Clear();
                foreach (var b in list)
                {
                    b.m_StartPending = false;
                    if (b.m_Started || b.m_Destroyed) continue;
                    // A behaviour disabled before its Start gets it when enabled again.
                    if (!b.m_OnEnableCalled || !b.m_GameObject.activeInHierarchy) continue;
                    b.m_Started = true;
                    var start = Messages.For(b.GetType()).Start;
                    if (start == null) continue;
                    if (Invoke(b, start, null) is IEnumerator routine && !b.m_Destroyed) StartCoroutine(b, routine, null);
                }
            }
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            b.m_ExecutionOrder = ExecutionOrder(b.GetType());
            Wake(b);
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour b) || b.m_Destroyed || !b.m_Awoken) return;
            if (!b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled) Enable(b);
            else Disable(b);
        }

        internal static void ActivateHierarchy(GameObject root)
        {
            foreach (var go in root.SelfAndDescendants(false).ToList())
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour b) Wake(b);
        }

        internal static void DeactivateHierarchy(GameObject root)
        {
            foreach (var go in root.SelfAndDescendants(true).ToList())
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour b && !b.m_Destroyed)
                    {
                        StopCoroutines(b, _ => true);
                        Disable(b);
                    }
        }

        // ---- destruction ----

        static readonly List<(Object obj, double at)> s_DestroyQueue = new List<(Object, double)>();

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (delay <= 0f)
            {
                if (obj.m_MarkedForDestroy) return;
                obj.m_MarkedForDestroy = true;
            }
            s_DestroyQueue.Add((obj, Time.s_Time + Math.Max(0f, delay)));
        }

        static void ProcessDestroyQueue()
        {
            for (int round = 0; round < 16 && s_DestroyQueue.Count > 0; round++)
            {
                var due = s_DestroyQueue.Where(d => d.at <= Time.s_Time + 1e-9).ToList();
                if (due.Count == 0) break;
                s_DestroyQueue.RemoveAll(d => d.at <= Time.s_Time + 1e-9);
                foreach (var d in due)
                    if (Object.IsAlive(d.obj)) d.obj.DestroyNow();
            }
        }

        static readonly HashSet<Object> s_Destroying = new HashSet<Object>(ReferenceEqualityComparer.Instance);

        internal static void DestroyGameObject(GameObject go)
        {
            if (!s_Destroying.Add(go)) return;
            try
            {
                var all = go.SelfAndDescendants(true).ToList();
                var behaviours = all.SelectMany(g => g.m_Components).OfType<MonoBehaviour>().Where(b => !b.m_Destroyed).ToList();
                foreach (var b in behaviours)
                {
                    StopCoroutines(b, _ => true);
                    CancelInvoke(b, null);
                    Disable(b);
                }
                foreach (var b in behaviours)
                {
                    if (!b.m_Awoken || b.m_Destroyed) continue;
                    var onDestroy = Messages.For(b.GetType()).OnDestroy;
                    if (onDestroy != null) Invoke(b, onDestroy, null);
                }
                Transform t = go.m_Transform;
                if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
                t.m_Parent = null;
                foreach (var g in all)
                {
                    foreach (var c in g.m_Components)
                    {
                        c.m_Destroyed = true;
                        if (c is MonoBehaviour b) b.CancelDestroyToken();
                    }
                    g.m_Destroyed = true;
                }
                if (all.Count == 1) s_GameObjects.Remove(go);
                else s_GameObjects.RemoveAll(g => g.m_Destroyed);
                s_Sorted = null;
            }
            finally { s_Destroying.Remove(go); }
        }

        internal static void DestroyComponent(Component c)
        {
            if (!s_Destroying.Add(c)) return;
            try
            {
                if (c is MonoBehaviour b)
                {
                    StopCoroutines(b, _ => true);
                    CancelInvoke(b, null);
                    Disable(b);
                    if (b.m_Awoken)
                    {
                        var onDestroy = Messages.For(b.GetType()).OnDestroy;
                        if (onDestroy != null) Invoke(b, onDestroy, null);
                    }
                    b.CancelDestroyToken();
                    s_Sorted = null;
                }
                c.m_GameObject?.m_Components.Remove(c);
                c.m_Destroyed = true;
            }
            finally { s_Destroying.Remove(c); }
        }

        // ---- Instantiate: references inside the copied hierarchy point to the copies, serialized values are copied ----

        internal static void RemapReferences(Dictionary<Object, Object> map)
        {
            foreach (var copy in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList())
                CopyFields(copy, map);
        }

        /// <summary>
        /// As the engine serializes: a field that is public, [SerializeField] or [SerializeReference] and not [NonSerialized]
        /// gets its own copy of its value (see CopyValue); in the other fields only the references are remapped.
        /// </summary>
        internal static void CopyFields(object copy, Dictionary<Object, Object> map)
        {
            for (Type t = copy.GetType(); t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false))
                                      && !f.IsDefined(typeof(NonSerializedAttribute), false);
                    if (f.FieldType.IsPrimitive || f.FieldType.IsPointer || f.FieldType.IsValueType && !serialized) continue;
                    object value = f.GetValue(copy);
                    object mapped = serialized ? CopyValue(value, map) : Remap(value, map);
                    if (!ReferenceEquals(mapped, value)) f.SetValue(copy, mapped);
                }
        }

        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // The copy of a serialized value: engine objects are remapped (kept outside the copied hierarchy); arrays, lists and
        // [Serializable] classes and structs are copied with their serialized fields; anything else is kept.
        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : value;
                case Array array when array.Rank == 1:
                {
                    var result = (Array)array.Clone();
                    if (!array.GetType().GetElementType().IsPrimitive)
                        for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), map), i);
                    return result;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var result = (IList)Activator.CreateInstance(value.GetType(), list.Count);
                    foreach (var item in list) result.Add(CopyValue(item, map));
                    return result;
                }
                default:
                    if (value.GetType().Assembly == typeof(object).Assembly || !value.GetType().IsDefined(typeof(SerializableAttribute), false)) return value;
                    object clone = s_MemberwiseClone.Invoke(value, null);
                    CopyFields(clone, map);
                    return clone;
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : value;
                case Array array when !array.GetType().GetElementType().IsValueType && array.Rank == 1:
                {
                    Array result = null;
                    for (int i = 0; i < array.Length; i++)
                        if (array.GetValue(i) is Object e && map.TryGetValue(e, out var ec))
                        {
                            result ??= (Array)array.Clone();
                            result.SetValue(ec, i);
                        }
                    return result ?? value;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                     && !value.GetType().GetGenericArguments()[0].IsValueType:
                {
                    IList result = null;
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] is Object e && map.TryGetValue(e, out var ec))
                        {
                            if (result == null)
                            {
                                result = (IList)Activator.CreateInstance(value.GetType());
                                foreach (var item in list) result.Add(item);
                            }
                            result[i] = ec;
                        }
                    return result ?? value;
                }
                default:
                    return value;
            }
        }

        // ---- coroutines ----

        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!", owner);
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var c in s_Coroutines)
                if (!c.m_Done && c.m_Owner == (object)owner && which(c)) c.m_Done = true;
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            var waiters = c.m_Waiters;
            c.m_Waiters = null;
            if (waiters == null) return;
            foreach (var w in waiters)
                if (!w.m_Done && w.m_Wait == CoroutineWait.Coroutine && w.m_WaitObject == c) Advance(w);
        }

        /// <summary>Runs the coroutine up to its next wait.</summary>
        static void Advance(Coroutine c)
        {
            c.m_Wait = CoroutineWait.None;
            c.m_WaitObject = null;
            while (!c.m_Done)
            {
                if (c.m_Owner.m_Destroyed) { c.m_Done = true; return; }
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                c.m_WaitFrame = Time.s_FrameCount;
                c.m_WaitSerial = s_PhaseSerial;
                switch (y)
                {
                    case null:
                        c.m_Wait = CoroutineWait.NextFrame;
                        return;
                    case WaitForSeconds ws:
                        c.m_Wait = CoroutineWait.Seconds;
                        c.m_ResumeAt = Time.s_Time + ws.m_Seconds;
                        return;
                    case WaitForFixedUpdate _:
                        c.m_Wait = CoroutineWait.FixedUpdate;
                        return;
                    case WaitForEndOfFrame _:
                        c.m_Wait = CoroutineWait.EndOfFrame;
                        return;
                    case CustomYieldInstruction custom:
                        bool keep;
                        try { keep = custom.keepWaiting; }
                        catch (Exception e) { Debug.LogException(e, c.m_Owner); Finish(c); return; }
                        if (!keep) continue;
                        c.m_Wait = CoroutineWait.Custom;
                        c.m_WaitObject = custom;
                        return;
                    case IEnumerator nested:
                        c.m_Stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        c.m_Wait = CoroutineWait.Coroutine;
                        c.m_WaitObject = other;
                        (other.m_Waiters ??= new List<Coroutine>()).Add(c);
                        return;
                    case AsyncOperation op:
                        c.m_Wait = op.isDone ? CoroutineWait.NextFrame : CoroutineWait.AsyncOperation;
                        c.m_WaitObject = op;
                        return;
                    default:
                        c.m_Wait = CoroutineWait.NextFrame;
                        return;
                }
            }
        }

        static void ResumeCoroutines(CoroutineWait phase)
        {
            int serial = ++s_PhaseSerial;
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (c.m_Owner.m_Destroyed || !c.m_Owner.m_GameObject.activeInHierarchy) { c.m_Done = true; continue; }
                if (c.m_WaitSerial >= serial) continue;
                bool resume;
                switch (c.m_Wait)
                {
                    case CoroutineWait.FixedUpdate: resume = phase == CoroutineWait.FixedUpdate; break;
                    case CoroutineWait.EndOfFrame: resume = phase == CoroutineWait.EndOfFrame; break;
                    case CoroutineWait.NextFrame: resume = phase == CoroutineWait.NextFrame && c.m_WaitFrame < Time.s_FrameCount; break;
                    case CoroutineWait.Seconds: resume = phase == CoroutineWait.NextFrame && c.m_WaitFrame < Time.s_FrameCount && Time.s_Time >= c.m_ResumeAt - 1e-9; break;
                    case CoroutineWait.AsyncOperation: resume = phase == CoroutineWait.NextFrame && ((AsyncOperation)c.m_WaitObject).isDone; break;
                    case CoroutineWait.Coroutine: resume = phase == CoroutineWait.NextFrame && ((Coroutine)c.m_WaitObject).m_Done; break;
                    case CoroutineWait.Custom:
                        if (phase != CoroutineWait.NextFrame || c.m_WaitFrame >= Time.s_FrameCount) { resume = false; break; }
                        try { resume = !((CustomYieldInstruction)c.m_WaitObject).keepWaiting; }
                        catch (Exception e) { Debug.LogException(e, c.m_Owner); Finish(c); resume = false; }
                        break;
                    default: resume = false; break;
                }
                if (resume) Advance(c);
            }
        }

        // ---- Invoke and SendMessage ----

        sealed class PendingInvoke
        {
            public MonoBehaviour target;
            public string method;
            public double at;
            public float repeat;
        }

        static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeatRate)
            => s_Invokes.Add(new PendingInvoke { target = target, method = method, at = Time.s_Time + Math.Max(0f, time), repeat = repeatRate });
        internal static void CancelInvoke(MonoBehaviour target, string method)
            => s_Invokes.RemoveAll(i => i.target == (object)target && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour target, string method)
            => s_Invokes.Any(i => i.target == (object)target && (method == null || i.method == method));

        static void RunInvokes()
        {
            foreach (var i in s_Invokes.Where(i => i.at <= Time.s_Time + 1e-9).ToList())
            {
                if (i.repeat > 0f) i.at += i.repeat;
                else s_Invokes.Remove(i);
                if (i.target.m_Destroyed) { s_Invokes.Remove(i); continue; }
                if (!i.target.m_GameObject.activeInHierarchy) continue;
                var m = FindMethod(i.target.GetType(), i.method, null);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + i.target.GetType().Name + "." + i.method + " couldn't be called."); continue; }
                Invoke(i.target, m, null);
            }
        }

        /// <summary>Calls a message without arguments on a ScriptableObject, if it has it.</summary>
        internal static void SendMessageTo(ScriptableObject target, string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                if (m != null) { Invoke(target, m, null); return; }
            }
        }

        internal static bool SendMessageTo(GameObject go, string methodName, object value)
        {
            if (!go.activeInHierarchy) return false;
            bool received = false;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.m_Destroyed) continue;
                var m = FindMethod(b.GetType(), methodName, value);
                if (m == null) continue;
                received = true;
                Invoke(b, m, m.GetParameters().Length == 0 ? null : new[] { value });
            }
            return received;
        }
    }
}
