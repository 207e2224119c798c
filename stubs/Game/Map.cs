// Stand-in for the game's map (Minimap): modes, pins and their UI under the large map, player pins, pointer mapping.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinNameData
    {
        public RectTransform PinNameRectTransform;
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public long m_ownerID;
        public bool m_doubleSize;
        public bool m_checked;
        public bool m_save;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.None;
    public GameObject m_largeRoot;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    public List<PinData> m_pins = new List<PinData>();
    public List<PinData> m_playerPins = new List<PinData>();
    public List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    public bool m_pinUpdateRequired;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public float m_sharedMapDataFade = 1f;
    public float m_removeRadius = 64f;
    // Plumbing: the large map shows m_mapCenter at the screen centre, m_pixelSize metres per pixel.
    public Vector3 m_mapCenter;
    public float m_pixelSize = 4f;
    // The pin waiting for its name while the pin name input is shown.
    public PinData m_namePin;

    /// <summary>
    /// Awake builds the large map, both pin roots and the remove-pin key hint as new objects in
    /// code, where the game's Minimap takes them from its prefab.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_largeRoot = UiNode("large", transform).gameObject;
        m_pinRootLarge = UiNode("pins", m_largeRoot.transform);
        m_pinNameRootLarge = UiNode("pin_names", m_largeRoot.transform);
        foreach (RectTransform root in new[] { m_pinRootLarge, m_pinNameRootLarge })
        {
            root.anchorMin = root.anchorMax = root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(Screen.width, Screen.height);
        }
        RectTransform hints = UiNode("keyboard_hints", UiNode("KeyHints", m_largeRoot.transform), typeof(HorizontalLayoutGroup));
        RectTransform removePin = UiNode("RemovePin", hints, typeof(HorizontalLayoutGroup));
        UiNode("Label", removePin, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "$map_removepin";
        Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        Sprite keySprite = Sprite.Create(texture, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        keySprite.name = "key_base";
        RectTransform key = UiNode("key_bkg", removePin, typeof(Image));
        key.GetComponent<Image>().sprite = keySprite;
        UiNode("Key", key, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "RMB";
        SetMapMode(MapMode.Small);
    }

    private static RectTransform UiNode(string name, Transform parent, params System.Type[] components)
    {
        List<System.Type> types = new List<System.Type> { typeof(RectTransform) };
        types.AddRange(components);
        GameObject go = new GameObject(name, types.ToArray());
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public static bool InTextInput() => IsOpen() && instance.m_namePin != null;

    public void SetMapMode(MapMode mode)
    {
        if (mode == MapMode.Large && m_mode != MapMode.Large && Player.m_localPlayer != null)
            m_mapCenter = Player.m_localPlayer.transform.position;
        if (mode != MapMode.Large) m_namePin = null;
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float dt = Time.deltaTime;
        bool takeInput = (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()
            && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !InTextInput();
        if (takeInput && ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdateMap(player, dt, takeInput);
        UpdatePlayerPins(dt);
        UpdatePins();
    }

    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (m_mode != MapMode.Large)
        {
            m_mapCenter = player.transform.position;
            return;
        }
        if (!takeInput) return;
        if (Input.GetMouseButtonDown(0)) OnMapLeftClick();
        if (ZInput.GetButtonDown("JoyButtonA")) ShowPinNameInput(m_mapCenter);
    }

    public void OnMapLeftClick()
    {
        Vector3 pos = ScreenToWorldPoint(Input.mousePosition);
        PinData closest = null;
        float best = m_removeRadius;
        foreach (PinData pin in m_pins)
        {
            float d = Utils.DistanceXZ(pin.m_pos, pos);
            if (pin.m_save && d < best) { closest = pin; best = d; }
        }
        if (closest != null) RemovePin(closest);
        else ShowPinNameInput(pos);
    }

    public void ShowPinNameInput(Vector3 pos) => m_namePin = AddPin(pos, PinType.Icon0, "", true, false);

    // Plumbing: the player types the new pin's name and presses Enter.
    public void SetPinName(string name)
    {
        if (m_namePin == null) return;
        m_namePin.m_name = name;
        m_namePin = null;
        m_pinUpdateRequired = true;
    }

    /// <summary>
    /// A fixed linear mapping around m_mapCenter, unlike the game's map, which converts through the
    /// map image and its zoom. On a 1920×1080 screen with m_pixelSize 4 and centre (0,0,0), screen
    /// point (1060, 540) gives world (400, 0, 0), and WorldToScreenPoint turns it back.
    /// </summary>
    public Vector3 ScreenToWorldPoint(Vector3 screen) =>
        new Vector3(m_mapCenter.x + (screen.x - Screen.width / 2f) * m_pixelSize, 0f,
            m_mapCenter.z + (screen.y - Screen.height / 2f) * m_pixelSize);

    public Vector3 WorldToScreenPoint(Vector3 world) =>
        new Vector3(Screen.width / 2f + (world.x - m_mapCenter.x) / m_pixelSize,
            Screen.height / 2f + (world.z - m_mapCenter.z) / m_pixelSize, 0f);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameRectTransform != null)
            Destroy(pin.m_NamePinData.PinNameRectTransform.gameObject);
        if (m_namePin == pin) m_namePin = null;
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    // Player pins follow ZNet's list of other players whose position is public.
    public void UpdatePlayerPins(float dt)
    {
        m_tempPlayerInfo.Clear();
        if (ZNet.instance != null)
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                if (info.m_publicPosition && info.m_characterID != ZNet.instance.LocalPlayerCharacterID)
                    m_tempPlayerInfo.Add(info);
        if (m_playerPins.Count != m_tempPlayerInfo.Count)
        {
            foreach (PinData pin in m_playerPins) RemovePin(pin);
            m_playerPins.Clear();
            foreach (ZNet.PlayerInfo info in m_tempPlayerInfo)
                m_playerPins.Add(AddPin(info.m_position, PinType.Player, info.m_name, false, false));
        }
        for (int i = 0; i < m_playerPins.Count; i++)
        {
            PinData pin = m_playerPins[i];
            if (pin.m_name != m_tempPlayerInfo[i].m_name) { pin.m_name = m_tempPlayerInfo[i].m_name; m_pinUpdateRequired = true; }
            if (pin.m_pos != m_tempPlayerInfo[i].m_position) { pin.m_pos = m_tempPlayerInfo[i].m_position; m_pinUpdateRequired = true; }
        }
    }

    // Gives every pin its icon (and name) under the large map and places it at its screen point.
    private void UpdatePins()
    {
        float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                // Every pin's icon goes under m_pinRootLarge in either mode, and its size is fixed
                // when the icon is made; the game's Minimap also keeps a small-map pin root,
                // m_pinRootSmall, which this stub lacks.
                pin.m_uiElement = UiNode("pin", m_pinRootLarge, typeof(Image));
                pin.m_uiElement.anchorMin = pin.m_uiElement.anchorMax = Vector2.zero;
                pin.m_uiElement.sizeDelta = new Vector2(size * (pin.m_doubleSize ? 2f : 1f), size * (pin.m_doubleSize ? 2f : 1f));
                pin.m_iconElement = pin.m_uiElement.GetComponent<Image>();
            }
            if (pin.m_NamePinData == null && !string.IsNullOrEmpty(pin.m_name))
            {
                RectTransform rt = UiNode("pin_name", m_pinNameRootLarge, typeof(TextMeshProUGUI));
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                pin.m_NamePinData = new PinNameData { PinNameRectTransform = rt, PinNameText = rt.GetComponent<TextMeshProUGUI>() };
            }
            Vector3 screen = WorldToScreenPoint(pin.m_pos);
            pin.m_uiElement.anchoredPosition = new Vector2(screen.x, screen.y);
            if (pin.m_NamePinData != null)
            {
                pin.m_NamePinData.PinNameText.text = pin.m_name;
                pin.m_NamePinData.PinNameRectTransform.anchoredPosition = new Vector2(screen.x, screen.y - size);
            }
        }
        m_pinUpdateRequired = false;
    }
}
