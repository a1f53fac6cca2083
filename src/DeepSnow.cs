using UnityEngine;

namespace AlviLin;

// Deep snow: read the snow depth at the player and add a deep-snow status.
// Apply and refresh while snow is present; the status lapses within a fraction of a second of clear weather.
internal static class DeepSnow
{
    #region Schema

    private static SE_RenrerenDeepSnow _template;

    private static float _next;

    #endregion

    #region Lifecycle

    // Snow depth sampled at the player.
    public static void Tick()
    {
        Player p = Player.m_localPlayer;
        if (!p || p.IsDead() || Time.time < _next) return;
        _next = Time.time + 0.2f;
        float depth = WeatherFx.SnowAt(p.transform.position);
        if (depth <= 0.01f || p.IsSwimming() || p.IsFlying())
        {
            // Let the 0.5s effect expire instead of removing it.
            return;
        }

        float max = Mathf.Max(0.01f, p.m_deepSnowSlowMaxHeight);
        float start = p.m_deepSnowSlowStartHeight;
        float height = depth * max;
        float slow = height <= start ? 0f : Mathf.Clamp01((height - start) / Mathf.Max(0.01f, max - start)) * p.m_deepSnowSlowMax;
        if (slow <= 0.001f) return;
        if (!_template)
        {
            _template = ScriptableObject.CreateInstance<SE_RenrerenDeepSnow>();
            _template.name = "renreren_deepsnow";
            _template.m_name = "Deep snow";
            _template.m_ttl = 0.5f;
        }

        SEMan sem = p.GetSEMan();
        sem.AddStatusEffect(_template, true);
        if (sem.GetStatusEffect(_template.NameHash()) is SE_RenrerenDeepSnow live) live.Slow = slow;
    }

    public static void Shutdown()
    {
        Player p = Player.m_localPlayer;
        if (p && _template) p.GetSEMan().RemoveStatusEffect(_template.NameHash(), true);
        if (_template) UnityEngine.Object.Destroy(_template);
        _template = null;
    }

    #endregion
}

public sealed class SE_RenrerenDeepSnow : StatusEffect
{
    public float Slow;

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed *= 1f - Slow;
    }
}
