// Engine stand-in, not Unity: lights, materials, meshes, renderers, colliders and the asset bundle reader.
// Nothing is drawn; the values are kept for whoever reads them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
    }

    /// <summary>Stand-in: a shader is its name and the colour properties its materials have.</summary>
    public class Shader : Object
    {
        internal readonly string[] colorProperties;

        public Shader(string name, params string[] colorProperties)
        {
            this.name = name;
            this.colorProperties = colorProperties;
        }

        /// <summary>
        /// This is always true here. Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
    }

    public class Texture : Object
    {
        public Texture(string name) { this.name = name; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;
        public Shader shader;
        public Texture mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
            colors = shader.colorProperties.ToDictionary(p => p, p => Color.white);
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            colors = new Dictionary<string, Color>(source.colors);
        }

        public bool HasProperty(string property) => colors.ContainsKey(property);
        public void SetColor(string property, Color color) { if (HasProperty(property)) colors[property] = color; }
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : default(Color);
    }

    public class Sprite : Object
    {
        public Rect rect;

        /// <summary>Stand-in constructor: a blank sprite of the given size.</summary>
        public Sprite(string name, float width, float height)
        {
            this.name = name;
            rect = new Rect(0f, 0f, width, height);
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component { }

    public class BoxCollider : Collider { }

    /// <summary>
    /// Reads the placeholder bundle format: one asset a line, "GameObject path Component..." (a path a/b
    /// makes b a child of a) or "Sprite name width height"; "#" lines are comments. Its GameObjects are
    /// prefabs, held under an inactive root.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject root = new GameObject("AssetBundle " + bundle.name);
            root.SetActive(false);
            foreach (string line in File.ReadAllLines(path))
            {
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 2 || w[0].StartsWith("#")) continue;
                if (w[0] == "Sprite")
                {
                    bundle.assets[w[1]] = new Sprite(w[1], float.Parse(w[2], CultureInfo.InvariantCulture), float.Parse(w[3], CultureInfo.InvariantCulture));
                    continue;
                }
                int slash = w[1].LastIndexOf('/');
                GameObject go = new GameObject(w[1].Substring(slash + 1));
                go.transform.SetParent(slash < 0 ? root.transform : root.transform.Find(w[1].Substring(0, slash)), false);
                foreach (string component in w.Skip(2))
                    go.AddComponent(typeof(AssetBundle).Assembly.GetType("UnityEngine." + component, true));
                if (slash < 0) bundle.assets[w[1]] = go;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object o) ? o as T : null;
        /// <summary>
        /// This gives bare names in lower case. Unity lists each asset by its full lower-case path
        /// inside the bundle, extension included.
        /// </summary>
        public string[] GetAllAssetNames() => assets.Keys.Select(k => k.ToLowerInvariant()).ToArray();
    }
}
