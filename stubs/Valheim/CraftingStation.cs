// Stand-in for the game's CraftingStation (a workbench a piece may need nearby).
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
}
