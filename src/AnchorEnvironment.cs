/*
 * Stages a destination's sky for one bound camera and then hands the player's sky back. Attach
 * resolves the destination environment, subscribes once to Camera.onPreRender and onPostRender,
 * and builds a kit of cloned cloud and weather objects. Bind chooses the camera, and Tick keeps
 * re-resolving the environment and growing grass at the anchor. For the bound camera, OnPreRender
 * snapshots the globals, applies the anchor's environment, and OnPostRender writes the snapshot
 * back. All state is static: the resolved env is cached per (period, sector), and Bind has effect
 * only after a successful Attach.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvnoBex
{
    // The destination's sky for the portal shot. AnchorEnvironment stages the destination's own
    // environment for the bound camera's frames and restores the player's after: sun, ambient, fog,
    // skybox sun, and the clouds and weather objects the destination is showing. Cosmetic and
    // frame-scoped.
    //
    // The restore is the load-bearing safety: every global a swap sets is snapshotted first and
    // written back once the bound camera has rendered.
    //
    // The environment is resolved per shot, from the anchor's position: an env period is a
    // deterministic roll over (time / environmentDuration, biome sector), with the Ashlands and
    // Deepnorth overrides applied over the weighted pick.
    public static class AnchorEnvironment
    {
        /// <summary>
        /// Save, Apply and Restore share these IDs, so each global Apply writes has a matching
        /// snapshot; Rain goes only into the cloned clouds' property block and is never saved.
        /// </summary>
        private static readonly int SkyboxSunDir = Shader.PropertyToID("_SkyboxSunDir");
        private static readonly int SunDir = Shader.PropertyToID("_SunDir");
        private static readonly int SunFogColor = Shader.PropertyToID("_SunFogColor");
        private static readonly int SunColor = Shader.PropertyToID("_SunColor");
        private static readonly int AmbientColor = Shader.PropertyToID("_AmbientColor");
        private static readonly int Wet = Shader.PropertyToID("_Wet");
        private static readonly int Rain = Shader.PropertyToID("_Rain");
        private static readonly int NetRefPos = Shader.PropertyToID("_NetRefPos");

        /// <summary>
        /// _cam is the only camera whose renders get the swap; every other camera draws the
        /// player's own sky.
        /// </summary>
        private static bool _active;
        private static Vector3 _pos;
        private static Camera _cam;

        /// <summary>
        /// _kit parents every clone, so destroying it removes clouds and weather together; _mpb is
        /// reused across rebuilds.
        /// </summary>
        private static GameObject _kit;
        private static Renderer _cloudsRenderer;
        private static MaterialPropertyBlock _mpb;
        /// <summary>
        /// _hooked stops a double subscription and lets Detach unsubscribe only what was
        /// subscribed.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Failure latches: once set, that stage is skipped until the next Attach resets it.
        /// </summary>
        private static bool _grassFailed;
        private static bool _envFailed;
        private static bool _announced;

        private static EnvSetup _env;
        private static BiomeSector _envSector;
        /// <summary>
        /// long.MinValue never equals a real period, so the first resolve after an Attach always
        /// rolls fresh.
        /// </summary>
        private static long _envPeriod = long.MinValue;

        /// <summary>
        /// _saved is true only between Save and Restore, so Restore writes back values captured in
        /// the same frame and is a no-op otherwise.
        /// </summary>
        private static bool _saved;
        private static Quaternion _sLightRot;
        private static Vector3 _sLightPos;
        private static float _sLightIntensity;
        private static Color _sLightColor;
        private static Color _sFogColor;
        private static float _sFogDensity;
        private static AmbientMode _sAmbientMode;
        private static Color _sAmbientLight;
        private static Vector4 _sSkyboxSunDir;
        private static Vector4 _sSunDir;
        private static Vector4 _sSunFogColor;
        private static Vector4 _sSunColor;
        private static Vector4 _sAmbientColor;
        private static Vector4 _sNetRefPos;
        private static float _sWet;

        public static bool IsActive { get { return _active; } }

        public static void Attach(Vector3 anchorPos)
        {
            try
            {
                // These returns come before Detach, so an earlier attachment stays as it was.
                if (!Configuration.anchoredEnvironment.Value) return;
                if (EnvMan.instance == null) return;

                // Detach restores any pending snapshot and destroys the old kit before the new
                // anchor is set up.
                Detach();
                _pos = anchorPos;
                _active = true;

                _grassFailed = false;
                _envFailed = false;
                _announced = false;
                _envPeriod = long.MinValue;
                _envSector = null;

                // This can yield null while the destination's heightmap is not loaded yet; Tick
                // and OnPreRender retry every call.
                _env = ResolveEnv(anchorPos);

                if (!_hooked)
                {
                    Camera.onPreRender += OnPreRender;
                    Camera.onPostRender += OnPostRender;
                    _hooked = true;
                }

                // The kit is built after _env is set, so its first RebuildWeather can already
                // place weather; with a null env the weather waits for a later fresh pick.
                BuildKit(anchorPos);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: anchoring the environment failed (non-fatal, the shot keeps the player's own sky). Reason: " + e);
                // Detach undoes whatever part of the hooks or kit was set up before the exception.
                Detach();
            }
        }

        public static void Bind(Camera cam)
        {
            // A Bind before Attach, or after a failed Attach, is dropped.
            if (!_active) return;
            _cam = cam;
        }

        public static void Detach()
        {
            try
            {
                // Restoring before unhooking covers a pre-render whose post-render never came.
                if (_saved) Restore();
                if (_hooked)
                {
                    Camera.onPreRender -= OnPreRender;
                    Camera.onPostRender -= OnPostRender;
                    _hooked = false;
                }
                if (_kit != null) { UnityEngine.Object.Destroy(_kit); _kit = null; }
                _cloudsRenderer = null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: tearing down the anchored environment failed (non-fatal). Reason: " + e);
            }
            // These resets sit outside the try, so a failed teardown still leaves the class
            // inactive.
            _active = false;
            _cam = null;
            _env = null;
        }

        public static void Tick()
        {
            if (!_active) return;
            ResolveDuringSettle();
            PokeGrass();
        }

        private static void ResolveDuringSettle()
        {
            if (_envFailed) return;
            try
            {
                EnvSetup now = ResolveEnv(_pos);
                // A null result keeps the env resolved earlier.
                if (now != null) _env = now;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: resolving the destination's environment failed (non-fatal, the shot keeps the player's own sky). Reason: " + e);
                _envFailed = true;
            }
        }

        private static void PokeGrass()
        {
            if (_grassFailed) return;
            try
            {
                ClutterSystem cs = ClutterSystem.instance;
                if (cs == null || cs.m_quality == ClutterSystem.Quality.Disabled) return;
                // While a heightmap rebuild is queued within the clutter distance of the anchor,
                // the call returns and the next Tick tries again.
                if (Heightmap.HaveQueuedRebuild(_pos, cs.m_distance)) return;
                cs.GeneratePatches(false, _pos);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: growing grass at the anchor failed (non-fatal, the shot is simply bald). Reason: " + e);
                _grassFailed = true;
            }
        }

        private static void OnPreRender(Camera cam)
        {
            // Only the bound camera is swapped, and not at all once resolving or swapping has
            // failed.
            if (!_active || _envFailed || cam == null || cam != _cam) return;
            try
            {
                EnvMan em = EnvMan.instance;
                if (em == null || em.m_dirLight == null) return;

                EnvSetup frameEnv = ResolveEnv(_pos);
                if (frameEnv != null) _env = frameEnv;
                if (_env == null) return;

                // Save must come before Apply so every global Apply overwrites is captured first.
                Save(em);
                Apply(em, _env, cam.transform.position);

                if (!_announced)
                {
                    _announced = true;
                    Plugin.Log.LogInfo("EvnoBex: anchored sky applied at (" + _pos.x.ToString("0") + "," + _pos.z.ToString("0") +
                        "): env '" + _env.m_name + "', biome " + _envSector + ", weather objects " + (_kit != null ? _kit.transform.childCount : 0) + ".");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: swapping the anchored sky failed (non-fatal). Reason: " + e);
                // A half-applied swap is written back so it doesn't carry into later frames; an
                // error from that restore is swallowed.
                try { if (_saved) Restore(); } catch { }
                _envFailed = true;
            }
        }

        private static void OnPostRender(Camera cam)
        {
            // This does not check _active: any snapshot left for the bound camera is written back.
            if (cam == null || cam != _cam) return;
            try { if (_saved) Restore(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: restoring the player's sky failed. Reason: " + e);
            }
        }

        private static void Save(EnvMan em)
        {
            // The snapshot mirrors Apply's writes: light rotation, position, intensity and colour,
            // fog colour and density, ambient mode and light, six shader vectors and the wet flag.
            Light l = em.m_dirLight;
            _sLightRot = l.transform.rotation;
            _sLightPos = l.transform.position;
            _sLightIntensity = l.intensity;
            _sLightColor = l.color;
            _sFogColor = RenderSettings.fogColor;
            _sFogDensity = RenderSettings.fogDensity;
            _sAmbientMode = RenderSettings.ambientMode;
            _sAmbientLight = RenderSettings.ambientLight;
            _sSkyboxSunDir = Shader.GetGlobalVector(SkyboxSunDir);
            _sSunDir = Shader.GetGlobalVector(SunDir);
            _sSunFogColor = Shader.GetGlobalVector(SunFogColor);
            _sSunColor = Shader.GetGlobalVector(SunColor);
            _sAmbientColor = Shader.GetGlobalVector(AmbientColor);
            _sNetRefPos = Shader.GetGlobalVector(NetRefPos);
            _sWet = Shader.GetGlobalFloat(Wet);
            _saved = true;
        }

        private static void Restore()
        {
            EnvMan em = EnvMan.instance;
            // Light values go back only if the light still exists; render settings and shader
            // globals always go back.
            if (em != null && em.m_dirLight != null)
            {
                Light l = em.m_dirLight;
                l.transform.rotation = _sLightRot;
                l.transform.position = _sLightPos;
                l.intensity = _sLightIntensity;
                l.color = _sLightColor;
            }
            RenderSettings.fogColor = _sFogColor;
            RenderSettings.fogDensity = _sFogDensity;
            RenderSettings.ambientMode = _sAmbientMode;
            RenderSettings.ambientLight = _sAmbientLight;
            Shader.SetGlobalVector(SkyboxSunDir, _sSkyboxSunDir);
            Shader.SetGlobalVector(SunDir, _sSunDir);
            Shader.SetGlobalVector(SunFogColor, _sSunFogColor);
            Shader.SetGlobalVector(SunColor, _sSunColor);
            Shader.SetGlobalVector(AmbientColor, _sAmbientColor);
            Shader.SetGlobalVector(NetRefPos, _sNetRefPos);
            Shader.SetGlobalFloat(Wet, _sWet);
            _saved = false;
        }

        // The day-fraction blend, parameterised on the anchor's environment. The sun's angle rides
        // the anchor's environment, so a destination takes its own sun.
        private static void Apply(EnvMan em, EnvSetup env, Vector3 camPos)
        {
            // Four weights from the smoothed day fraction. At 0.5, night is 0 and day is 1; at 0
            // or 1, day is 0 and night is 1; at 0.125, night is sqrt(0.5) ≈ 0.707 and day 0.
            float dayFraction = em.m_smoothDayFraction;
            float night = Mathf.Pow(Mathf.Max(1f - Mathf.Clamp01(dayFraction / 0.25f), Mathf.Clamp01((dayFraction - 0.75f) / 0.25f)), 0.5f);
            float day = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(dayFraction - 0.5f) / 0.25f), 0.5f);
            // Morning is the smaller of two clamped ramps around 0.26, whose widths come from the
            // horizon transition fields; evening mirrors it around 0.74 with the widths swapped.
            float morning = Mathf.Min(Mathf.Clamp01(1f - (dayFraction - 0.26f) / (0f - em.m_sunHorizonTransitionL)), Mathf.Clamp01(1f - (dayFraction - 0.26f) / em.m_sunHorizonTransitionH));
            float evening = Mathf.Min(Mathf.Clamp01(1f - (dayFraction - 0.74f) / (0f - em.m_sunHorizonTransitionH)), Mathf.Clamp01(1f - (dayFraction - 0.74f) / em.m_sunHorizonTransitionL));
            float blends = night + day + morning + evening;
            // With all weights zero, nothing is written and the snapshot just restores unchanged
            // values.
            if (blends <= 0f) return;
            blends = 1f / blends;
            // After scaling the weights sum to 1; for example night 0.707 and morning 0.707 become
            // 0.5 each.
            night *= blends; day *= blends; morning *= blends; evening *= blends;

            Light light = em.m_dirLight;
            // The env's sun angle tilts the orbit, a -90° yaw turns it, and 360·dayFraction turns
            // the sun once per day.
            light.transform.rotation = Quaternion.Euler(-90f + env.m_sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(-90f + 360f * dayFraction, 0f, 0f);
            // Taken before the night flip, so the skybox keeps the true sun direction while the
            // light points the other way.
            Vector3 skyboxSunDir = -light.transform.forward;
            light.intensity = env.m_lightIntensityDay * day + env.m_lightIntensityNight * night;
            // With any night weight the light is turned 180° about x, so it shines from the
            // opposite side.
            if (night > 0f) light.transform.rotation = light.transform.rotation * Quaternion.Euler(180f, 0f, 0f);
            // The light sits 3000 units back along its own direction from the camera.
            light.transform.position = camPos - light.transform.forward * 3000f;

            Color lightCol = new Color(0f, 0f, 0f, 0f);
            lightCol += env.m_sunColorNight * night;
            // Morning and evening sun colours count only while the day weight is above zero; the
            // fog sun colour below follows the same rule.
            if (day > 0f)
            {
                lightCol += env.m_sunColorDay * day;
                lightCol += env.m_sunColorMorning * morning;
                lightCol += env.m_sunColorEvening * evening;
            }
            light.color = lightCol;

            Color fog = new Color(0f, 0f, 0f, 0f) + env.m_fogColorNight * night + env.m_fogColorDay * day + env.m_fogColorMorning * morning + env.m_fogColorEvening * evening;
            RenderSettings.fogColor = fog;
            Color fogSun = new Color(0f, 0f, 0f, 0f);
            fogSun += env.m_fogColorSunNight * night;
            if (day > 0f)
            {
                fogSun += env.m_fogColorSunDay * day;
                fogSun += env.m_fogColorSunMorning * morning;
                fogSun += env.m_fogColorSunEvening * evening;
            }
            // The sun fog colour leans from plain fog by max(night, day)·3: at 0.2 it is 60% sun
            // colour, at 1/3 or above fully.
            fogSun = Color.Lerp(fog, fogSun, Mathf.Clamp01(Mathf.Max(night, day) * 3f));
            RenderSettings.fogDensity = env.m_fogDensityNight * night + env.m_fogDensityDay * day + env.m_fogDensityMorning * morning + env.m_fogDensityEvening * evening;
            // Flat mode makes the flat ambient colour the one used; it blends night to day by the
            // day weight alone.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, day);

            Shader.SetGlobalVector(SkyboxSunDir, skyboxSunDir);
            Shader.SetGlobalVector(SunDir, -light.transform.forward);
            Shader.SetGlobalColor(SunFogColor, fogSun);
            // The shader sun colour is premultiplied by the light's intensity.
            Shader.SetGlobalColor(SunColor, light.color * light.intensity);
            Shader.SetGlobalColor(AmbientColor, RenderSettings.ambientLight);
            Shader.SetGlobalFloat(Wet, env.m_isWet ? 1f : 0f);
            Shader.SetGlobalVector(NetRefPos, camPos);
        }

        // The env period roll at the anchor: the weighted pick, seeded with the period, then the
        // Ashlands and Deepnorth overrides. Below the ocean-level check, those two take the
        // alternative biome's sector. The height is read from the destination's heightmap.
        private static EnvSetup ResolveEnv(Vector3 pos)
        {
            // Null comes back only without EnvMan or ZNet; when other data is missing, the env
            // resolved before is returned unchanged.
            EnvMan em = EnvMan.instance;
            if (em == null || ZNet.instance == null) return null;

            Heightmap hm = Heightmap.FindHeightmap(pos);
            if (hm == null) return _env;

            // These flags both choose the low-lying sector swap and gate the override entries
            // below.
            bool ashlands = WorldGenerator.IsAshlands(pos.x, pos.z);
            bool deepnorth = WorldGenerator.IsDeepnorth(pos.x, pos.z);
            if (WorldGenerator.instance == null) return _env;
            BiomeSector sector = WorldGenerator.instance.GetBiomeSector(pos, false);

            if (ashlands || deepnorth)
            {
                // In those two areas, a point at or below the ocean check level takes the
                // alternative biome's first sector, if the world data has one.
                hm.GetWorldHeight(pos, out float h);
                if (h <= em.m_oceanLevelEnvCheckAshlandsDeepnorth)
                {
                    AltBiomeWorldData data = ZNet.World?.m_biomeData;
                    if (data != null && data.Biomes.TryGetValue(ashlands ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth, out BiomeTypeInfo alt) && alt.Sectors.Count > 0)
                        sector = alt.Sectors[0];
                }
            }
            if (sector == null) return _env;

            // Max(1) guards a zero duration. Example: at 2500 s with a duration of 1000, the
            // period is 2 and holds until 3000 s.
            long period = (long)ZNet.instance.GetTimeSeconds() / Math.Max(1L, em.m_environmentDuration);
            // Cache hit: same period and same sector object, with an env already present.
            if (period == _envPeriod && sector == _envSector && _env != null) return _env;

            List<EnvEntry> envs = em.GetAvailableEnvironments(sector);
            if (envs == null || envs.Count == 0) return _env;

            EnvSetup pick;
            // The global random state is kept and restored in finally, so seeding with the period
            // leaves other users of UnityEngine.Random undisturbed, and one period always rolls
            // the same pick.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            try
            {
                UnityEngine.Random.InitState((int)period);
                pick = em.SelectWeightedEnvironment(envs);
                // Overrides apply after the weighted pick; the last matching entry wins, and
                // within an entry Deepnorth is checked after Ashlands.
                foreach (EnvEntry entry in envs)
                {
                    if (entry.m_ashlandsOverride && ashlands) pick = entry.m_env;
                    if (entry.m_deepnorthOverride && deepnorth) pick = entry.m_env;
                }
            }
            finally
            {
                UnityEngine.Random.state = saved;
            }
            if (pick == null) return _env;

            _envPeriod = period;
            _envSector = sector;
            _env = pick;
            // Weather is rebuilt only on a fresh pick, not on cache hits.
            RebuildWeather();
            return pick;
        }

        private static void BuildKit(Vector3 anchorPos)
        {
            EnvMan em = EnvMan.instance;
            if (em == null) return;
            // The kit exists even when EnvMan has no cloud objects to clone.
            _kit = new GameObject("EvnoBex_AnchorEnvKit");

            if (em.m_clouds != null)
            {
                GameObject clouds = Clone(em.m_clouds.gameObject, anchorPos);
                // Only the main clouds' renderer is kept, for the rain alpha in RebuildWeather.
                if (clouds != null) _cloudsRenderer = clouds.GetComponent<Renderer>();
            }
            if (em.m_rainClouds != null) Clone(em.m_rainClouds.gameObject, anchorPos);
            if (em.m_rainCloudsDownside != null) Clone(em.m_rainCloudsDownside.gameObject, anchorPos);

            RebuildWeather();
        }

        private static void RebuildWeather()
        {
            if (_kit == null || _env == null) return;
            try
            {
                // Backwards over the children; only "W_"-prefixed weather clones are destroyed, so
                // the cloud clones survive a rebuild.
                for (int i = _kit.transform.childCount - 1; i >= 0; i--)
                {
                    Transform existing = _kit.transform.GetChild(i);
                    if (existing != null && existing.name.StartsWith("W_", StringComparison.Ordinal))
                        UnityEngine.Object.Destroy(existing.gameObject);
                }

                if (_cloudsRenderer != null)
                {
                    if (_mpb == null) _mpb = new MaterialPropertyBlock();
                    // Reading the block first keeps its other values; a per-renderer block leaves
                    // the shared material untouched.
                    _cloudsRenderer.GetPropertyBlock(_mpb);
                    _mpb.SetFloat(Rain, _env.m_rainCloudAlpha);
                    _cloudsRenderer.SetPropertyBlock(_mpb);
                }

                if (_env.m_envObject != null)
                {
                    // Weather clones get the "W_" prefix so the next rebuild can find and remove
                    // them.
                    GameObject envObject = Clone(_env.m_envObject, _pos);
                    if (envObject != null) envObject.name = "W_" + envObject.name;
                }
                if (_env.m_psystems != null)
                {
                    foreach (GameObject p in _env.m_psystems)
                    {
                        GameObject psClone = Clone(p, _pos);
                        if (psClone != null) psClone.name = "W_" + psClone.name;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: rebuilding the anchor's weather failed (non-fatal, the shot keeps its sky and loses its rain). Reason: " + e);
            }
        }

        private static GameObject Clone(GameObject src, Vector3 at)
        {
            if (src == null || _kit == null) return null;
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(src);
                // Reparenting keeps the clone's world pose, which is then set explicitly below.
                clone.transform.SetParent(_kit.transform, true);
                bool lockY = false;
                // FollowPlayer is stripped from the clone and all its children, inactive ones
                // included; if any of them locked Y, the clone keeps the source's height.
                foreach (FollowPlayer fp in clone.GetComponentsInChildren<FollowPlayer>(true))
                {
                    lockY = lockY || fp.m_lockYPos;
                    fp.enabled = false;
                    UnityEngine.Object.Destroy(fp);
                }
                clone.transform.rotation = src.transform.rotation;
                clone.transform.position = lockY ? new Vector3(at.x, src.transform.position.y, at.z) : at;
                // Activation happens last, so even an inactive source shows at the anchor.
                clone.SetActive(true);
                return clone;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EvnoBex: cloning '" + src.name + "' for the anchor failed (non-fatal). Reason: " + e);
                return null;
            }
        }
    }
}
