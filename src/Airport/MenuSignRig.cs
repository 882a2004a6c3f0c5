using System;
using System.Linq;
using LorviNex.Online;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorviNex.Airport;

/// <summary>
/// The Workshop sign on the title screen: a board on two chains hanging from the top edge, its
/// centre at <see cref="MenuSignPrefs.X"/>/<see cref="MenuSignPrefs.Y"/>. A click on the board
/// opens the Workshop's multiplayer page (<see cref="MainMenuLobby.Open"/>), the news tag under it
/// the news (<see cref="NewsPopup.Show"/>). The pointer entering the board kicks it into a swing
/// (<see cref="SignHoverKick"/>). With the move key held the sign is dragged, and a right click
/// puts it back. Raised by <see cref="MenuSignWatcher"/>; it removes itself when the menu no
/// longer wants it.
/// </summary>
internal sealed class MenuSignRig : MonoBehaviour
{
    private const float BoardW = 460f, BoardH = 150f, ChainX = 150f;

    private Camera _cam;
    private RectTransform _canvas, _swing, _board, _chainL, _chainR, _news;
    private Button _boardButton;
    private TextMeshProUGUI _newsText;
    private int _newsVersion = -1;
    private float _angle, _speed;
    private bool _dragging;

    internal void Init(Camera cam)
    {
        _cam = cam;
        // The canvas sits on a child made with a RectTransform from the start.
        var root = new GameObject("Canvas", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = cam;
        // Just in front of the near plane, so the menu's own 3D scene stays behind the sign.
        canvas.planeDistance = cam.nearClipPlane + 0.05f;
        canvas.sortingOrder = 50;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        root.AddComponent<GraphicRaycaster>();
        _canvas = (RectTransform)root.transform;

        // The swing pivots at the chains' hooks on the top edge.
        _swing = Rect("Swing", _canvas, new Vector2(0.5f, 1f), Vector2.zero);
        _chainL = Chain("ChainL", -ChainX);
        _chainR = Chain("ChainR", ChainX);

        _board = Rect("Board", _swing, new Vector2(0.5f, 1f), new Vector2(BoardW, BoardH));
        var wood = _board.gameObject.AddComponent<Image>();
        wood.color = new Color(0.36f, 0.24f, 0.15f, 0.96f);
        _boardButton = _board.gameObject.AddComponent<Button>();
        _boardButton.targetGraphic = wood;
        _boardButton.onClick.AddListener(() => { if (!MenuSignPrefs.KeyHeld()) MainMenuLobby.Open(); });
        _board.gameObject.AddComponent<SignHoverKick>().Enter = Kick;
        Text("Title", _board, new Vector2(0f, -22f), new Vector2(BoardW - 40f, 64f), "PEAK WORKSHOP", 46f, true);
        Text("Sub", _board, new Vector2(0f, -88f), new Vector2(BoardW - 40f, 40f),
            Loc.Tr("Karten · 3D-Assets · Mehrspieler", "Maps · 3D assets · multiplayer"), 24f, false);

        // The news tag hangs under the board and shows only while there is news.
        _news = Rect("News", _board, new Vector2(0.5f, 0f), new Vector2(380f, 44f));
        _news.pivot = new Vector2(0.5f, 1f);
        _news.anchoredPosition = new Vector2(0f, -10f);
        var tag = _news.gameObject.AddComponent<Image>();
        tag.color = new Color(0.96f, 0.70f, 0.27f, 0.95f);
        var newsButton = _news.gameObject.AddComponent<Button>();
        newsButton.targetGraphic = tag;
        newsButton.onClick.AddListener(() => { if (!MenuSignPrefs.KeyHeld()) NewsPopup.Show(); });
        _newsText = Text("Text", _news, new Vector2(0f, -4f), new Vector2(360f, 36f), "", 22f, true);
        _news.gameObject.SetActive(false);
        News.Touch();
        Place();
    }

    /// <summary>The pointer entered the board: a push in a random direction.</summary>
    internal void Kick() => _speed += (UnityEngine.Random.value < 0.5f ? -1f : 1f) * 55f;

    private void Update()
    {
        if (!MenuSign.Wanted()) { Destroy(gameObject); return; }
        if (_board == null) return;
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        // A damped pendulum: pulled back to hanging straight, slowed a little every frame.
        _speed += (-18f * _angle - 2.4f * _speed) * dt;
        _angle = Mathf.Clamp(_angle + _speed * dt, -25f, 25f);
        _swing.localRotation = Quaternion.Euler(0f, 0f, _angle);
        Drag();
        Place();
        Headline();
    }

    private void Drag()
    {
        var mouse = UnityEngine.InputSystem.Mouse.current;
        bool held = MenuSignPrefs.KeyHeld();
        // While the move key is held a click moves the sign instead of opening anything.
        _boardButton.interactable = !held;
        if (mouse == null || !held) { _dragging = false; return; }
        Vector2 p = mouse.position.ReadValue();
        bool over = RectTransformUtility.RectangleContainsScreenPoint(_board, p, _cam);
        if (over && mouse.rightButton.wasPressedThisFrame) { MenuSignPrefs.Set(MenuSignPrefs.DefaultX, MenuSignPrefs.DefaultY); _angle = _speed = 0f; return; }
        if (over && mouse.leftButton.wasPressedThisFrame) _dragging = true;
        if (_dragging && !mouse.leftButton.isPressed) _dragging = false;
        if (_dragging && Screen.width > 0 && Screen.height > 0)
        {
            MenuSignPrefs.Set(p.x / Screen.width, p.y / Screen.height);
            _angle = _speed = 0f;
        }
    }

    /// <summary>Hooks above the sign's centre; the chains reach from the top edge down to the board.</summary>
    private void Place()
    {
        float h = _canvas.rect.height > 0f ? _canvas.rect.height : 1080f;
        _swing.anchorMin = _swing.anchorMax = new Vector2(MenuSignPrefs.X, 1f);
        // Centre at Y (0 = bottom), so the board's top edge sits half a board above it.
        float chain = Mathf.Max(10f, (1f - MenuSignPrefs.Y) * h - BoardH * 0.5f);
        _board.anchoredPosition = new Vector2(0f, -chain);
        _chainL.sizeDelta = _chainR.sizeDelta = new Vector2(6f, chain);
    }

    /// <summary>The newest active message on the tag; refreshed when the feed changes.</summary>
    private void Headline()
    {
        if (News.Version == _newsVersion) return;
        _newsVersion = News.Version;
        var first = News.Items.FirstOrDefault(n => n.Active);
        _news.gameObject.SetActive(first != null);
        if (first != null) _newsText.text = (first.IsUpdate ? Loc.Tr("Update: ", "Update: ") : Loc.Tr("Neu: ", "News: ")) + first.Title;
    }

    private RectTransform Chain(string name, float x)
    {
        var r = Rect(name, _swing, new Vector2(0.5f, 1f), new Vector2(6f, 10f));
        r.anchoredPosition = new Vector2(x, 0f);
        r.gameObject.AddComponent<Image>().color = new Color(0.55f, 0.55f, 0.58f, 1f);
        return r;
    }

    private static RectTransform Rect(string name, RectTransform parent, Vector2 pivot, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var r = (RectTransform)go.transform;
        r.SetParent(parent, false);
        r.anchorMin = r.anchorMax = pivot;
        r.pivot = pivot;
        r.sizeDelta = size;
        return r;
    }

    private static TextMeshProUGUI Text(string name, RectTransform parent, Vector2 pos, Vector2 size, string text, float fontSize, bool bold)
    {
        var r = Rect(name, parent, new Vector2(0.5f, 1f), size);
        r.anchoredPosition = pos;
        var t = r.gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = fontSize;
        t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        t.alignment = TextAlignmentOptions.Center;
        t.color = new Color(0.96f, 0.92f, 0.87f, 1f);
        t.raycastTarget = false;
        return t;
    }
}
