// Stand-in for the game's EnvMan: the weathers of the world, which one is current (by biome, or forced),
// the time of day, and the wind.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds one EnvSetup per row of the weather table at Awake, with inactive particle templates
/// under the manager and one shared AudioClip per ambient name. Each frame it picks the forced
/// weather when that name exists, else the one mapped from the local player's biome, else the
/// default, and on a change destroys the running particle copies and instantiates active copies of
/// the new ones. Time of day and day count come from ZNet time when present, else Unity's clock:
/// with 1200-second days, 3000 seconds is day 2 at fraction 0.5. Wind angle turns 0.3 degrees per
/// second and intensity swings between the weather's minimum and maximum about every 126 seconds,
/// each frame closing dt / m_windTransitionDuration of the gap.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public float m_dayLengthSec = 1200f;
    public float m_transitionDuration = 2f;
    public float m_windTransitionDuration = 5f;
    public bool m_debugWind;
    public float m_debugWindAngle;
    public float m_debugWindIntensity = 1f;

    string m_forceEnv = "";
    EnvSetup m_currentEnv;
    GameObject[] m_currentPSystems;
    Vector3 m_windDir = Vector3.forward;
    float m_windIntensity;

    // The weathers this world has: name, wet, cold, freezing, dark, wind min and max, fog by day, what falls,
    // and the ambient sound loop it plays.
    static readonly (string name, bool wet, bool cold, bool freezing, bool dark, float windMin, float windMax, float fog, string fx, string amb)[] Weathers =
    {
        ("Clear", false, false, false, false, 0.1f, 0.5f, 0.002f, null, "meadows"),
        ("Misty", false, false, false, false, 0.1f, 0.3f, 0.02f, "Mist", "mist"),
        ("LightRain", true, false, false, false, 0.2f, 0.6f, 0.006f, "Rain", "rain"),
        ("Rain", true, false, false, false, 0.4f, 0.8f, 0.01f, "Rain", "rain"),
        ("ThunderStorm", true, false, false, false, 0.7f, 1f, 0.015f, "Rain+Lightning", "storm"),
        ("DeepForest Mist", false, false, false, false, 0.1f, 0.4f, 0.015f, "Mist", "forest"),
        ("SwampRain", true, false, false, false, 0.2f, 0.5f, 0.02f, "Rain", "rain"),
        ("Heath clear", false, false, false, false, 0.3f, 0.8f, 0.002f, null, "plains"),
        ("Snow", false, true, false, false, 0.3f, 0.7f, 0.01f, "Snow", "snow"),
        ("SnowStorm", false, true, true, false, 0.8f, 1f, 0.03f, "Snow", "blizzard"),
        ("Twilight_Clear", false, true, false, false, 0.1f, 0.4f, 0.004f, null, "north"),
        ("Twilight_Snow", false, true, true, false, 0.3f, 0.6f, 0.01f, "Snow", "snow"),
        ("Twilight_SnowStorm", false, true, true, false, 0.8f, 1f, 0.03f, "Snow", "blizzard"),
        ("Mistlands_clear", false, false, false, false, 0.1f, 0.3f, 0.03f, "Mist", "mistlands"),
        ("Ashlands_ashrain", false, false, false, false, 0.3f, 0.7f, 0.01f, "Ash", "ash"),
        ("Darklands_dark", false, false, false, true, 0.1f, 0.3f, 0.02f, "Mist", "forest"),
        ("Eikthyr", true, false, false, false, 0.8f, 1f, 0.01f, "Rain+Lightning", "storm"),
        ("Crypt", false, false, false, true, 0f, 0f, 0.03f, "Mist", "crypt"),
        ("Caves", false, true, false, true, 0f, 0f, 0.02f, "Snow", "cave"),
        ("Ghosts", false, false, false, true, 0.1f, 0.2f, 0.02f, "Mist", "crypt"),
        ("Morkhalla", false, true, false, true, 0.2f, 0.5f, 0.02f, "Mist", "north"),
        ("GDKing", false, false, false, true, 0.2f, 0.5f, 0.015f, "Mist", "forest"),
        ("Bonemass", true, false, false, true, 0.2f, 0.4f, 0.03f, "Rain+Mist", "swamp"),
        ("Moder", false, true, true, false, 0.8f, 1f, 0.02f, "Snow", "blizzard"),
        ("GoblinKing", false, false, false, true, 0.5f, 0.9f, 0.01f, "Ash+Meteor", "plains"),
        ("Queen", false, false, false, true, 0.1f, 0.3f, 0.03f, "Mist", "mistlands"),
        ("Fader", false, false, false, true, 0.5f, 1f, 0.02f, "Ash+Lightning", "ash"),
        ("DN_Bossroom", false, true, true, true, 0.2f, 0.6f, 0.02f, "Snow", "north"),
        ("SunkenCrypt", true, false, false, true, 0f, 0f, 0.03f, "Mist", "crypt"),
        ("InfectedMine", false, false, false, true, 0f, 0f, 0.03f, "Mist", "cave"),
    };

    readonly Dictionary<string, AudioClip> m_loops = new Dictionary<string, AudioClip>();

    void Awake()
    {
        instance = this;
        foreach (var w in Weathers)
        {
            var env = new EnvSetup
            {
                m_name = w.name, m_default = w.name == "Clear", m_isWet = w.wet, m_isCold = w.cold, m_isColdAtNight = w.cold,
                m_isFreezing = w.freezing, m_isFreezingAtNight = w.freezing, m_alwaysDark = w.dark,
                m_windMin = w.windMin, m_windMax = w.windMax, m_fogDensityDay = w.fog, m_fogDensityMorning = w.fog * 2f,
                m_fogDensityEvening = w.fog * 2f, m_fogDensityNight = w.fog * 3f,
            };
            if (w.fx != null) env.m_psystems = new[] { Effect(w.name, w.fx) };
            if (!m_loops.TryGetValue(w.amb, out AudioClip loop)) m_loops[w.amb] = loop = new AudioClip { name = "amb_" + w.amb };
            env.m_ambientLoop = loop;
            m_environments.Add(env);
        }
    }

    // The weather's particles: a template kept inactive under the manager.
    GameObject Effect(string env, string fx)
    {
        var go = new GameObject(env + "_fx");
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        foreach (string part in fx.Split('+'))
        {
            var child = new GameObject(part);
            child.transform.SetParent(go.transform, false);
            child.AddComponent<ParticleSystem>();
        }
        return go;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e != null && e.m_name == name);

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    public float GetDayFraction() => (float)(Now() / m_dayLengthSec % 1.0);

    public int GetDay() => (int)(Now() / m_dayLengthSec);

    // The forced weather, else the one of the biome the player stands in.
    EnvSetup Wanted()
    {
        EnvSetup forced = m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : null;
        if (forced != null) return forced;
        Player p = Player.m_localPlayer;
        Heightmap.Biome biome = p && WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p.transform.position) : Heightmap.Biome.Meadows;
        string name = biome switch
        {
            Heightmap.Biome.BlackForest => "DeepForest Mist",
            Heightmap.Biome.Swamp => "SwampRain",
            Heightmap.Biome.Mountain => "Snow",
            Heightmap.Biome.Plains => "Heath clear",
            Heightmap.Biome.Mistlands => "Mistlands_clear",
            Heightmap.Biome.AshLands => "Ashlands_ashrain",
            Heightmap.Biome.DeepNorth => "Twilight_Snow",
            _ => "Clear",
        };
        return GetEnv(name) ?? m_environments.Find(e => e != null && e.m_default);
    }

    void Update()
    {
        EnvSetup want = Wanted();
        if (want != m_currentEnv) SetEnv(want);
        UpdateWind(Time.deltaTime);
    }

    void SetEnv(EnvSetup env)
    {
        if (m_currentPSystems != null)
            foreach (GameObject ps in m_currentPSystems) if (ps) Destroy(ps);
        m_currentEnv = env;
        var list = new List<GameObject>();
        if (env != null && env.m_psystems != null)
            foreach (GameObject ps in env.m_psystems)
            {
                if (!ps) continue;
                GameObject copy = Instantiate(ps, transform);
                copy.SetActive(true);
                list.Add(copy);
            }
        m_currentPSystems = list.ToArray();
    }

    void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject ps in psystems) if (ps) ps.SetActive(enabled);
    }

    // The wind turns slowly and gusts within the weather's range; a debug wind holds it.
    void UpdateWind(float dt)
    {
        float t = (float)Now();
        float angle, intensity;
        if (m_debugWind)
        {
            angle = m_debugWindAngle;
            intensity = m_debugWindIntensity;
        }
        else
        {
            angle = t * 0.3f % 360f;
            float gust = 0.5f + 0.5f * Mathf.Sin(t * 0.05f);
            intensity = m_currentEnv != null ? Mathf.Lerp(m_currentEnv.m_windMin, m_currentEnv.m_windMax, gust) : 0.3f;
        }
        Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        float k = m_windTransitionDuration > 0f ? Mathf.Clamp01(dt / m_windTransitionDuration) : 1f;
        Vector3 w = Vector3.Lerp(m_windDir, dir, k);
        if (w.sqrMagnitude > 1e-6f) m_windDir = w.normalized;
        m_windIntensity = Mathf.Lerp(m_windIntensity, intensity, k);
    }

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() => m_debugWind = false;

    public Vector3 GetWindDir() => m_windDir;

    public float GetWindIntensity() => m_windIntensity;

}
