// Stand-in for the game's airport: the check-in kiosk. Interacting opens the boarding pass; boarding
// (StartGame) has the master pick the level (LoadIslandMaster) and tell everyone to fly
// (BeginIslandLoadRPC through the kiosk's PhotonView), which loads the level behind the plane's
// loading screen.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class AirportCheckInKiosk : MonoBehaviourPun, IInteractibleConstant
{
    public float interactTime = 0.5f;

    public bool holdOnFinish => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => true;

    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
    public float GetInteractTime(Character interactor) => interactTime;
    public void Interact(Character interactor) { }
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "CHECK IN";
    public string GetName() => "CHECK-IN";

    /// <summary>The finished interaction opens the boarding pass.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        if (GUIManager.instance != null && GUIManager.instance.boardingPass != null)
            GUIManager.instance.boardingPass.Open(this);
    }

    /// <summary>Boarding with the chosen ascent: the master starts the flight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame(int ascent)
    {
        Ascents.currentAscent = ascent;
        if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) LoadIslandMaster(ascent);
    }

    /// <summary>
    /// The master picks the next level and tells everyone to fly there: the day's level when the
    /// service knows one (or a debug offset names one), else the island scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadIslandMaster(int ascent)
    {
        var levels = GameHandler.GetService<NextLevelService>();
        string sceneName = levels.NextLevelIndex < 0 && NextLevelService.debugLevelIndexOffset == 0 ? GameFlow.IslandScene
            : SingletonAsset<MapBaker>.Instance.GetLevel(levels.NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset);
        photonView.RPC(nameof(BeginIslandLoadRPC), RpcTarget.All, sceneName, ascent);
    }

    /// <summary>Everyone: fly to the level behind the plane's loading screen.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BeginIslandLoadRPC(string sceneName, int ascent)
    {
        Ascents.currentAscent = ascent;
        var handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        handler.Load(LoadingScreen.LoadingScreenType.Plane, null, handler.LoadSceneProcess(sceneName, true));
    }
}
