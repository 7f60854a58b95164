using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CrackEmotes;

// Hold to open: a ring of the loaded emotes, the one your mouse is pointing at
// lifts out, release to play it. Input is read off the keyboard and mouse directly.
internal sealed class EmoteWheel : MonoBehaviour
{
    /// <summary>
    /// Read by the look patch as well, so the mouse only steers the view while this is false.
    /// </summary>
    internal static bool IsOpen;

    const float Radius = 250f;                          // outer ring, canvas px
    const float Inner = 0.4f;                           // hole, as a fraction of the radius
    const float Deadzone = 0.3f;
    /// <summary>
    /// The cursor reaches the rim after 1 / 0.004 = 250 px of summed mouse travel.
    /// </summary>
    const float MouseScale = 0.004f;                    // px of mouse travel to the rim
    static readonly Color Panel = new(0.07f, 0.08f, 0.10f, 0.82f);
    static readonly Color Accent = new(1f, 0.80f, 0.22f, 0.95f);

    GameObject _root;
    RectTransform _highlight;
    TMP_Text[] _labels;
    TMP_Text _center;
    /// <summary>
    /// -1 means nothing is picked and the centre shows the title.
    /// </summary>
    int _selected = -1;
    Vector2 _cursor;                                    // wheel space, -1 .. 1

    /// <summary>
    /// Checked on every frame the wheel is open, not just when it opens.
    /// </summary>
    static bool CanOpen(Player p) => p != null && Emote.All.Count > 0
        && Cursor.lockState == CursorLockMode.Locked
        && p.CurrentStation == null
        && !p.IsRagdolled;

    void Update()
    {
        var p = Player.Local;
        var kb = Keyboard.current;
        var held = kb != null && Plugin.WheelKey != Key.None && kb[Plugin.WheelKey].isPressed;

        if (!IsOpen)
        {
            if (held && CanOpen(p)) Open();
            return;
        }

        if (!held || !CanOpen(p))
        {
            // An emote plays only on a key release while still allowed. If the wheel is forced
            // shut by a station or ragdoll, nothing plays.
            if (!held && _selected >= 0 && CanOpen(p) && p.GetComponent<Emoter>() is { } e) e.PlayLocal(Emote.All[_selected]);
            Close();
            return;
        }

        if (Mouse.current != null)
            _cursor = Vector2.ClampMagnitude(_cursor + Mouse.current.delta.ReadValue() * MouseScale, 1f);

        int n = Emote.All.Count;
        float slice = 360f / n;
        // Slice 0 is straight up and the slices run clockwise.
        float angle = Mathf.Repeat(Mathf.Atan2(_cursor.x, _cursor.y) * Mathf.Rad2Deg + slice / 2, 360f);
        // The % n keeps a float quotient that rounds up to n inside the range.
        Select(_cursor.magnitude > Deadzone ? (int)(angle / slice) % n : -1);
    }

    void Open()
    {
        if (_root == null) Build();
        IsOpen = true;
        _cursor = Vector2.zero;
        // Without this, Select(-1) would match a stale -1 and skip the refresh.
        _selected = -2;                                 // force the first refresh
        Select(-1);
        _root.SetActive(true);
    }

    void Close()
    {
        IsOpen = false;
        if (_root != null) _root.SetActive(false);
    }

    void Select(int i)
    {
        if (i == _selected) return;
        _selected = i;
        _highlight.gameObject.SetActive(i >= 0);
        // A positive z turns counterclockwise, so the angle is negated to follow the clockwise
        // slices.
        if (i >= 0) _highlight.localEulerAngles = new Vector3(0, 0, -i * 360f / Emote.All.Count);
        for (int j = 0; j < _labels.Length; j++)
            _labels[j].color = j == i ? new Color(0.08f, 0.08f, 0.1f) : Color.white;
        _center.text = i >= 0 ? Emote.All[i].Name : "EMOTES";
    }

    // --- UI, built in code ---

    void Build()
    {
        // The wheel is built once, with the emote count at the first open.
        int n = Emote.All.Count;
        _root = new GameObject("CrackEmotes_Wheel");
        DontDestroyOnLoad(_root);

        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 500;                      // above the game's HUD
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scaling by height only makes Radius mean pixels of a 1080-tall screen.
        scaler.matchWidthOrHeight = 1f;

        var font = HudFont();
        Image(_root.transform, "Ring", Ring(n, false), Panel);
        _highlight = Image(_root.transform, "Highlight", Ring(n, true), Accent);

        _labels = new TMP_Text[n];
        for (int i = 0; i < n; i++)
        {
            // Labels sit mid-ring: 250 * 1.4 / 2 = 175 px from the centre.
            float a = i * 2f * Mathf.PI / n;            // same direction the code reads it back in
            _labels[i] = Text(_root.transform, Emote.All[i].Name, font, 22,
                new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * Radius * (1 + Inner) / 2f, 150);
        }

        _center = Text(_root.transform, "", font, 26, Vector2.zero, 160);
        Text(_root.transform, "Release to play", font, 16, new Vector2(0, -32), 200).color = new Color(1, 1, 1, 0.55f);
    }

    // Borrow the font of the game's HUD, falling back to TMP's default.
    static TMP_FontAsset HudFont()
    {
        // Inactive objects are included so a hidden HUD still supplies its font.
        var hud = FindFirstObjectByType<PlayerHUD>(FindObjectsInactive.Include);
        var t = hud != null ? hud.GetComponentInChildren<TMP_Text>(true) : null;
        return t != null ? t.font : TMP_Settings.defaultFontAsset;
    }

    static RectTransform Image(Transform parent, string name, Sprite sprite, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        // The sprite's r = 1 edge lands exactly on Radius.
        rt.sizeDelta = Vector2.one * Radius * 2;
        var img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        return rt;
    }

    static TMP_Text Text(Transform parent, string s, TMP_FontAsset font, float size, Vector2 pos, float width)
    {
        var go = new GameObject("Label", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchoredPosition = pos;
        rt.sizeDelta = new Vector2(width, 80);
        var t = go.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.text = s;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        t.textWrappingMode = TextWrappingModes.Normal;
        t.raycastTarget = false;
        return t;
    }

    // The ring's shape is made of maths rather than image files: each pixel asks
    // about its own radius and angle, so the gap between slices is a per-edge
    // fade instead of a hard wedge-shaped cut.
    static Sprite Ring(int n, bool wedge)
    {
        const int px = 512;
        var tex = new Texture2D(px, px, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var c = new Color32[px * px];
        float slice = 360f / n;
        // A single slice is the whole ring, so it gets no gap.
        float gap = n > 1 ? 1.2f : 0;                   // degrees between slices

        for (int y = 0; y < px; y++)
        for (int x = 0; x < px; x++)
        {
            float dx = (x + 0.5f) / px * 2 - 1, dy = (y + 0.5f) / px * 2 - 1;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            // Both rims fade across about one texel instead of cutting hard.
            float alpha = Mathf.Clamp01((1 - r) * px / 2) * Mathf.Clamp01((r - Inner) * px / 2);

            // Slice 0 straddles the top, matching the code's own angle convention.
            float a = Mathf.Repeat(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg + slice / 2, 360f);
            float into = Mathf.Repeat(a, slice);
            // Multiplying by r keeps the gap fade a similar width in texels from the inner to the
            // outer edge.
            alpha *= Mathf.Clamp01((Mathf.Min(into, slice - into) - gap / 2) * r * px / 60f);

            // Only angles in [0, slice) survive.
            if (wedge && a >= slice) alpha = 0;          // highlight is slice 0's shape, spun into place

            c[y * px + x] = new Color(1, 1, 1, alpha);
        }

        tex.SetPixels32(c);
        tex.Apply();
        // A centred pivot makes the highlight rotate about the wheel's centre.
        return Sprite.Create(tex, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f));
    }
}
