// Stand-in for the game's MessageHud (messages on screen); it keeps what it was asked to show.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    // What was shown, oldest first, for the host to print.
    public readonly List<string> Shown = new List<string>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        Shown.Add((type == MessageType.Center ? "[center] " : "[top left] ") + text + (amount > 1 ? " x" + amount : ""));
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        Shown.Add("[found] " + text);
    }
}
