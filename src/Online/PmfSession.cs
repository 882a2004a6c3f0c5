using System;
using System.Collections;
using Steamworks;
using UnityEngine;

namespace LorviNex.Online
{
    /// <summary>
    /// The signed-in session at the workshop server. Sign-in: a Steam auth ticket (hex) goes to
    /// POST /auth/steam together with the SteamID and persona name; the server answers with a
    /// <see cref="SessionReply"/> whose token is sent as "Authorization: Bearer …" from then on.
    /// The session is renewed shortly before it expires, after <see cref="Invalidate"/> and when the
    /// server reports it expired (PmfApi). Main thread only.
    /// </summary>
    internal static class PmfSession
    {
        /// <summary>A token this close to its expiry is renewed before use.</summary>
        private const long RenewBeforeMs = 60_000;
        /// <summary>How long Steam may take to confirm a new ticket.</summary>
        private const float TicketWaitSeconds = 10f;

        private static long _expiresAt;
        private static bool _signingIn;
        private static HAuthTicket _ticket = HAuthTicket.Invalid;
        private static Callback<GetAuthSessionTicketResponse_t> _ticketCallback;
        private static HAuthTicket _answered = HAuthTicket.Invalid;
        private static EResult _answer;

        internal static string Token { get; private set; } = "";
        internal static string SteamId { get; private set; } = "";
        internal static string PersonaName { get; private set; } = "";
        /// <summary>How the server verified the sign-in ("ticket" for a Steam ticket).</summary>
        internal static string Level { get; private set; } = "";
        /// <summary>Why the last sign-in failed; null after a successful one.</summary>
        internal static ApiError LastError { get; private set; }

        /// <summary>A token that is not about to expire.</summary>
        internal static bool Valid => Token.Length > 0 && NowMs() < _expiresAt - RenewBeforeMs;

        /// <summary>Forgets the token, so the next <see cref="Ensure"/> signs in again.</summary>
        internal static void Invalidate()
        {
            Token = "";
            _expiresAt = 0;
        }

        /// <summary>
        /// Signs in unless a valid session exists; <paramref name="done"/> gets true with a valid
        /// session, false with the reason in <see cref="LastError"/>. Coroutine. A sign-in already
        /// running is waited for instead of starting a second one.
        /// </summary>
        internal static IEnumerator Ensure(Action<bool> done)
        {
            if (!OnlineConfig.IsEnabled)
            {
                LastError = ApiError.Local("online_disabled", "");
                done?.Invoke(false);
                yield break;
            }
            if (Valid) { done?.Invoke(true); yield break; }
            if (_signingIn)
            {
                while (_signingIn) yield return null;
                done?.Invoke(Valid);
                yield break;
            }

            _signingIn = true;
            try
            {
                string ticket = null, steamId = "", persona = "";
                yield return Ticket((t, id, name) => { ticket = t; steamId = id; persona = name; });
                if (ticket == null)
                {
                    done?.Invoke(false);
                    yield break;
                }

                SessionReply reply = null;
                ApiError err = null;
                var body = new { ticket, steamId, personaName = persona };
                yield return PmfApi.Send<SessionReply>("POST", "/auth/steam", body, r => reply = r, e => err = e, session: false);
                if (err == null && string.IsNullOrEmpty(reply?.Token))
                    err = new ApiError { Status = 200, Code = "bad_response", Message = "no token" };
                if (err != null)
                {
                    Invalidate();
                    LastError = err;
                    Plugin.Log.LogWarning("[Online] Anmeldung am Server fehlgeschlagen: " + err);
                    done?.Invoke(false);
                    yield break;
                }

                Token = reply.Token;
                _expiresAt = reply.ExpiresAt;
                Level = reply.Level ?? "";
                SteamId = string.IsNullOrEmpty(reply.SteamId) ? steamId : reply.SteamId;
                PersonaName = string.IsNullOrEmpty(reply.PersonaName) ? persona : reply.PersonaName;
                LastError = null;
                Plugin.Log.LogInfo($"[Online] Angemeldet als {PersonaName} ({SteamId}, Stufe {Level}).");
                done?.Invoke(true);
            }
            finally { _signingIn = false; }
        }

        /// <summary>
        /// A fresh Steam auth ticket as hex, with the local SteamID and persona name; the ticket is
        /// null (and <see cref="LastError"/> set to steam_offline) when Steam gives none.
        /// </summary>
        private static IEnumerator Ticket(Action<string, string, string> done)
        {
            byte[] buffer = new byte[1024];
            uint length = 0;
            string steamId, persona;
            try
            {
                if (!SteamUser.BLoggedOn()) { SteamOffline("not logged on"); done(null, "", ""); yield break; }
                steamId = SteamUser.GetSteamID().m_SteamID.ToString();
                persona = SteamFriends.GetPersonaName() ?? "";
                if (_ticketCallback == null)
                    _ticketCallback = Callback<GetAuthSessionTicketResponse_t>.Create(r => { _answered = r.m_hAuthTicket; _answer = r.m_eResult; });
                // The previous ticket is no longer needed once a new one is asked for.
                if (_ticket != HAuthTicket.Invalid) SteamUser.CancelAuthTicket(_ticket);
                var identity = new SteamNetworkingIdentity();
                _answered = HAuthTicket.Invalid;
                _ticket = SteamUser.GetAuthSessionTicket(buffer, buffer.Length, out length, ref identity);
            }
            catch (Exception e) { SteamOffline(e.Message); done(null, "", ""); yield break; }
            if (_ticket == HAuthTicket.Invalid || length == 0) { SteamOffline("no ticket"); done(null, "", ""); yield break; }

            // Steam confirms the ticket with a callback; only then will the server accept it.
            float until = Time.realtimeSinceStartup + TicketWaitSeconds;
            while (_answered != _ticket && Time.realtimeSinceStartup < until) yield return null;
            if (_answered != _ticket || _answer != EResult.k_EResultOK)
            {
                SteamOffline(_answered != _ticket ? "ticket timeout" : _answer.ToString());
                done(null, "", "");
                yield break;
            }
            done(Manifest.Hex(Sub(buffer, (int)length)), steamId, persona);
        }

        private static byte[] Sub(byte[] b, int n)
        {
            var r = new byte[n];
            Array.Copy(b, r, n);
            return r;
        }

        private static void SteamOffline(string why)
        {
            LastError = ApiError.Local("steam_offline", why);
            Plugin.Log.LogWarning("[Online] Kein Steam-Ticket für die Anmeldung: " + why);
        }

        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
