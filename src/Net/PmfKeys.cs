/*
 * Collects the string keys that all share the "pmf." prefix, along with a protocol number, an
 * event code and byte limits. IsPmf recognises any key by that prefix. VKeyPart and IsVKeyBlob map
 * the vkeys data, which is split into as many as VKeyMaxParts pieces, onto their key names.
 */
using System;

namespace LorviNex.Net
{
    internal static class PmfKeys
    {
        internal const int Protocol = 1;
        /// <summary>
        /// IsPmf depends on every key starting with this prefix, so a new key without it would not
        /// be recognised.
        /// </summary>
        internal const string Prefix = "pmf.";

        internal const string Host  = "pmf.host";
        internal const string Proto = "pmf.v";
        internal const string Mod   = "pmf.mod";
        internal const string Gen   = "pmf.gen";
        internal const string Map   = "pmf.map";
        internal const string Rev   = "pmf.rev";
        internal const string Title = "pmf.title";
        internal const string Cid   = "pmf.cid";
        internal const string Pkg   = "pmf.pkg";
        internal const string Size  = "pmf.size";
        internal const string Seed  = "pmf.seed";
        internal const string Run   = "pmf.run";
        internal const string State = "pmf.state";
        internal const string T0    = "pmf.t0";
        internal const string Reroll= "pmf.rseed";
        internal const string Views = "pmf.views";
        internal const string VKeys = "pmf.vkeys";
        internal const string Scatter = "pmf.sc";
        internal const string ScatterList = "pmf.scl";
        internal const string VKeyParts = "pmf.vkn";
        internal const string Vis = "pmf.vis";
        internal const string Name = "pmf.name";
        internal const string Late = "pmf.late";
        internal const string LateMode = "pmf.latem";
        internal const string Spec = "pmf.spec";
        internal const string Lid = "pmf.lid";
        internal const string Grant = "pmf.grant";
        internal const string TeamCfg = "pmf.tcfg";
        internal const string Teams = "pmf.teams";
        internal const string TeamRev = "pmf.trev";
        internal const string Koth = "pmf.koth";
        internal const string Win = "pmf.win";
        internal const string Why = "pmf.why";
        internal const string CdPlayers = "pmf.cdp";
        internal const string Cd = "pmf.cd";
        internal const string Score = "pmf.score";
        internal const string Cap = "pmf.cap";
        internal const string Race = "pmf.race";
        internal const string Roles = "pmf.roles";
        internal const string Objs = "pmf.objs";
        internal const string Rounds = "pmf.rnd";
        internal const string Money = "pmf.money";
        internal const string Tactic = "pmf.tac";
        internal const string Disguise = "pmf.disg";
        internal const string Objective = "pmf.mobj";
        internal const string Ball = "pmf.ball";
        internal const string Show = "pmf.show";
        internal const string Arm = "pmf.arm";
        internal const string Scr = "pmf.scr";
        internal const string Have = "pmf.have";
        internal const string Download = "pmf.dl";
        internal const string Load = "pmf.load";
        internal const string World = "pmf.w";
        internal const string Want = "pmf.want";
        internal const string Spawned = "pmf.sp";
        internal const string Home = "pmf.home";
        internal const string SteamTeamMode = "pmf.tmode";
        internal const string SteamFf = "pmf.ff";
        internal const byte ReservedEventCode = 171;
        internal const int RoomBudgetBytes = 8192, BlobBudgetBytes = 49152;
        /// <summary>
        /// Sets the length of VKeyPartNames, so valid part indexes run from 0 to 15.
        /// </summary>
        internal const int VKeyMaxParts = 16;

        /// <summary>
        /// Gathers seven of the keys above into one array for code that handles them as a group.
        /// </summary>
        internal static readonly string[] SessionPlayerKeys =
            { Have, Download, Load, World, Want, Spawned, Home };

        /// <summary>
        /// An index of 0 or less returns the base "pmf.vkeys". An index from 1 to 15 returns a name
        /// such as "pmf.vk3". An index of 16 or more throws IndexOutOfRangeException.
        /// </summary>
        internal static string VKeyPart(int index)
        {
            if (index <= 0) return VKeys;
            return VKeyPartNames[index];
        }

        /// <summary>
        /// Slot 0 holds the base key and slot i holds Prefix + "vk" + i. Invariant culture keeps
        /// the digits the same on every locale.
        /// </summary>
        static string[] BuildVKeyPartNames()
        {
            string[] names = new string[VKeyMaxParts];
            names[0] = VKeys;
            for (int i = 1; i < VKeyMaxParts; i++)
                names[i] = Prefix + "vk" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return names;
        }

        /// <summary>
        /// Returns false for null. Only exact table names match, including the base key, so
        /// "pmf.vk16" is not accepted.
        /// </summary>
        internal static bool IsVKeyBlob(string key)
        {
            return key != null && Array.IndexOf(VKeyPartNames, key) >= 0;
        }

        /// <summary>
        /// Is filled once at type initialisation, and the table depends only on constants.
        /// </summary>
        static readonly string[] VKeyPartNames = BuildVKeyPartNames();
        /// <summary>
        /// Non-string keys return false, and the prefix test is case-sensitive.
        /// </summary>
        internal static bool IsPmf(object key) => key is string s && s.StartsWith(Prefix, StringComparison.Ordinal);
    }
}
