// Stand-in for the engine's AssetBundle: the bundle format is the engine's own and cannot be read
// here, so a bundle with any bytes loads as an empty bundle (no assets, no names) and a missing or
// empty one loads as null; async forms finish at once.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();

        private AssetBundle() { }

        public bool isStreamedSceneAssetBundle => false;

        private static AssetBundle Open(string name, long length)
        {
            if (length <= 0)
            {
                Debug.LogError("Unable to open archive file: the data is empty.");
                return null;
            }
            // A second load of the same bundle succeeds here. Unity refuses a bundle whose
            // contents are already loaded and returns null.
            var b = new AssetBundle { name = name ?? "" };
            lock (s_Loaded) s_Loaded.Add(b);
            return b;
        }

        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(binary, 0u);
        /// <summary>
        /// The crc argument is never checked. Unity fails the load when the data's CRC does not
        /// match.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) => Open("", binary?.Length ?? 0);
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => LoadFromMemoryAsync(binary, 0u);
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary, uint crc) => AssetBundleCreateRequest.Done(LoadFromMemory(binary, crc));

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0ul);

        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            long length = 0;
            try { if (File.Exists(path)) length = new FileInfo(path).Length - (long)offset; }
            catch (IOException) { }
            if (length <= 0) Debug.LogError($"Unable to open archive file: {path}");
            return length <= 0 ? null : Open(Path.GetFileName(path), length);
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => AssetBundleCreateRequest.Done(LoadFromFile(path));
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => AssetBundleCreateRequest.Done(LoadFromFile(path, crc));
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => AssetBundleCreateRequest.Done(LoadFromFile(path, crc, offset));

        public static AssetBundle LoadFromStream(Stream stream) => LoadFromStream(stream, 0u, 0u);
        public static AssetBundle LoadFromStream(Stream stream, uint crc) => LoadFromStream(stream, crc, 0u);

        public static AssetBundle LoadFromStream(Stream stream, uint crc, uint managedReadBufferSize)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            long length = stream.CanSeek ? stream.Length - stream.Position : 1;
            return Open("", length);
        }

        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream) => AssetBundleCreateRequest.Done(LoadFromStream(stream));
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc) => AssetBundleCreateRequest.Done(LoadFromStream(stream, crc));

        public static AssetBundle[] GetAllLoadedAssetBundles()
        {
            lock (s_Loaded)
            {
                s_Loaded.RemoveAll(b => b == null);
                return s_Loaded.ToArray();
            }
        }

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (var b in GetAllLoadedAssetBundles()) b.Unload(unloadAllObjects);
        }

        public bool Contains(string name) => false;
        public string[] GetAllAssetNames() => Array.Empty<string>();
        public string[] GetAllScenePaths() => Array.Empty<string>();

        public Object LoadAsset(string name) => null;
        public Object LoadAsset(string name, Type type) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public AssetBundleRequest LoadAssetAsync(string name) => AssetBundleRequest.Done(Array.Empty<Object>());
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => AssetBundleRequest.Done(Array.Empty<Object>());
        public AssetBundleRequest LoadAssetAsync(string name, Type type) => AssetBundleRequest.Done(Array.Empty<Object>());
        public Object[] LoadAssetWithSubAssets(string name) => Array.Empty<Object>();
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => Array.Empty<T>();
        public Object[] LoadAllAssets() => Array.Empty<Object>();
        public Object[] LoadAllAssets(Type type) => Array.Empty<Object>();
        public T[] LoadAllAssets<T>() where T : Object => Array.Empty<T>();
        public AssetBundleRequest LoadAllAssetsAsync() => AssetBundleRequest.Done(Array.Empty<Object>());
        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object => AssetBundleRequest.Done(Array.Empty<Object>());
        public AssetBundleRequest LoadAllAssetsAsync(Type type) => AssetBundleRequest.Done(Array.Empty<Object>());

        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (s_Loaded) s_Loaded.Remove(this);
            DestroyImmediate(this);
        }

        public AsyncOperation UnloadAsync(bool unloadAllLoadedObjects)
        {
            Unload(unloadAllLoadedObjects);
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; private set; }

        internal static AssetBundleCreateRequest Done(AssetBundle bundle)
        {
            var r = new AssetBundleCreateRequest { assetBundle = bundle };
            r.Complete();
            return r;
        }
    }

    public class AssetBundleRequest : ResourceRequest
    {
        public Object[] allAssets { get; private set; } = Array.Empty<Object>();

        internal static AssetBundleRequest Done(Object[] assets)
        {
            var r = new AssetBundleRequest { allAssets = assets };
            r.m_Asset = assets.Length > 0 ? assets[0] : null;
            r.Complete();
            return r;
        }
    }
}
