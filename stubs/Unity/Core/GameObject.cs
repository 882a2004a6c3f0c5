// Stand-in for the Unity engine: GameObject, a node of the in-memory scene graph holding components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    // Partial so that other parts of the stand-in (e.g. CreatePrimitive) can add members.
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_SceneHandle;
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_SceneHandle = SceneManager.HandleForNewObject();
            Type transformType = components?.FirstOrDefault(t => t != null && typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_Transform = (Transform)Component.Create(transformType, this);
            m_Components.Add(m_Transform);
            EngineHost.AddGameObject(this);
            if (components != null)
                foreach (var t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public Scene scene => new Scene(RootObject().m_SceneHandle);
        public ulong sceneCullingMask => ulong.MaxValue;
        public bool isStatic { get; set; }

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                m_Layer = value;
            }
        }
        public string tag
        {
            get => m_Tag;
            // The stub stores any tag string and turns null or empty into "Untagged", unlike
            // Unity, which throws when the tag is not defined in the tag manager.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }
        /// <summary>
        /// The stub only compares strings, unlike Unity, which also reports an error when the tag
        /// is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;

        GameObject RootObject()
        {
            Transform t = m_Transform;
            while (t.m_Parent != null) t = t.m_Parent;
            return t.m_GameObject;
        }

        internal void MoveToScene(int handle)
        {
            m_SceneHandle = handle;
        }

        // ---- activity ----

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }
        [Obsolete] public bool active { get => activeInHierarchy; set => SetActive(value); }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool parentActive = m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy;
            m_ActiveSelf = value;
            if (!parentActive) return;
            if (value) EngineHost.ActivateHierarchy(this);
            else EngineHost.DeactivateHierarchy(this);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType + "' is not a component type that can be added.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return null;
                return ReplaceTransform(componentType);
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                foreach (var c in m_Components)
                    if (IsAlive(c) && SameDisallowGroup(c.GetType(), componentType))
                    {
                        Debug.LogWarning("The component " + componentType.Name + " can't be added because " + name + " already contains the same component.");
                        return null;
                    }
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var component = Component.Create(componentType, this);
            m_Components.Add(component);
            EngineHost.ComponentAdded(component);
            return component;
        }

        static bool SameDisallowGroup(Type existing, Type added)
        {
            for (Type t = added; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && t.IsAssignableFrom(existing)) return true;
            return false;
        }

        Component ReplaceTransform(Type transformType)
        {
            Transform old = m_Transform;
            var replacement = (Transform)Component.Create(transformType, this);
            replacement.CopyStateFrom(old);
            m_Components[m_Components.IndexOf(old)] = replacement;
            m_Transform = replacement;
            old.m_Destroyed = true;
            EngineHost.ComponentAdded(replacement);
            return replacement;
        }

        static bool Matches(Component c, Type type) => IsAlive(c) && type.IsInstanceOfType(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (var c in m_Components) if (Matches(c, type)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (IsAlive(c) && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object o) || IsAlive(o));
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => m_Components.Where(c => Matches(c, typeof(T))).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(m_Components.Where(c => Matches(c, typeof(T))).Cast<T>());
        }
        public Component[] GetComponents(Type type) => m_Components.Where(c => Matches(c, type)).ToArray();
        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(m_Components.Where(c => Matches(c, type)));
        }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in m_Transform.m_Children.ToArray())
                foreach (var g in child.m_GameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
            => SelfAndDescendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
            => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
            => SelfAndAncestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
            => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInParent<T>(includeInactive));
        }
        public Component[] GetComponentsInParent(Type type) => GetComponentsInParent(type, false);
        public Component[] GetComponentsInParent(Type type, bool includeInactive)
            => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        // ---- messages ----

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = EngineHost.SendMessageTo(this, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!", this);
        }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (var g in SelfAndAncestors(false).ToArray()) received |= EngineHost.SendMessageTo(g, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!", this);
        }
        public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            bool received = false;
            foreach (var g in SelfAndDescendants(false).ToArray()) received |= EngineHost.SendMessageTo(g, methodName, parameter);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("BroadcastMessage " + methodName + " has no receiver!", this);
        }

        // ---- lookup ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (var root in EngineHost.AllGameObjects().Where(g => g.m_Transform.m_Parent == null && g.activeInHierarchy && g.name == rootName))
                {
                    if (slash < 0) return root;
                    Transform t = root.m_Transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return EngineHost.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// In the stub, this lookup and FindGameObjectsWithTag never check that the tag is defined,
        /// unlike Unity, which throws for an undefined tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
            => EngineHost.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.m_Tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => EngineHost.AllGameObjects().Where(g => g.activeInHierarchy && g.m_Tag == tag).ToArray();

        // ---- destruction and copying ----

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            EngineHost.DestroyGameObject(this);
        }

        internal GameObject CloneHierarchy(Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copies = new List<GameObject>();
            EngineHost.BeginDeferAwake();
            GameObject clone;
            try
            {
                clone = CopyNode(map, copies);
                clone.name = name + "(Clone)";
                Transform ct = clone.m_Transform;
                if (position.HasValue)
                {
                    ct.m_LocalPosition = position.Value;
                    ct.m_LocalRotation = rotation ?? Quaternion.identity;
                    if (parent != null) ct.SetParent(parent, true);
                }
                else if (parent != null)
                {
                    if (worldPositionStays)
                    {
                        ct.m_LocalPosition = m_Transform.position;
                        ct.m_LocalRotation = m_Transform.rotation;
                        ct.m_LocalScale = m_Transform.lossyScale;
                        ct.SetParent(parent, true);
                    }
                    else ct.SetParent(parent, false);
                }
                EngineHost.RemapReferences(map);
            }
            finally
            {
                EngineHost.EndDeferAwake();
            }
            return clone;
        }

        GameObject CopyNode(Dictionary<Object, Object> map, List<GameObject> copies)
        {
            var go = new GameObject(name, m_Transform.GetType());
            go.m_ActiveSelf = m_ActiveSelf;
            go.m_Tag = m_Tag;
            go.m_Layer = m_Layer;
            go.isStatic = isStatic;
            go.hideFlags = hideFlags;
            map[this] = go;
            map[m_Transform] = go.m_Transform;
            go.m_Transform.CopyLocalFrom(m_Transform);
            foreach (var c in m_Components)
            {
                if (c == m_Transform || !IsAlive(c)) continue;
                var copy = (Component)c.ShallowCopy();
                copy.m_GameObject = go;
                copy.ResetForCopy();
                map[c] = copy;
                go.m_Components.Add(copy);
                EngineHost.ComponentAdded(copy);
            }
            copies.Add(go);
            foreach (var child in m_Transform.m_Children.ToArray())
            {
                var childCopy = child.m_GameObject.CopyNode(map, copies);
                childCopy.m_Transform.AttachTo(go.m_Transform);
            }
            return go;
        }
    }
}
