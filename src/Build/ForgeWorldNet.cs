/*
 * Keeps the falling blocks in step across a Photon room. Every message uses one custom event code,
 * with a kind byte in slot 0 and a block index in slot 1. Each client scans and runs blocks
 * locally. A trigger is broadcast to the others with its start time, and poses are sent unreliably
 * in flight and reliably once landed. After blocks have been registered outside build mode for a
 * second, a non-master client asks the master once for a batched snapshot of triggers and landed
 * poses. Triggers for blocks not yet registered are parked through BeginLater.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LorviNex.Generation;
using LorviNex.Net;

namespace LorviNex.Build
{
    /// <summary>
    /// Forged-world sync — one component for the whole lobby scene.
    ///   - behaviours (Wackelblöcke) are registered on the lobby on every player and run LOCALLY, so the fall/land looks instant;
    ///   - late joiners ask the host (MC) once for the current state.
    /// </summary>
    internal sealed class ForgeWorldNet : MonoBehaviour
    {
        /// <summary>
        /// OnEvent ignores every other event code.
        /// </summary>
        internal const byte EventCode = 175;
        /// <summary>
        /// Kinds carried in d[0] of every payload.
        /// </summary>
        private const byte EvShaky = 1, EvPose = 2, EvRequest = 3, EvState = 4;
        /// <summary>
        /// _asked stays true until the registry empties or build mode starts again, so each world
        /// asks only once.
        /// </summary>
        private bool _asked;
        /// <summary>
        /// Time when blocks were first seen after a reset; -1 means not yet recorded.
        /// </summary>
        private float _builtAt = -1f;
        private bool _wasInBuild;

        [PmfBoot(120)]
        internal static void Boot(BootContext ctx) => ctx.Host.AddComponent<ForgeWorldNet>();

        /// <summary>
        /// OnDestroy unsubscribes again and swallows any error.
        /// </summary>
        private void Start() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        private void OnDestroy() { try { PhotonNetwork.NetworkingClient.EventReceived -= OnEvent; } catch { } }

        private void Update()
        {
            long mf_t = LorviNex.Bridge.DebugFrames.Begin(); long mf_m = LorviNex.Bridge.DebugFrames.BeginMem(); try { UpdateInner(); } finally { LorviNex.Bridge.DebugFrames.End("ForgeWorldNet.Update", mf_t); LorviNex.Bridge.DebugFrames.EndMem("ForgeWorldNet.Update", mf_m); }
        }
        private void UpdateInner()
        {
            bool inBuild = RuntimeGenerator.InBuild;
            // Pending triggers are cleared only on the frame build mode starts.
            if (inBuild && !_wasInBuild) ForgeShaky.ClearPending();
            _wasInBuild = inBuild;
            // A failing scan is only traced, so AskForState still runs this frame.
            try { ForgeShaky.ScanLocal(); } catch (Exception e) { Plugin.Trace("[Forge] Wackelblöcke prüfen: " + e.Message); }
            AskForState();
        }

        /// <summary>Ask the host once for the current state, a moment after blocks got registered.</summary>
        private void AskForState()
        {
            // Resetting here makes the next world built ask again.
            if (ForgeShaky.Registry.Count == 0 || RuntimeGenerator.InBuild)
            {
                _asked = false;
                _builtAt = -1f;
                return;
            }
            if (_asked) return;
            // The first frame only records the time. If blocks register at t = 10.0, the request
            // goes out on the first frame at or after t = 11.0.
            if (_builtAt < 0f) { _builtAt = Time.unscaledTime; return; }
            if (Time.unscaledTime - _builtAt < 1f) return;
            // The flag is set before the room checks, so a master or offline client does not retry
            // every frame.
            _asked = true;
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient || PhotonNetwork.MasterClient == null) return;
                // The payload is padded to three entries because OnEvent rejects shorter arrays
                // and needs an int in d[1].
                object[] d = { EvRequest, 0, 0f };
                PhotonNetwork.RaiseEvent(EventCode, d, new RaiseEventOptions
                    { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, SendOptions.SendReliable);
                Plugin.Trace("[Forge] Wackelblöcke: Stand beim Host angefragt.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Wackelblöcke Stand anfragen: " + e.Message); }
        }

        /// <summary>
        /// The reply layout is [kind, trigger count, 0f, ids, start times, landed ids, positions,
        /// rotations]. Positions are flattened to 3 floats per block and rotations to 4, so two
        /// landed blocks give 6 and 8 floats.
        /// </summary>
        private static void SendState(int actor)
        {
            // one batched message for the whole world: who triggered (+ when) and who has landed where
            var ids = new List<int>(); var tbase = new List<float>();
            foreach (var kv in ForgeShaky.Triggered) { ids.Add(kv.Key); tbase.Add(kv.Value); }
            var lids = new List<int>(); var lpos = new List<float>(); var lrot = new List<float>();
            foreach (var kv in ForgeShaky.Settled)
            {
                lids.Add(kv.Key);
                lpos.Add(kv.Value.pos.x); lpos.Add(kv.Value.pos.y); lpos.Add(kv.Value.pos.z);
                lrot.Add(kv.Value.rot.x); lrot.Add(kv.Value.rot.y); lrot.Add(kv.Value.rot.z); lrot.Add(kv.Value.rot.w);
            }
            object[] d = { EvState, ids.Count, 0f, ids.ToArray(), tbase.ToArray(),
                           lids.ToArray(), lpos.ToArray(), lrot.ToArray() };
            PhotonNetwork.RaiseEvent(EventCode, d, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
            Plugin.Trace($"[Forge] Wackelblöcke: Stand an Spieler {actor} ({ids.Count} ausgelöst, {lids.Count} liegen).");
        }

        private static void ApplyState(object[] d)
        {
            // A short or malformed snapshot is ignored.
            if (d.Length < 8 || !(d[3] is int[] ids) || !(d[4] is float[] tb)) return;
            // Each trigger is parked whether or not the block exists yet; pairing stops at the
            // shorter array.
            for (int i = 0; i < ids.Length && i < tb.Length; i++) ForgeShaky.BeginLater(ids[i], tb[i]);
            // The bounds check requires a full position triple and rotation quad. Landed poses are
            // applied only to registered blocks, always as settled.
            if (d[5] is int[] lids && d[6] is float[] lpos && d[7] is float[] lrot)
                for (int i = 0; i < lids.Length && i * 3 + 2 < lpos.Length && i * 4 + 3 < lrot.Length; i++)
                    if (ForgeShaky.Registry.TryGetValue(lids[i], out var s) && s != null)
                        s.NetPose(new Vector3(lpos[i * 3], lpos[i * 3 + 1], lpos[i * 3 + 2]),
                            new Quaternion(lrot[i * 4], lrot[i * 4 + 1], lrot[i * 4 + 2], lrot[i * 4 + 3]), true);
            Plugin.Trace($"[Forge] Wackelblöcke: Stand vom Host übernommen ({ids.Length} ausgelöst).");
        }

        internal static void SendShaky(int index, float t0)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
                object[] d = { EvShaky, index, t0 };
                // Targeting Others keeps the sender from receiving its own trigger. The message is
                // reliable, so no trigger is lost.
                PhotonNetwork.RaiseEvent(EventCode, d, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Wackelblock senden: " + e.Message); }
        }

        /// <summary>Pose of a moving block — unreliable while in the air, reliable once it has landed.</summary>
        internal static void SendPose(int index, Vector3 pos, Quaternion rot, bool settled = false)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
                // The settled flag travels in d[4].
                object[] d = { EvPose, index, pos, rot, settled };
                PhotonNetwork.RaiseEvent(EventCode, d, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    settled ? SendOptions.SendReliable : SendOptions.SendUnreliable);
            }
            catch { }
        }

        private void OnEvent(EventData ev)
        {
            if (ev.Code != EventCode) return;
            try
            {
                // Anything other than an object array of at least three entries is dropped.
                if (!(ev.CustomData is object[] d) || d.Length < 3) return;
                if (!(d[0] is byte kind) || !(d[1] is int index)) return;
                if (kind == EvRequest)
                {
                    // The snapshot goes only to the requesting actor.
                    if (PhotonNetwork.IsMasterClient) SendState(ev.Sender);   // only the host answers
                    return;
                }
                if (kind == EvState) { ApplyState(d); return; }
                // not yet registered here: note it so the behaviour starts the moment it shows up
                if (kind == EvShaky && d[2] is float t0back && (!ForgeShaky.Registry.TryGetValue(index, out var soak) || soak == null))
                { ForgeShaky.BeginLater(index, t0back); return; }
                // Pose events for blocks not registered here are dropped.
                if (!ForgeShaky.Registry.TryGetValue(index, out var s) || s == null) return;
                if (kind == EvShaky && d[2] is float t0) s.Begin(t0);
                else if (kind == EvPose && d.Length >= 4 && d[2] is Vector3 pos && d[3] is Quaternion rot)
                    s.NetPose(pos, rot, d.Length >= 5 && d[4] is bool settled && settled);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Welt-Ereignis: " + e.Message); }
        }
    }
}
