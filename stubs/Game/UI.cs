// Stand-in for the game's screens and HUD: the main menu and its pages, GUIManager (HUD canvas,
// interaction prompt, hero titles, boarding pass, backpack wheel, pause), the stamina bar, the name
// tags over players, the end screen, the camera and the localized texts. Objects with values; nothing
// is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Network;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

/// <summary>The title screen's menu.</summary>
public class MainMenu : MonoBehaviour
{
    public MainMenuMainPage mainPage;
    public MainMenuJoinRoomPage joinRoomPage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Cursor.lockState = CursorLockMode.None;
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
    }

    /// <summary>Plays alone: offline room, then the airport.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSoloSession()
    {
        NetworkingUtilities.EnteringRoom = true;
        StartOfflineAirport();
    }

    internal static void StartOfflineAirport()
    {
        if (PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode) PhotonNetwork.Disconnect();
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("offline", NetworkingUtilities.HostRoomOptions());
        var handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        handler.Load(LoadingScreen.LoadingScreenType.Basic, () => NetworkingUtilities.EnteringRoom = false,
            handler.LoadSceneProcess(GameFlow.AirportScene, false));
    }
}

/// <summary>The main page of the menu: play, host, join.</summary>
public class MainMenuMainPage : MonoBehaviour
{
    public Button playSoloButton;
    public Button playButton;
    public Button joinButton;
    public Button settingsButton;
    public Button quitButton;

    private void Awake()
    {
        playSoloButton = MakeButton("PlaySolo");
        playButton = MakeButton("Play");
        joinButton = MakeButton("Join");
        settingsButton = MakeButton("Settings");
        quitButton = MakeButton("Quit");
    }

    Button MakeButton(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<Button>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        playSoloButton.onClick.AddListener(() => FindAnyObjectByType<MainMenu>()?.StartSoloSession());
        playButton.onClick.AddListener(StartMultiplayerLobby);
    }

    /// <summary>Hosts a room for friends: connects and creates the lobby.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartMultiplayerLobby()
    {
        NetworkingUtilities.EnteringRoom = true;
        Peak.Network.NetCode.Matchmaking.CreateLobby(LobbyTypeSetting.LobbyType.FriendsOnly);
    }
}

/// <summary>The menu page that joins a room by its code.</summary>
public class MainMenuJoinRoomPage : MonoBehaviour
{
    public string roomCode = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinRoom(string room)
    {
        if (string.IsNullOrEmpty(room)) return;
        NetworkingUtilities.EnteringRoom = true;
        GameHandler.GetService<ConnectionService>().StateMachine.SwitchState<JoinSpecificRoomState>(false).RoomName = room;
        PhotonNetwork.JoinRoom(room);
    }
}

/// <summary>The HUD: prompt, titles, boarding pass, backpack wheel, pause.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public Canvas hudCanvas;
    public TextMeshProUGUI interactPromptText;
    public GameObject interactName;
    public TextMeshProUGUI interactNameText;
    public TextMeshProUGUI heroTitleText;
    public BoardingPass boardingPass;
    public UIPlayerNames playerNames;
    public BackpackWheel backpackWheel;
    public EndScreen endScreen;
    public IInteractible currentInteractable;
    public bool wheelActive;
    public bool pauseMenuOpen;
    public string heroTitle = "";

    private void Awake()
    {
        instance = this;
        hudCanvas = gameObject.AddComponent<Canvas>();
        interactPromptText = Child<TextMeshProUGUI>("InteractPrompt");
        interactNameText = Child<TextMeshProUGUI>("InteractName");
        interactName = interactNameText.gameObject;
        heroTitleText = Child<TextMeshProUGUI>("HeroTitle");
        boardingPass = Child<BoardingPass>("BoardingPass");
        backpackWheel = Child<BackpackWheel>("BackpackWheel");
        endScreen = Child<EndScreen>("EndScreen");
        playerNames = FindAnyObjectByType<UIPlayerNames>();
        boardingPass.gameObject.SetActive(false);
        backpackWheel.gameObject.SetActive(false);
        endScreen.gameObject.SetActive(false);
    }

    T Child<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<T>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        UpdatePaused();
        var interaction = Interaction.instance;
        var now = interaction != null ? interaction.currentHovered : null;
        if (!ReferenceEquals(now, currentInteractable))
        {
            currentInteractable = now;
            RefreshInteractablePrompt();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePaused()
    {
        var input = Character.localCharacter != null ? Character.localCharacter.input : null;
        if (input != null && input.pauseWasPressed) pauseMenuOpen = !pauseMenuOpen;
    }

    /// <summary>Writes the prompt for what the crosshair rests on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshInteractablePrompt()
    {
        if (currentInteractable == null || (currentInteractable is UnityEngine.Object o && o == null))
        {
            interactPromptText.text = "";
            interactNameText.text = "";
            interactName.SetActive(false);
            return;
        }
        interactPromptText.text = currentInteractable.GetInteractionText();
        interactNameText.text = currentInteractable.GetName();
        interactName.SetActive(true);
    }

    /// <summary>Shows a big title (a place reached, a campfire lit).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHeroTitle(string text, AudioClip stinger, bool log = true)
    {
        heroTitle = text ?? "";
        heroTitleText.text = heroTitle;
        if (log) Debug.Log("[Hero] " + heroTitle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBackpackWheel(BackpackReference backpackReference, int slotCount = 4, BackpackSlot.BackpackType backpackType = BackpackSlot.BackpackType.Backpack)
    {
        wheelActive = true;
        backpackWheel.gameObject.SetActive(true);
        backpackWheel.InitWheel(backpackReference, slotCount);
    }

    public void CloseBackpackWheel()
    {
        wheelActive = false;
        backpackWheel.gameObject.SetActive(false);
    }
}

/// <summary>The airport's boarding pass: pick the ascent and fly.</summary>
public class BoardingPass : MonoBehaviour
{
    public AirportCheckInKiosk kiosk;
    public int ascentIndex;
    public bool isOpen;

    public void Open(AirportCheckInKiosk from)
    {
        kiosk = from;
        isOpen = true;
        gameObject.SetActive(true);
    }

    public void Close()
    {
        isOpen = false;
        gameObject.SetActive(false);
    }

    /// <summary>The "board" button.</summary>
    public void StartGame()
    {
        Close();
        if (kiosk != null) kiosk.StartGame(ascentIndex);
    }
}

/// <summary>The wheel that puts items into a backpack or takes them out.</summary>
public class BackpackWheel : MonoBehaviour
{
    public BackpackWheelSlice[] slices = Array.Empty<BackpackWheelSlice>();
    public TextMeshProUGUI chosenItemText;
    public BackpackReference backpack;

    private void Awake()
    {
        var go = new GameObject("ChosenItemText");
        go.transform.SetParent(transform, false);
        chosenItemText = go.AddComponent<TextMeshProUGUI>();
    }

    public void InitWheel(BackpackReference bpRef, int slotCount)
    {
        backpack = bpRef;
        foreach (var s in slices) if (s != null) Destroy(s.gameObject);
        slices = new BackpackWheelSlice[slotCount + 1];
        for (int i = 0; i < slices.Length; i++)
        {
            var go = new GameObject("Slice" + i);
            go.transform.SetParent(transform, false);
            slices[i] = go.AddComponent<BackpackWheelSlice>();
            slices[i].InitItemSlot(bpRef, (byte)Math.Max(0, i - 1), i == 0);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hover(BackpackWheelSlice.SliceData sliceData)
    {
        chosenItemText.text = sliceData.isBackpackWear ? LocalizedText.GetText("WEAR", true).Replace("#", "backpack") : "";
    }
}

/// <summary>One slice of the backpack wheel.</summary>
public class BackpackWheelSlice : MonoBehaviour
{
    public struct SliceData
    {
        public bool isBackpackWear;
        public BackpackReference backpackReference;
        public byte slotID;
    }

    public SliceData data;
    public bool isBackpackWear;
    public Image image;

    public void InitItemSlot(BackpackReference bpRef, byte slotID, bool wear)
    {
        isBackpackWear = wear;
        data = new SliceData { isBackpackWear = wear, backpackReference = bpRef, slotID = slotID };
        SharedInit(bpRef);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SharedInit(BackpackReference bpRef)
    {
        if (image == null) image = gameObject.AddComponent<Image>();
    }

    public void SetItemIcon(Item item, ItemInstanceData itemData)
    {
        if (image == null) image = gameObject.AddComponent<Image>();
    }
}

/// <summary>The stamina bar of the local character.</summary>
public class StaminaBar : MonoBehaviour
{
    public float staminaValue;
    public RectTransform fullBar;
    public RectTransform extraBar;

    private void Awake()
    {
        fullBar = Bar("FullBar");
        extraBar = Bar("ExtraBar");
    }

    RectTransform Bar(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var rt = go.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(600f, 20f);
        return rt;
    }
    public float extraStaminaValue;

    private void Update()
    {
        var c = Character.localCharacter;
        if (c == null) return;
        staminaValue = c.data.currentStamina;
        extraStaminaValue = c.data.extraStamina;
    }
}

/// <summary>The name tag over one player.</summary>
public class PlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Character character;
    public CharacterInteractible characterInteractable;
    public CanvasGroup group;

    private void Awake()
    {
        text = gameObject.AddComponent<TextMeshProUGUI>();
        group = gameObject.AddComponent<CanvasGroup>();
    }
}

/// <summary>The name tags over the players.</summary>
public class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText = Array.Empty<PlayerName>();

    private void Update()
    {
        var all = Character.AllCharacters;
        if (playerNameText.Length < all.Count)
        {
            var grown = new PlayerName[all.Count];
            Array.Copy(playerNameText, grown, playerNameText.Length);
            for (int i = playerNameText.Length; i < grown.Length; i++)
            {
                var go = new GameObject("PlayerName" + i);
                go.transform.SetParent(transform, false);
                grown[i] = go.AddComponent<PlayerName>();
            }
            playerNameText = grown;
        }
        for (int i = 0; i < all.Count; i++)
            if (all[i] != null && !all[i].IsLocal) UpdateName(i, all[i].Head + Vector3.up * 0.5f, true, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(int index, Vector3 position, bool visible, int speakingAmplitude)
    {
        if (index < 0 || index >= playerNameText.Length) return;
        var tag = playerNameText[index];
        var c = index < Character.AllCharacters.Count ? Character.AllCharacters[index] : null;
        tag.character = c;
        tag.characterInteractable = c != null ? c.refs.interactible : null;
        tag.text.text = c != null ? c.characterName : "";
        tag.transform.position = position;
        tag.gameObject.SetActive(visible);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanCannibalize(Character otherCharacter) => otherCharacter != null && otherCharacter.data.dead
        && Character.localCharacter != null && otherCharacter.refs.interactible != null && otherCharacter.refs.interactible.IsSecondaryInteractible(Character.localCharacter);
}

/// <summary>The screen after a run: how high everybody got over time.</summary>
public class EndScreen : MonoBehaviour
{
    public bool isOpen;
    public List<Vector2> pips = new List<Vector2>();

    public void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
        StartCoroutine(TimelineRoutine());
    }

    public void Close()
    {
        isOpen = false;
        gameObject.SetActive(false);
    }

    /// <summary>Plays everyone's height record; heights are shares of the top (1300 units).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator TimelineRoutine()
    {
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.refs.stats == null) continue;
            for (int i = 0; i < c.refs.stats.heightRecords.Count; i++)
            {
                DrawPip(i, c.refs.stats.heightRecords[i] * 1200f / 1300f);
                yield return null;
            }
        }
    }

    /// <summary>One point of the timeline; the height is scaled from the summit's 1200 units.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawPip(int index, float height)
    {
        pips.Add(new Vector2(index, height * 1200f / 1200f));
    }
}

/// <summary>The camera (the game's MainCamera component on it).</summary>
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = gameObject.GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Moves the camera: with the local character, or spectating another.</summary>
public class MainCameraMovement : MonoBehaviour
{
    public static Character specCharacter;
    public static bool isSpectating;

    public Quaternion physicsRot = Quaternion.identity;
    public float ragdollCam;

    private void Awake()
    {
        if (GetComponent<MainCamera>() == null) gameObject.AddComponent<MainCamera>();
    }

    private void LateUpdate()
    {
        var c = Character.localCharacter;
        if (c == null) return;
        if (c.data.dead || c.data.fullyPassedOut) Spectate();
        else { isSpectating = false; CharacterCam(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CharacterCam()
    {
        var c = Character.localCharacter;
        transform.position = c.Head;
        transform.rotation = Quaternion.LookRotation(c.data.lookDirection);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spectate()
    {
        isSpectating = true;
        if (specCharacter == null || specCharacter.data.dead)
        {
            specCharacter = null;
            foreach (var c in Character.AllCharacters)
                if (c != null && !c.data.dead) { specCharacter = c; break; }
        }
        if (specCharacter != null) transform.position = specCharacter.Head - specCharacter.data.lookDirection * 3f;
    }
}

/// <summary>The game's localized strings.</summary>
public class LocalizedText : MonoBehaviour
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }

    public static Language CURRENT_LANGUAGE = Language.English;
    public static Dictionary<string, List<string>> mainTable;

    public string index;
    public TextMeshProUGUI tmp;

    public static Language CURRENT => CURRENT_LANGUAGE;

    /// <summary>Fills the main table (key → one text per language); here the keys stand for themselves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadMainTable(bool forceSerialization = false)
    {
        mainTable = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in new[] { "OK", "WEAR", "CANCEL", "BACK" })
        {
            var texts = new List<string>();
            foreach (Language _ in Enum.GetValues(typeof(Language))) texts.Add(key == "WEAR" ? "WEAR #" : key);
            mainTable[key] = texts;
        }
    }

    public static string GetText(string id, bool printDebug = true)
    {
        if (mainTable == null) LoadMainTable();
        if (id != null && mainTable.TryGetValue(id, out var texts) && (int)CURRENT_LANGUAGE < texts.Count)
            return texts[(int)CURRENT_LANGUAGE];
        return id ?? "";
    }
}
