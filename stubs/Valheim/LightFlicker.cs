// Stand-in for the game's LightFlicker (a flickering light); src/ only tells it apart when it strips a copy.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
}
