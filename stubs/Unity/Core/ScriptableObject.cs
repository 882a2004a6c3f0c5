// Stand-in for the Unity engine: ScriptableObject, a data object outside the scene graph
// (Awake and OnEnable on creation, OnDisable and OnDestroy on destruction).
using System;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(string className)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(className, false))
                .FirstOrDefault(t => t != null && typeof(ScriptableObject).IsAssignableFrom(t));
            return type != null ? CreateInstance(type) : null;
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineHost.SendMessageTo(so, "Awake");
            EngineHost.SendMessageTo(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            EngineHost.SendMessageTo(this, "OnDisable");
            EngineHost.SendMessageTo(this, "OnDestroy");
            m_Destroyed = true;
        }
    }
}
