// Stand-in for the game's Hud: here only whether the piece selection window is open.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    internal bool m_pieceSelection;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelection;
}
