// Stand-in for the game's EnvMan (time of day from the session clock and the day length, night
// for the night share of the day centred on midnight, the day number, the current environment,
// the sun light and ambient light following the daylight) and EnvSetup (one environment).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_alwaysDark;
    // how much of the daylight reaches the ground (clouds, fog)
    public float m_lightFactor = 1f;
    public Color m_ambColorDay = new Color(0.45f, 0.45f, 0.5f);
    public Color m_ambColorNight = new Color(0.1f, 0.11f, 0.16f);
    public Color m_sunColorDay = new Color(1f, 0.95f, 0.85f);
    public Color m_sunColorNight = new Color(0.45f, 0.55f, 0.8f);
    public float m_fogDensityDay = 0.002f;
    public float m_fogDensityNight = 0.006f;
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance => s_instance;

    public long m_dayLengthSec = 1800L;
    // share of the day that is night, centred on midnight (0.5: night from 18:00 to 06:00)
    public float m_nightShare = 0.5f;
    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private float m_daylight;

    private void Awake()
    {
        s_instance = this;
        if (m_environments.Count == 0)
        {
            m_environments.Add(Env("Clear", 1f, 0.002f, 0.006f));
            m_environments[0].m_default = true;
            m_environments.Add(Env("Twilight_Clear", 0.8f, 0.003f, 0.008f));
            m_environments.Add(Env("Misty", 0.7f, 0.02f, 0.03f));
            m_environments.Add(Env("Rain", 0.6f, 0.01f, 0.015f, wet: true));
            m_environments.Add(Env("ThunderStorm", 0.4f, 0.015f, 0.02f, wet: true));
            m_environments.Add(Env("DeepForest Mist", 0.6f, 0.015f, 0.02f));
            m_environments.Add(Env("Snow", 0.8f, 0.01f, 0.015f, freezing: true));
            m_environments.Add(Env("SnowStorm", 0.5f, 0.03f, 0.04f, freezing: true));
        }
        m_currentEnv = m_environments.Find(e => e.m_default) ?? m_environments[0];
    }

    private static EnvSetup Env(string name, float light, float fogDay, float fogNight, bool wet = false, bool freezing = false)
    {
        return new EnvSetup
        {
            m_name = name, m_lightFactor = light, m_fogDensityDay = fogDay, m_fogDensityNight = fogNight,
            m_isWet = wet, m_isFreezing = freezing
        };
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        UpdateLight();
    }

    private static double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    public float GetDayFraction()
    {
        double len = Math.Max(1L, m_dayLengthSec);
        double t = Now() % len;
        return (float)(t / len);
    }

    public int GetDay() => GetDay(Now());
    public int GetDay(double time) => (int)(time / Math.Max(1L, m_dayLengthSec));

    public static bool IsNight()
    {
        if (!s_instance) return false;
        float f = s_instance.GetDayFraction();
        float half = Mathf.Clamp01(s_instance.m_nightShare) * 0.5f;
        return f < half || f >= 1f - half;
    }

    // Moves the clock to a time of day (0 midnight, 0.5 noon), on the current day.
    public void SetTimeOfDay(float fraction)
    {
        if (!ZNet.instance) return;
        double len = Math.Max(1L, m_dayLengthSec);
        ZNet.instance.SetNetTime(GetDay() * len + Mathf.Repeat(fraction, 1f) * len);
        UpdateLight();
    }

    // Moves the clock to the given day at the given time of day.
    public void SetDay(int day, float fraction)
    {
        if (!ZNet.instance) return;
        double len = Math.Max(1L, m_dayLengthSec);
        ZNet.instance.SetNetTime(Math.Max(0, day) * len + Mathf.Repeat(fraction, 1f) * len);
        UpdateLight();
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    // A forced environment replaces the current one until the force is cleared with "".
    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        if (m_forceEnv.Length > 0 && GetEnv(m_forceEnv) == null)
            m_environments.Add(new EnvSetup { m_name = m_forceEnv });
    }

    public EnvSetup GetCurrentEnvironment()
    {
        if (m_forceEnv.Length > 0) return GetEnv(m_forceEnv) ?? m_currentEnv;
        return m_currentEnv;
    }

    private void UpdateLight()
    {
        EnvSetup env = GetCurrentEnvironment() ?? new EnvSetup();
        float f = GetDayFraction();
        float elevation = Mathf.Cos(2f * Mathf.PI * (f - 0.5f));
        float horizon = -Mathf.Cos(Mathf.PI * Mathf.Clamp01(m_nightShare));
        m_daylight = env.m_alwaysDark ? 0f : Mathf.Clamp01((elevation - horizon) / 0.3f + 0.5f);
        float light = m_daylight * env.m_lightFactor;
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, light);
        RenderSettings.fog = true;
        RenderSettings.fogDensity = Mathf.Lerp(env.m_fogDensityNight, env.m_fogDensityDay, m_daylight);
        if (m_dirLight)
        {
            m_dirLight.color = Color.Lerp(env.m_sunColorNight, env.m_sunColorDay, m_daylight);
            m_dirLight.intensity = Mathf.Lerp(0.15f, 1.2f, light);
            m_dirLight.transform.rotation = Quaternion.Euler(f * 360f - 90f, 30f, 0f);
        }
    }
}
