// Stand-in for the game's Demister: marks where the mist is cleared, over a radius.
using UnityEngine;

public class Demister : MonoBehaviour
{
    public float m_radius = 6f;
}
