// Game stand-in, not the game: placeholder vanilla content (blank boxes of plausible sizes), the game's
// start and a world load, as the example and the tests drive them.
using System;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

public static class ValheimGame
{
    private static Transform prefabs;
    private static ZNetScene scene;

    /// <summary>The game starts: vanilla prefabs into ZNetScene and ObjectDB, then Jotunn's OnVanillaPrefabsAvailable.</summary>
    public static void Start()
    {
        GameObject holder = new GameObject("_VanillaPrefabs");
        holder.SetActive(false);
        prefabs = holder.transform;
        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        scene = main.AddComponent<ZNetScene>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();

        GameObject sword = Prefab("SwordBronze", 0f, Vector3.zero, typeof(ItemDrop));
        GameObject attach = new GameObject("attach");
        attach.transform.SetParent(sword.transform, false);
        Box("Viking_Sword (1)", attach.transform, 0.5f, new Vector3(0.08f, 1.1f, 0.02f)).layer = 12;
        db.m_items.Add(sword);
        foreach (string item in new[] { "Bronze", "Wood", "LeatherScraps", "Coins", "Amber" })
            db.m_items.Add(Prefab(item, 0.05f, new Vector3(0.2f, 0.1f, 0.2f), typeof(ItemDrop)));
        foreach (GameObject item in db.m_items) item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + item.name.ToLowerInvariant();

        Prefab("forge", 1f, new Vector3(2f, 2f, 2f), typeof(CraftingStation));
        Prefab("TreasureChest_blackforest", 0.4f, new Vector3(1.2f, 0.8f, 0.8f), typeof(Container));
        Prefab("fire_pit", 0.15f, new Vector3(1.4f, 0.3f, 1.4f), typeof(Fireplace)).GetComponent<Fireplace>().m_startFuel = 1f;
        Prefab("jute_carpet", 0.01f, new Vector3(2f, 0.02f, 3f));
        Prefab("rug_straw", 0f, new Vector3(1.6f, 0.04f, 2.2f));
        Prefab("wood_pole2", 1f, new Vector3(0.2f, 2f, 0.2f));
        Prefab("wood_pole_log_4_worn", 2f, new Vector3(0.3f, 4f, 0.3f));
        foreach (string banner in new[] { "piece_banner09", "piece_banner04", "piece_banner08" })
            Prefab(banner, -0.9f, new Vector3(0.9f, 1.8f, 0.04f)); // thin cloth hanging from its top
        Prefab("bone_stack", 0.2f, new Vector3(0.8f, 0.4f, 0.6f));
        Prefab("Skull1", 0f, new Vector3(0.25f, 0.3f, 0.3f));
        Prefab("Skull2", 0f, new Vector3(0.22f, 0.28f, 0.3f));
        Prefab("Spawner_Greydwarf", 0.5f, Vector3.one);

        // loaded smoke materials, and the soft-referenced assets that are made when first loaded
        SmokeMaterial("smoke", "_TintColor");
        SmokeMaterial("ghost_smoke", "_Color", "_EmissionColor");
        AssetLoader.Add("wraith_smoke", typeof(Material), () => SmokeMaterial("wraith_smoke", "_Color", "_EmissionColor"));
        AssetLoader.Add("RuneStone_BlackForest", typeof(GameObject), () =>
        {
            GameObject stone = Box("RuneStone_BlackForest", prefabs, 1.1f, new Vector3(1f, 2.4f, 0.4f));
            RuneStone rune = stone.AddComponent<RuneStone>();
            rune.m_topic = "$rune_blackforest_topic";
            rune.m_randomTexts.Add(new RuneStone.RandomRuneText { m_topic = "$rune_blackforest_topic", m_text = "$rune_blackforest_text1" });
            rune.m_randomTexts.Add(new RuneStone.RandomRuneText { m_topic = "$rune_blackforest_topic", m_text = "$rune_blackforest_text2" });
            return stone;
        });

        main.SetActive(true);
        AssetManager.Instance.ready = true;
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    /// <summary>A world loads: Jotunn's location events around adding the custom locations to ZoneSystem.</summary>
    public static void LoadWorld() => ZoneManager.Instance.RegisterLocations();

    internal static void ResetStandIn()
    {
        AssetLoader.Clear();
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        ZoneSystem.instance = null;
    }

    private static GameObject Prefab(string name, float centerY, Vector3 size, params Type[] components)
    {
        GameObject prefab = size == Vector3.zero ? new GameObject(name) : Box(name, prefabs, centerY, size);
        prefab.transform.SetParent(prefabs, false);
        foreach (Type component in components) prefab.AddComponent(component);
        scene.m_prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Box(string name, Transform parent, float centerY, Vector3 size)
    {
        GameObject box = new GameObject(name);
        box.transform.SetParent(parent, false);
        box.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0f, centerY, 0f), size) };
        box.AddComponent<MeshRenderer>();
        return box;
    }

    private static Material SmokeMaterial(string name, params string[] colorProperties) =>
        new Material(new Shader("Particles/Standard Unlit", colorProperties)) { name = name, mainTexture = new Texture(name + "_tex") };
}
