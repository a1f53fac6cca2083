/*
 * Each late frame, turns Target so its forward axis points from the main camera toward it, keeping
 * world up.
 */
using UnityEngine;

namespace AlviLin;

public sealed class FaceCamera : MonoBehaviour
{
    public Transform Target;

    void LateUpdate()
    {
        var cam = Camera.main;
        if (!Target || !cam) return;
        Vector3 d = cam.transform.position - Target.position;
        if (d.sqrMagnitude <= 0.0001f) return;
        Target.rotation = Quaternion.LookRotation(-d.normalized, Vector3.up);
    }
}
