// Stand-in for the game's screens and camera: Chat, Console, Menu, InventoryGui, StoreGui, GameCamera.
using UnityEngine;
using UnityEngine.UI;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    // Plumbing: whether the chat input has focus, the last pinged point and how many pings were sent.
    public bool m_hasFocus;
    public Vector3 LastPing;
    public int PingCount;

    private void Awake() => instance = this;
    public bool HasFocus() => m_hasFocus;

    public void SendPing(Vector3 position)
    {
        LastPing = position;
        PingCount++;
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public ScrollRect m_recipeEnsureVisible;

    private void Awake()
    {
        instance = this;
        GameObject list = new GameObject("RecipeList", typeof(RectTransform), typeof(ScrollRect));
        list.transform.SetParent(transform, false);
        m_recipeEnsureVisible = list.GetComponent<ScrollRect>();
        m_recipeEnsureVisible.scrollSensitivity = 40f;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// Escape opens the pause menu when no other screen is open, and closes it again.
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) m_visible = false;
        else if (!Minimap.IsOpen() && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Console.IsVisible()
                 && (Chat.instance == null || !Chat.instance.HasFocus())) m_visible = true;
    }
}

// Sits at the local player's eyes, looking the way the player faces, tilted down by the player's m_lookPitch.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.transform.position + Vector3.up * 1.8f;
        transform.rotation = player.transform.rotation * Quaternion.Euler(player.m_lookPitch, 0f, 0f);
    }
}
