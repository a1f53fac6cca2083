// Stand-in for the game's Character: a body that walks, jumps and falls with gravity on its Rigidbody,
// takes fall damage, and carries status effects (SEMan).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Integrates its own motion each physics step: FixedUpdate blends the requested direction into
/// velocity, adds any jump and gravity, snaps to ground or to the swimming depth, and writes
/// position and velocity to both transform and Rigidbody. SEMan may alter speed, jump and fall
/// damage. Ground is the higher of the heightmap and a downward raycast, and the highest airborne
/// point sets the fall. A 12-unit fall deals (12 − 4) / 16 × 100 = 50 before effects, and 20 or
/// more deals 100.
/// </summary>
public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public float m_airControl = 0.1f;
    public float m_health = 100f;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected SEMan m_seman;

    // Highest point since the feet last touched the ground: the fall is measured from it.
    float m_maxAirAltitude;
    bool m_groundContact = true;
    bool m_swimming;

    // What the controller (the player's input, or nothing) asks for this frame.
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected bool m_jumpRequest;
    protected Vector3 m_lookDir = Vector3.forward;

    const float FallSafe = 4f;
    const float FallDeadly = 20f;
    const float SwimDepth = 1.4f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan();
        m_maxAirAltitude = transform.position.y;
        m_lookDir = transform.forward;
    }

    protected virtual void OnEnable() { if (!s_characters.Contains(this)) s_characters.Add(this); }
    protected virtual void OnDisable() { s_characters.Remove(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;

    public SEMan GetSEMan() => m_seman;

    public bool IsDead() => m_health <= 0f;
    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    // No debug flying in this world.
    public bool IsFlying() => false;

    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    public Vector3 GetLookDir() => m_lookDir;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = Vector3.ProjectOnPlane(m_lookDir, Vector3.up);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
    }

    // What the creature's mind (BaseAI) asks for.
    internal void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
        if (dir.sqrMagnitude > 1e-4f) SetLookDir(dir);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool quiet = false) { }

    protected virtual void Update()
    {
        if (m_seman != null && !IsDead()) m_seman.Update(Time.deltaTime);
    }

    // Walking, jumping and gravity, integrated on the physics clock.
    protected virtual void FixedUpdate()
    {
        if (!m_body || m_body.isKinematic || (m_nview && !m_nview.IsValid())) return;
        float dt = Time.fixedDeltaTime;
        Vector3 pos = transform.position;
        Vector3 v = m_body.linearVelocity;

        Vector3 dir = IsDead() ? Vector3.zero : Vector3.ProjectOnPlane(m_moveDir, Vector3.up);
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        float baseSpeed = m_run ? m_runSpeed : m_speed;
        float speed = baseSpeed;
        m_seman.ModifySpeed(baseSpeed, ref speed, this, dir);
        Vector3 want = dir * speed;
        // Feet on the ground steer fully (unless something is throwing the body upwards); in the air, by m_airControl.
        float control = (m_groundContact && v.y <= 0.01f) || m_swimming ? 1f : Mathf.Clamp01(m_airControl);
        v.x = Mathf.Lerp(v.x, want.x, control);
        v.z = Mathf.Lerp(v.z, want.z, control);

        if (m_jumpRequest && (m_groundContact || m_swimming) && !IsDead())
        {
            Vector3 baseJump = Vector3.up * m_jumpForce;
            Vector3 jump = baseJump;
            m_seman.ModifyJump(baseJump, ref jump);
            v.y = jump.y;
            v.x += jump.x;
            v.z += jump.z;
            m_groundContact = false;
        }
        m_jumpRequest = false;

        v += Physics.gravity * dt;
        pos += v * dt;

        float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : float.MinValue;
        m_swimming = pos.y < water - SwimDepth;
        if (m_swimming)
        {
            // Afloat: held at the swimming depth.
            pos.y = water - SwimDepth;
            if (v.y < 0f) v.y = 0f;
        }

        bool was = m_groundContact;
        float ground = GroundHeight(pos, was ? 0.4f : 0.05f, -v.y * dt);
        if (ground > float.MinValue && pos.y <= ground + (was && v.y <= 0f ? 0.4f : 0.001f) && v.y <= 0f)
        {
            pos.y = ground;
            v.y = 0f;
            if (!was) Land(pos.y);
            m_groundContact = true;
        }
        else m_groundContact = false;

        if (m_groundContact || m_swimming) m_maxAirAltitude = pos.y;
        else m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);

        transform.position = pos;
        m_body.position = pos;
        m_body.linearVelocity = v;
    }

    static int s_groundMask;

    // The highest ground under the feet: the terrain, and anything solid from a step above down past the feet.
    float GroundHeight(Vector3 pos, float step, float drop)
    {
        if (s_groundMask == 0)
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        float ground = float.MinValue;
        if (Heightmap.GetHeight(pos, out float h)) ground = h;
        float up = 0.5f;
        if (Physics.Raycast(pos + Vector3.up * up, Vector3.down, out RaycastHit hit, up + step + Mathf.Max(0f, drop), s_groundMask)
            && !hit.collider.isTrigger && !hit.collider.transform.IsChildOf(transform))
            ground = Mathf.Max(ground, hit.point.y);
        return ground;
    }

    void Land(float y)
    {
        float fall = m_maxAirAltitude - y;
        if (fall <= FallSafe) return;
        float baseDamage = Mathf.Clamp01((fall - FallSafe) / (FallDeadly - FallSafe)) * 100f;
        float damage = baseDamage;
        m_seman.ModifyFallDamage(baseDamage, ref damage);
        if (damage <= 0f) return;
        m_health = Mathf.Max(0f, m_health - damage);
        Message(MessageHud.MessageType.TopLeft, $"Fall damage {damage:0}");
    }
}
