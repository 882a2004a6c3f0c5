using LorviNex.Online;

namespace LorviNex.Net
{
    /// <summary>
    /// The join under way (JoinFlow): where it came from ("browser", "code", "invite", "room"), the
    /// lobby, the map it plays and where the room is.
    /// </summary>
    internal sealed class PendingJoin
    {
        internal string Source = "";
        /// <summary>The registry lobby id; "" when the join does not come from the lobby list.</summary>
        internal string LobbyId = "";
        /// <summary>The lobby's map; null while unknown.</summary>
        internal MapRef Map;
        internal string RoomCode = "";
        internal string Region = "";
        internal ulong SteamLobby;
    }
}
