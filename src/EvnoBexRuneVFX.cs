/*
 * Builds and animates a portal effect out of child GameObjects: a glyph particle veil, spinning
 * line rings and spokes, a floor sigil with turning glyphs, rising motes, and a swirl head that
 * drops trail particles as it circles. Build creates every part through Child, which records it in
 * _parts so that Teardown can destroy it and SetVisible can switch its renderer. Each Update eases
 * _wake toward a smoothed measure of how close the nearest player is, decays Charge, and derives
 * spin, emission rates, colours and line widths from the two. Discharge forces full wake and
 * charge and fires a one-off burst. Renderers stay off once wake has fallen to zero and every
 * particle has faded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex
{
    // Animated rune veil. A drifting glyph field drawn with the shared rune
    // material, plus glowing line rings, all in the portal's own colour.
    public class EvnoBexRuneVFX : MonoBehaviour
    {
        /// <summary>
        /// Build overwrites this from Configuration.vfxColour when that entry is non-null, forcing
        /// alpha to 1. It seeds the colour band, the line colours and the single-colour particle
        /// systems.
        /// </summary>
        public Color Colour = new Color(0.3f, 1f, 0.55f);
        /// <summary>
        /// Every radius is a multiple of this: veil 0.5x, rings 0.44x, sigil 0.85x, motes 0.9x and
        /// the swirl path 1.05x.
        /// </summary>
        public float GateWidth = 2.4f;
        /// <summary>
        /// Only used for the fallback orb height, 0.45x, which is 1.26m at the default 2.8.
        /// </summary>
        public float GateHeight = 2.8f;

        /// <summary>
        /// Discharge sets this to 1 and Update takes 1.4 off per second, so a full charge lasts
        /// about 0.71s. It is clamped to 0..1 before mixing with _wake.
        /// </summary>
        [System.NonSerialized] public float Charge;

        /// <summary>
        /// When false, SetVisible cannot turn any renderer on.
        /// </summary>
        bool _shown = true;

        /// <summary>
        /// Each GameObject made by Child. This component owns them, and Teardown destroys them.
        /// </summary>
        readonly List<GameObject> _parts = new List<GameObject>();
        ParticleSystem _veil, _motes;
        LineRenderer _ringA, _ringB, _sigil, _sigilInner;
        LineRenderer[] _spokes;
        ParticleSystem _sigilRunes;
        /// <summary>
        /// Accumulated rotation in degrees, applied to rings, spokes and sigil. It only grows while
        /// _wake is above zero.
        /// </summary>
        float _spin;
        ParticleSystem _swirlRunes, _swirlGlow;
        /// <summary>
        /// Swirl head position around the portal, in radians.
        /// </summary>
        float _swirlAngle;
        /// <summary>
        /// Where each trail last dropped a particle. A new drop waits until the head has moved a
        /// set distance from these points.
        /// </summary>
        Vector3 _lastRuneDrop, _lastGlowDrop;
        /// <summary>
        /// False means the last-drop points are stale, so Update moves them to the head before
        /// measuring distance.
        /// </summary>
        bool _swirlPrimed;
        /// <summary>
        /// Proximity level from 0 to 1, eased toward Proximity() each frame.
        /// </summary>
        float _wake;
        /// <summary>
        /// Local height of the rings, spokes and veil, set by MeasureGateCentre.
        /// </summary>
        float _orbHeight;

        const int RingSegments = 64;

        /// <summary>
        /// Shared by every instance and generated lazily on the first Build.
        /// </summary>
        static Texture2D _atlasTex, _softTex;

        void Start()
        {
            Build();
        }

        // (Re)build the whole effect in place. Start() won't run again on an
        // active object, so call this whenever the portal's visuals are
        // refreshed to repopulate the veil, rings and inner shapes.
        public void Rebuild()
        {
            // The old parts go first so they are not duplicated. enabled is restored because a
            // Build that found no usable material switched the component off.
            Teardown();
            enabled = true;
            Build();
        }

        void OnDestroy()
        {
            Teardown();
        }

        void Teardown()
        {
            foreach (GameObject p in _parts)
            {
                // Parts destroyed elsewhere compare equal to null in Unity, so they are skipped.
                if (p != null)
                {
                    Destroy(p);
                }
            }

            // Clearing the references makes the null checks in Update skip parts whose Destroy is
            // still pending.
            _parts.Clear();
            _veil = null;
            _motes = null;
            _sigilRunes = null;
            _swirlRunes = null;
            _swirlGlow = null;
            _ringA = null;
            _ringB = null;
            _sigil = null;
            _sigilInner = null;
            _spokes = null;
            _wake = 0;
            _shown = true;
            _swirlPrimed = false;
        }

        void Build()
        {
            // Colour must be final before BuildColourBand and the material lookups read it.
            if (Configuration.vfxColour != null)
            {
                Color c = Configuration.vfxColour.Value;
                Colour = new Color(c.r, c.g, c.b, 1f);
            }

            // This must run before BuildVeil, which reads the band through ColourBand.
            BuildColourBand();

            if (_atlasTex == null) _atlasTex = GalrotroRuneTexture.GenerateRuneAtlas(Color.white);
            if (_softTex == null) _softTex = GalrotroRuneTexture.GenerateSoftTrail(Color.white);

            Material runeMat = GalrotroRuneMaterial.GetOrCreateRuneMaterial(_atlasTex, Colour);
            Material glowMat = GalrotroRuneMaterial.GetOrCreateRuneMaterial(_softTex, Colour);

            // If either material is missing, no parts are created and the component disables
            // itself, so Update never runs. A later Rebuild re-enables it and tries again.
            if (runeMat == null || glowMat == null)
            {
                Debug.LogWarning("[Galrotro] rune VFX: no usable particle shader - portal keeps vanilla effects only.");
                enabled = false;
                return;
            }

            // Measure where the renderers are and put the orb at their centre.
            _orbHeight = MeasureGateCentre();

            // The veil and rings need _orbHeight, so they come after the measurement.
            BuildVeil(runeMat);
            BuildRings(glowMat);
            BuildSigil(glowMat, runeMat);
            BuildMotes(runeMat);
            BuildSwirl(runeMat, glowMat);

            // The effect starts hidden with zero wake. The first Update with a player in range
            // raises _wake and shows it.
            _wake = 0f;
            SetShown(false);
        }

        float MeasureGateCentre()
        {
            float fallback = GateHeight * 0.45f;

            Bounds b = new Bounds();
            bool any = false;
            // Only MeshRenderers count, so the line and particle renderers this effect adds never
            // skew the measured centre.
            foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>())
            {
                if (mr == null)
                {
                    continue;
                }

                // The first bounds seed b. Encapsulating into a default Bounds would drag the
                // origin into the box.
                if (!any)
                {
                    b = mr.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(mr.bounds);
                }
            }

            // The world-space centre is converted to local space, so the y value is the height
            // above this object's pivot.
            float gateMiddle = any ? transform.InverseTransformPoint(b.center).y : fallback;

            // The centre can legitimately sit above GateHeight, but a wild
            // result would throw the orb far off, so clamp to a sane band.
            if (gateMiddle < 0.5f || gateMiddle > 6f)
            {
                Configuration.LogDebug($"Rune VFX: measured gate centre {gateMiddle:0.00}m is implausible, using {fallback:0.00}m.");
                // For example, a measured 7.2m falls outside the band and becomes 1.26m at the
                // default GateHeight.
                gateMiddle = fallback;
            }

            // The offset is added after the clamp, so the final orb height can lie outside 0.5..6.
            float orb = gateMiddle + Configuration.vfxOrbHeightOffset.Value;
            Configuration.LogDebug($"Rune VFX: gate centre {gateMiddle:0.00}m, orb placed at {orb:0.00}m.");
            return orb;
        }

        /// <summary>
        /// A renderer turns on only when both visible and _shown are true. An outside caller can
        /// hide the effect but cannot show it while proximity keeps it hidden. Particle systems
        /// keep simulating either way.
        /// </summary>
        public void SetVisible(bool visible)
        {
            foreach (GameObject p in _parts)
            {
                if (p == null)
                {
                    continue;
                }
                Renderer r = p.GetComponent<Renderer>();
                if (r != null)
                {
                    r.enabled = visible && _shown;
                }
            }
        }

        // A circular field of glyphs at orb height, orbiting and drifting
        // slowly inward.
        void BuildVeil(Material mat)
        {
            // The veil uses Local simulation, so its glyphs move with the portal.
            GameObject go = Child("RuneVeil", new Vector3(0f, _orbHeight, 0f));
            _veil = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = _veil.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startSpeed = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.24f);
            // This is the starting colour only. Update replaces the band each frame with the
            // current glow.
            main.startColor = ColourBand(1f);
            main.maxParticles = 260;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // A random rotation from 0 to 2π radians makes each glyph spawn at its own angle.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

            ParticleSystem.EmissionModule emission = _veil.emission;
            emission.rateOverTime = 26f;

            ParticleSystem.ShapeModule shape = _veil.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = GateWidth * 0.5f;
            // Glyphs spawn only in the outer quarter-thickness band of the 1.2m circle, which is
            // the radius at the default width.
            shape.radiusThickness = 0.25f;

            ParticleSystem.VelocityOverLifetimeModule vel = _veil.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Orbit around local Z spins glyphs within the ring's upright plane. The negative
            // radial speed pulls them inward, and the positive y lifts them.
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0.7f, 1.6f);
            vel.radial = new ParticleSystem.MinMaxCurve(-0.2f, -0.05f);
            vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            vel.y = new ParticleSystem.MinMaxCurve(0.02f, 0.18f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            FadeInOut(_veil);
            Atlas(_veil);

            // Adding a ParticleSystem adds this renderer, so GetComponent finds it.
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // Rings and spokes stand upright at orb height, in one plane.
        void BuildRings(Material glow)
        {
            // At the default width this is 1.056m.
            float r = GateWidth * 0.44f;               // just inside the crystal mouth
            _ringA = BuildCircle("RuneRingA", new Vector3(0f, _orbHeight, 0f), r, glow, 0.055f, true);
            _ringB = BuildCircle("RuneRingB", new Vector3(0f, _orbHeight, 0f), r * 0.68f, glow, 0.04f, true);

            _spokes = new LineRenderer[4];
            for (int i = 0; i < _spokes.Length; i++)
            {
                // The angles step by π/4, giving 0, 45, 90 and 135 degrees. Each line spans a full
                // diameter, so four lines draw eight spokes.
                float angle = Mathf.PI / _spokes.Length * i;
                GameObject go = Child($"RuneSpoke{i}", new Vector3(0f, _orbHeight, 0f));
                LineRenderer lr = go.AddComponent<LineRenderer>();
                // The half-length equals ring B's radius, so the spoke tips end on ring B.
                Vector3 half = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (r * 0.68f);
                Line(lr, glow, 0.03f, new[] { -half, half });
                _spokes[i] = lr;
            }
        }

        // Flat at portal-base height across the floor pad. Two cycling circles
        // make a sigil, with a ring of glyphs turning above it.
        void BuildSigil(Material glow, Material runeMat)
        {
            float r = GateWidth * 0.85f;
            // vertical is false, so both circles lie in the XZ plane 0.06m above the base. The
            // outer radius is 2.04m at the default width.
            _sigil = BuildCircle("SigilOuter", new Vector3(0f, 0.06f, 0f), r, glow, 0.07f, false);
            _sigilInner = BuildCircle("SigilInner", new Vector3(0f, 0.06f, 0f), r * 0.62f, glow, 0.05f, false);

            GameObject go = Child("SigilRunes", new Vector3(0f, 0.35f, 0f));
            _sigilRunes = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = _sigilRunes.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startSpeed = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
            main.startColor = Colour;
            main.maxParticles = 90;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.EmissionModule em = _sigilRunes.emission;
            em.rateOverTime = 14f;
            ParticleSystem.ShapeModule shape = _sigilRunes.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // A radiusThickness of 0 spawns glyphs only on the rim, 0.9x the outer sigil radius.
            // The 90-degree shape rotation lays the circle flat.
            shape.radius = r * 0.9f;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);      // lie flat
            FadeInOut(_sigilRunes);
            Atlas(_sigilRunes);

            ParticleSystemRenderer runesRenderer = go.GetComponent<ParticleSystemRenderer>();
            runesRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            runesRenderer.material = runeMat;
            runesRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            runesRenderer.receiveShadows = false;
        }

        // A head circling the portal leaves two trails: soft glow particles
        // and rune glyphs.
        void BuildSwirl(Material runeMat, Material glowMat)
        {
            // The rune trail gets random rotation and the glyph atlas. The glow trail uses the
            // soft texture with no atlas.
            _swirlRunes = BuildTrailSystem("SwirlRunes", runeMat, 0.26f, 0.44f, 1.5f, 2.3f, 90, true);
            _swirlGlow = BuildTrailSystem("SwirlGlow", glowMat, 0.10f, 0.18f, 0.7f, 1.1f, 200, false);
        }

        ParticleSystem BuildTrailSystem(string name, Material mat, float sizeMin, float sizeMax, float lifeMin, float lifeMax, int maxParticles, bool runes)
        {
            // This child sits at the portal origin, so the local points from SwirlHead can be
            // passed to EmitAt unchanged.
            GameObject go = Child(name, Vector3.zero);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startSpeed = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = Colour;
            main.maxParticles = maxParticles;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            if (runes)
            {
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            }

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;                         // particles come from EmitAt only

            FadeInOut(ps);
            if (runes)
            {
                Atlas(ps);
            }

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        Vector3 SwirlHead()
        {
            // At the default width the path radius is 2.52m.
            float radius = GateWidth * 1.05f;
            // Height swings between 0.1x and 1.0x the orb height, never below 0.35m. With an orb
            // at 1.26m, the range is 0.35..1.26m. The 0.6 factor stretches one vertical cycle over
            // about 1.67 laps.
            float height = Mathf.Max(0.35f, _orbHeight * 0.55f + Mathf.Sin(_swirlAngle * 0.6f) * (_orbHeight * 0.45f));
            return new Vector3(Mathf.Cos(_swirlAngle) * radius, height, Mathf.Sin(_swirlAngle) * radius);
        }

        static void EmitAt(ParticleSystem ps, Vector3 localPos)
        {
            if (ps == null)
            {
                return;
            }
            // applyShapeToPosition is false, so the particle appears exactly at localPos and the
            // shape is ignored. Every other start value comes from the main module.
            ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams
            {
                position = localPos,
                applyShapeToPosition = false
            };
            ps.Emit(ep, 1);
        }

        void BuildMotes(Material mat)
        {
            GameObject go = Child("RuneMotes", new Vector3(0f, 0.2f, 0f));
            _motes = go.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = _motes.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.26f);
            main.startColor = Colour;
            main.maxParticles = 120;
            // World simulation leaves emitted motes in place if the portal moves. The small
            // negative gravity makes them float upward.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = -0.02f;

            ParticleSystem.EmissionModule emission = _motes.emission;
            emission.rateOverTime = 10f;

            ParticleSystem.ShapeModule shape = _motes.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = GateWidth * 0.9f;
            shape.rotation = new Vector3(90f, 0f, 0f);      // lie flat
            FadeInOut(_motes);
            Atlas(_motes);

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        void Update()
        {
            float target = Proximity();
            // Wake rises at 1.6 per second and falls at 0.45 per second. A full fall from 1 to 0
            // takes about 2.2s, while a full rise takes about 0.63s.
            _wake = Mathf.MoveTowards(_wake, target, Time.deltaTime * (target > _wake ? 1.6f : 0.45f));

            if (_wake > 0.001f)
            {
                if (!_shown)
                {
                    SetShown(true);
                }
            }
            else
            {
                // Keep animating until the existing particles fade out,
                // then switch everything off.
                if (_shown && !AnyLiveParticles())
                {
                    SetShown(false);
                    return;
                }
                // Once hidden with zero wake, the method exits here each frame, so Charge, spin
                // and swirl all freeze.
                if (!_shown)
                {
                    return;
                }
            }

            // Charge decays only on frames that get this far.
            Charge = Mathf.Max(0f, Charge - Time.deltaTime * 1.4f);

            float intensity = Configuration.vfxIntensity != null ? Configuration.vfxIntensity.Value : 1f;
            float brightness = Configuration.vfxBrightness != null ? Configuration.vfxBrightness.Value : 1f;
            float wakeCharge = Mathf.Clamp01(Charge) * _wake;
            // For example, brightness 1 with wake 1 and full charge gives 1×1×2.2 = 2.2. Wake 0.5
            // with no charge gives 0.675.
            float glow = brightness * Mathf.Lerp(0.35f, 1f, _wake) * (1f + 1.2f * wakeCharge);

            // At wake 1 the rings turn 18 degrees per second, rising to 168 degrees per second at
            // full charge.
            _spin += Time.deltaTime * (18f + 150f * wakeCharge) * _wake;
            _swirlAngle += Time.deltaTime * (0.9f + 2.6f * wakeCharge) * _wake;

            // Drop trail particles as the swirl head moves. The gap between
            // glyph drops shrinks with intensity and swirl density, so the
            // slider thins the trail for anyone who finds the glyphs insistent.
            Vector3 head = SwirlHead();
            // Priming sets both last-drop points to the head, so the first drop waits for real
            // movement.
            if (!_swirlPrimed)
            {
                _swirlPrimed = true;
                _lastRuneDrop = head;
                _lastGlowDrop = head;
            }
            // A glow particle drops every 0.1m of head travel.
            if (Vector3.Distance(head, _lastGlowDrop) > 0.1f)
            {
                EmitAt(_swirlGlow, head);
                _lastGlowDrop = head;
            }
            float swirlDensity = Configuration.vfxSwirlDensity != null ? Configuration.vfxSwirlDensity.Value : 1f;
            // With intensity and density both at 1, the gap is 0.55m. Both at 2 gives 0.1375m, and
            // the floor is 0.06m. If the product is zero, the gap becomes infinite and no glyphs
            // drop.
            float runeGap = Mathf.Max(0.06f, 0.55f / (intensity * swirlDensity));
            if (Vector3.Distance(head, _lastRuneDrop) > runeGap)
            {
                EmitAt(_swirlRunes, head);
                _lastRuneDrop = head;
            }

            // Spin the rings and spokes.
            if (_ringA != null) _ringA.transform.localRotation = Quaternion.Euler(0f, 0f, _spin);
            // Ring B and the spokes share one rotation, so the spoke tips stay on ring B.
            if (_ringB != null) _ringB.transform.localRotation = Quaternion.Euler(0f, 0f, -_spin * 1.6f);
            if (_spokes != null)
                foreach (LineRenderer l in _spokes)
                    if (l != null) l.transform.localRotation = Quaternion.Euler(0f, 0f, -_spin * 1.6f);

            // The two sigil circles cycle at different speeds and directions.
            if (_sigil != null) _sigil.transform.localRotation = Quaternion.Euler(0f, -_spin * 0.5f, 0f);
            if (_sigilInner != null) _sigilInner.transform.localRotation = Quaternion.Euler(0f, _spin * 0.8f, 0f);
            if (_sigilRunes != null) _sigilRunes.transform.localRotation = Quaternion.Euler(0f, -_spin * 0.5f, 0f);

            if (_veil != null)
            {
                ParticleSystem.EmissionModule em = _veil.emission;
                // At wake 1 and intensity 1, the veil emits 26 glyphs per second uncharged and 146
                // at full charge. It emits none at zero wake.
                em.rateOverTime = (26f + 120f * wakeCharge) * _wake * intensity;
                ParticleSystem.MainModule main = _veil.main;
                main.startColor = ColourBand(glow);
            }

            if (_sigilRunes != null)
            {
                ParticleSystem.EmissionModule em = _sigilRunes.emission;
                em.rateOverTime = (14f + 50f * wakeCharge) * _wake * intensity;
                ParticleSystem.MainModule main = _sigilRunes.main;
                main.startColor = ColourBand(glow);
            }

            if (_motes != null)
            {
                ParticleSystem.EmissionModule em = _motes.emission;
                em.rateOverTime = 10f * _wake * intensity;
                ParticleSystem.MainModule main = _motes.main;
                main.startColor = ColourBand(glow * 0.85f);
            }

            if (_swirlRunes != null)
            {
                ParticleSystem.MainModule main = _swirlRunes.main;
                main.startColor = ColourBand(glow);
                // Capacity scales with density so a high slider setting never
                // recycles its own particles before they fade.
                int want = Mathf.Clamp(Mathf.CeilToInt(90f * swirlDensity), 90, 400);
                // maxParticles is written only when the wanted value changes, for example 225 at
                // density 2.5.
                if (main.maxParticles != want)
                {
                    main.maxParticles = want;
                }
            }

            if (_swirlGlow != null)
            {
                ParticleSystem.MainModule main = _swirlGlow.main;
                // The glow trail uses a single tinted colour rather than the two-colour band.
                main.startColor = Tint(Colour, glow * 0.8f);
            }

            // Width grows with the square root of intensity, so intensity 4 doubles it. It shrinks
            // to nothing as wake falls.
            float width = (1f + 1.8f * wakeCharge) * _wake * Mathf.Sqrt(intensity);
            Width(_ringA, 0.055f * width);
            Width(_ringB, 0.04f * width);
            Width(_sigil, 0.07f * width);
            Width(_sigilInner, 0.05f * width);
            if (_spokes != null)
                foreach (LineRenderer l in _spokes)
                    Width(l, 0.03f * width);

            // Lines are darkened by wake on top of glow, so they fade to black as the portal goes
            // dormant.
            Color lineCol = Tint(Colour, glow * Mathf.Clamp01(_wake));
            Recolour(_ringA, lineCol);
            Recolour(_ringB, lineCol);
            Recolour(_sigil, lineCol);
            Recolour(_sigilInner, lineCol);
            if (_spokes != null)
                foreach (LineRenderer l in _spokes)
                    Recolour(l, lineCol);
        }

        float Proximity()
        {
            try
            {
                // The range is at least 2m and defaults to 8m when the setting is absent.
                float range = Mathf.Max(2f, Configuration.vfxWakeDistance != null ? Configuration.vfxWakeDistance.Value : 8f);
                Player p = Player.GetClosestPlayer(transform.position, range);

                // Dormant unless a player is near.
                if (p == null)
                {
                    return 0f;
                }

                float d = Vector3.Distance(p.transform.position, transform.position);
                // nearFrac is 1 within a quarter of the range and 0 at the edge, then shaped by
                // smoothstep. With range 8: at d=5, InverseLerp gives 0.5, so the result is 0.25×2
                // = 0.5. At d=6.5, nearFrac is 0.25, giving about 0.156.
                float nearFrac = 1f - Mathf.InverseLerp(range * 0.25f, range, d);
                return nearFrac * nearFrac * (3f - 2f * nearFrac);
            }
            catch
            {
                // Any exception in the lookup treats the effect as fully awake.
                return 1f;
            }
        }

        bool AnyLiveParticles()
        {
            // The check stops at the first system that still has particles.
            return Alive(_veil) || Alive(_motes) || Alive(_sigilRunes) || Alive(_swirlRunes) || Alive(_swirlGlow);
        }

        static bool Alive(ParticleSystem ps)
        {
            return ps != null && ps.particleCount > 0;
        }

        void SetShown(bool show)
        {
            _shown = show;
            SetVisible(show);

            // Hiding resets the swirl so on re-show the trail starts at the
            // head rather than streaking in from wherever it parked.
            if (!show)
            {
                // Only hiding clears the flag. Showing leaves the last-drop points untouched.
                _swirlPrimed = false;
            }
        }

        // Pop the whole veil once when the portal activates.
        public void Discharge()
        {
            _wake = 1f;
            if (!_shown)
            {
                SetShown(true);
            }

            // These bursts use each system's shape and start values, whatever its emission rate
            // is.
            if (_veil != null) _veil.Emit(70);
            if (_motes != null) _motes.Emit(45);
            if (_sigilRunes != null) _sigilRunes.Emit(40);

            // Burst a ring of swirl particles around the portal.
            for (int i = 0; i < 24; i++)
            {
                // 24 steps of 15 degrees make one full lap. Glow drops at every step and glyphs at
                // every third, 8 in all.
                _swirlAngle += 0.2617994f;              // 15 degrees per step
                Vector3 head = SwirlHead();
                EmitAt(_swirlGlow, head);
                if (i % 3 == 0)
                {
                    EmitAt(_swirlRunes, head);
                }
            }

            // Charge is set last. Update then decays it over about 0.71s while also boosting spin,
            // rates, glow and width.
            Charge = 1f;
        }

        // The two ends of the gradient share the portal hue but swing each way
        // around the wheel, so the veil reads as a lit spectrum rather than one
        // colour at two brightnesses.
        Color _bandA;
        Color _bandB;

        void BuildColourBand()
        {
            // The default Colour (0.3, 1, 0.55) gives a hue of about 0.393, saturation 0.7 and
            // value 1.
            Color.RGBToHSV(Colour, out float h, out float s, out float v);
            // Below 0.05 saturation there is no hue to shift, so both ends keep the same hue.
            float shift = s < 0.05f ? 0f : 0.055f;      // white has no hue to band

            // End A is less saturated, and end B is dimmer at 0.8x value. Repeat wraps the hue, so
            // 0.02 − 0.055 becomes 0.965.
            _bandA = Color.HSVToRGB(Mathf.Repeat(h - shift, 1f), Mathf.Clamp01(s * 0.7f), Mathf.Clamp01(v * 1.0f));
            _bandB = Color.HSVToRGB(Mathf.Repeat(h + shift, 1f), Mathf.Clamp01(s * 1.0f), Mathf.Clamp01(v * 0.8f));
            _bandA.a = 1f;
            _bandB.a = 1f;
        }

        ParticleSystem.MinMaxGradient ColourBand(float glow)
        {
            // A two-colour gradient gives each particle a random start colour between the two
            // ends.
            return new ParticleSystem.MinMaxGradient(Tint(_bandA, glow), Tint(_bandB, glow));
        }

        static Color Tint(Color c, float glow)
        {
            // Negative glow is clamped to 0. Alpha stays as it is, so only brightness changes, not
            // transparency.
            glow = Mathf.Max(0f, glow);
            return new Color(c.r * glow, c.g * glow, c.b * glow, c.a);
        }

        static void Recolour(LineRenderer lr, Color c)
        {
            if (lr == null)
            {
                return;
            }
            lr.startColor = c;
            lr.endColor = c;
        }

        /// <summary>
        /// The child shares this object's layer. SetParent with false keeps the local position
        /// given. Recording it in _parts is what lets Teardown and SetVisible reach it.
        /// </summary>
        GameObject Child(string name, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            _parts.Add(go);
            return go;
        }

        LineRenderer BuildCircle(string name, Vector3 pos, float radius, Material mat, float width, bool vertical)
        {
            LineRenderer lr = Child(name, pos).AddComponent<LineRenderer>();
            // With RingSegments + 1 points, the last point repeats the first and closes the
            // circle, since loop is off.
            Vector3[] pts = new Vector3[RingSegments + 1];
            for (int i = 0; i <= RingSegments; i++)
            {
                float a = 2f * Mathf.PI / RingSegments * i;
                float x = Mathf.Cos(a) * radius;
                float y = Mathf.Sin(a) * radius;
                // A vertical circle lies in the XY plane, facing along Z. Otherwise it lies flat
                // in XZ.
                pts[i] = vertical ? new Vector3(x, y, 0f) : new Vector3(x, 0f, y);
            }
            Line(lr, mat, width, pts);
            return lr;
        }

        void Line(LineRenderer lr, Material mat, float width, Vector3[] pts)
        {
            // Positions are in local space, so rotating the child's transform in Update rotates
            // the drawn shape.
            lr.useWorldSpace = false;
            lr.loop = false;
            lr.material = mat;
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
            lr.startWidth = lr.endWidth = width;
            lr.startColor = Colour;
            lr.endColor = Colour;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // View alignment turns the line's width toward the camera.
            lr.alignment = LineAlignment.View;
        }

        static void Width(LineRenderer lr, float w)
        {
            if (lr == null)
            {
                return;
            }
            lr.startWidth = lr.endWidth = w;
        }

        // Fade in / out over each particle's life so they do not just pop.
        static void FadeInOut(ParticleSystem ps)
        {
            // Alpha fades in by 25% of a particle's life, holds until 65%, then fades out by the
            // end. Colour stays white, so the start colour shows through.
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(1f, 0.65f), new GradientAlphaKey(0f, 1f)
                });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        static void Atlas(ParticleSystem ps)
        {
            ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            // A 4×4 atlas holds 16 glyph tiles. A random startFrame between 0 and 16 picks a tile
            // for each particle, and a frameOverTime of 0 holds it for the particle's whole life.
            sheet.numTilesX = 4;
            sheet.numTilesY = 4;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 16f);
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        }
    }
}
