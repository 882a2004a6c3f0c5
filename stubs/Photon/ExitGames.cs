// Stand-in for Photon's transport library (ExitGames.Client.Photon): the property hashtable, event and
// operation messages, send options, status codes and the peer. No socket: the peer holds the incoming
// messages of this process's own local service and hands them out one by one.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's hashtable: a dictionary whose indexer returns null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }

        public Hashtable(int x) : base(x) { }

        public new object this[object key]
        {
            get { return key != null && TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }

        public new DictionaryEntryEnumerator GetEnumerator() => new DictionaryEntryEnumerator(base.GetEnumerator());

        public object Clone() => new Hashtable(Count).MergeFrom(this);

        internal Hashtable MergeFrom(IDictionary<object, object> other)
        {
            if (other != null)
                foreach (KeyValuePair<object, object> e in other) base[e.Key] = e.Value;
            return this;
        }

        public override string ToString()
        {
            var parts = new List<string>(Count);
            foreach (KeyValuePair<object, object> e in (Dictionary<object, object>)this)
                parts.Add("(" + e.Key?.GetType().Name + ")" + e.Key + "=" + (e.Value == null ? "null" : "(" + e.Value.GetType().Name + ")" + e.Value));
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    /// <summary>Enumerates a <see cref="Hashtable"/> as <see cref="DictionaryEntry"/> values.</summary>
    public struct DictionaryEntryEnumerator : IEnumerator<DictionaryEntry>
    {
        private Dictionary<object, object>.Enumerator _inner;

        public DictionaryEntryEnumerator(Dictionary<object, object>.Enumerator inner) { _inner = inner; }

        public DictionaryEntry Current => new DictionaryEntry(_inner.Current.Key, _inner.Current.Value);
        object IEnumerator.Current => Current;
        public object Key => _inner.Current.Key;
        public object Value => _inner.Current.Value;
        public bool MoveNext() => _inner.MoveNext();
        public void Reset() => ((IEnumerator)_inner).Reset();
        public void Dispose() => _inner.Dispose();
    }

    public enum DeliveryMode : byte { Unreliable, Reliable, UnreliableUnsequenced, ReliableUnsequenced }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public DeliveryMode DeliveryMode;
        public bool Encrypt;
        public byte Channel;

        public bool Reliability
        {
            get { return DeliveryMode == DeliveryMode.Reliable; }
            set { DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable; }
        }
    }

    /// <summary>An event as it arrives: code, parameters, sender and custom data.</summary>
    public class EventData
    {
        public byte Code;
        public readonly ParameterDictionary Parameters = new ParameterDictionary();
        public byte SenderKey = 254;
        public byte CustomDataKey = 245;

        public object this[byte key]
        {
            get { return Parameters[key]; }
            set { Parameters[key] = value; }
        }

        public int Sender
        {
            get { return Parameters[SenderKey] is int s ? s : -1; }
            internal set { Parameters[SenderKey] = value; }
        }

        public object CustomData
        {
            get { return Parameters[CustomDataKey]; }
            internal set { Parameters[CustomDataKey] = value; }
        }

        public override string ToString() => "Event " + Code + ": " + Parameters.Count + " parameter(s).";
    }

    /// <summary>The answer to an operation: its code, return code, message and parameters.</summary>
    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
        public readonly ParameterDictionary Parameters = new ParameterDictionary();

        public object this[byte parameterCode]
        {
            get { return Parameters[parameterCode]; }
            set { Parameters[parameterCode] = value; }
        }

        public override string ToString() => "OperationResponse " + OperationCode + ": ReturnCode: " + ReturnCode + ".";
    }

    /// <summary>Parameters of a message, by byte key; a missing key reads as null.</summary>
    public class ParameterDictionary : Dictionary<byte, object>
    {
        public new object this[byte key]
        {
            get { return TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }

    public enum StatusCode
    {
        SecurityExceptionOnConnect = 1022,
        ExceptionOnConnect = 1023,
        ServerAddressInvalid = 1050,
        DnsExceptionOnConnect = 1051,
        Connect = 1024,
        Disconnect = 1025,
        Exception = 1026,
        SendError = 1030,
        ExceptionOnReceive = 1039,
        TimeoutDisconnect = 1040,
        DisconnectByServerTimeout = 1041,
        DisconnectByServerUserLimit = 1042,
        DisconnectByServerLogic = 1043,
        DisconnectByServerReasonUnknown = 1044,
        EncryptionEstablished = 1048,
        EncryptionFailedToEstablish = 1049,
    }

    public enum PeerStateValue : byte { Disconnected = 0, Connecting = 1, InitializingApplication = 10, Connected = 3, Disconnecting = 4 }

    public enum DebugLevel : byte { OFF = 0, ERROR = 1, WARNING = 2, INFO = 3, ALL = 5 }

    public enum ConnectionProtocol : byte { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }

    /// <summary>
    /// The peer: here no connection, only the queue of messages that the local service sends to this
    /// client. Each dispatch hands one message to its listener.
    /// </summary>
    public class PhotonPeer
    {
        private readonly Queue<Action> _incoming = new Queue<Action>();
        private PeerStateValue _state;

        public PhotonPeer(ConnectionProtocol protocolType) { TransportProtocol = protocolType; }

        public ConnectionProtocol TransportProtocol { get; set; }
        public DebugLevel DebugOut { get; set; } = DebugLevel.ERROR;
        public PeerStateValue PeerState => _state;
        public int RoundTripTime => _state == PeerStateValue.Connected ? 1 : 0;
        public int RoundTripTimeVariance => 0;
        public int ResentReliableCommands => 0;
        public int QueuedIncomingCommands => _incoming.Count;
        public int QueuedOutgoingCommands => 0;
        public long BytesIn { get; private set; }
        public long BytesOut { get; private set; }
        public int ServerTimeInMilliSeconds => Environment.TickCount;
        public bool TrafficStatsEnabled { get; set; }

        /// <summary>Hands the oldest incoming message to its listener; false when none was waiting.</summary>
        public virtual bool DispatchIncomingCommands()
        {
            if (_incoming.Count == 0) return false;
            _incoming.Dequeue()();
            return true;
        }

        /// <summary>Nothing waits to be sent: the local service answers when a request is made.</summary>
        public virtual bool SendOutgoingCommands() => false;

        /// <summary>Stand-in only: called whenever a message is queued (PUN makes sure its dispatcher runs).</summary>
        internal static Action Queued;

        /// <summary>Stand-in only: queues a message from the local service for the next dispatch.</summary>
        internal void Receive(Action deliver, int bytes = 16)
        {
            BytesIn += bytes;
            _incoming.Enqueue(deliver);
            Queued?.Invoke();
        }

        /// <summary>Stand-in only: counts what this client sent to the local service.</summary>
        internal void Sent(int bytes = 16) { BytesOut += bytes; }

        internal void SetState(PeerStateValue state) { _state = state; }

        internal void DropIncoming() { _incoming.Clear(); }
    }
}
