// Stand-in for the game's input layer (ZInput): named buttons read from keys once per frame.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public class ButtonDef
    {
        public KeyCode m_key;
        public bool Pressed { get; private set; }
        public bool Held { get; private set; }

        public ButtonDef(KeyCode key) => m_key = key;

        public void Update()
        {
            Held = m_key != KeyCode.None && Input.GetKey(m_key);
            Pressed = m_key != KeyCode.None && Input.GetKeyDown(m_key);
        }

        public void ResetState() => Pressed = false;
    }

    public static ZInput instance;
    private Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private bool m_mouseActive = true;
    private Vector3 m_lastMouse;

    public ZInput()
    {
        // Only these ten buttons exist here, each fixed to one key, unlike the game's ZInput with
        // its many rebindable bindings; any other name makes GetButton and GetButtonDown return
        // false in this stub.
        foreach (var (name, key) in new[] {
            ("Use", KeyCode.E), ("Map", KeyCode.M), ("Hide", KeyCode.H), ("AltPlace", KeyCode.LeftShift),
            ("Forward", KeyCode.W), ("Backward", KeyCode.S), ("Left", KeyCode.A), ("Right", KeyCode.D),
            ("JoyButtonA", KeyCode.JoystickButton0), ("JoyButtonB", KeyCode.JoystickButton1) })
            m_buttons[name] = new ButtonDef(key);
    }

    public void Update(float dt)
    {
        foreach (ButtonDef button in m_buttons.Values) button.Update();
        if (m_buttons["JoyButtonA"].Pressed || m_buttons["JoyButtonB"].Pressed) m_mouseActive = false;
        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.mousePosition != m_lastMouse) m_mouseActive = true;
        m_lastMouse = Input.mousePosition;
    }

    public static bool GetButtonDown(string name) =>
        instance != null && instance.m_buttons.TryGetValue(name, out ButtonDef b) && b.Pressed;

    public static bool GetButton(string name) =>
        instance != null && instance.m_buttons.TryGetValue(name, out ButtonDef b) && b.Held;

    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool IsMouseActive() => instance == null || instance.m_mouseActive;
    public static Vector2 pointerPosition => new Vector2(Input.mousePosition.x, Input.mousePosition.y);
}

// Runs ZInput.Update once per frame; made first so the buttons are fresh for everyone else.
public class ZInputUpdater : MonoBehaviour
{
    private void Update() => ZInput.instance?.Update(Time.deltaTime);
}
