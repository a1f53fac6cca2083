// Stand-in for the game's ZSFX (a sound effect player); src/ only tells it apart when it strips a copy.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
}
