// Stand-in for the game's ZSyncTransform (syncs a moving object's transform over the network); src/ only tells it apart when it strips a copy.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
}
