// Stand-in for the game's environment manager: the day cycle, the environments per biome, the weighted roll per period and biome sector, and the sun, fog and ambient light at the reference position.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_sunAngle = 60f;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorNight = new Color(0.4f, 0.4f, 0.6f, 1f);
    public Color m_sunColorMorning = new Color(1f, 0.7f, 0.5f, 1f);
    public Color m_sunColorEvening = new Color(1f, 0.6f, 0.4f, 1f);
    public Color m_fogColorDay = new Color(0.7f, 0.8f, 0.9f, 1f);
    public Color m_fogColorNight = new Color(0.1f, 0.1f, 0.2f, 1f);
    public Color m_fogColorMorning = new Color(0.8f, 0.7f, 0.6f, 1f);
    public Color m_fogColorEvening = new Color(0.8f, 0.6f, 0.5f, 1f);
    public Color m_fogColorSunDay = Color.white;
    public Color m_fogColorSunNight = new Color(0.2f, 0.2f, 0.3f, 1f);
    public Color m_fogColorSunMorning = new Color(1f, 0.8f, 0.6f, 1f);
    public Color m_fogColorSunEvening = new Color(1f, 0.7f, 0.5f, 1f);
    public float m_fogDensityDay = 0.001f;
    public float m_fogDensityNight = 0.004f;
    public float m_fogDensityMorning = 0.002f;
    public float m_fogDensityEvening = 0.002f;
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color m_ambColorNight = new Color(0.15f, 0.15f, 0.25f, 1f);
    public float m_rainCloudAlpha;
    public GameObject m_envObject;
    public GameObject[] m_psystems;
}

// An environment in a biome's list, with its weight in the roll; an override entry wins in the ash lands or the deep north.
public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

// Keeps a weather object over the player (at its own height when m_lockYPos).
public class FollowPlayer : MonoBehaviour
{
    public bool m_lockYPos;

    private void LateUpdate()
    {
        if (ZNet.instance == null) return;
        Vector3 p = ZNet.instance.GetReferencePosition();
        transform.position = m_lockYPos ? new Vector3(p.x, transform.position.y, p.z) : p;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Light m_dirLight;
    public MeshRenderer m_clouds;
    public MeshRenderer m_rainClouds;
    public MeshRenderer m_rainCloudsDownside;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 20L;
    public float m_smoothDayFraction;
    public float m_sunHorizonTransitionH = 0.08f;
    public float m_sunHorizonTransitionL = 0.02f;
    public float m_oceanLevelEnvCheckAshlandsDeepnorth = 20f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    private EnvSetup m_currentEnv;
    private GameObject m_weatherHolder;

    private void Awake()
    {
        instance = this;
        GameObject sun = new GameObject("Sun");
        sun.transform.SetParent(transform);
        m_dirLight = sun.AddComponent<Light>();
        m_dirLight.type = LightType.Directional;
        m_clouds = NewSky("Clouds");
        m_rainClouds = NewSky("RainClouds");
        m_rainCloudsDownside = NewSky("RainCloudsDownside");
        m_weatherHolder = new GameObject("_Weather");
        m_weatherHolder.SetActive(false);
        m_weatherHolder.transform.SetParent(transform);
        GameObject rain = new GameObject("RainFall");
        rain.transform.SetParent(m_weatherHolder.transform);

        // Environments and biome weights are fixed in code here, with EnvSetup's defaults for
        // every value not set; the game's environment manager takes them from its configured lists
        // instead.
        EnvSetup clear = Env("Clear", false, 0f);
        EnvSetup rainy = Env("Rain", true, 1f);
        rainy.m_psystems = new[] { rain };
        rainy.m_fogDensityDay = 0.006f;
        EnvSetup misty = Env("Misty", false, 0.3f);
        misty.m_fogDensityDay = 0.01f;
        EnvSetup snow = Env("Snow", false, 0.5f);
        snow.m_ambColorDay = new Color(0.7f, 0.7f, 0.8f, 1f);
        EnvSetup ash = Env("AshRain", true, 0.6f);
        ash.m_fogColorDay = new Color(0.5f, 0.25f, 0.15f, 1f);
        ash.m_sunAngle = 40f;
        EnvSetup ashSea = Env("AshSea", true, 0.8f);
        EnvSetup iceSea = Env("IceSea", false, 0.5f);
        Biome(Heightmap.Biome.Meadows, (clear, 5f), (rainy, 1f), (misty, 1f));
        Biome(Heightmap.Biome.BlackForest, (clear, 2f), (misty, 2f), (rainy, 1f));
        Biome(Heightmap.Biome.Swamp, (rainy, 3f), (misty, 1f));
        Biome(Heightmap.Biome.Mountain, (snow, 3f), (clear, 1f));
        Biome(Heightmap.Biome.Plains, (clear, 4f), (misty, 1f));
        Biome(Heightmap.Biome.Mistlands, (misty, 3f), (rainy, 1f));
        Biome(Heightmap.Biome.AshLands, (ash, 3f), (clear, 1f));
        Biome(Heightmap.Biome.DeepNorth, (snow, 3f), (misty, 1f));
        Biome(Heightmap.Biome.Ocean, (clear, 3f), (rainy, 1f), (ashSea, 0f), (iceSea, 0f));
        m_biomes[m_biomes.Count - 1].m_environments[2].m_ashlandsOverride = true;
        m_biomes[m_biomes.Count - 1].m_environments[3].m_deepnorthOverride = true;
    }

    private MeshRenderer NewSky(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform);
        go.transform.position = new Vector3(0f, 400f, 0f);
        go.AddComponent<FollowPlayer>().m_lockYPos = true;
        return go.AddComponent<MeshRenderer>();
    }

    private EnvSetup Env(string name, bool wet, float rainCloudAlpha)
    {
        EnvSetup env = new EnvSetup { m_name = name, m_isWet = wet, m_rainCloudAlpha = rainCloudAlpha };
        m_environments.Add(env);
        return env;
    }

    private void Biome(Heightmap.Biome biome, params (EnvSetup env, float weight)[] entries)
    {
        BiomeEnvSetup setup = new BiomeEnvSetup { m_biome = biome };
        foreach (var (env, weight) in entries)
            setup.m_environments.Add(new EnvEntry { m_environment = env.m_name, m_env = env, m_weight = weight });
        m_biomes.Add(setup);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (ZNet.instance == null) return;
        double t = ZNet.instance.GetTimeSeconds();
        m_smoothDayFraction = (float)(t % m_dayLengthSec / m_dayLengthSec);
        Vector3 p = ZNet.instance.GetReferencePosition();
        if (WorldGenerator.instance == null) return;
        EnvSetup env = RollEnvironment(WorldGenerator.instance.GetBiomeSector(p, true), (long)t / Math.Max(1L, m_environmentDuration),
            WorldGenerator.IsAshlands(p.x, p.z), WorldGenerator.IsDeepnorth(p.x, p.z));
        if (env != null) m_currentEnv = env;
        if (m_currentEnv == null) return;
        // Only the night and day values are blended, by a factor that is 1 at midday and 0 from a
        // quarter day either side (fraction 0.75 gives 1 - 0.25/0.25 = 0, full night). The morning
        // and evening colours, fog sun colours, sun angle, rain cloud alpha, env object and
        // particle systems are never applied, and a newly rolled environment takes effect at once.
        // The game's manager uses these values and fades from one environment to the next.
        float day = Mathf.Clamp01(1f - Mathf.Abs(m_smoothDayFraction - 0.5f) / 0.25f);
        m_dirLight.intensity = Mathf.Lerp(m_currentEnv.m_lightIntensityNight, m_currentEnv.m_lightIntensityDay, day);
        m_dirLight.color = Color.Lerp(m_currentEnv.m_sunColorNight, m_currentEnv.m_sunColorDay, day);
        RenderSettings.fogColor = Color.Lerp(m_currentEnv.m_fogColorNight, m_currentEnv.m_fogColorDay, day);
        RenderSettings.fogDensity = Mathf.Lerp(m_currentEnv.m_fogDensityNight, m_currentEnv.m_fogDensityDay, day);
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = Color.Lerp(m_currentEnv.m_ambColorNight, m_currentEnv.m_ambColorDay, day);
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        if (sector == null) return null;
        BiomeEnvSetup setup = m_biomes.Find(b => b.m_biome == sector.m_biome);
        return setup?.m_environments;
    }

    // A weighted pick with UnityEngine.Random.
    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry e in environments) total += e.m_weight;
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (EnvEntry e in environments)
        {
            if (e.m_weight <= 0f) continue;
            roll -= e.m_weight;
            if (roll <= 0f) return e.m_env;
        }
        return environments.Count > 0 ? environments[environments.Count - 1].m_env : null;
    }

    // The period's roll for a sector, seeded with the period, then the overrides.
    private EnvSetup RollEnvironment(BiomeSector sector, long period, bool ashlands, bool deepnorth)
    {
        List<EnvEntry> envs = GetAvailableEnvironments(sector);
        if (envs == null || envs.Count == 0) return null;
        UnityEngine.Random.State saved = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        EnvSetup pick = SelectWeightedEnvironment(envs);
        UnityEngine.Random.state = saved;
        foreach (EnvEntry entry in envs)
        {
            if ((entry.m_ashlandsOverride && ashlands) || (entry.m_deepnorthOverride && deepnorth)) pick = entry.m_env;
        }
        return pick;
    }
}
