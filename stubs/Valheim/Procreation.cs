// Stand-in for the game's Procreation: a creature's breeding (nothing breeds in this stand-in's short sessions).
using UnityEngine;

public class Procreation : MonoBehaviour
{
}
