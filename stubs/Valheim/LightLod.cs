// Stand-in for the game's LightLod (a light that fades with distance); src/ only tells it apart when it strips a copy.
using UnityEngine;

public class LightLod : MonoBehaviour
{
}
