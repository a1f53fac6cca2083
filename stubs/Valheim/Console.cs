// Stand-in for the game's developer console (global Console): whether it is open.
using UnityEngine;

public class Console : MonoBehaviour
{
    public static Console instance;
    internal bool m_open;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_open;
}
