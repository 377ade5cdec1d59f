// Stand-in for the game's map (Minimap): map modes, the large map's projection between screen and world, pins with their UI elements, and the mouse handlers; the host raises clicks through ClickAt/ClickScreen.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_id;
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Death,
        Bed,
        Boss,
        Player,
        Ping,
        None
    }

    public class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageLarge;
    // The large map shows m_largeZoom * m_textureSize * m_pixelSize metres top to bottom.
    public float m_largeZoom = 0.1f;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_removeRadius = 128f;
    public float m_clickDuration = 0.25f;
    public bool m_pinUpdateRequired;
    public float m_leftDownTime;
    public bool m_dragView;
    // The world point at the centre of the large map.
    public Vector3 m_mapCenter;

    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();
    private Transform m_pinRoot;

    public float PinInteractRadius => m_removeRadius * m_largeZoom * 2f;

    private void Awake()
    {
        instance = this;
        GameObject image = new GameObject("map_large");
        image.transform.SetParent(transform, false);
        m_mapImageLarge = image.AddComponent<RawImage>();
        m_pinRoot = new GameObject("pins").transform;
        m_pinRoot.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateMap(Player.m_localPlayer, Time.deltaTime, m_mode == MapMode.Large);
        if (m_mode == MapMode.Large || m_pinUpdateRequired) UpdatePins();
    }

    public void SetMapMode(MapMode mode)
    {
        if (mode == MapMode.Large && m_mode != MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
        m_mode = mode;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    // ---- Projection of the large map (it fills the screen) ----

    private float ViewHeight => m_largeZoom * m_textureSize * m_pixelSize;
    private float ViewWidth => ViewHeight * Screen.width / Mathf.Max(1, Screen.height);

    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        return new Vector3(m_mapCenter.x + (mousePos.x / Screen.width - 0.5f) * ViewWidth, 0f,
            m_mapCenter.z + (mousePos.y / Screen.height - 0.5f) * ViewHeight);
    }

    public Vector3 WorldToScreen(Vector3 worldPos)
    {
        return new Vector3(((worldPos.x - m_mapCenter.x) / ViewWidth + 0.5f) * Screen.width,
            ((worldPos.z - m_mapCenter.z) / ViewHeight + 0.5f) * Screen.height, 0f);
    }

    // ---- Pins ----

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        PinData pin = new PinData
        {
            m_pos = pos,
            m_type = type,
            m_name = name ?? "",
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author,
            m_icon = GetSprite(type)
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null || !m_pins.Remove(pin)) return;
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_NamePinData = null;
        m_pinUpdateRequired = true;
    }

    public List<PinData> GetPins() => m_pins;

    private Sprite GetSprite(PinType type)
    {
        if (!m_icons.TryGetValue(type, out Sprite sprite))
        {
            Texture2D tex = new Texture2D(32, 32) { name = "mapicon_" + type.ToString().ToLowerInvariant() };
            sprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            m_icons[type] = sprite;
        }
        return sprite;
    }

    private PinData PinUnder(Vector3 worldPos, float radius)
    {
        PinData best = null;
        float bestDist = radius;
        foreach (PinData pin in m_pins)
        {
            float d = Vector2.Distance(new Vector2(pin.m_pos.x, pin.m_pos.z), new Vector2(worldPos.x, worldPos.z));
            if (d <= bestDist)
            {
                best = pin;
                bestDist = d;
            }
        }
        return best;
    }

    // Each pin gets its UI element: icon, and a name label when named, placed by the projection.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        m_pinUpdateRequired = false;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                GameObject go = new GameObject("pin");
                go.transform.SetParent(m_pinRoot, false);
                pin.m_iconElement = go.AddComponent<Image>();
                pin.m_uiElement = pin.m_iconElement.rectTransform;
                if (pin.m_name.Length > 0)
                {
                    GameObject label = new GameObject("name");
                    label.transform.SetParent(go.transform, false);
                    pin.m_NamePinData = new PinNameData { PinNameText = label.AddComponent<TextMeshProUGUI>() };
                    pin.m_NamePinData.PinNameText.text = pin.m_name;
                }
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(0.5f, 0.5f, 0.5f, 0.8f) : Color.white;
            Vector3 screen = WorldToScreen(pin.m_pos);
            pin.m_uiElement.anchoredPosition = new Vector2(screen.x, screen.y);
        }
    }

    // Zooms the large map with the scroll wheel while it takes input.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (m_mapImageLarge != null) m_mapImageLarge.rectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);
        if (!takeInput) return;
        float scroll = Input.mouseScrollDelta.y;
        if (scroll != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom * (1f - 0.1f * scroll), 0.01f, 1f);
    }

    // ---- Mouse handlers ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftDown()
    {
        m_leftDownTime = Mathf.Max(Time.time, 0.0001f);
        m_dragView = true;
    }

    // A release soon after the press is a click.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftUp()
    {
        if (m_leftDownTime != 0f)
        {
            if (Time.time - m_leftDownTime < m_clickDuration) OnMapLeftClick();
            m_leftDownTime = 0f;
        }
        m_dragView = false;
    }

    // A click on a pin checks or unchecks it; elsewhere it sets a map tag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        Vector3 pos = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData pin = PinUnder(pos, PinInteractRadius);
        if (pin != null)
        {
            pin.m_checked = !pin.m_checked;
            m_pinUpdateRequired = true;
        }
        else
        {
            AddPin(pos, PinType.Icon0, "", true, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDblClick()
    {
        AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon0, "", true, false);
    }

    // Pings the point: a short-lived, unsaved pin.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapMiddleClick()
    {
        AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Ping, "", false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemovePinUnderPointer()
    {
        PinData pin = PinUnder(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null && pin.m_save) RemovePin(pin);
    }

    // ---- Host API ----

    // A click on the large map at a world point (see ClickScreen).
    public bool ClickAt(Vector3 worldPoint, int button = 0, bool doubleClick = false)
    {
        return ClickScreen(WorldToScreen(worldPoint), button, doubleClick);
    }

    // A click at a screen point (pixels, origin bottom left), as the mouse gives it: button 0 is press, release
    // and (double) click, 1 removes the pin under the pointer, 2 pings. The mouse stays there. Only the large
    // map takes clicks; false when it is not open.
    public bool ClickScreen(Vector3 screenPos, int button = 0, bool doubleClick = false)
    {
        if (m_mode != MapMode.Large) return false;
        Input.mousePosition = screenPos;
        if (button == 1) RemovePinUnderPointer();
        else if (button == 2) OnMapMiddleClick();
        else
        {
            OnMapLeftDown();
            OnMapLeftUp();
            if (doubleClick) OnMapDblClick();
        }
        return true;
    }
}
