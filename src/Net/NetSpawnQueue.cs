/*
 * Holds back creation of networked props while a build, a load or an explicit hold is active, then
 * creates them through Photon once deferral ends. Queue either spawns at once or stores a Pending
 * snapshot in the shared Items list. Resnap can move stored snap-to-ground entries before they are
 * created. Flush hands the batch to PropPlacer and attaches tag, look, motion, emitter and
 * flag-gate parts. The hold count is static state, and disposing the last HoldScope triggers a
 * flush when nothing else defers.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Net
{
    internal static class NetSpawnQueue
    {
        private sealed class Pending
        {
            internal PropSpec Spec;
            internal GameObject Prefab;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Transform Parent;
            /// <summary>
            /// Position of the spec in the active map's Props list, or -1 when it is not there;
            /// only non-negative values get a ForgeTag.
            /// </summary>
            internal int Index;
            /// <summary>
            /// Handle of the scene active at queue time; Flush skips entries whose handle differs,
            /// so items from a replaced build are not created.
            /// </summary>
            internal int Scene;
        }

        /// <summary>
        /// Count of open HoldScope instances: each Hold adds one, and each first Dispose removes
        /// one.
        /// </summary>
        private static int _holds;
        internal static bool Deferring =>
            RuntimeGenerator.InBuild || ForgeLoad.Busy || _holds > 0;

        internal static int Count => Items.Count;

        internal static IDisposable Hold(string why)
        {
            // Incremented before the scope is returned, so Deferring is already true for any Queue
            // call that follows.
            _holds++;
            return new HoldScope(why);
        }

        internal static void Queue(PropSpec spec, GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (spec == null || prefab == null) return;
            Pending p = new Pending
            {
                Spec = spec,
                Prefab = prefab,
                Position = position,
                Rotation = rotation,
                Parent = parent,
                Index = IndexOf(spec),
                Scene = (int)SceneManager.GetActiveScene().handle
            };
            // With nothing deferring, the prop spawns immediately with a fresh report that the
            // caller never sees.
            if (Deferring)
            {
                Items.Add(p);
                return;
            }
            Spawn(p, new BuildReport());
        }

        /// <summary>
        /// Asks the ground callback for a pose for each queued snap-to-ground spec and returns how
        /// many entries changed. Entries within 0.001 units (squared distance under 1e-06) and
        /// under 0.05 degrees keep their pose.
        /// </summary>
        internal static int Resnap(Func<PropSpec, Pose?> ground)
        {
            int moved = 0;
            foreach (Pending p in Items)
            {
                if (p.Spec == null || !p.Spec.SnapToGround) continue;
                Pose? pose = ground(p.Spec);
                if (!pose.HasValue) continue;
                if ((pose.Value.position - p.Position).sqrMagnitude < 1e-06f &&
                    Quaternion.Angle(pose.Value.rotation, p.Rotation) < 0.05f)
                    continue;
                p.Position = pose.Value.position;
                p.Rotation = pose.Value.rotation;
                moved++;
            }
            return moved;
        }

        internal static void Flush()
        {
            Flush("nach der Vergabe der Netz-IDs");
        }

        private static void Flush(string when)
        {
            if (Items.Count == 0) return;
            // Copying then clearing means a Queue call made during spawning lands in Items instead
            // of in the list being iterated.
            List<Pending> batch = new List<Pending>(Items);
            Items.Clear();
            // Only the master client in a room creates the items, and any other machine discards
            // the batch.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                NetDiag.Warn(
                    $"Gegenstände des Aufbaus: {batch.Count} verworfen – dieser Rechner ist nicht (mehr) Master, der Host erzeugt sie.");
                return;
            }
            // Called once per batch, before any spawn.
            NetViews.ReserveRoomRange();
            int scene = (int)SceneManager.GetActiveScene().handle;
            BuildReport r = new BuildReport();
            int made = 0, stale = 0;
            foreach (Pending p in batch)
            {
                // Entries from another scene, or whose parent has been destroyed, count as stale.
                // For example, 5 queued with 2 stale and 3 spawned logs "3 von 5".
                if (p.Scene != scene || p.Parent == null)
                {
                    stale++;
                    continue;
                }
                if (Spawn(p, r) != null)
                    made++;
            }
            NetDiag.Info($"Gegenstände des Aufbaus: {made} von {batch.Count} über Photon erzeugt ({when}" +
                         $"{(PhotonNetwork.OfflineMode ? ", offline" : "")})" +
                         (stale > 0 ? $", {stale} aus einem verworfenen Aufbau übersprungen." : "."));
        }

        internal static void Clear()
        {
            if (Items.Count > 0)
                NetDiag.Info($"Gegenstände des Aufbaus: {Items.Count} zurückgehaltene verworfen (neuer Aufbau).");
            Items.Clear();
            // Resetting leftover holds lets Deferring become false again. Without it, later props
            // would stay queued.
            if (_holds > 0)
            {
                NetDiag.Warn(
                    $"Gegenstände des Aufbaus: {_holds} Klammer(n) NetSpawnQueue.Hold nie geschlossen – zurückgesetzt (sonst entstünden Gegenstände im Editor nie).");
                _holds = 0;
            }
        }

        private static GameObject Spawn(Pending p, BuildReport r)
        {
            GameObject made = PropPlacer.SpawnNetworkItem(p.Spec, p.Prefab, p.Position, p.Rotation, p.Parent, r);
            if (made == null) return null;
            // A failure in these follow-up steps becomes a report warning and skips the remaining
            // steps. The created object is still returned and counted as made.
            try
            {
                if (p.Index >= 0)
                    ForgeTag.Attach(made, ForgeTag.Kind.Prop, p.Index, ForgeTag.MarkerType.SpawnPoint);
                LookApplier.Apply(made, p.Spec.Look, r, p.Spec.Prefab,
                    Primitives.IsPrimitive(p.Spec.Prefab) || Build.Models.ModelLibrary.IsModel(p.Spec.Prefab));
                ForgeMotion.Attach(made, p.Spec.Motion, r, p.Spec.Prefab);
                if (p.Spec.Emit != null)
                    ForgeEmitter.Attach(made, p.Spec.Emit, r, p.Spec.Prefab);
                ForgeFlagGate.Attach(made, p.Spec.When, r, p.Spec.Prefab);
            }
            catch (Exception ex)
            {
                r.Warn($"prop '{p.Spec.Prefab}': Nacharbeit nach dem Erzeugen: {ex.Message}");
            }
            return made;
        }

        private static int IndexOf(PropSpec spec)
        {
            List<PropSpec> props = RuntimeGenerator.ActiveMap?.Props;
            if (props == null) return -1;
            for (int i = 0; i < props.Count; i++)
                if (ReferenceEquals(props[i], spec)) return i;
            return -1;
        }

        private static readonly List<Pending> Items = new List<Pending>();

        private sealed class HoldScope : IDisposable
        {
            private readonly string _why;
            private bool _done;

            internal HoldScope(string why)
            {
                _why = why;
            }

            public void Dispose()
            {
                // Repeated Dispose calls neither decrement the count again nor flush.
                if (_done) return;
                _done = true;
                if (_holds > 0)
                    _holds--;
                // Flushes only when this was the last hold and no build or load still defers. The
                // reason string becomes the "when" part of the log message.
                if (_holds == 0 && Items.Count > 0 && !Deferring)
                    Flush(string.IsNullOrEmpty(_why) ? "Klammer geschlossen" : _why);
            }
        }
    }
}
