// Stand-in for the Unity engine: Object, the base of everything the engine owns. A destroyed object
// compares equal to null; Instantiate copies a whole hierarchy with its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int s_NextInstanceID;
        static readonly object s_RegistryLock = new object();
        static readonly Dictionary<int, WeakReference<Object>> s_Registry = new Dictionary<int, WeakReference<Object>>();
        static int s_RegistryAddsSincePrune;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_MarkedForDestroy;
        string m_Name = "";

        public Object()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
            Register(this);
        }

        static void Register(Object obj)
        {
            lock (s_RegistryLock)
            {
                s_Registry[obj.m_InstanceID] = new WeakReference<Object>(obj);
                if (++s_RegistryAddsSincePrune > 4096 && s_RegistryAddsSincePrune > s_Registry.Count / 2)
                {
                    s_RegistryAddsSincePrune = 0;
                    foreach (var key in s_Registry.Where(p => !p.Value.TryGetTarget(out var o) || o.m_Destroyed).Select(p => p.Key).ToList())
                        s_Registry.Remove(key);
                }
            }
        }

        internal static Object FromInstanceID(int instanceID)
        {
            lock (s_RegistryLock)
                return s_Registry.TryGetValue(instanceID, out var w) && w.TryGetTarget(out var o) && !o.m_Destroyed ? o : null;
        }

        /// <summary>Every live object of the given type, assets and inactive ones included.</summary>
        internal static List<Object> AllLive(Type type)
        {
            var list = new List<Object>();
            lock (s_RegistryLock)
                foreach (var w in s_Registry.Values)
                    if (w.TryGetTarget(out var o) && !o.m_Destroyed && type.IsInstanceOfType(o)) list.Add(o);
            list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list;
        }

        public string name
        {
            get => GetNameCore();
            set => SetNameCore(value);
        }
        internal virtual string GetNameCore() => m_Name;
        internal virtual void SetNameCore(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;
        public int GetEntityId() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other is Object o) return CompareBaseObjects(this, o);
            if (other == null) return !IsAlive(this);
            return false;
        }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null, rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return !IsAlive(lhs);
            if (lhsNull) return !IsAlive(rhs);
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.", obj);
                return;
            }
            EngineHost.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// This stub ignores allowDestroyingAssets and destroys assets like any other object. Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.", obj);
                return;
            }
            obj.DestroyNow();
        }
        public static void DestroyObject(Object obj) => Destroy(obj);

        /// <summary>Runs the destruction now: messages first, then the object compares equal to null.</summary>
        internal virtual void DestroyNow() => m_Destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadHandle);
        }

        // ---- finding ----

        internal static bool IsDontSave(Object o) => (o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave;

        // As in the engine, the Find functions skip objects marked DontSave (and the components of such objects).
        static IEnumerable<Object> FindCore(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
                return EngineHost.AllGameObjects().Where(g => (includeInactive || g.activeInHierarchy) && !IsDontSave(g));
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                var found = EngineHost.AllGameObjects()
                    .Where(g => (includeInactive || g.activeInHierarchy) && !IsDontSave(g))
                    .SelectMany(g => g.m_Components)
                    .Where(c => type.IsInstanceOfType(c) && IsAlive(c) && !IsDontSave(c))
                    .Cast<Object>();
                if (!type.IsInterface) return found;
                return found.Concat(AllLive(typeof(Object)).Where(o => !(o is Component) && !(o is GameObject) && type.IsInstanceOfType(o) && !IsDontSave(o)));
            }
            return AllLive(type).Where(o => !IsDontSave(o));
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Sort(FindCore(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>(), sortMode).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Sort(FindCore(type, findObjectsInactive == FindObjectsInactive.Include), sortMode).ToArray();

        static IEnumerable<T> Sort<T>(IEnumerable<T> objects, FindObjectsSortMode sortMode) where T : Object
            => sortMode == FindObjectsSortMode.InstanceID ? objects.OrderBy(o => o.m_InstanceID) : objects;

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)FindCore(typeof(T), findObjectsInactive == FindObjectsInactive.Include).OrderBy(o => o.m_InstanceID).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type) => FindFirstObjectByType(type, FindObjectsInactive.Exclude);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
            => FindCore(type, findObjectsInactive == FindObjectsInactive.Include).OrderBy(o => o.m_InstanceID).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)FindCore(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static Object FindAnyObjectByType(Type type) => FindAnyObjectByType(type, FindObjectsInactive.Exclude);
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive)
            => FindCore(type, findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindCore(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindCore(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindCore(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindCore(type, includeInactive).ToArray();

        // ---- instantiation ----

        public static Object Instantiate(Object original) => InstantiateCore(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => InstantiateCore(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => InstantiateCore(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => InstantiateCore(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => InstantiateCore(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)InstantiateCore(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)InstantiateCore(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)InstantiateCore(original, parent, true, position, rotation);

        static Object InstantiateCore(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = sourceGo.CloneHierarchy(parent, worldPositionStays, position, rotation, out var map);
            return original is Component ? map[original] : clone;
        }

        /// <summary>The copy made by Instantiate of an object outside the scene graph: a copy with a new id and its own serialized values.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
            copy.m_Destroyed = false;
            copy.m_MarkedForDestroy = false;
            Register(copy);
            EngineHost.CopyFields(copy, new Dictionary<Object, Object>());
            return copy;
        }

        /// <summary>A shallow copy with a new id, for copying components.</summary>
        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
            copy.m_Destroyed = false;
            copy.m_MarkedForDestroy = false;
            Register(copy);
            return copy;
        }
    }
}
