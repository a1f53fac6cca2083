/*
 * Stores the range of every child light once at Start and multiplies it by the x scale. Every half
 * second, clients that do not own the object first copy the synced scale, position and rotation
 * from the ZDO, so their light ranges follow the owner's resizing.
 */
using UnityEngine;

namespace AlviLin
{
    // Scales the range of the child lights with the object's scale.
    public sealed class CosmosLightScaler : MonoBehaviour
    {
        Light[] _lights;
        float[] _baseRange;
        float _applied = -1f, _next;
        ZNetView _nview;

        void Start()
        {
            // The true argument includes lights on inactive children, so their ranges are scaled
            // as well once they are switched on.
            _lights = GetComponentsInChildren<Light>(true);
            _baseRange = new float[_lights.Length];
            for (int i = 0; i < _lights.Length; i++) _baseRange[i] = _lights[i].range;
            Apply();
        }

        // Twice a second, non-owners follow the synced scale, position and rotation.
        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            FollowZdo();
            Apply();
        }

        void FollowZdo()
        {
            if (!_nview) _nview = GetComponent<ZNetView>();
            if (!_nview || !_nview.IsValid() || _nview.IsOwner()) return;
            var zdo = _nview.GetZDO();
            var s = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            // A zero vector is the default returned when no scale is stored, so in that case the
            // local scale is left unchanged.
            if (s != Vector3.zero && s != transform.localScale) transform.localScale = s;
            var p = zdo.GetPosition();
            // A squared distance of 0.0001 is a 1 cm threshold, so tiny differences do not trigger
            // a position write.
            if ((p - transform.position).sqrMagnitude > 0.0001f) transform.position = p;
            var r = zdo.GetRotation();
            if (Quaternion.Angle(r, transform.rotation) > 0.1f) transform.rotation = r;
        }

        void Apply()
        {
            float s = transform.localScale.x;
            // _applied starts at -1, so the first call always applies; e.g. a base range of 10 at
            // scale 2 becomes 20.
            if (_lights == null || Mathf.Approximately(s, _applied)) return;
            _applied = s;
            for (int i = 0; i < _lights.Length; i++)
                if (_lights[i]) _lights[i].range = _baseRange[i] * s;
        }
    }
}
