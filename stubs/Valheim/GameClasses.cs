// Game stand-in, not the game: its classes with the fields that the plug-in and the Jotunn replacement use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private void Awake() { instance = this; }

    [Serializable]
    public class ZoneLocation
    {
        public string m_prefabName;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 10f;
    public bool m_clearArea = true;
    public bool m_noBuild = true;
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }

    public bool m_level, m_square = true, m_smooth, m_paintCleared = true;
    public float m_levelRadius = 2f, m_levelOffset, m_smoothRadius = 2f, m_smoothPower = 3f, m_paintRadius = 2f, m_paintStrength = 1f;
    public PaintType m_paintType;
}

public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
}

public class Container : MonoBehaviour
{
    public DropTable m_defaultItems = new DropTable();
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }
}

public class RuneStone : MonoBehaviour
{
    public string m_name = "Rune stone", m_topic = "", m_label = "", m_text = "", m_locationName = "", m_dreamCinematic = "";
    public bool m_showMap;
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();

    [Serializable]
    public class RandomRuneText
    {
        public string m_topic = "", m_label = "", m_text = "";
    }
}

public class ZNetView : MonoBehaviour { }

namespace SoftReferenceableAssets
{
    /// <summary>A handle on one of the game's soft-referenced assets; Asset is null until it is loaded.</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly string assetName;

        public SoftReference(string assetName) { this.assetName = assetName; }

        public bool IsValid => assetName != null;
        public T Asset => AssetLoader.Loaded(assetName) as T;
        public void Load() => AssetLoader.Load(assetName);
    }

    /// <summary>Stand-in: the soft-referenced assets, each made when it is first loaded.</summary>
    internal static class AssetLoader
    {
        private static readonly Dictionary<string, (Type type, Func<UnityEngine.Object> make)> Assets = new Dictionary<string, (Type, Func<UnityEngine.Object>)>();
        private static readonly Dictionary<string, UnityEngine.Object> LoadedAssets = new Dictionary<string, UnityEngine.Object>();

        internal static void Add(string name, Type type, Func<UnityEngine.Object> make) => Assets[name] = (type, make);
        internal static bool Has(string name, Type type) => Assets.TryGetValue(name, out var a) && type.IsAssignableFrom(a.type);

        internal static void Load(string name)
        {
            if (!Loaded(name)) LoadedAssets[name] = Assets[name].make();
        }

        internal static UnityEngine.Object Loaded(string name) =>
            name != null && LoadedAssets.TryGetValue(name, out UnityEngine.Object o) && o ? o : null;

        internal static void Clear()
        {
            Assets.Clear();
            LoadedAssets.Clear();
        }
    }
}
