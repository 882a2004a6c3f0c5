using LorviNex.Build;
using LorviNex.Format;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Generation;

/// <summary>
/// The flight end: twice a second, while the active map uses the
/// helicopter ending, looks for a lit flare within 45 m of the map's
/// end point. If the peak handler isn't active yet, the Kiln segment is
/// forced on (<c>ForceEnablePeak</c>); then the host triggers the
/// helicopter — through the flare's PhotonView RPC, or
/// <c>SummonHelicopter()</c> directly when the flare has no view.
/// </summary>
internal sealed class EndingWatcher : MonoBehaviour
{
    float _next;
    bool _done;

    void Update()
    {
        if (Time.unscaledTime < _next) return;
        // Throttled on unscaled time, so the check keeps its 0.5 s rhythm even when time scale is
        // 0.
        _next = Time.unscaledTime + 0.5f;
        var map = RuntimeGenerator.ActiveMap;
        var mh = Singleton<MapHandler>.Instance;
        if (!Plugin.Enabled.Value || mh == null || !EndingPlacer.HelicopterActive(map))
        { _done = false; return; }
        if (_done) return;
        var ph = Singleton<PeakHandler>.Instance;
        // Another client or the game itself may already have summoned; marking done stops repeated
        // triggers.
        if (ph != null && ph.summonedHelicopter) { _done = true; return; }
        var ep = EndingPlacer.EndPoint(map, mh);
        if (!ep.HasValue) return;
        foreach (var flare in FindObjectsByType<Flare>(FindObjectsSortMode.None))
        {
            if (flare == null || flare.item == null) continue;
            bool fired;
            try
            {
                fired = flare.HasData(DataEntryKey.FlareActive)
                     && flare.GetData<BoolItemData>(DataEntryKey.FlareActive).Value;
            }
            catch { continue; }
            if (!fired) continue;
            var pos = flare.item.holderCharacter != null
                ? flare.item.holderCharacter.Center
                : flare.transform.position;
            // Compared squared: 45 m radius means 2025 m² against sqrMagnitude, avoiding a square
            // root.
            if ((pos - ep.Value).sqrMagnitude > 45f * 45f) continue;
            if (ph == null || !ph.gameObject.activeInHierarchy)
            {
                mh.ForceEnablePeak();
                Plugin.Log.LogInfo("[Forge] Ende: Kiln-Segment für die Helikopter-Sequenz eingeschaltet.");
                // ForceEnablePeak may create or activate the handler, so the singleton is fetched
                // again.
                ph = Singleton<PeakHandler>.Instance;
                if (ph == null)
                {
                    Plugin.Log.LogWarning("[Forge] Ende: kein PeakHandler nach ForceEnablePeak – Helikopter kann nicht gerufen werden.");
                    return;
                }
            }
            // Der echte Sequenz-Trigger (host-autoritativ, Photon-RPC an alle).
            if (!PhotonNetwork.IsMasterClient) return; // RPC comes from the host
            var pv = flare.GetComponent<PhotonView>();
            if (pv != null)
                pv.RPC("TriggerHelicopter",
                    RpcTarget.AllBuffered);
            else
                ph.SummonHelicopter(); // view-less direct call
            Plugin.Log.LogInfo($"[Forge] Ende: Leuchtfackel bei {TerrainBuilder.Fmt(pos)} " +
                "im Umkreis des End-Lagerfeuers – Helikopter gerufen.");
            _done = true;
            return;
        }
    }
}
