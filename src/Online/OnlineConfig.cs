using System;
using System.IO;
using BepInEx.Configuration;

namespace LorviNex.Online
{
    /// <summary>
    /// Settings of the online workshop, section [Online]: switch, the server's base URL, the client
    /// key, request timeout and the download cache. No server address is built in: the default
    /// points at this machine (<see cref="DefaultBaseUrl"/>), where the server is started locally.
    /// </summary>
    internal static class OnlineConfig
    {
        /// <summary>Default server: this machine, port 7380.</summary>
        internal const string DefaultBaseUrl = "http://127.0.0.1:7380/";

        /// <summary>Default client key: the local value the server on this machine is started with.</summary>
        internal const string DefaultClientKey = "local";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> BaseUrl;
        internal static ConfigEntry<string> ClientKey;
        private static ConfigEntry<int> Timeout;
        internal static ConfigEntry<int> CacheMB;
        internal static ConfigEntry<int> NetMapsKeep;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Online", "Enabled", true,
                "Online-Workshop an/aus: aus = keine Anfrage geht an den Server / online workshop on/off: off = no request goes to the server.");
            BaseUrl = config.Bind("Online", "BaseUrl", DefaultBaseUrl,
                "Adresse des Workshop-Servers; leer = dieser Rechner / address of the workshop server; empty = this machine (" + DefaultBaseUrl + ").");
            ClientKey = config.Bind("Online", "ClientKey", DefaultClientKey,
                "Client-Schlüssel, den der Server verlangt (X-Forge-Key); leer = " + DefaultClientKey + " / client key the server asks for (X-Forge-Key); empty = " + DefaultClientKey + ".");
            Timeout = config.Bind("Online", "RequestTimeout", 30,
                "Zeitlimit einer Anfrage in Sekunden, mindestens 5 / time limit of one request in seconds, at least 5.");
            CacheMB = config.Bind("Online", "CacheMB", 4096,
                "Platz für heruntergeladene Karten in MB; 0 = unbegrenzt / space for downloaded maps in MB; 0 = unlimited.");
            NetMapsKeep = config.Bind("Online", "NetMapsKeep", 10,
                "So viele heruntergeladene Karten bleiben mindestens liegen / keep at least this many downloaded maps.");
        }

        /// <summary>Online switched on; before the binding, as the callers of <see cref="Enabled"/> read it, on.</summary>
        internal static bool IsEnabled => Enabled == null || Enabled.Value;

        /// <summary>
        /// The base URL without a trailing '/', so a path with its own leading '/' can be appended
        /// as is. An empty setting means <see cref="DefaultBaseUrl"/>.
        /// </summary>
        internal static string EffectiveBaseUrl
        {
            get
            {
                string url = (BaseUrl?.Value ?? "").Trim();
                if (url.Length == 0) url = DefaultBaseUrl;
                return url.TrimEnd('/');
            }
        }

        /// <summary>The configured client key, or <see cref="DefaultClientKey"/> when it is empty.</summary>
        internal static string EffectiveClientKey
        {
            get
            {
                string key = (ClientKey?.Value ?? "").Trim();
                return key.Length > 0 ? key : DefaultClientKey;
            }
        }

        /// <summary>Request timeout in seconds, at least 5.</summary>
        internal static int RequestTimeout => Math.Max(5, Timeout?.Value ?? 30);

        /// <summary>The server's public pages (content pages live under /app/…).</summary>
        internal static string HomeUrl => EffectiveBaseUrl;

        /// <summary>Working folder of the online client (upload packages while they are built and sent).</summary>
        internal static string Root => Path.Combine(DataPaths.Root, "online");
    }
}
