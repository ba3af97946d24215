/*
 * Runs per installed aura: a random phase offsets a two-sine pulse of the point light, and a
 * cached settings version makes Apply run when enabled and again only after a config change. Apply
 * pushes intensity, range, smoke rate and particle cap into the components and shows or hides the
 * smoke object.
 */
using UnityEngine;

namespace NH_JesterSword02
{
    // Attached to the instance's visual in GlowAura.Install. Pulses the point light around
    // baseIntensity and re-applies the config whenever GlowAura.SettingsVersion moves.
    internal sealed class JesterAura : MonoBehaviour
    {
        public const float PulseAmplitude = 0.08f;

        public Light glow;
        public ParticleSystem smoke;

        /// <summary>
        /// SettingsVersion starts at 0 and only grows, so -1 never matches it.
        /// </summary>
        int appliedVersion = -1;
        float phase;
        float baseIntensity;

        void Awake()
        {
            phase = Random.value * 100f;
            if (!glow) glow = GetComponentInChildren<Light>(true);
            if (!smoke) smoke = GetComponentInChildren<ParticleSystem>(true);
        }

        void OnEnable()
        {
            Apply();
        }

        void Update()
        {
            if (appliedVersion != GlowAura.SettingsVersion) Apply();

            if (glow)
            {
                float t = Time.time + phase;
                // Smooth multi-frequency wobble, peak deviation at most PulseAmplitude.
                float n = 0.65f * Mathf.Sin(t * 1.3f) + 0.35f * Mathf.Sin(t * 3.1f);
                glow.intensity = baseIntensity * (1f + PulseAmplitude * n);
            }
        }

        // Re-reads the config into the components.
        void Apply()
        {
            appliedVersion = GlowAura.SettingsVersion;
            baseIntensity = GlowAura.Intensity;
            if (glow)
            {
                glow.intensity = baseIntensity;
                glow.range = GlowAura.Range;
            }

            if (!smoke) return;
            bool on = GlowAura.SmokeOn;
            if (on)
            {
                float amount = GlowAura.Amount;
                var main = smoke.main;
                main.maxParticles = Mathf.CeilToInt(GlowAura.BaseMaxParticles * Mathf.Max(1f, amount));
                var emission = smoke.emission;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(GlowAura.BaseRate * amount);
                // The object is reactivated before Play, since a system on an inactive object does
                // not play.
                if (!smoke.gameObject.activeSelf) smoke.gameObject.SetActive(true);
                if (!smoke.isPlaying) smoke.Play(true);
            }
            else if (smoke.gameObject.activeSelf)
            {
                smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                smoke.gameObject.SetActive(false);
            }
        }
    }
}
