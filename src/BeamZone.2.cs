using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// A light beam upgrade-zone: while a player stands inside the beam's footprint it imbues a status
    /// effect.
    /// </summary>
    public sealed class BeamZone : MonoBehaviour, IBeamHeight
    {
        public enum Kind { Launch }

        public float Radius = 4f;
        public float BaseHeight = 5f;
        public float Bottom = -0.5f;
        private float _height = -1f;
        private ZNetView _nview;
        private static readonly Dictionary<Kind, StatusEffect> Templates = new Dictionary<Kind, StatusEffect>();

        public Kind Effect;
        public Sprite Icon;

        public void SetBeamHeight(float multiplier) => _height = BaseHeight * multiplier;

        // Polled every frame for the local player only; the status effect replicates from there.
        private void Update()
        {
            if (!_nview) _nview = GetComponent<ZNetView>();
            if (!_nview || !_nview.IsValid()) return;
            Player p = Player.m_localPlayer;
            if (!p || p.IsDead()) return;
            float H = _height > 0f ? _height : BaseHeight;
            Vector3 lp = transform.InverseTransformPoint(p.transform.position);
            if (lp.y < Bottom || lp.y > H || lp.x * lp.x + lp.z * lp.z > Radius * Radius) return;
            SEMan sem = p.GetSEMan();
            if (sem == null) return;
            if (!Templates.TryGetValue(Effect, out StatusEffect se) || !se)
            {
                var sle = ScriptableObject.CreateInstance<SE_Launch>();   // high jump + no fall damage
                sle.name = "RenrerenLaunch"; sle.m_name = "Launch";
                sle.m_tooltip = "Jump much higher. No fall damage while this lasts.";
                sle.m_ttl = 6f;
                se = sle;
                Templates[Effect] = se;
            }
            se.m_icon = Icon;
            sem.AddStatusEffect(se, true, 0, 0f, -1);
        }

        /// <summary>Removes the effects from the local player by stable hash, then destroys the templates.</summary>
        public static void Shutdown()
        {
            foreach (var kv in Templates)
            {
                if (!kv.Value) continue;
                if (Player.m_localPlayer)
                    Player.m_localPlayer.GetSEMan()?.RemoveStatusEffect(kv.Value.name.GetStableHashCode(), true);
                Object.Destroy(kv.Value);
            }
            Templates.Clear();
        }
    }
}
