namespace LorviNex.Net;

/// <summary>
/// Einstellungen einer Lobby, wie der Gastgeber sie einstellt.
/// </summary>
internal sealed class LobbySettings
{
    /// <summary>Sichtbarkeit der Lobby.</summary>
    public string Visibility = "pub";

    /// <summary>Lobbyname, leer = vom Spiel vorgegeben.</summary>
    public string Name = "";

    /// <summary>Höchstzahl an Spielern.</summary>
    public int  MaxPlayers     = 8;

    /// <summary>Gemeinsam starten.</summary>
    public bool StartTogether = true;

    /// <summary>„closed“ / „lobby“ / „ghost“.</summary>
    public string LateMode = "ghost";

    /// <summary>Später Beitritt erlaubt, sofern <see cref="LateMode"/> nicht „closed“ ist.</summary>
    public bool LateJoin => LateMode != "closed";

    /// <summary>Sekunden bis zum Kick für Gäste ohne pmf-Mod; 0 = keine Zeitbegrenzung.</summary>
    public int KickNoModSeconds = 20;

    /// <summary>
    /// A shallow copy; all fields are strings or values, so changing the copy does not touch the
    /// original.
    /// </summary>
    internal LobbySettings Clone() => (LobbySettings)MemberwiseClone();
}
