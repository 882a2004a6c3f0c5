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

        /// <summary>The player has left the room.</summary>
        Left,

        /// <summary>The player has the map: another name for <see cref="Ready"/>.</summary>
        Has = Ready,
    }
}
