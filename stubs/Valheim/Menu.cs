// Stand-in for the game's in-game menu: whether it is open.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    internal bool m_open;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_open;
}
