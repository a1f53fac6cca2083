// Stand-in for the game's ZInput: named buttons read from the engine's keyboard and mouse state.
using System.Collections.Generic;
using UnityEngine;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Jotunn")]

public static class ZInput
{
    // While a mod's window holds the input (Jotunn's GUIManager.BlockInput), the game's buttons read as up, to
    // the end of the frame in which it lets go (the key that closed the window was the window's).
    static bool s_blocked;
    static int s_releasedAt = -1;
    internal static void Block(bool block) { if (s_blocked && !block) s_releasedAt = Time.frameCount; s_blocked = block; }
    static bool Held => s_blocked || s_releasedAt == Time.frameCount;

    // A button is a key, or a mouse button when Mouse >= 0. Joy* buttons have no binding: no pad here.
    struct Binding { public KeyCode Key; public int Mouse; }

    static readonly Dictionary<string, Binding> Buttons = new Dictionary<string, Binding>
    {
        { "Use", new Binding { Key = KeyCode.E, Mouse = -1 } },
        { "AltPlace", new Binding { Key = KeyCode.LeftShift, Mouse = -1 } },
        { "Run", new Binding { Key = KeyCode.LeftShift, Mouse = -1 } },
        { "Crouch", new Binding { Key = KeyCode.LeftControl, Mouse = -1 } },
        { "Jump", new Binding { Key = KeyCode.Space, Mouse = -1 } },
        { "Forward", new Binding { Key = KeyCode.W, Mouse = -1 } },
        { "Backward", new Binding { Key = KeyCode.S, Mouse = -1 } },
        { "Left", new Binding { Key = KeyCode.A, Mouse = -1 } },
        { "Right", new Binding { Key = KeyCode.D, Mouse = -1 } },
        { "Attack", new Binding { Key = KeyCode.None, Mouse = 0 } },
        { "BuildMenu", new Binding { Key = KeyCode.None, Mouse = 1 } },
        { "Remove", new Binding { Key = KeyCode.None, Mouse = 2 } },
    };

    public static bool GetButton(string name) => !Held &&
        Buttons.TryGetValue(name, out var b) && (b.Mouse >= 0 ? Input.GetMouseButton(b.Mouse) : Input.GetKey(b.Key));

    public static bool GetButtonDown(string name) => !Held &&
        Buttons.TryGetValue(name, out var b) && (b.Mouse >= 0 ? Input.GetMouseButtonDown(b.Mouse) : Input.GetKeyDown(b.Key));

    // The key's name as shown in hover texts ($KEY_Use).
    internal static string KeyName(string name) =>
        !Buttons.TryGetValue(name, out var b) ? name : b.Mouse >= 0 ? "Mouse " + (b.Mouse + 1) : b.Key.ToString();

    // The engine stand-in's Input carries keys and buttons only; the wheel and the mouse motion of the
    // next frame are set here by the host (stand-in only) and read during that frame.
    static float s_scroll;
    static Vector2 s_mouseDelta;
    static int s_mouseFrame = -1;

    public static void SetMouseForNextFrame(Vector2 delta, float scroll)
    {
        s_mouseDelta = delta;
        s_scroll = scroll;
        s_mouseFrame = Time.frameCount + 1;
    }

    public static float GetMouseScrollWheel() => Time.frameCount == s_mouseFrame ? s_scroll : 0f;

    public static Vector2 GetMouseDelta() => Time.frameCount == s_mouseFrame ? s_mouseDelta : Vector2.zero;
}
