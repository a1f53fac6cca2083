// Stand-in for the game's SEMan: the status effects a character carries, ticked every frame.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    // A copy of the template is what the character carries; an effect already there has its time reset.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        // itemLevel, skillLevel and variant are ignored in this stub, and the copy is never set up
        // for a character, whereas the game's SEMan passes the level on and sets the new effect up
        // for its owner.
        if (!statusEffect) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        StatusEffect se = Object.Instantiate(statusEffect);
        se.name = statusEffect.name;
        se.m_time = 0f;
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
            if (m_statusEffects[i].NameHash() == nameHash)
            {
                StatusEffect se = m_statusEffects[i];
                m_statusEffects.RemoveAt(i);
                Object.Destroy(se);
                return true;
            }
        return false;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se && se.NameHash() == nameHash) return se;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            if (!se) { m_statusEffects.RemoveAt(i); continue; }
            se.m_time += dt;
            if (se.IsDone())
            {
                m_statusEffects.RemoveAt(i);
                Object.Destroy(se);
            }
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects) if (se) se.ModifySpeed(baseSpeed, ref speed, character, dir);
    }

    public void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        foreach (StatusEffect se in m_statusEffects) if (se) se.ModifyJump(baseJump, ref jump);
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects) if (se) se.ModifyFallDamage(baseDamage, ref damage);
    }
}
