/*
 * Binds four client-side config entries for a sword's purple point light and smoke aura, and
 * builds that aura on a visual object. Install sets the light from the current config, gets a
 * tinted smoke material (cached after the first success), builds a child particle system laid
 * along the blade, and finally adds a JesterAura component that handles every later update. Config
 * changes never touch components directly: each change only increments SettingsVersion, which
 * every JesterAura compares each frame before re-applying. The static getters clamp values again
 * and fall back to defaults when BindConfig has not run.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace NH_JesterSword02
{
    internal static class GlowAura
    {
        /// <summary>
        /// Config section name shared by all four entries.
        /// </summary>
        public const string Section = "Glow and aura";

        /// <summary>
        /// Name given to the child GameObject that holds the particle system.
        /// </summary>
        public const string SmokeObjectName = "NH_JesterSword02_Smoke";
        public const string SmokeMaterialName = "NH_JesterSword02_SmokeMat";
        /// <summary>
        /// Scaled by Amount in JesterAura.Apply, so Amount 2 gives 28 puffs per second and Amount
        /// 0.5 gives 7.
        /// </summary>
        public const float BaseRate = 14f;      // particles per second at Amount 1
        /// <summary>
        /// Apply multiplies this by max(1, Amount), so the cap never drops below 60: Amount 0.5
        /// keeps 60, 1.5 gives 90 and 2 gives 120.
        /// </summary>
        public const int BaseMaxParticles = 60; // live-particle cap at Amount 1

        public static ConfigEntry<float> GlowIntensity;
        public static ConfigEntry<float> GlowRange;
        public static ConfigEntry<bool> SmokeEnabled;
        public static ConfigEntry<float> SmokeAmount;

        // Bumped by the SettingChanged handlers; JesterAura re-applies whenever it moves.
        public static int SettingsVersion;

        public static void BindConfig(ConfigFile config)
        {
            // The acceptable range keeps the stored value within 0 to 8; the Intensity getter
            // below re-checks only the lower bound.
            GlowIntensity = config.Bind(Section, "GlowIntensity", 3f,
                new ConfigDescription("Brightness of the sword's dark purple point light (client-side). " +
                    "1.1.0 used 1.75.",
                    new AcceptableValueRange<float>(0f, 8f)));
            GlowRange = config.Bind(Section, "GlowRange", 3f,
                new ConfigDescription("Range of the purple point light in metres (client-side). " +
                    "1.1.0 used 1.75.",
                    new AcceptableValueRange<float>(0.5f, 8f)));
            SmokeEnabled = config.Bind(Section, "SmokeEnabled", true,
                "Show the dark purple smoke aura around the blade (client-side).");
            // At 0, SmokeOn turns false, so Apply stops and deactivates the smoke object instead
            // of emitting at a zero rate.
            SmokeAmount = config.Bind(Section, "SmokeAmount", 1f,
                new ConfigDescription("Smoke amount multiplier (client-side). 1 = about 14 puffs per second, " +
                    "max 60 at a time. 0 = no smoke.",
                    new AcceptableValueRange<float>(0f, 2f)));

            // One shared handler for all four entries, so several edits within one frame lead to a
            // single re-apply per JesterAura on its next Update.
            EventHandler bump = (_, __) => SettingsVersion++;
            GlowIntensity.SettingChanged += bump;
            GlowRange.SettingChanged += bump;
            SmokeEnabled.SettingChanged += bump;
            SmokeAmount.SettingChanged += bump;
        }

        /// <summary>
        /// Each getter returns its default (3, 3, 1) while the entries are still null; Range floors
        /// at 0.1 rather than the 0.5 config minimum.
        /// </summary>
        public static float Intensity => GlowIntensity != null ? Mathf.Max(0f, GlowIntensity.Value) : 3f;
        public static float Range => GlowRange != null ? Mathf.Max(0.1f, GlowRange.Value) : 3f;
        public static float Amount => SmokeAmount != null ? Mathf.Clamp(SmokeAmount.Value, 0f, 2f) : 1f;
        /// <summary>
        /// A null SmokeEnabled counts as on, and an Amount at or below 0.001 counts as off even
        /// when the toggle is on.
        /// </summary>
        public static bool SmokeOn => (SmokeEnabled == null || SmokeEnabled.Value) && Amount > 0.001f;

        // Sets up the point light, attaches the smoke as a child of the visual and adds the JesterAura driver.
        public static void Install(GameObject visual, Light glow, ManualLogSource log)
        {
            // A null or destroyed light skips setup and logging, but it is still handed to
            // JesterAura below.
            if (glow)
            {
                glow.intensity = Intensity;
                glow.range = Range;
                log.LogInfo("NHJS2: glow set intensity " + glow.intensity.ToString("F2")
                    + " range " + glow.range.ToString("F2")
                    + " color #" + UnityEngine.ColorUtility.ToHtmlStringRGB(glow.color)
                    + " (pulse +/-" + (JesterAura.PulseAmplitude * 100f).ToString("F0") + "%)");
            }

            ParticleSystem smoke = null;
            // When no material resolves, smoke stays null and the aura drives only the light.
            Material mat = GetSmokeMaterial(log);
            if (mat)
            {
                // The smoke object takes the visual's layer, so it sits on the same layer as the
                // sword.
                smoke = CreateSmoke(visual.transform, mat, visual.layer);
                log.LogInfo("NHJS2: smoke aura attached (material " + mat.name
                    + ", shader " + (mat.shader ? mat.shader.name : "<null>")
                    + ", rate " + BaseRate + "/s x" + Amount.ToString("F2")
                    + ", max " + smoke.main.maxParticles + ", enabled " + SmokeOn + ")");
            }
            else
            {
                log.LogWarning("NHJS2: no vanilla smoke material found ("
                    + string.Join(", ", VanillaSmokeMaterials) + "); smoke aura skipped");
            }

            // Added last. On an active visual, Unity runs Awake and OnEnable inside AddComponent,
            // before the two assignments below, so the first Apply works on whatever Awake found
            // among the children; the assignments then replace those lookups.
            JesterAura aura = visual.AddComponent<JesterAura>();
            aura.glow = glow;
            aura.smoke = smoke;
        }

        // Clone of a vanilla smoke material, recoloured dark purple. Resolved in priority order:
        // the soft reference via Jotunn's AssetManager (the handle is kept), then PrefabManager's cache.
        private static readonly string[] VanillaSmokeMaterials = new[] { "wraith_smoke", "smoke", "ghost_smoke" };
        /// <summary>
        /// Static, so the handle outlives this call; it is written only when a soft reference
        /// actually yields an asset.
        /// </summary>
        private static SoftReferenceableAssets.SoftReference<Material> vanillaRef;
        /// <summary>
        /// Once set, every later Install shares this single material instance and skips the lookup.
        /// </summary>
        private static Material smokeMaterial;

        static Material GetSmokeMaterial(ManualLogSource log)
        {
            if (smokeMaterial) return smokeMaterial;
            Material source = null;
            string resolvedFrom = null;
            // Names are tried in array order and the first one resolved by either route wins; if
            // "wraith_smoke" resolves by neither, a warning is logged and "smoke" is tried next.
            foreach (string vanillaName in VanillaSmokeMaterials)
            {
                try
                {
                    // Used only once AssetManager reports ready; otherwise the loop goes straight
                    // to the cache lookup.
                    if (AssetManager.Instance.IsReady())
                    {
                        SoftReferenceableAssets.SoftReference<Material> sref =
                            AssetManager.Instance.GetSoftReference<Material>(vanillaName);
                        if (sref.IsValid)
                        {
                            sref.Load();
                            if (sref.Asset)
                            {
                                vanillaRef = sref;
                                source = sref.Asset;
                                resolvedFrom = "SoftRef " + vanillaName;
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception for one name is logged, and that same name still gets the cache
                    // attempt below.
                    log.LogWarning("NHJS2: soft reference lookup for " + vanillaName + " failed: " + ex.Message);
                }

                if (!source)
                {
                    Material cached = PrefabManager.Cache.GetPrefab<Material>(vanillaName);
                    if (cached)
                    {
                        source = cached;
                        resolvedFrom = "PrefabManager.Cache " + vanillaName;
                    }
                }

                if (source) break;
                log.LogWarning("NHJS2: vanilla material " + vanillaName + " not found, trying the next one");
            }

            // A failed search is not cached, so the next Install searches again.
            if (!source) return null;

            // Name the clone after the resolved source.
            Material mat = new Material(source) { name = SmokeMaterialName + " (" + source.name + ")" };
            // Property checks let the tint land in whichever colour slot the source shader has;
            // emission is set to black.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", MaterialTint);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", MaterialTint);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            smokeMaterial = mat;
            log.LogInfo("NHJS2: smoke material " + mat.name + " cloned from " + resolvedFrom
                + " shader=" + (mat.shader ? mat.shader.name : "<null>")
                + " supported=" + (mat.shader && mat.shader.isSupported)
                + " texture=" + (mat.mainTexture ? mat.mainTexture.name : "<none>"));
            return mat;
        }

        // Multiplies the vanilla material's own colour.
        static readonly Color MaterialTint = new Color(0.35f, 0.05f, 0.6f, 1f);
        /// <summary>
        /// Two-colour MinMaxGradient: each particle starts at a random pick between these, with
        /// alpha 0.5 or 0.35.
        /// </summary>
        static readonly Color SmokeColorA = new Color(0.6f, 0.45f, 0.7f, 0.5f);
        static readonly Color SmokeColorB = new Color(0.4f, 0.3f, 0.5f, 0.35f);

        // Blade midpoint in the visual's local space.
        static readonly Vector3 BladeMidpoint = new Vector3(0f, 0.271028f, 0.01f);
        // X/Z thin box in blade local space (rotating with the blade), spanning the Y axis.
        static readonly Vector3 BladeBox = new Vector3(0.06f, 0.72f, 0.025f);

        /// <summary>
        /// The child sits at the blade midpoint with identity rotation and unit scale, so the box
        /// shape's axes follow the visual's own axes.
        /// </summary>
        static ParticleSystem CreateSmoke(Transform parent, Material mat, int layer)
        {
            GameObject smokeGo = new GameObject(SmokeObjectName);
            smokeGo.layer = layer;
            smokeGo.transform.SetParent(parent, false);
            smokeGo.transform.localPosition = BladeMidpoint;
            smokeGo.transform.localRotation = Quaternion.identity;
            smokeGo.transform.localScale = Vector3.one;

            ParticleSystem ps = smokeGo.AddComponent<ParticleSystem>();
            // The newly added system is stopped and cleared before configuring, because settings
            // such as duration can only be changed while it is stopped; JesterAura.Apply starts it
            // later.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Every main-module and emission value is assigned explicitly.
            var main = ps.main;
            main.duration = 2f;
            main.loop = true;
            main.prewarm = false;
            main.playOnAwake = true;
            // With 14 per second and lifetimes of 1.5 to 2.5 s, roughly 21 to 35 puffs are alive
            // at once, under the 60 cap.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.03f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(SmokeColorA, SmokeColorB);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
            // World simulation leaves emitted puffs where they were born as the sword moves,
            // rather than dragging them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = BaseMaxParticles;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(BaseRate);

            // Narrow volume along the blade's Y axis (rotation zeroed: no tilted slab).
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = BladeBox;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;

            // Mostly upward, slow gentle drift.
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            // World-space velocity makes the drift point up in the world whatever the blade's
            // orientation.
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.02f, 0.02f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.02f, 0.02f);

            // Soft, low-amplitude wobble.
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.06f);
            noise.frequency = 0.8f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.15f);
            noise.octaveCount = 1;
            noise.quality = ParticleSystemNoiseQuality.Low;
            noise.damping = true;

            // Fade in, hold, fade out (white x per-particle alpha x material alpha).
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha goes from 0 at birth to full at 25% of lifetime, 0.7 at 65% and 0 at death.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                        new GradientAlphaKey(0.7f, 0.65f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            // puff
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // The size multiplier grows linearly from 0.6 to 1.3, so a 0.3 puff starts at 0.18 and
            // ends at 0.39.
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, 1.3f));

            var rol = ps.rotationOverLifetime;
            rol.enabled = true;
            rol.z = new ParticleSystem.MinMaxCurve(-0.34906584f, 0.34906584f);

            var r = smokeGo.GetComponent<ParticleSystemRenderer>();
            // Camera-facing billboards with no shadows and no depth sorting.
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.alignment = ParticleSystemRenderSpace.View;
            r.sortMode = ParticleSystemSortMode.None;
            r.maxParticleSize = 0.5f;

            return ps;
        }
    }
}
