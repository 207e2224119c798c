// Stand-in for the game's portals (TeleportWorld and its trigger) and the sign text prompt (TextReceiver, TextInput).
using UnityEngine;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public ZNetView m_nview;
    public bool m_allowAllItems;
    public float m_activationRange = 5f;
    public float m_exitDistance = 2f;
    public Transform m_proximityRoot;
    public GameObject m_target_found;
    public Renderer m_model;
    public Color m_colorTargetfound = new Color(1f, 0.6f, 0.1f);
    public Color m_colorUnconnected = Color.black;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

    /// <summary>
    /// This stub asks for the tag without a ward check. In the game, a player without access to the
    /// area gets a no-access message instead of the prompt.
    /// </summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public string GetHoverText()
    {
        string state = HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"  [" + state
            + "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals)) { player.Message(MessageHud.MessageType.Center, "$msg_blocked"); return; }
        if (!player.IsTeleportable(m_allowAllItems)) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        ZDO target = ZDOMan.instance.GetZDO(Zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        Quaternion rotation = target.GetRotation();
        Vector3 pos = target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        if (player.TeleportTo(pos, rotation, true)) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
    }

    public bool HaveTarget() => Zdo != null && !Zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();

    public bool TargetFound()
    {
        if (!HaveTarget()) return false;
        return ZDOMan.instance.GetZDO(Zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;
    }

    public void UpdatePortal()
    {
        if (Zdo == null || m_proximityRoot == null || m_target_found == null) return;
        Player closest = Player.GetClosestPlayer(m_proximityRoot.position, m_activationRange);
        m_target_found.SetActive(closest != null && TargetFound());
    }

    public void Update()
    {
        UpdatePortal();
        if (m_model != null) m_model.material.SetColor("_EmissionColor", HaveTarget() ? m_colorTargetfound : m_colorUnconnected);
    }

    public string GetText() => Zdo != null ? Zdo.GetString(ZDOVars.s_tag, "") : "";

    public void SetText(string text)
    {
        if (Zdo != null) Zdo.Set(ZDOVars.s_tag, text);
    }
}

// The portal's trigger: the local player stepping within m_radius of the portal enters it.
public class TeleportWorldTrigger : MonoBehaviour
{
    public float m_radius = 1.5f;
    private TeleportWorld m_teleportWorld;
    private bool m_inside;

    private void Awake() => m_teleportWorld = GetComponentInParent<TeleportWorld>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool inside = player != null && Vector3.Distance(player.transform.position, transform.position) < m_radius;
        if (inside && !m_inside && m_teleportWorld != null) m_teleportWorld.Teleport(player);
        m_inside = inside;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic;
    public string m_text;
    public int m_charLimit;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sign.GetText();
        m_visible = true;
    }

    // Plumbing: the player types text and presses Enter.
    public void Submit(string text)
    {
        if (!m_visible) return;
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_visible = false;
        m_queuedSign.SetText(text);
        m_queuedSign = null;
    }

    // Plumbing: the player closes the prompt with Escape.
    public void Cancel() { m_visible = false; m_queuedSign = null; }
}
