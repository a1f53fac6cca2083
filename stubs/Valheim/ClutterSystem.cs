// Stand-in for the game's ClutterSystem: it draws no grass, so a reset has nothing to rebuild.
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ResetGrass(Vector3 center, float radius) { }
}
