// Stand-in for the game's characters: Character, Humanoid, Player, PlayerController, HitData, MessageHud.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Self }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public float m_maxHealth = 100f;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;

    // Plumbing: a hit landing on this character.
    public void Damage(HitData hit) => ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || mod == HitData.DamageModifier.Immune || mod == HitData.DamageModifier.Ignore) return;
        m_health = Mathf.Max(0f, m_health - hit.GetTotalDamage());
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    public static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    // Plumbing: what the player points at, the last message shown, debug key presses, restricted items, look pitch.
    public string LastMessage;
    public int DebugKeyCount;
    public bool CarriesRestrictedItems;
    public float m_lookPitch;
    private GameObject m_hovering;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public long GetPlayerID()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong(ZDOVars.s_playerID) : 0L;
    }

    public bool TakeInput() =>
        (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !Menu.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() && !IsTeleporting();

    // A teleport takes the rest of its frame, without input.
    private int m_teleportFrame = -1;
    public bool IsTeleporting() => m_teleportFrame == Time.frameCount;

    public void Update()
    {
        if (this != m_localPlayer) return;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.SetPosition(transform.position);
        if (!TakeInput()) return;
        if (ZInput.GetButtonDown("Use") && m_hovering != null)
            Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        if (m_debugMode && ZInput.GetKeyDown(KeyCode.H)) DebugKeyCount++;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        TeleportWorld portal = go.GetComponentInParent<TeleportWorld>();
        return portal != null && portal.Interact(this, hold, alt);
    }

    public GameObject GetHoverObject() => m_hovering;
    public void SetHover(GameObject go) => m_hovering = go;

    /// <summary>
    /// This stub only stores the text in LastMessage. In the game, a message for the local player
    /// is shown on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => LastMessage = msg;

    public bool IsTeleportable(bool allowAllItems) => allowAllItems || !CarriesRestrictedItems;

    /// <summary>
    /// This stub moves the player and its ZDO at once and always returns true. In the game,
    /// TeleportTo only starts a teleport that finishes after a delay, and it returns false while
    /// one is already running.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        m_teleportFrame = Time.frameCount;
        transform.position = pos;
        transform.rotation = rot;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) { zdo.SetPosition(pos); zdo.SetRotation(rot); }
        return true;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }
}

// Moves its player with W/A/S/D while TakeInput allows.
public class PlayerController : MonoBehaviour
{
    public float m_speed = 5f;
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    public bool TakeInput() =>
        m_character == Player.m_localPlayer && (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible()
        && !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput();

    private void Update()
    {
        if (m_character == null || !TakeInput()) return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += Vector3.forward;
        if (ZInput.GetButton("Backward")) move -= Vector3.forward;
        if (ZInput.GetButton("Right")) move += Vector3.right;
        if (ZInput.GetButton("Left")) move -= Vector3.right;
        if (move != Vector3.zero) transform.position += transform.rotation * move * (m_speed * Time.deltaTime);
    }
}
