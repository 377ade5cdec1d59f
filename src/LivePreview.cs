/*
 * Runs a single live camera feed for the destination the portal browser is showing. The browser
 * calls Tick every frame. The first call for a new id stops any earlier session and starts the Run
 * coroutine on the plugin instance. Run takes the shared snapshot anchor at the destination and
 * waits until the area is ready enough. It then builds a disabled camera and starts RenderLoop,
 * which renders into a render texture and copies each frame into the texture that CurrentTexture
 * hands out. All state is static, so only one session exists at a time. When Tick stops arriving,
 * Run exits and its finally block calls TearDown, which releases the anchor and the camera
 * objects.
 */
using System;
using System.Collections;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// The preview window refreshing itself - thirty frames a second, rendered locally
    /// from the anchor - while its destination is the selected one. Everything else
    /// keeps the stored picture.
    /// </summary>
    public static class LivePreview
    {
        /// <summary>
        /// Idle means no session. Acquiring means the anchor is being taken or the area is
        /// settling. Live means the camera exists and RenderLoop is producing frames.
        /// </summary>
        private enum Phase { Idle, Acquiring, Live }

        /// <summary>
        /// Frames without a Tick after which the browser is taken to be closed and the
        /// session ends.
        /// </summary>
        private const int DeadmanFrames = 3;

        /// <summary>
        /// Frames to wait on an anchor held elsewhere before treating the hold as
        /// leaked and clearing it.
        /// </summary>
        private const int StaleAnchorLaps = 600;

        private static Phase _phase = Phase.Idle;
        /// <summary>
        /// _id, _pos and _rot describe the current session's destination; _rot is the base rotation
        /// that look input is applied on top of.
        /// </summary>
        private static ZDOID _id = ZDOID.None;
        private static Vector3 _pos;
        private static Quaternion _rot;

        /// <summary>
        /// Frame number of the latest Tick; the deadman check in Run compares the current frame
        /// against it.
        /// </summary>
        private static int _lastTickFrame;
        /// <summary>
        /// Real time, so it ignores the game's time scale; the warm-up and timeout checks measure
        /// from here.
        /// </summary>
        private static float _startedAt;
        private static Coroutine _routine;

        private static Camera _cam;
        private static RenderTexture _rt;
        /// <summary>
        /// True only between taking the anchor and TearDown. TearDown releases the anchor hold only
        /// while this is set, so a session still waiting never clears a hold it does not own.
        /// </summary>
        private static bool _anchored;
        /// <summary>
        /// True when this machine is a client rather than the server; only then is the sector
        /// subscription renewed and released.
        /// </summary>
        private static bool _viaServer;
        private static Texture2D _tex;
        private static Coroutine _renderRoutine;

        /// <summary>
        /// Gives a spacing of 1/30 s between rendered frames in RenderLoop.
        /// </summary>
        private const float LiveFps = 30f;

        /// <summary>
        /// Minimum time after starting before a destination whose ground is present
        /// counts as ready without the area being fully settled.
        /// </summary>
        private const float MinWarmupSeconds = 2f;

        /// <summary>
        /// A camera build is tried this many times in total before the session gives up.
        /// </summary>
        private const int CameraAttempts = 3;

        private const float LookDegreesPerPixel = 0.22f;
        private const float ZoomDegreesPerNotch = 2.5f;
        private const float PitchLimit = 80f;
        private const float FovMin = 30f;
        private const float FovMax = 100f;
        /// <summary>
        /// Look offsets from the portal's facing, reset to zero by every new camera.
        /// </summary>
        private static float _yaw;
        private static float _pitch;

        public static bool Active { get { return _phase != Phase.Idle; } }

        /// <summary>
        /// True once the feed has actually positioned the anchor at its target.
        /// Distinct from Active, which is true the instant a session is requested and
        /// before anything has been moved.
        /// </summary>
        public static bool HoldsAnchor { get { return _anchored; } }

        /// <summary>
        /// Starts (or moves) the feed on this position. Cheap to call every UI tick:
        /// repeating for the same destination returns immediately, switching ends the
        /// old session with its anchor released before the new one begins.
        /// </summary>
        public static void Tick(ZDOID id, Vector3 pos, Quaternion rot)
        {
            try
            {
                // When either setting is off, Tick returns before updating the frame counter, so a
                // running session's deadman fires and Run also exits on the setting itself.
                if (!Configuration.remoteSnapshots.Value || !Configuration.livePreviews.Value) return;
                // The coroutines need the plugin's behaviour to host them.
                if (Plugin.Instance == null) return;

                // This is updated before the same-destination check, so repeated calls for the
                // current destination keep the session alive without restarting it.
                _lastTickFrame = Time.frameCount;
                if (_phase != Phase.Idle && id == _id) return;

                // Stop runs before the new fields are assigned, because TearDown clears _id and
                // would otherwise wipe the new destination.
                Stop();
                _id = id;
                _pos = pos;
                _rot = rot;
                _phase = Phase.Acquiring;
                _startedAt = Time.realtimeSinceStartup;
                _routine = Plugin.Instance.StartCoroutine(Run());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: live preview failed to start (non-fatal, the stored picture stands in). Reason: {0}", e));
                Stop();
            }
        }

        /// <summary>
        /// The image to draw for the destination the browser currently points at, or null
        /// while there is nothing better than the stored picture.
        /// </summary>
        public static Texture CurrentTexture(ZDOID id)
        {
            // Null unless the feed is live and the id matches, so a feed for one destination is
            // never drawn in place of another's picture.
            return _phase == Phase.Live && id == _id && _tex != null ? _tex : null;
        }

        /// <summary>
        /// Orbits the preview camera by the pixel delta of a drag.
        /// </summary>
        public static void AddLook(float dxPixels, float dyPixels)
        {
            try
            {
                if (_phase != Phase.Live || _cam == null) return;
                if (float.IsNaN(dxPixels) || float.IsInfinity(dxPixels) ||
                    float.IsNaN(dyPixels) || float.IsInfinity(dyPixels)) return;

                // Example: at yaw 350, a 100-pixel drag adds 22 degrees; Repeat wraps 372 to 12.
                _yaw = Mathf.Repeat(_yaw + dxPixels * LookDegreesPerPixel, 360f);
                // Pitch is clamped rather than wrapped: a 400-pixel drag from zero asks for 88
                // degrees and stops at 80.
                _pitch = Mathf.Clamp(_pitch + dyPixels * LookDegreesPerPixel, -PitchLimit, PitchLimit);
                // The fixed 8-degree downward tilt matches the rotation StartCamera gives the
                // camera, so the look offsets start from the same view.
                _cam.transform.rotation = _rot * Quaternion.Euler(PlacementPatch.CameraPitch + _pitch, _yaw, 0f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: live preview look failed (non-fatal). Reason: {0}", e));
            }
        }

        /// <summary>Narrows or widens the lens by the given number of wheel notches.</summary>
        public static void AddZoom(float notches)
        {
            try
            {
                if (_phase != Phase.Live || _cam == null) return;
                if (float.IsNaN(notches) || float.IsInfinity(notches)) return;
                // Positive notches widen the view: two notches from 78 give 83, and the result
                // stays between 30 and 100.
                _cam.fieldOfView = Mathf.Clamp(_cam.fieldOfView + notches * ZoomDegreesPerNotch, FovMin, FovMax);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: live preview zoom failed (non-fatal). Reason: {0}", e));
            }
        }

        public static void Stop()
        {
            try
            {
                if (_routine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_routine);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: stopping the live preview failed (non-fatal). Reason: {0}", e));
            }
            _routine = null;
            // TearDown is called here directly as well as from Run's finally block. Its null and
            // _anchored guards make a second call do nothing.
            TearDown();
        }

        private static IEnumerator Run()
        {
            // If there is no network instance, this counts as not a client.
            _viaServer = ZNet.instance != null && !ZNet.instance.IsServer();
            _anchored = false;

            int cameraAttempts = 0;
            int anchorWaitLaps = 0;
            float nextRenew = 0f;

            try
            {
                while (true)
                {
                    // The deadman, first: a browser that stopped calling this is a
                    // browser that closed, and nothing downstream may survive that.
                    if (Time.frameCount - _lastTickFrame > DeadmanFrames) break;
                    if (ZNetScene.instance == null || ZoneSystem.instance == null) break;
                    if (Player.m_localPlayer == null) break;
                    if (!Configuration.remoteSnapshots.Value) break;
                    if (!Configuration.livePreviews.Value) break;

                    if (!_anchored)
                    {
                        if (SnapshotAnchor.IsActive)
                        {
                            // The anchor is held elsewhere. Wait for it, but a hold that
                            // outlasts the limit can only be leaked, so clear it.
                            if (++anchorWaitLaps > StaleAnchorLaps)
                            {
                                anchorWaitLaps = 0;
                                Plugin.Log.LogWarning(string.Format("EvnoBex: the anchor was still held after {0} frames with a live feed waiting - clearing what can only be a leaked hold.", StaleAnchorLaps));
                                AnchorEnvironment.Detach();
                                AnchorPresence.Clear();
                                SnapshotAnchor.Clear();
                            }

                            yield return null;
                            continue;
                        }

                        // The anchor, environment and presence are taken together at the
                        // destination, and TearDown releases them together.
                        SnapshotAnchor.Set(_pos);
                        AnchorEnvironment.Attach(_pos);
                        AnchorPresence.Set(_pos);
                        _anchored = true;
                        if (_viaServer)
                        {
                            SectorSubscription.Renew(_pos);
                            // A client renews the subscription every five seconds of real time for
                            // as long as the session runs.
                            nextRenew = Time.realtimeSinceStartup + SectorSubscription.RenewSeconds;
                        }
                    }

                    SnapshotAnchor.PokeZones();

                    // Re-attach the anchored environment if it dropped while the
                    // session is running.
                    if (_anchored && Configuration.anchoredEnvironment.Value && !AnchorEnvironment.IsActive)
                    {
                        AnchorEnvironment.Attach(_pos);
                        // A freshly attached environment has to be bound to the existing camera
                        // again, or the camera keeps the old binding.
                        if (_cam != null) AnchorEnvironment.Bind(_cam);
                    }
                    AnchorEnvironment.Tick();

                    if (_phase == Phase.Live)
                        AnchorPresence.PumpSpawning();

                    if (_viaServer && Time.realtimeSinceStartup >= nextRenew)
                    {
                        SectorSubscription.Renew(_pos);
                        nextRenew = Time.realtimeSinceStartup + SectorSubscription.RenewSeconds;
                    }

                    // The camera starts once the area has settled, once the ground is
                    // present and the warm-up has passed, or once the settle budget is
                    // spent - whichever comes first.
                    if (_phase == Phase.Acquiring)
                    {
                        // Settled needs the area loaded, no heightmap rebuild queued within the
                        // settle radius, and distant terrain ready.
                        bool settled = ZNetScene.instance.IsAreaReady(_pos)
                            && !Heightmap.HaveQueuedRebuild(_pos, Configuration.AnchorSettleRadiusSafe)
                            && SnapshotAnchor.DistantTerrainReady;

                        bool expired = Time.realtimeSinceStartup - _startedAt > Configuration.AnchorTimeoutSafe;

                        // This is the faster path: a heightmap exists under the destination with
                        // no rebuild pending, and more than two seconds have passed since the
                        // start.
                        bool terrainReady = Heightmap.FindHeightmap(_pos) != null
                            && !Heightmap.HaveQueuedRebuild(_pos, Configuration.AnchorSettleRadiusSafe)
                            && Time.realtimeSinceStartup - _startedAt > MinWarmupSeconds;

                        if (settled || terrainReady || expired)
                        {
                            if (StartCamera())
                            {
                                _phase = Phase.Live;
                                // RenderLoop is started only after the phase is Live, because its
                                // loop condition checks for Live and would end at once otherwise.
                                _renderRoutine = Plugin.Instance.StartCoroutine(RenderLoop());
                                string how = settled ? "settled" : (terrainReady ? "ground ready - the rest arrives on screen" : "settle budget spent");
                            Plugin.Log.LogInfo(string.Format("EvnoBex: live preview went live at ({0:0},{1:0}) after {2:0.0}s ({3}).",
                                _pos.x, _pos.z, Time.realtimeSinceStartup - _startedAt, how));
                            }
                            else
                            {
                                // The counter reaches 3 on the third failure, so three builds are
                                // tried, each a quarter second apart.
                                if (++cameraAttempts >= CameraAttempts)
                                {
                                    Plugin.Log.LogWarning(string.Format("EvnoBex: live preview gave up building a camera at ({0:0},{1:0}) after {2} attempts; the stored picture stands in.", _pos.x, _pos.z, CameraAttempts));
                                    break;
                                }
                                yield return new WaitForSeconds(0.25f);
                                continue;
                            }
                        }
                    }

                    // Settling checks every frame; once live, a quarter-second beat is
                    // enough for the deadman and the lifecycle checks.
                    if (_phase == Phase.Acquiring) yield return null;
                    else yield return new WaitForSeconds(0.25f);
                }
            }
            finally
            {
                // Every exit path, whether a break, an exception or the coroutine being stopped
                // and disposed, goes through TearDown.
                TearDown();
            }
        }

        /// <summary>
        /// Renders the preview camera at most LiveFps times a second and copies each
        /// frame into the texture the window draws.
        /// </summary>
        private static IEnumerator RenderLoop()
        {
            float next = 0f;
            // The loop ends when TearDown moves the phase away from Live or destroys the camera
            // objects.
            while (_phase == Phase.Live)
            {
                // Copy at the end of the frame rather than mid-frame.
                yield return new WaitForEndOfFrame();
                if (_cam == null || _rt == null || _tex == null) yield break;
                // Frames that arrive too early are skipped. At 60 frames a second, roughly every
                // other frame gets rendered.
                if (Time.realtimeSinceStartup < next) continue;
                next = Time.realtimeSinceStartup + 1f / LiveFps;

                // The active render texture is saved here and restored in finally, so the rest of
                // the frame's rendering is unaffected even when a copy throws.
                RenderTexture prev = RenderTexture.active;
                try
                {
                    AnchorEnvironment.Bind(_cam);
                    _cam.Render();
                    // ReadPixels reads from whichever render texture is active, so _rt must be
                    // made active after rendering and before the copy.
                    RenderTexture.active = _rt;
                    _tex.ReadPixels(new Rect(0, 0, _tex.width, _tex.height), 0, 0);
                    _tex.Apply();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError(string.Format("EvnoBex: live frame failed (non-fatal, the feed holds its last picture). Reason: {0}", e));
                }
                finally
                {
                    RenderTexture.active = prev;
                }
            }
        }

        private static bool StartCamera()
        {
            GameObject go = null;
            try
            {
                // The size comes from the configured camera resolution.
                int w, h;
                Configuration.GetCameraResolution(out w, out h);

                // The texture has a 24-bit depth buffer and the same size as _tex below, so the
                // ReadPixels rectangle covers the whole image.
                _rt = new RenderTexture(w, h, 24);
                _yaw = 0f;
                _pitch = 0f;

                go = new GameObject("EvnoBex_LiveCam");
                Camera cam = go.AddComponent<Camera>();

                Camera source = Camera.main;
                // Copying from the main camera carries over its settings; the projection matrix is
                // then reset so the new camera computes its own.
                if (source != null) cam.CopyFrom(source);
                cam.ResetProjectionMatrix();

                // Paired with ReleaseLiveProfile, which both TearDown and the failure path below
                // call.
                PlacementPatch.AttachPostProcessing(go, source, true);

                // Places the camera two units ahead along the portal's forward direction and 1.7
                // up.
                go.transform.position = _pos + _rot * Vector3.forward * PlacementPatch.CameraForwardOffset + Vector3.up * PlacementPatch.CameraHeight;
                go.transform.rotation = _rot * Quaternion.Euler(PlacementPatch.CameraPitch, 0f, 0f);
                cam.fieldOfView = PlacementPatch.CameraFieldOfView;
                cam.nearClipPlane = 0.15f;
                // The far plane is set only when there was no main camera to copy it from.
                if (source == null) cam.farClipPlane = 300f;

                cam.targetTexture = _rt;
                // The aspect is reset after the target texture is set, so it follows the texture's
                // width and height.
                cam.ResetAspect();
                // Disabled, so the camera renders only through the explicit Render call in
                // RenderLoop.
                cam.enabled = false;

                _tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                AnchorEnvironment.Bind(cam);
                // _cam is assigned only after every step has succeeded.
                _cam = cam;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: live preview camera could not be built (non-fatal, the stored picture stands in). Reason: {0}", e));
                if (go != null) UnityEngine.Object.Destroy(go);
                if (_rt != null) UnityEngine.Object.Destroy(_rt);
                if (_tex != null) UnityEngine.Object.Destroy(_tex);
                // Clearing these fields leaves RenderLoop and CurrentTexture with no half-built
                // feed to use.
                _cam = null;
                _rt = null;
                _tex = null;
                PlacementPatch.ReleaseLiveProfile();
                return false;
            }
        }

        private static void TearDown()
        {
            try
            {
                if (_renderRoutine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_renderRoutine);
                _renderRoutine = null;

                if (_cam != null) UnityEngine.Object.Destroy(_cam.gameObject);
                if (_rt != null) UnityEngine.Object.Destroy(_rt);
                if (_tex != null) UnityEngine.Object.Destroy(_tex);
                _cam = null;
                _rt = null;
                _tex = null;
                PlacementPatch.ReleaseLiveProfile();

                if (_anchored)
                {
                    AnchorEnvironment.Detach();
                    AnchorPresence.Clear();
                    SnapshotAnchor.Clear();
                    // Only a client took the subscription, so only a client releases it.
                    if (_viaServer)
                        SectorSubscription.Release();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: live preview teardown hit an error (the anchor is still dropped). Reason: {0}", e));
                // Even if the preview failed to unwind, the hold must not outlive this
                // session, or the area around a closed destination stays loaded.
                if (_anchored)
                {
                    try { AnchorEnvironment.Detach(); } catch { }
                    try { AnchorPresence.Clear(); } catch { }
                    try { SnapshotAnchor.Clear(); } catch { }
                }
            }

            // These resets happen even when the cleanup above throws, so the next Tick always
            // finds an idle session.
            _anchored = false;
            _phase = Phase.Idle;
            _id = ZDOID.None;
            _routine = null;
        }
    }
}
