using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex
{
    // Remembers the vanilla portal effects the rune VFX hides (particle
    // systems and lights under the gate) and the frame's emission colours
    // before a tint, so that both can be put back exactly as they were.
    public class GalrotroVanillaVFXState : MonoBehaviour
    {
        struct HiddenParticles
        {
            public ParticleSystem System;
            public Renderer Renderer;
            public bool WasPlaying;
            public bool RendererWasOn;
        }

        readonly List<HiddenParticles> _particles = new List<HiddenParticles>();
        readonly List<KeyValuePair<Light, bool>> _lights = new List<KeyValuePair<Light, bool>>();
        bool _stripped;

        TeleportWorld _tinted;
        Color _origUnconnected, _origTargetFound;

        // Hide the vanilla effects. Runs on every refresh: only the first
        // call saves state, later ones leave it alone until Restore.
        public void Strip(TeleportWorld portal)
        {
            if (portal == null || _stripped)
                return;
            _stripped = true;

            // The target-found effect is switched by the UpdatePortal prefix.
            Transform skip = portal.m_target_found != null ? portal.m_target_found.transform : null;

            foreach (ParticleSystem ps in portal.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null || (skip != null && ps.transform.IsChildOf(skip)))
                    continue;
                Renderer r = ps.GetComponent<Renderer>();
                _particles.Add(new HiddenParticles
                {
                    System = ps,
                    Renderer = r,
                    WasPlaying = ps.isPlaying,
                    RendererWasOn = r != null && r.enabled,
                });
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (r != null)
                    r.enabled = false;
            }

            foreach (Light l in portal.GetComponentsInChildren<Light>(true))
            {
                if (l == null || (skip != null && l.transform.IsChildOf(skip)))
                    continue;
                _lights.Add(new KeyValuePair<Light, bool>(l, l.enabled));
                l.enabled = false;
            }

            Configuration.LogDebug($"Vanilla VFX stripped: {_particles.Count} particle system(s), {_lights.Count} light(s).");
        }

        public void Restore(TeleportWorld portal)
        {
            if (!_stripped)
                return;
            _stripped = false;

            foreach (HiddenParticles h in _particles)
            {
                if (h.System == null)
                    continue;
                if (h.Renderer != null)
                    h.Renderer.enabled = h.RendererWasOn;
                if (h.WasPlaying)
                    h.System.Play(true);
            }
            foreach (KeyValuePair<Light, bool> entry in _lights)
            {
                if (entry.Key != null)
                    entry.Key.enabled = entry.Value;
            }

            _particles.Clear();
            _lights.Clear();
        }

        // The UpdatePortal/Update prefixes lerp the frame's emission between
        // these two fields every frame, so the tint goes into the fields.
        public void SyncTint(TeleportWorld portal, bool tintFrame)
        {
            if (portal == null)
                return;
            if (!tintFrame)
            {
                RestoreTint();
                return;
            }

            if (_tinted != portal)
            {
                RestoreTint();
                _tinted = portal;
                _origUnconnected = portal.m_colorUnconnected;
                _origTargetFound = portal.m_colorTargetfound;
            }

            Color c = Configuration.vfxColour != null ? Configuration.vfxColour.Value : new Color(0.3f, 1f, 0.55f);
            portal.m_colorUnconnected = new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f, 1f);
            portal.m_colorTargetfound = new Color(c.r * 1.6f, c.g * 1.6f, c.b * 1.6f, 1f);
        }

        public void RestoreTint()
        {
            if (_tinted == null)
            {
                _tinted = null; // drops a destroyed portal too
                return;
            }
            _tinted.m_colorUnconnected = _origUnconnected;
            _tinted.m_colorTargetfound = _origTargetFound;
            _tinted = null;
        }
    }
}
