// Stand-in for the game's EnvSetup: one weather (environment) with its light, fog, wind, particles and sound.
using UnityEngine;

/// <summary>
/// Holds one weather's settings as public fields, most with fixed defaults for the times of day.
/// Clone makes a shallow copy, so the copy shares its m_psystems array, m_envObject and
/// m_ambientLoop with the original.
/// </summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_alwaysDark;

    public Color m_ambColorNight = new Color(0.2f, 0.22f, 0.3f);
    public Color m_ambColorDay = new Color(0.55f, 0.55f, 0.55f);
    public Color m_fogColorNight = new Color(0.1f, 0.11f, 0.15f);
    public Color m_fogColorMorning = new Color(0.7f, 0.6f, 0.5f);
    public Color m_fogColorDay = new Color(0.6f, 0.7f, 0.8f);
    public Color m_fogColorEvening = new Color(0.7f, 0.5f, 0.4f);
    public Color m_fogColorSunNight = new Color(0.15f, 0.15f, 0.2f);
    public Color m_fogColorSunMorning = new Color(0.9f, 0.7f, 0.5f);
    public Color m_fogColorSunDay = new Color(0.9f, 0.9f, 0.8f);
    public Color m_fogColorSunEvening = new Color(0.9f, 0.6f, 0.4f);
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.006f;
    public float m_fogDensityDay = 0.002f;
    public float m_fogDensityEvening = 0.006f;
    public Color m_sunColorNight = new Color(0.3f, 0.35f, 0.5f);
    public Color m_sunColorMorning = new Color(1f, 0.75f, 0.5f);
    public Color m_sunColorDay = new Color(1f, 0.96f, 0.9f);
    public Color m_sunColorEvening = new Color(1f, 0.6f, 0.4f);
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight = 0.3f;
    public float m_cloudOpacityNight = 0.5f;
    public float m_cloudOpacityMorning = 0.5f;
    public float m_cloudOpacityDay = 0.5f;
    public float m_cloudOpacityEvening = 0.5f;
    public float m_auroraIntensityNight;
    public float m_auroraIntensityMorning;
    public float m_auroraIntensityDay;
    public float m_auroraIntensityEvening;
    public float m_aoIntensityNight = 1f;
    public float m_aoIntensityMorning = 1f;
    public float m_aoIntensityDay = 1f;
    public float m_aoIntensityEvening = 1f;
    public string m_musicNight = "";
    public string m_musicMorning = "";
    public string m_musicDay = "";
    public string m_musicEvening = "";

    public float m_windMin = 0.1f;
    public float m_windMax = 0.6f;
    public GameObject[] m_psystems = new GameObject[0];
    public GameObject m_envObject;
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}
