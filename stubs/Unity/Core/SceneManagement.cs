// Stand-in for the Unity engine: scenes. A scene is a named set of root objects; the scenes that can
// be loaded are registered with EngineHost.RegisterScene, and loading one makes it and calls its
// populate action. Loads take effect at the start of the next frame, as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    /// <summary>The id of a scene: converts to int, and back explicitly.</summary>
    [Serializable]
    public readonly struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int m_Value;

        SceneHandle(int value) { m_Value = value; }

        public static SceneHandle None => default;

        public static implicit operator int(SceneHandle handle) => handle.m_Value;
        public static explicit operator SceneHandle(int value) => new SceneHandle(value);
        public static bool operator ==(SceneHandle lhs, SceneHandle rhs) => lhs.m_Value == rhs.m_Value;
        public static bool operator !=(SceneHandle lhs, SceneHandle rhs) => lhs.m_Value != rhs.m_Value;
        public override bool Equals(object obj) => obj is SceneHandle h && h.m_Value == m_Value;
        public bool Equals(SceneHandle other) => other.m_Value == m_Value;
        public override int GetHashCode() => m_Value;
        public override string ToString() => m_Value.ToString();
    }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        SceneManager.SceneData Data => SceneManager.Find(m_Handle);

        public SceneHandle handle => (SceneHandle)m_Handle;
        public string name
        {
            get => Data?.name;
            set { if (Data != null) Data.name = value; }
        }
        public string path => Data?.path ?? "";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.isLoaded ?? false;
        /// <summary>
        /// Always false here; in Unity a scene with unsaved changes reports true.
        /// </summary>
        public bool isDirty => false;
        /// <summary>
        /// The setter discards its value here, unlike Unity, where it sets the flag.
        /// </summary>
        public bool isSubScene { get => false; set { } }
        public int rootCount => IsValid() ? Roots().Count() : 0;

        public bool IsValid() => Data != null;

        IEnumerable<GameObject> Roots()
        {
            int h = m_Handle;
            return EngineHost.AllGameObjects().Where(g => g.m_Transform.m_Parent == null && g.m_SceneHandle == h);
        }
        public GameObject[] GetRootGameObjects()
        {
            if (!IsValid()) throw new ArgumentException("The scene is invalid.");
            return Roots().ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (!IsValid()) throw new ArgumentException("The scene is invalid.");
            rootGameObjects.AddRange(Roots());
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public bool Equals(Scene other) => other.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int handle;
            public string name;
            public string path;
            public int buildIndex;
            public bool isLoaded;
        }

        sealed class Request
        {
            public SceneData scene;
            public bool unload;
            public LoadSceneMode mode;
            public AsyncOperation op;
            public Action<Scene> populate;
            public int frames;
        }

        static readonly List<(string name, Action<Scene> populate)> s_Registered = new List<(string, Action<Scene>)>();
        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Order = new List<SceneData>();
        static readonly List<Request> s_Pending = new List<Request>();
        static int s_NextHandle;
        static int s_ActiveHandle;
        static int s_LoadingHandle;
        static int s_DontDestroyOnLoadHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // ---- registry ----

        internal static void Register(string name, Action<Scene> populate) => s_Registered.Add((name, populate));
        internal static bool IsRegistered(string name) => IndexOf(name) >= 0;
        internal static bool IsRegistered(int index) => index >= 0 && index < s_Registered.Count;
        static int IndexOf(string name)
        {
            if (name == null) return -1;
            for (int i = 0; i < s_Registered.Count; i++)
                if (s_Registered[i].name == name || ScenePath(s_Registered[i].name) == name) return i;
            return -1;
        }
        static string ScenePath(string name) => "Assets/Scenes/" + name + ".unity";

        internal static SceneData Find(int handle) => handle != 0 && s_Scenes.TryGetValue(handle, out var d) ? d : null;

        static SceneData NewScene(string name, int buildIndex, bool listed)
        {
            var d = new SceneData { handle = ++s_NextHandle, name = name, path = buildIndex >= 0 ? ScenePath(name) : "", buildIndex = buildIndex };
            s_Scenes[d.handle] = d;
            if (listed) s_Order.Add(d);
            return d;
        }

        static SceneData Active
        {
            get
            {
                if (s_ActiveHandle == 0 || Find(s_ActiveHandle) == null)
                {
                    var first = s_Order.FirstOrDefault(s => s.isLoaded);
                    if (first == null)
                    {
                        // Before the first load: an empty, untitled scene.
                        first = NewScene("", -1, true);
                        first.isLoaded = true;
                    }
                    s_ActiveHandle = first.handle;
                }
                return s_Scenes[s_ActiveHandle];
            }
        }

        internal static int HandleForNewObject() => s_LoadingHandle != 0 ? s_LoadingHandle : Active.handle;

        internal static int DontDestroyOnLoadHandle
        {
            get
            {
                if (s_DontDestroyOnLoadHandle == 0)
                {
                    var d = NewScene("DontDestroyOnLoad", -1, false);
                    d.isLoaded = true;
                    s_DontDestroyOnLoadHandle = d.handle;
                }
                return s_DontDestroyOnLoadHandle;
            }
        }

        // ---- queries ----

        public static int sceneCount => s_Order.Count;
        public static int loadedSceneCount => s_Order.Count(s => s.isLoaded);
        public static int sceneCountInBuildSettings => s_Registered.Count;

        public static Scene GetActiveScene() => new Scene(Active.handle);
        public static bool SetActiveScene(Scene scene)
        {
            var d = Find(scene.handle);
            if (d == null || !d.isLoaded || d.handle == s_DontDestroyOnLoadHandle)
            {
                Debug.LogError("SceneManager.SetActiveScene failed; the scene is not loaded and therefore cannot be set active.");
                return false;
            }
            SetActive(d);
            return true;
        }
        static void SetActive(SceneData d)
        {
            if (s_ActiveHandle == d.handle) return;
            var previous = new Scene(s_ActiveHandle);
            s_ActiveHandle = d.handle;
            Internal_ActiveSceneChanged(previous, new Scene(d.handle));
        }

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= s_Order.Count) throw new ArgumentException("Index out of range: " + index);
            return new Scene(s_Order[index].handle);
        }
        public static Scene GetSceneByName(string name)
        {
            var d = s_Order.FirstOrDefault(s => s.name == name || s.path == name);
            return d != null ? new Scene(d.handle) : default;
        }
        public static Scene GetSceneByPath(string scenePath)
        {
            var d = s_Order.FirstOrDefault(s => s.path == scenePath);
            return d != null ? new Scene(d.handle) : default;
        }
        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            var d = s_Order.FirstOrDefault(s => s.buildIndex == buildIndex && buildIndex >= 0);
            return d != null ? new Scene(d.handle) : default;
        }

        // ---- loading ----

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(IndexOf(sceneName), sceneName, mode, null);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Queue(sceneBuildIndex, "#" + sceneBuildIndex, mode, null);
        /// <summary>
        /// parameters.localPhysicsMode is dropped here, so the loaded scene never gets its own
        /// physics scene as it can in Unity.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
            => Queue(IndexOf(sceneName), sceneName, parameters.loadSceneMode, null);
        public static Scene LoadScene(int sceneBuildIndex, LoadSceneParameters parameters)
            => Queue(sceneBuildIndex, "#" + sceneBuildIndex, parameters.loadSceneMode, null);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => QueueAsync(IndexOf(sceneName), sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => QueueAsync(IndexOf(sceneName), sceneName, parameters.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => QueueAsync(sceneBuildIndex, "#" + sceneBuildIndex, mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneParameters parameters) => QueueAsync(sceneBuildIndex, "#" + sceneBuildIndex, parameters.loadSceneMode);

        static AsyncOperation QueueAsync(int index, string requested, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            if (!Queue(index, requested, mode, op).IsValid()) return null;
            return op;
        }

        static Scene Queue(int index, string requested, LoadSceneMode mode, AsyncOperation op)
        {
            if (!IsRegistered(index))
            {
                Debug.LogError("Scene '" + requested + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return default;
            }
            var (name, populate) = s_Registered[index];
            var d = NewScene(name, index, true);
            s_Pending.Add(new Request { scene = d, mode = mode, op = op, populate = populate });
            return new Scene(d.handle);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) => QueueUnload(Find(scene.handle));
        /// <summary>
        /// options is ignored here; Unity honours UnloadAllEmbeddedSceneObjects by also unloading
        /// the objects embedded in the scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => QueueUnload(Find(scene.handle));
        public static AsyncOperation UnloadSceneAsync(string sceneName) => QueueUnload(s_Order.FirstOrDefault(s => s.name == sceneName || s.path == sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => QueueUnload(s_Order.FirstOrDefault(s => s.buildIndex == sceneBuildIndex));

        static AsyncOperation QueueUnload(SceneData d)
        {
            if (d == null || !s_Order.Contains(d))
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            if (s_Order.Count(s => s.isLoaded && s != d) == 0 && d.isLoaded)
            {
                Debug.LogWarning("Unloading the last loaded scene " + d.name + ", is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            s_Pending.Add(new Request { scene = d, unload = true, op = op });
            return op;
        }

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, default);
        /// <summary>
        /// parameters is ignored here; Unity gives the new scene its own physics scene when
        /// localPhysicsMode asks for one.
        /// </summary>
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            if (s_Order.Any(s => s.name == sceneName))
                throw new ArgumentException("A scene with the name '" + sceneName + "' already exists.");
            var d = NewScene(sceneName, -1, true);
            d.isLoaded = true;
            return new Scene(d.handle);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var d = Find(scene.handle);
            if (go == null || d == null || !d.isLoaded) throw new ArgumentException("Could not move the GameObject to the scene: the object or the scene is invalid.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.MoveToScene(d.handle);
        }

        public static void MergeScenes(Scene sourceScene, Scene destinationScene)
        {
            var src = Find(sourceScene.handle);
            var dst = Find(destinationScene.handle);
            if (src == null || dst == null) throw new ArgumentException("The scenes must be valid.");
            foreach (var root in sourceScene.GetRootGameObjects()) root.MoveToScene(dst.handle);
            RemoveScene(src);
        }

        // ---- driven by EngineHost at the start of each frame ----

        internal static void Process()
        {
            // A load asked for while this runs (e.g. from sceneLoaded) waits for the next frame.
            for (int n = s_Pending.Count; n > 0 && s_Pending.Count > 0; n--)
            {
                var r = s_Pending[0];
                if (r.op != null && !r.unload)
                {
                    r.frames++;
                    if (r.op.progress < 0.9f)
                    {
                        // Loading takes a frame or two before the scene is ready to activate.
                        r.op.SetProgress(Mathf.Min(0.9f, r.op.progress + 0.45f));
                        return;
                    }
                    if (!r.op.allowSceneActivation) return;
                }
                s_Pending.RemoveAt(0);
                if (r.unload) Unload(r.scene);
                else Load(r);
                r.op?.Complete();
            }
        }

        static void Load(Request r)
        {
            SceneData d = r.scene;
            if (!s_Scenes.ContainsKey(d.handle)) return;
            if (r.mode == LoadSceneMode.Single)
                foreach (var other in s_Order.Where(s => s != d && s.isLoaded).ToList()) Unload(other);
            if (r.mode == LoadSceneMode.Single)
            {
                Time.s_LevelLoadTime = Time.s_Time;
                SetActive(d);
            }
            int previousLoading = s_LoadingHandle;
            s_LoadingHandle = d.handle;
            EngineHost.BeginDeferAwake();
            try { r.populate?.Invoke(new Scene(d.handle)); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                s_LoadingHandle = previousLoading;
                d.isLoaded = true;
                EngineHost.EndDeferAwake();
            }
            Internal_SceneLoaded(new Scene(d.handle), r.mode);
        }

        static void Unload(SceneData d)
        {
            if (!s_Scenes.ContainsKey(d.handle)) return;
            var scene = new Scene(d.handle);
            // Objects marked DontSave outlive their scene, as in the engine.
            foreach (var root in EngineHost.AllGameObjects().Where(g => g.m_Transform.m_Parent == null && g.m_SceneHandle == d.handle).ToList())
                if (!Object.IsDontSave(root)) root.DestroyNow();
            d.isLoaded = false;
            s_Order.Remove(d);
            if (s_ActiveHandle == d.handle)
            {
                var next = s_Order.FirstOrDefault(s => s.isLoaded);
                if (next != null) SetActive(next);
            }
            // The scene keeps its name for the listeners; it turns invalid afterwards.
            Internal_SceneUnloaded(scene);
            s_Scenes.Remove(d.handle);
        }

        static void RemoveScene(SceneData d)
        {
            s_Order.Remove(d);
            s_Scenes.Remove(d.handle);
        }

        // These raise the events; patches can hook them by name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Internal_SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList())
            {
                try { h(scene, mode); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Internal_SceneUnloaded(Scene scene)
        {
            var handlers = sceneUnloaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene> h in handlers.GetInvocationList())
            {
                try { h(scene); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Internal_ActiveSceneChanged(Scene previousActiveScene, Scene newActiveScene)
        {
            var handlers = activeSceneChanged;
            if (handlers == null) return;
            foreach (UnityAction<Scene, Scene> h in handlers.GetInvocationList())
            {
                try { h(previousActiveScene, newActiveScene); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
