// Stand-in for Photon PUN's small types (Photon.Pun): RPC attribute and targets, message info, prefab pool,
// server settings, log level, serialization stream and the view options.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>Marks a method that PhotonView.RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public enum PunLogLevel { ErrorsOnly, Informational, Full }

    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    public enum OwnershipOption { Fixed, Takeover, Request }

    public enum ConnectMethod { NotCalled, ConnectToMaster, ConnectToRegion, ConnectToBest }

    /// <summary>Who sent an RPC or created an object, when, and through which view.</summary>
    public struct PhotonMessageInfo
    {
        private readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }

        [Obsolete("Use SentServerTime instead.")]
        public double timestamp => SentServerTime;

        public double SentServerTime => (uint)timeInt / 1000.0;
        public int SentServerTimestamp => timeInt;

        public override string ToString() => $"[PhotonMessageInfo: Sender='{Sender}' Senttime={SentServerTime}]";
    }

    /// <summary>Creates and destroys the objects that PhotonNetwork.Instantiate asks for by name.</summary>
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>
    /// The default pool. PUN's own loads prefabs from Resources, which hold nothing here, so prefabs are
    /// registered by name through the stand-in-only <see cref="Register"/>. It returns inactive copies;
    /// PhotonNetwork sets up their views and activates them.
    /// </summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        /// <summary>Stand-in only: makes a prefab available to PhotonNetwork.Instantiate under a name.</summary>
        public void Register(string prefabId, GameObject prefab)
        {
            if (prefab == null) ResourceCache.Remove(prefabId);
            else ResourceCache[prefabId] = prefab;
        }

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (prefabId == null || !ResourceCache.TryGetValue(prefabId, out GameObject res) || res == null)
            {
                Debug.LogError("DefaultPool failed to load \"" + prefabId + "\". Make sure it's registered with DefaultPool.Register.");
                return null;
            }
            bool wasActive = res.activeSelf;
            if (wasActive) res.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive) res.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>PUN's settings: the app settings, the RPC name list and the logging level.</summary>
    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
        public string DevRegion;
        public PunLogLevel PunLogging = PunLogLevel.ErrorsOnly;
        public bool EnableSupportLogger;
        public bool RunInBackground = true;
        public bool StartInOfflineMode;
        public List<string> RpcList = new List<string>();

        public void UseCloud(string cloudAppid, string code = "")
        {
            AppSettings.AppIdRealtime = cloudAppid;
            AppSettings.Server = null;
            AppSettings.FixedRegion = string.IsNullOrEmpty(code) ? null : code;
        }

        public override string ToString() => "ServerSettings: " + AppSettings;
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public interface IPunOwnershipCallbacks
    {
        void OnOwnershipRequest(PhotonView targetView, Player requestingPlayer);
        void OnOwnershipTransfered(PhotonView targetView, Player previousOwner);
        void OnOwnershipTransferFailed(PhotonView targetView, Player senderOfFailedRequest);
    }

    /// <summary>The stream a view writes to and reads from when it is synchronised.</summary>
    public class PhotonStream
    {
        private readonly List<object> writeData;
        private object[] readData;
        private int currentItem;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            if (!write && incomingData != null) readData = incomingData;
            else writeData = new List<object>();
        }

        public bool IsWriting { get; private set; }
        public bool IsReading => !IsWriting;
        public int Count => IsWriting ? writeData.Count : readData.Length;

        public void SetReadStream(object[] incomingData, int pos = 0)
        {
            readData = incomingData;
            currentItem = pos;
            IsWriting = false;
        }

        public object ReceiveNext()
        {
            if (IsWriting) { Debug.LogError("Error: you cannot read this stream that you are writing!"); return null; }
            return readData[currentItem++];
        }

        public object PeekNext() => IsWriting ? null : readData[currentItem];

        public void SendNext(object obj)
        {
            if (!IsWriting) { Debug.LogError("Error: you cannot write/send to this stream that you are reading!"); return; }
            writeData.Add(obj);
        }

        public object[] ToArray() => IsWriting ? writeData.ToArray() : readData;

        public void Serialize<T>(ref T obj)
        {
            if (IsWriting) writeData.Add(obj);
            else if (readData.Length > currentItem) obj = (T)readData[currentItem++];
        }
    }
}
