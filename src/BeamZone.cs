/*
 * Gives the local player a launch status effect every frame they stand inside an upright cylinder
 * on this object. Update turns the player's position into local space, checks the height between
 * Bottom and the current top, then the horizontal radius, and refreshes the effect from one shared
 * template per Kind. SetBeamHeight moves the top of the cylinder; Shutdown strips the templates
 * from the player and destroys them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// A cylinder above the beam. While the local player stands inside it, the
    /// zone keeps giving them its status effect; after leaving, the effect runs
    /// out with its ttl.
    /// </summary>
    public sealed class BeamZone : MonoBehaviour, IBeamHeight
    {
        public enum Kind { Launch }
        public Kind Effect;
        public Sprite Icon;
        public float Radius = 4f;
        public float BaseHeight = 5f;
        public float Bottom = -0.5f;
        /// <summary>
        /// Stays below zero until SetBeamHeight runs, and Update then uses BaseHeight as the top.
        /// </summary>
        float _height = -1f;

        /// <summary>
        /// Shared by all zones, so every zone hands the same effect instance to the player's SEMan.
        /// </summary>
        static readonly Dictionary<Kind, StatusEffect> Templates = new Dictionary<Kind, StatusEffect>();

        public void SetBeamHeight(float multiplier) { _height = BaseHeight * multiplier; }

        ZNetView _nview;

        void Update()
        {
            if (!_nview) _nview = GetComponent<ZNetView>();
            if (!_nview || !_nview.IsValid()) return;
            var player = Player.m_localPlayer;
            if (!player || player.IsDead()) return;
            // Example: BaseHeight 5 with a multiplier of 2 gives a top of 10 local units.
            float top = _height > 0f ? _height : BaseHeight;
            Vector3 l = transform.InverseTransformPoint(player.transform.position);
            if (l.y < Bottom || l.y > top) return;
            if (l.x * l.x + l.z * l.z > Radius * Radius) return;
            var sem = player.GetSEMan();
            if (sem == null) return;
            // The template is rebuilt when it is missing or when the stored one has been
            // destroyed.
            if (!Templates.TryGetValue(Effect, out StatusEffect se) || !se)
            {
                se = ScriptableObject.CreateInstance<SE_Launch>();
                se.name = "RenrerenLaunch";
                se.m_name = "Launch";
                se.m_tooltip = "Jump much higher. No fall damage while this lasts.";
                se.m_ttl = 6f;
                Templates[Effect] = se;
            }
            se.m_icon = Icon;
            // resetTime is passed every frame, so the 6 s ttl keeps restarting while the player
            // stays inside.
            sem.AddStatusEffect(se, resetTime: true);
        }

        public static void Shutdown()
        {
            foreach (var kv in Templates)
                if (kv.Value)
                {
                    if (Player.m_localPlayer)
                        Player.m_localPlayer.GetSEMan()?.RemoveStatusEffect(kv.Value.name.GetStableHashCode(), true);
                    Object.Destroy(kv.Value);
                }
            Templates.Clear();
        }
    }

    /// <summary>
    /// Multiplies the jump height and cancels fall damage while active.
    /// </summary>
    public sealed class SE_Launch : StatusEffect
    {
        public static float JumpBoost = 2.2f;
        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            jump.y *= JumpBoost;
        }
        public override void ModifyFallDamage(float baseDamage, ref float damage) { damage = 0f; }
    }
}
