using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // Keeps the aim collider of a piece at its base size while the piece is scaled up: above
    // scale 1 the collider is shrunk back around the pivot, but never below MinWorld metres
    // on its smallest axis. At or below scale 1 the collider is left at its base size.
    public sealed class AimCore : MonoBehaviour
    {
        public static readonly HashSet<AimCore> All = new HashSet<AimCore>();
        public static bool Enabled = true;

        public Collider Target;
        public Vector3 BaseSize;
        public Vector3 BaseCenter;
        public Vector3 Pivot;

        const float MinWorld = 0.5f;
        float _applied = -1f;
        bool _appliedEnabled;

        void OnEnable()
        {
            var nview = GetComponent<ZNetView>();
            if (nview && nview.IsValid()) All.Add(this);
        }

        void OnDisable()
        {
            All.Remove(this);
        }

        // Forces the next LateUpdate to apply the size again.
        public void Reapply() { _applied = -1f; }

        // Reapplied whenever the scale or the Enabled setting changes.
        void LateUpdate()
        {
            float s = transform.localScale.x;
            if (!Target || (Mathf.Approximately(s, _applied) && _appliedEnabled == Enabled) || s <= 0) return;
            _applied = s;
            _appliedEnabled = Enabled;

            float inv = 1f;
            if (Enabled && s > 1f) inv = 1f / s;
            float smallest = Mathf.Min(BaseSize.x, Mathf.Min(BaseSize.y, BaseSize.z));
            if (inv < 1f && smallest * s * inv < MinWorld && smallest > 0f)
                inv = Mathf.Min(1f, Mathf.Max(inv, MinWorld / (smallest * s)));
            var center = inv < 1f ? Pivot + (BaseCenter - Pivot) * inv : BaseCenter;

            if (Target is BoxCollider box)
            {
                box.size = BaseSize * inv;
                box.center = center;
            }
            else if (Target is SphereCollider sphere)
            {
                sphere.radius = BaseSize.x * inv;
                sphere.center = center;
            }
        }
    }
}
