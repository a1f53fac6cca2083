// Stand-in for the game's Chat window: whether it has the keyboard.
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    internal bool m_focus;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focus;
}
