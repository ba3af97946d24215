// Jotunn replacement, not the Jotunn library: the managers, entities, configs and utils that the plug-in
// calls, doing their work over the game stand-in's registries (stubs/Valheim).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Settings tags read by the configuration manager.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        /// <summary>Raised by the game once its vanilla prefabs are loaded.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, CustomPrefab> prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject container;

        /// <summary>Prefabs added by mods, then the game's ZNetScene, then the loaded objects.</summary>
        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab) return custom.Prefab;
            GameObject vanilla = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            return vanilla ? vanilla : Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>A copy of the base under an inactive container, so that none of its behaviours wakes.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) return null;
            GameObject clone = Object.Instantiate(source, Container(ref container, "_JotunnPrefabs"), false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab prefab)
        {
            // Here a second prefab with the same name replaces the first. It also goes into
            // ZNetScene at once, so ZNetScene.instance must already exist. Jotunn refuses a
            // duplicate name with a warning, and it registers its prefabs when the game's
            // ZNetScene wakes.
            prefabs[prefab.Prefab.name] = prefab;
            AddToScene(prefab.Prefab);
        }

        internal static void AddToScene(GameObject prefab)
        {
            ZNetScene.instance.m_prefabs.Add(prefab);
            ZNetScene.instance.m_namedPrefabs[prefab.name] = prefab;
        }

        internal static Transform Container(ref GameObject container, string name)
        {
            if (!container)
            {
                container = new GameObject(name);
                container.SetActive(false);
            }
            return container.transform;
        }

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Stand-in only: forgets every registration and handler, for a new scene.</summary>
        internal static void ResetStandIn()
        {
            Instance = new PrefabManager();
            OnVanillaPrefabsAvailable = null;
            Cache.ClearAll();
            ItemManager.Instance = new ItemManager();
            ZoneManager.ResetStandIn();
            AssetManager.Instance = new AssetManager();
        }

        /// <summary>Loaded objects by type and name; what it finds for a type is kept until Clear.</summary>
        public static class Cache
        {
            private static readonly Dictionary<Type, Dictionary<string, Object>> ByType = new Dictionary<Type, Dictionary<string, Object>>();

            public static T GetPrefab<T>(string name) where T : Object
            {
                if (!ByType.TryGetValue(typeof(T), out Dictionary<string, Object> named))
                {
                    ByType[typeof(T)] = named = new Dictionary<string, Object>();
                    foreach (T o in Resources.FindObjectsOfTypeAll<T>())
                        if (o.name != null && !named.ContainsKey(o.name)) named[o.name] = o;
                }
                return named.TryGetValue(name, out Object found) ? (T)found : null;
            }

            public static void Clear<T>() => ByType.Remove(typeof(T));

            internal static void ClearAll() => ByType.Clear();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; internal set; } = new ItemManager();

        private readonly Dictionary<string, CustomItem> items = new Dictionary<string, CustomItem>();

        /// <summary>False for a name already registered; else the item goes to ZNetScene and ObjectDB, with its recipe.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (items.ContainsKey(customItem.Name)) return false;
            items.Add(customItem.Name, customItem);
            // The item goes into ZNetScene and ObjectDB at once, so both instances must exist at
            // this call. Jotunn holds the item and adds it when ObjectDB wakes.
            PrefabManager.AddToScene(customItem.ItemPrefab);
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            if (customItem.Recipe != null) ObjectDB.instance.m_recipes.Add(customItem.Recipe.Recipe);
            return true;
        }
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; private set; } = new ZoneManager();

        /// <summary>Raised at world load, before the custom locations go to ZoneSystem.</summary>
        public static event Action OnVanillaLocationsAvailable;
        /// <summary>Raised at world load, once the custom locations are in ZoneSystem.</summary>
        public static event Action OnLocationsRegistered;

        private readonly Dictionary<string, CustomLocation> locations = new Dictionary<string, CustomLocation>();
        private GameObject container;

        public GameObject CreateLocationContainer(string name)
        {
            GameObject location = new GameObject(name);
            location.transform.SetParent(PrefabManager.Container(ref container, "_JotunnLocations"), false);
            return location;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            string name = customLocation.ZoneLocation.m_prefabName;
            if (locations.ContainsKey(name)) return false;
            locations.Add(name, customLocation);
            return true;
        }

        public ZoneSystem.ZoneLocation GetZoneLocation(string name) =>
            ZoneSystem.instance ? ZoneSystem.instance.m_locations.Find(l => l.m_prefabName == name) : null;

        internal void RegisterLocations()
        {
            OnVanillaLocationsAvailable?.Invoke();
            foreach (CustomLocation location in locations.Values) ZoneSystem.instance.m_locations.Add(location.ZoneLocation);
            OnLocationsRegistered?.Invoke();
        }

        internal static void ResetStandIn()
        {
            Instance = new ZoneManager();
            OnVanillaLocationsAvailable = null;
            OnLocationsRegistered = null;
        }
    }

    public class AssetManager
    {
        public static AssetManager Instance { get; internal set; } = new AssetManager();

        internal bool ready;

        public bool IsReady() => ready;

        /// <summary>The game's soft-referenced asset of that type and name; not valid for an unknown one.</summary>
        public SoftReference<T> GetSoftReference<T>(string name) where T : Object =>
            AssetLoader.Has(name, typeof(T)) ? new SoftReference<T>(name) : default(SoftReference<T>);
    }

    /// <summary>Renderer stand-in: nothing is drawn, a render is a blank sprite.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite(target.name, 128f, 128f);
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>
        /// fixReference is ignored here. In Jotunn, true makes the prefab's mock references get
        /// swapped for the vanilla objects when it is registered.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        /// <summary>
        /// Both flags are ignored here. In Jotunn they make the recipe's and its requirements' mock
        /// references resolve to vanilla objects.
        /// </summary>
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) { Recipe = recipe; }
    }

    public class CustomItem
    {
        public string Name { get; }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        /// <summary>Clones the base, applies the config, and builds the recipe when the config has requirements.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Name = name;
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (!ItemDrop) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            shared.m_icons = itemConfig.Icons ?? shared.m_icons;
            if (itemConfig.Requirements.Length == 0) return;
            Recipe = new CustomRecipe(new Recipe
            {
                name = "Recipe_" + name,
                m_item = ItemDrop,
                m_craftingStation = Find<CraftingStation>(itemConfig.CraftingStation),
                m_minStationLevel = itemConfig.MinStationLevel,
                m_resources = itemConfig.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = Find<ItemDrop>(r.Item),
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel,
                    m_recover = r.Recover,
                }).ToArray(),
            }, true, true);
        }

        private static T Find<T>(string prefabName) where T : Component
        {
            GameObject prefab = string.IsNullOrEmpty(prefabName) ? null : PrefabManager.Instance.GetPrefab(prefabName);
            return prefab ? prefab.GetComponent<T>() : null;
        }
    }

    public class CustomLocation
    {
        public Location Location { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Location = exteriorPrefab.GetComponent<Location>() ?? exteriorPrefab.AddComponent<Location>();
            Location.m_exteriorRadius = locationConfig.ExteriorRadius;
            Location.m_clearArea = locationConfig.ClearArea;
            // Only biome, area and quantity reach the ZoneLocation here, and fixReference is
            // ignored. Jotunn also carries the other LocationConfig settings, such as the
            // distances, altitude, group and random rotation, into the location it registers.
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_prefabName = exteriorPrefab.name,
                m_biome = locationConfig.Biome,
                m_biomeArea = locationConfig.BiomeArea,
                m_quantity = locationConfig.Quantity,
            };
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public Sprite[] Icons { get; set; }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public static class CraftingStations
    {
        public const string Forge = "forge";
    }

    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public int Quantity { get; set; }
        public bool Priotized { get; set; }
        public float ExteriorRadius { get; set; }
        public bool ClearArea { get; set; }
        public float MinDistance { get; set; }
        public float MaxDistance { get; set; }
        public float MinAltitude { get; set; }
        public float MaxTerrainDelta { get; set; }
        public bool RandomRotation { get; set; }
        public string Group { get; set; }
        public float MinDistanceFromSimilar { get; set; }
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundle(string bundlePath) => AssetBundle.LoadFromFile(bundlePath);
    }
}
