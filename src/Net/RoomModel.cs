/*
 * Turns the Photon room's custom properties and each player's custom properties into plain
 * snapshot objects, so callers can read session state without handling hashtables. Each From
 * method reads one "pmf.*" key per field and passes a default for it. A room with none of these
 * keys therefore reads as Proto 0, so IsPmf is false. RoomSnapshot.From never returns null, while
 * PlayerSnapshot.From returns null only for a null player.
 */
using System;
using ExitGames.Client.Photon;
using LorviNex.Generation;
using Photon.Pun;
using Photon.Realtime;

namespace LorviNex.Net
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Shared truth inside the Photon room, read from the room properties.
    /// </summary>
    internal sealed class RoomSnapshot
    {
        internal int Proto; // 0 = vanilla/old client, no pmf.* keys at all
        internal string Mod = "";
        internal int Gen;
        internal string MapId = "";
        internal string Title = "";
        internal string Cid = "";
        internal string Pkg = "";
        internal string Grant = "";
        internal int Rev;
        internal long Size;
        internal int Seed;
        internal int Reroll; // 0 = no reroll; otherwise the reroll seed
        internal int Run;
        internal SessionPhase Phase;
        internal double T0;
        internal int[] CdPlayers = Array.Empty<int>();
        internal double Cd, Arm;
        internal string Views = "";
        internal string Scatter = "";
        internal string Vis = "priv";
        internal string Name = "";
        internal string Lid = "";
        internal bool Late;
        internal string LateMode = "ghost";
        /// <summary>Shared placement recording: checksum and key, set by the host.</summary>
        internal string Scr = "";
        internal bool IsPmf => Proto > 0;
        /// <summary>
        /// A map counts as present only when Cid is exactly 64 characters long, the same length
        /// ScatterShare.IsSha requires. The characters themselves are not checked here.
        /// </summary>
        internal bool HasMap => Cid.Length == 64;

        internal static RoomSnapshot From(Hashtable p)
        {
            var s = new RoomSnapshot();
            // A null hashtable yields the field defaults: Proto 0, Vis "priv", LateMode "ghost"
            // and empty strings.
            if (p == null) return s;
            s.Proto = PmfProps.Int(p, "pmf.v", 0);
            s.Mod = PmfProps.Str(p, "pmf.mod", "");
            s.Gen = PmfProps.Int(p, "pmf.gen", 0);
            s.MapId = PmfProps.Str(p, "pmf.map", "");
            s.Title = PmfProps.Str(p, "pmf.title", "");
            s.Cid = PmfProps.Str(p, "pmf.cid", "");
            s.Pkg = PmfProps.Str(p, "pmf.pkg", "");
            s.Grant = PmfProps.Str(p, "pmf.grant", "");
            s.Rev = PmfProps.Int(p, "pmf.rev", 0);
            s.Size = PmfProps.Long(p, "pmf.size", 0);
            s.Seed = PmfProps.Int(p, "pmf.seed", 0);
            s.Reroll = PmfProps.Int(p, "pmf.rseed", 0);
            s.Run = PmfProps.Int(p, "pmf.run", 0);
            int state = PmfProps.Int(p, "pmf.state", 0);
            // Any stored state outside 0..3 falls back to phase 0; for example, 7 or -1 both
            // become 0.
            s.Phase = (SessionPhase)(state < 0 || state > 3 ? 0 : (byte)state);
            s.T0 = PmfProps.Double(p, "pmf.t0", 0);
            // The countdown player list is kept only when it is stored as an int[]. A missing key
            // or any other type gives an empty array, never null.
            s.CdPlayers = PmfProps.Get(p, "pmf.cdp") as int[] ?? Array.Empty<int>();
            s.Cd = PmfProps.Double(p, "pmf.cd", 0);
            s.Arm = PmfProps.Double(p, "pmf.arm", 0);
            s.Views = PmfProps.Str(p, "pmf.views", "");
            s.Scatter = PmfProps.Str(p, "pmf.sc", "");
            s.Vis = PmfProps.Str(p, "pmf.vis", "priv");
            s.Name = PmfProps.Str(p, "pmf.name", "");
            s.Lid = PmfProps.Str(p, "pmf.lid", "");
            s.Scr = PmfProps.Str(p, "pmf.scr", "");
            s.Late = PmfProps.Bool(p, "pmf.late", false);
            // Explicit mode; without it, derived from the older late flag.
            var statedMode = PmfProps.Str(p, "pmf.latem", "");
            // Example: with pmf.latem absent and pmf.late present as false, the mode is "closed";
            // if pmf.late is true, it is "play". With neither key present, it is "ghost".
            s.LateMode = statedMode.Length > 0 ? LateJoin.Normalize(statedMode)
                       : PmfProps.Has(p, "pmf.late") ? (s.Late ? "play" : "closed")
                       : "ghost";
            return s;
        }
    }

    /// <summary>
    /// A player's state, read from <see cref="Player.CustomProperties"/>.
    /// </summary>
    internal sealed class PlayerSnapshot
    {
        internal Player Player;
        internal int Proto;
        internal string Mod = "";
        internal string Have = "";
        internal string World = "";
        /// <summary>
        /// int.MinValue means the pmf.dl key was absent. A present key is read with -1 as its
        /// fallback, so the two cases stay distinguishable.
        /// </summary>
        internal int Download = int.MinValue;
        /// <summary>
        /// Load stays -1 both when pmf.load is missing and when it reads as the -1 fallback.
        /// </summary>
        internal int Load = -1;
        internal bool HasMod => Proto > 0;
        /// <summary>
        /// World must begin with the run number in invariant digits followed by "|". For example,
        /// run 12 matches "12|…" but not "123|…", because the separator is required.
        /// </summary>
        internal bool Built(int run) => !string.IsNullOrEmpty(World) && World.StartsWith(run.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|", StringComparison.Ordinal);

        internal static PlayerSnapshot From(Player p)
        {
            if (p == null) return null;
            var props = p.CustomProperties;
            var s = new PlayerSnapshot { Player = p };
            if (props == null) return s; // vanilla / not yet propagated
            s.Proto = PmfProps.Int(props, "pmf.v", 0);
            s.Mod = PmfProps.Str(props, "pmf.mod", "");
            s.Have = PmfProps.Str(props, "pmf.have", "");
            s.World = PmfProps.Str(props, "pmf.w", "");
            s.Download = PmfProps.Has(props, "pmf.dl") ? PmfProps.Int(props, "pmf.dl", -1) : int.MinValue;
            s.Load = PmfProps.Has(props, "pmf.load") ? PmfProps.Int(props, "pmf.load", -1) : -1;
            return s;
        }
    }
}
