using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlviLin;

/// <summary>
/// While this effect is active it sets every fall-damage amount to zero.
/// </summary>
public sealed class SE_Featherfall : StatusEffect
{
    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        damage = 0f;
    }
}

// A column that lifts the local player and holds them hovering near its top, or (SlowFall) lets them
// drift down slowly. Either way fall damage is off for a moment after leaving.
public sealed class GravityWell : MonoBehaviour, IBeamHeight
{
    #region Schema

    public Sprite Icon;
    public bool SlowFall;
    public float Radius = 1.6f;
    public float Height = 12f;
    public float BaseHeight = 12f;
    /// <summary>
    /// Static, so these speeds are shared by every well.
    /// </summary>
    public static float RiseSpeed = 2.5f;
    public static float FallSpeed = 2f;

    private const float FastSpeed = 6f;
    private const float Accel = 10f;
    private const float HoverBelowTop = 1.8f;

    /// <summary>
    /// The private field is set to the player's current height each physics step. If the lookup
    /// fails, the field is null and the writes are skipped.
    /// </summary>
    private static readonly FieldInfo MaxAirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

    private static SE_Featherfall _feather;
    private static SE_Featherfall _slow;
    /// <summary>
    /// Only one well at a time holds the player. The first well entered saves their air control,
    /// and Release puts it back; -1 means nothing is saved.
    /// </summary>
    private static GravityWell _holder;
    private static float _savedAirControl = -1f;
    private ZNetView _nview;

    #endregion

    #region Lifecycle

    public void SetBeamHeight(float multiplier)
    {
        Height = BaseHeight * multiplier;
    }

    private void FixedUpdate()
    {
        if (!_nview) _nview = GetComponent<ZNetView>();
        if (!_nview || !_nview.IsValid())
        {
            // A well whose network view became invalid lets go of the player it holds.
            if (_holder == this) OnDisable();
            return;
        }

        Player p = Player.m_localPlayer;
        if (!p) return;
        Vector3 local = transform.InverseTransformPoint(p.transform.position);
        // The column is a vertical cylinder in the well's own space, from 0.5 m below its base up
        // to Height.
        bool inside = local.x * local.x + local.z * local.z <= Radius * Radius && local.y >= -0.5f && local.y <= Height;
        if (!inside)
        {
            if (_holder == this) Release(p);
            return;
        }

        Rigidbody body = p.GetComponent<Rigidbody>();
        if (!body || body.isKinematic || p.IsDead() || p.IsAttached()) return;

        if (SlowFall)
        {
            bool crouching = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            Vector3 v = body.linearVelocity;
            // Crouching skips the cap, so the player can drop at normal speed.
            if (!crouching && v.y < -FallSpeed)
            {
                // Eases the fall by at most 40 m/s per second. Example: fixedDeltaTime 0.02 and
                // v.y −10 gives −9.2 after one step.
                v.y = Mathf.MoveTowards(v.y, -FallSpeed, 40f * Time.fixedDeltaTime);
                body.linearVelocity = v;
            }
            MaxAirAltitude?.SetValue(p, Mathf.Min(p.transform.position.y + 1f, p.transform.position.y));
            Featherfall(p, true);
            return;
        }

        if (_holder == null)
        {
            _savedAirControl = p.m_airControl;
            _holder = this;
        }
        p.m_airControl = 1f;

        bool up = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
        bool down = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
        float target = up ? FastSpeed : down ? -FastSpeed : RiseSpeed;
        float hover = Height - HoverBelowTop;
        // Example: Height 12 puts hover at 10.2, and easing starts above 8.7. At local.y 9.2 with
        // bob 0, (10.2 − 9.2) × 1.5 = 1.5, inside the −1.5…2.5 clamp.
        if (!up && !down && local.y > hover - 1.5f)
        {
            float bob = Mathf.Sin((float)(CosmosTime.Now % 1000d) * 1.6f) * 0.25f;
            target = Mathf.Clamp((hover + bob - local.y) * 1.5f, -1.5f, RiseSpeed);
        }
        // Holding jump near the top limits the climb to 0.5 m/s, so the player does not shoot out
        // of the column.
        if (up && local.y > Height - 0.6f) target = Mathf.Min(target, 0.5f);

        Vector3 vel = body.linearVelocity;
        float dt = Time.fixedDeltaTime;
        // Gravity.y is negative, so this adds back one step of gravity. With −9.81 and dt 0.02
        // that is +0.196, and target becomes the real net vertical speed.
        vel.y = Mathf.MoveTowards(vel.y, target, Accel * dt) - Physics.gravity.y * dt;
        body.linearVelocity = vel;
        MaxAirAltitude?.SetValue(p, p.transform.position.y);
        Featherfall(p, false);
    }

    private void Featherfall(Player p, bool slow)
    {
        SE_Featherfall se = slow ? _slow : _feather;
        if (!se)
        {
            se = ScriptableObject.CreateInstance<SE_Featherfall>();
            se.name = slow ? "RenrerenSlowfall" : "RenrerenFeatherfall";
            se.m_name = slow ? "Slow fall" : "Weightless";
            se.m_tooltip = slow
                ? "Drifting down in a slowfall well, like wearing a feather cape. No fall damage for a moment after you leave."
                : "Floating in a gravity well. No fall damage for a moment after you leave.";
            // The effect is re-added every physics step while inside, so its 3 s lifetime starts
            // counting only after the player leaves.
            se.m_ttl = 3f;
            if (slow) _slow = se; else _feather = se;
        }
        // Set on every call because the effect is cached statically, while each well has its own
        // Icon.
        se.m_icon = Icon;
        p.GetSEMan()?.AddStatusEffect(se, true);
    }

    private static void Release(Player p)
    {
        if (_savedAirControl >= 0f && p) p.m_airControl = _savedAirControl;
        _holder = null;
        _savedAirControl = -1f;
    }

    private void OnDisable()
    {
        if (_holder == this) Release(Player.m_localPlayer);
    }

    public static void Shutdown()
    {
        Release(Player.m_localPlayer);
        if (_feather) UnityEngine.Object.Destroy(_feather);
        if (_slow) UnityEngine.Object.Destroy(_slow);
        _feather = null;
        _slow = null;
    }

    #endregion
}
