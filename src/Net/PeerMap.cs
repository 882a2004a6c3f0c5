namespace LorviNex.Net
{
    /// <summary>
    /// Map status reported for a peer.
    /// </summary>
    internal enum PeerMap
    {
        Ready,
        Checking,
        Missing,
        NoMod,
        OtherVersion,
    }
}
