// Engine stand-in, not Unity: a particle system that keeps its modules' values and its playing state.
// No particle is simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    [Serializable]
    public class AnimationCurve
    {
        /// <summary>
        /// Unity's keys are Keyframe structs, not a flat float array as here.
        /// </summary>
        public float[] keys; // time, value pairs

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { keys = new[] { timeStart, valueStart, timeEnd, valueEnd } };
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys;
        public GradientAlphaKey[] alphaKeys;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Unlike Unity's MinMaxCurve, this has no mode field. Constant, two-constant and curve
        /// values are told apart only by which fields hold values.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }

            public float constant => constantMax;
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        [Serializable]
        public class MainModule
        {
            public float duration = 5f;
            public bool loop = true, prewarm, playOnAwake = true;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles = 1000;
        }

        [Serializable] public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = new MinMaxCurve(10f); }
        [Serializable] public class ShapeModule { public bool enabled; public ParticleSystemShapeType shapeType; public Vector3 scale = Vector3.one, position, rotation; }
        [Serializable] public class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        [Serializable] public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        [Serializable] public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        [Serializable] public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z; }

        [Serializable]
        public class NoiseModule
        {
            public bool enabled, damping;
            public MinMaxCurve strength, scrollSpeed;
            public float frequency;
            public int octaveCount;
            public ParticleSystemNoiseQuality quality;
        }

        /// <summary>
        /// Unity's module properties return structs that write through to the system. Here the
        /// properties return these same class instances, so settings made through them still stick.
        /// </summary>
        private MainModule mainModule = new MainModule();
        private EmissionModule emissionModule = new EmissionModule();
        private ShapeModule shapeModule = new ShapeModule();
        private VelocityOverLifetimeModule velocityModule = new VelocityOverLifetimeModule();
        private NoiseModule noiseModule = new NoiseModule();
        private ColorOverLifetimeModule colorModule = new ColorOverLifetimeModule();
        private SizeOverLifetimeModule sizeModule = new SizeOverLifetimeModule();
        private RotationOverLifetimeModule rotationModule = new RotationOverLifetimeModule();
        private bool playing;

        public MainModule main => mainModule;
        public EmissionModule emission => emissionModule;
        public ShapeModule shape => shapeModule;
        public VelocityOverLifetimeModule velocityOverLifetime => velocityModule;
        public NoiseModule noise => noiseModule;
        public ColorOverLifetimeModule colorOverLifetime => colorModule;
        public SizeOverLifetimeModule sizeOverLifetime => sizeModule;
        public RotationOverLifetimeModule rotationOverLifetime => rotationModule;
        public bool isPlaying => playing;

        public void Play(bool withChildren) => SetPlaying(withChildren, true);
        /// <summary>
        /// The stopBehavior argument is ignored. With no particles simulated, Stop only clears the
        /// playing flag, whichever behaviour is passed.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => SetPlaying(withChildren, false);

        private void SetPlaying(bool withChildren, bool value)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) ps.playing = value;
        }

        // playOnAwake: starts when it becomes active
        private void OnEnable()
        {
            if (mainModule.playOnAwake) playing = true;
        }

        // as in Unity, adding a particle system adds its renderer
        internal override void OnAdded() => gameObject.AddComponent<ParticleSystemRenderer>();
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public ParticleSystemSortMode sortMode;
        public float maxParticleSize = 0.5f;
    }
}
