// Stand-in for the game's StatusEffect: a timed effect on a character that can change its speed, jump and fall damage.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;

    [System.NonSerialized] internal float m_time;

    public int NameHash() => name.GetStableHashCode();

    // Done once its time to live has run out (no ttl: lasts until removed).
    internal bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
}
