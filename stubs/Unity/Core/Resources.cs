// Stand-in for the Unity engine: Resources. No asset is built in, so loading finds nothing;
// FindObjectsOfTypeAll returns the live objects of a type.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object Load(string path) => null;
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest();
            request.Complete();
            return request;
        }
        public static Object[] LoadAll(string path) => new Object[0];
        public static Object[] LoadAll(string path, Type systemTypeInstance) => new Object[0];
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static Object GetBuiltinResource(Type type, string path) => null;

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllLive(type).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive(typeof(T)).Cast<T>().ToArray();
        public static Object InstanceIDToObject(int instanceID) => Object.FromInstanceID(instanceID);

        /// <summary>
        /// The body is empty here; Unity releases the given asset's memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
