/*
 * Builds a prefab that holds the camp and registers it as a game location, then finishes it when
 * the world loads. The constructor binds admin-only config entries. Build clones a chest prefab
 * with fixed drops, adds a ground modifier and props to a location container, registers the
 * location and subscribes two ZoneManager events. On the first vanilla-locations event a runestone
 * is copied into that same container. Every later event, and every lore setting change, rewrites
 * its text. Props are set on the ground from their mesh bounds, through LocalBounds and MinY.
 * Unhook detaches the events.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using SoftReferenceableAssets;
using UnityEngine;

namespace NH_JesterSword02
{
    /// <summary>
    /// Adds one small abandoned Jester Cry camp to Black Forest worlds: a fire pit,
    /// an NH_JesterCry_Chest carrying Jester Cry, straggling tent/pole/banner props,
    /// bones, and a readable runestone that tells the camp's story (lore text is a
    /// placeholder).
    ///
    /// The camp is built once and registered as a custom location. The one thing that
    /// needs the game's assets is appended when the world loads: a runestone copied from
    /// the game's own RuneStone_BlackForest asset.
    /// </summary>
    internal sealed class JesterCryCamp
    {
        /// <summary>
        /// Used as the container name, the location group and the key that OnLocationsRegistered
        /// looks up.
        /// </summary>
        public const string LocationName = "NH_JesterCryCamp";
        public const string ChestName = "NH_JesterCry_Chest";

        private const string ChestBase = "TreasureChest_blackforest";
        private const string RuneStoneAsset = "RuneStone_BlackForest";
        private const string RuneStoneObjectName = "NH_JesterCry_RuneStone";
        /// <summary>
        /// The placed spawner clone is given this exact name.
        /// </summary>
        private const string GuardSpawner = "Spawner_Greydwarf";

        public const string LoreTopic = "Jester Cry";
        /// <summary>
        /// Holds literal backslash-n pairs, the same form a config file stores, so
        /// LoreFromConfigValue treats the default and user text alike.
        /// </summary>
        public const string DefaultLore =
            "Bells rang in these pines, and laughter where no one should laugh.\\n" +
            "Jester Cry made camp here, and left before the fire was cold.\\n" +
            "Something bright was left behind for whoever came next.";

        private readonly ManualLogSource log;
        private readonly ConfigEntry<int> quantity;
        private readonly ConfigEntry<bool> guard;
        private readonly ConfigEntry<string> lore;

        /// <summary>
        /// Parent of every camp object, and of the runestone added later; null if Build failed
        /// before creating it.
        /// </summary>
        private GameObject container;
        private CustomLocation customLocation;
        /// <summary>
        /// Set only when AddRuneStone finds a RuneStone component; ApplyLore does nothing while it
        /// is null.
        /// </summary>
        private RuneStone runeStone;
        private SoftReference<GameObject> runeStoneRef;
        /// <summary>
        /// Makes sure the runestone copy is attempted at most once, even if the world-load event
        /// fires again.
        /// </summary>
        private bool runeStoneTried;

        public JesterCryCamp(ConfigFile config, ManualLogSource log)
        {
            this.log = log;
            // Each entry below carries this attribute, which marks it as admin-only for
            // configuration managers.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            quantity = config.Bind("Jester Cry camp", "Quantity", 3, new ConfigDescription(
                "How many Jester Cry camps are placed in the Black Forest of a world. 0 = none. Only affects worlds or areas generated after the change; existing camps are not added or removed.",
                new AcceptableValueRange<int>(0, 50), admin));
            guard = config.Bind("Jester Cry camp", "Guard", true, new ConfigDescription(
                "Add one vanilla Greydwarf spawner at camps generated from now on. Read at game start.", null, admin));
            lore = config.Bind("Jester Cry camp", "LoreText", DefaultLore, new ConfigDescription(
                "Runestone text at the camp (PLACEHOLDER lore). Use \\n for a new line.", null, admin));
            // Lets a text edit reach the runestone without a restart, once the stone exists.
            lore.SettingChanged += delegate (object s, EventArgs e) { ApplyLore(); };
        }

        /// <summary>Turns the \n sequences written in config files into real new lines.</summary>
        public static string LoreFromConfigValue(string value)
        {
            // Null becomes empty. For example, "a" followed by backslash, n and "b" becomes the
            // two lines "a" and "b".
            return (value ?? string.Empty).Replace("\\n", "\n");
        }

        /// <summary>
        /// Any exception is caught and logged. If it happens before the event subscriptions, the
        /// world-load steps never run.
        /// </summary>
        public void Build(GameObject swordPrefab)
        {
            try
            {
                // Names of game prefabs that were not found; the helpers append to it, and it is
                // logged once at the end.
                List<string> missing = new List<string>();
                GameObject chestPrefab = CreateChestPrefab(swordPrefab, missing);

                container = ZoneManager.Instance.CreateLocationContainer(LocationName);

                GameObject ground = new GameObject("NH_JesterCry_Ground");
                ground.transform.SetParent(container.transform, false);
                // Flattens the ground within 6 m of the centre and smooths it out to 9 m. It
                // paints dirt within 5 m, so the props stand on level, cleared ground.
                TerrainModifier terrain = ground.AddComponent<TerrainModifier>();
                terrain.m_level = true;
                terrain.m_levelRadius = 6f;
                terrain.m_levelOffset = 0f;
                terrain.m_square = false;
                terrain.m_smooth = true;
                terrain.m_smoothRadius = 9f;
                terrain.m_smoothPower = 3f;
                terrain.m_paintCleared = true;
                terrain.m_paintType = TerrainModifier.PaintType.Dirt;
                terrain.m_paintRadius = 5f;
                terrain.m_paintStrength = 1f;

                // Arguments after the position are yaw in degrees, extra x/z tilt and how far the
                // lowest point sinks below ground.
                GameObject pit = Place(container, "fire_pit", new Vector3(0f, 0f, 0f), 0f, Vector3.zero, 0.02f, missing);
                if (pit) // cold from the start: no fuel
                {
                    Fireplace fireplace = pit.GetComponent<Fireplace>();
                    if (fireplace) fireplace.m_startFuel = 0f;
                }
                // Null when the base chest or the sword is unavailable; the camp is then built
                // without a chest.
                if (chestPrefab)
                    PlaceFacingCentre(container, chestPrefab, new Vector3(0.4f, 0f, -3.3f), 0.02f);
                Place(container, "jute_carpet", new Vector3(-2.8f, 0f, -1.2f), 25f, Vector3.zero, 0.05f, missing);
                // The 90 degree z tilt lays this pole on its side.
                Place(container, "wood_pole2", new Vector3(-3f, 0f, -0.4f), 70f, new Vector3(0f, 0f, 90f), 0.05f, missing);
                Place(container, "rug_straw", new Vector3(-3.3f, 0f, 1.6f), -35f, Vector3.zero, 0.05f, missing);
                // The tilt vector makes the pole lean, and the banner leans with it.
                BannerOnPole(container, "wood_pole_log_4_worn", "piece_banner09", new Vector3(-4.3f, 0f, -3.6f), 35f, new Vector3(3f, 0f, -4f), missing);
                BannerOnPole(container, "wood_pole_log_4_worn", "piece_banner04", new Vector3(4.6f, 0f, 1.9f), -110f, new Vector3(-5f, 0f, 2f), missing);
                FallenBanner(container, "piece_banner08", new Vector3(1.8f, 0f, 3.4f), 60f, missing);
                Place(container, "bone_stack", new Vector3(3.2f, 0f, 3f), 15f, Vector3.zero, 0.02f, missing);
                Place(container, "Skull1", new Vector3(1.3f, 0f, -1.1f), 140f, new Vector3(0f, 0f, 12f), 0.03f, missing);
                Place(container, "Skull2", new Vector3(-1.6f, 0f, 2.6f), -60f, Vector3.zero, 0.03f, missing);

                // Read only here, so a change applies to the next Build.
                if (guard.Value)
                {
                    GameObject spawner = Place(container, GuardSpawner, new Vector3(0f, 0f, 6.5f), 0f, Vector3.zero, 0f, missing);
                    if (spawner) spawner.name = GuardSpawner; // keep the base name
                }

                // Quantity is clamped again in case the stored value lies outside the bound range.
                LocationConfig locationConfig = new LocationConfig
                {
                    Biome = Heightmap.Biome.BlackForest,
                    BiomeArea = Heightmap.BiomeArea.Everything,
                    Quantity = Mathf.Clamp(quantity.Value, 0, 50),
                    Priotized = false,
                    ExteriorRadius = 8f,
                    ClearArea = true,
                    MinDistance = 500f,
                    MaxDistance = 0f,
                    MinAltitude = 3f,
                    MaxTerrainDelta = 2f,
                    RandomRotation = true,
                    Group = LocationName,
                    MinDistanceFromSimilar = 500f
                };
                customLocation = new CustomLocation(container, false, locationConfig);
                // Lets players build near the camp.
                customLocation.Location.m_noBuild = false;

                // Thrown so the catch below logs it; the event subscriptions and summary log are
                // then skipped.
                if (!ZoneManager.Instance.AddCustomLocation(customLocation))
                    throw new InvalidOperationException("ZoneManager rejected NH_JesterCryCamp");

                ZoneManager.OnVanillaLocationsAvailable += OnVanillaLocationsAvailable;
                ZoneManager.OnLocationsRegistered += OnLocationsRegistered;

                if (missing.Count > 0)
                    log.LogWarning("NHJS2: camp props missing (skipped): " + string.Join(", ", missing.ToArray()));
                else
                    log.LogInfo("NHJS2: camp props: all vanilla prefabs found");
                log.LogInfo("NHJS2: Jester Cry camp registered (quantity " + locationConfig.Quantity +
                    ", Black Forest, min " + locationConfig.MinDistance + " m from centre, radius " +
                    locationConfig.ExteriorRadius + " m, guard " + (guard.Value ? "on" : "off") + "); runestone added on world load");
            }
            catch (Exception e)
            {
                log.LogError("NHJS2: Jester Cry camp registration failed: " + e);
            }
        }

        /// <summary>
        /// Coins and Amber are optional extras. The base chest, the sword and a Container component
        /// are required, and any one of them missing returns null.
        /// </summary>
        private GameObject CreateChestPrefab(GameObject swordPrefab, List<string> missing)
        {
            GameObject coins = PrefabManager.Instance.GetPrefab("Coins");
            GameObject amber = PrefabManager.Instance.GetPrefab("Amber");
            if (!coins) missing.Add("Coins");
            if (!amber) missing.Add("Amber");
            if (!PrefabManager.Instance.GetPrefab(ChestBase))
            {
                missing.Add(ChestBase);
                return null;
            }
            if (!swordPrefab)
            {
                log.LogError("NHJS2: no sword prefab; chest not created");
                return null;
            }

            GameObject chest = PrefabManager.Instance.CreateClonedPrefab(ChestName, ChestBase);
            if (!chest)
            {
                log.LogError("NHJS2: could not clone " + ChestBase);
                return null;
            }
            Container chestContainer = chest.GetComponent<Container>();
            if (!chestContainer)
            {
                log.LogError("NHJS2: " + ChestBase + " has no Container");
                return null;
            }
            List<DropTable.DropData> drops = new List<DropTable.DropData>();
            // With dropMin and dropMax equal to the entry count, oneOfEach and a drop chance of 1,
            // every entry is added once. With all three found, that is the sword x1, Coins 15-35
            // and Amber 1-3. m_dontScale keeps those ranges fixed.
            drops.Add(new DropTable.DropData { m_item = swordPrefab, m_stackMin = 1, m_stackMax = 1, m_weight = 1f, m_dontScale = true });
            if (coins) drops.Add(new DropTable.DropData { m_item = coins, m_stackMin = 15, m_stackMax = 35, m_weight = 1f, m_dontScale = true });
            if (amber) drops.Add(new DropTable.DropData { m_item = amber, m_stackMin = 1, m_stackMax = 3, m_weight = 1f, m_dontScale = true });
            chestContainer.m_defaultItems = new DropTable { m_drops = drops, m_dropMin = drops.Count, m_dropMax = drops.Count, m_dropChance = 1f, m_oneOfEach = true };

            // Registers the clone so ChestName can be found as a prefab.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(chest, false));
            log.LogInfo("NHJS2: chest prefab " + ChestName + " (clone of " + ChestBase + ") drops: " +
                "NH_JesterSword02 x1" + (coins ? ", Coins 15-35" : "") + (amber ? ", Amber 1-3" : ""));
            return chest;
        }

        /// <summary>
        /// Runs at world load. It refreshes the quantity so config edits count for newly generated
        /// areas, adds the runestone the first time and reapplies the lore.
        /// </summary>
        private void OnVanillaLocationsAvailable()
        {
            try
            {
                // The clamp matches the one in Build.
                if (customLocation != null && customLocation.ZoneLocation != null)
                    customLocation.ZoneLocation.m_quantity = Mathf.Clamp(quantity.Value, 0, 50);
                if (!runeStoneTried)
                {
                    runeStoneTried = true;
                    AddRuneStone();
                }
                ApplyLore();
            }
            catch (Exception e)
            {
                log.LogError("NHJS2: Jester Cry camp world-load setup failed: " + e);
            }
        }

        /// <summary>
        /// Only logs whether the location reached the zone system; it changes nothing.
        /// </summary>
        private void OnLocationsRegistered()
        {
            ZoneSystem.ZoneLocation placed = ZoneManager.Instance.GetZoneLocation(LocationName);
            if (placed != null)
                log.LogInfo("NHJS2: Jester Cry camp in ZoneSystem (quantity " + placed.m_quantity
                    + ", biome " + placed.m_biome + ")");
            else
                log.LogWarning("NHJS2: Jester Cry camp NOT found in ZoneSystem after registration");
        }

        /// <summary>
        /// Changes the shared container itself, so camps spawned after this include the stone.
        /// </summary>
        private void AddRuneStone()
        {
            if (!container)
                return; // camp build failed before the container was created
            // The soft reference is kept in a field, and Load is called before Asset is read.
            runeStoneRef = AssetManager.Instance.GetSoftReference<GameObject>(RuneStoneAsset);
            if (!runeStoneRef.IsValid)
            {
                log.LogWarning("NHJS2: runestone asset " + RuneStoneAsset + " not found; camp has no runestone");
                return;
            }
            runeStoneRef.Load();
            GameObject original = runeStoneRef.Asset;
            if (!original)
            {
                log.LogWarning("NHJS2: runestone asset " + RuneStoneAsset + " failed to load");
                return;
            }
            // Copy as a plain child of the location container.
            GameObject stone = UnityEngine.Object.Instantiate(original, container.transform, false);
            stone.name = RuneStoneObjectName;
            Vector3 pos = new Vector3(3.6f, 0f, -2.4f);
            // Faces the stone toward the camp centre. From (3.6, -2.4) the look direction is
            // (-3.6, 0, 2.4) normalized.
            Quaternion rot = Quaternion.LookRotation(new Vector3(-pos.x, 0f, -pos.z).normalized, Vector3.up);
            stone.transform.localRotation = rot;
            // The bounds are measured on the source asset at the same rotation. The stone's lowest
            // point then lands 0.15 m below ground level.
            float minY = MinY(original, rot);
            stone.transform.localPosition = new Vector3(pos.x, -minY - 0.15f, pos.z);

            // Only a warning; the copy is kept either way.
            if (stone.GetComponentsInChildren<ZNetView>(true).Length > 0)
                log.LogWarning("NHJS2: runestone copy has a ZNetView; it will be saved as a networked object");

            runeStone = stone.GetComponentInChildren<RuneStone>(true);
            if (!runeStone)
            {
                log.LogWarning("NHJS2: " + RuneStoneAsset + " has no RuneStone component");
                return;
            }
            // Clear the vanilla random-text pool, keep only our camp text.
            runeStone.m_randomTexts = new List<RuneStone.RandomRuneText>();
            // Clears the location name, map reveal, dream cinematic and label, and keeps the
            // topic, so reading shows just the camp text.
            runeStone.m_locationName = "";
            runeStone.m_showMap = false;
            runeStone.m_dreamCinematic = "";
            runeStone.m_label = "";
            runeStone.m_topic = LoreTopic;
            log.LogInfo("NHJS2: Jester Cry runestone added (copy of " + RuneStoneAsset + ")");
        }

        private void ApplyLore()
        {
            if (!runeStone)
                return;
            // Converted on each call, so the config value stays in backslash-n form.
            runeStone.m_text = LoreFromConfigValue(lore.Value);
            log.LogInfo("NHJS2: Jester Cry runestone text set (" + runeStone.m_text.Split('\n').Length + " lines)");
        }

        /// <summary>
        /// A missing prefab is recorded in the list and yields null, which callers must check.
        /// </summary>
        private GameObject Place(GameObject parent, string prefabName, Vector3 pos, float yaw, Vector3 tilt, float sink, List<string> missing)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab)
            {
                missing.Add(prefabName);
                return null;
            }
            // Quaternion.Euler applies z, then x, then y, so the tilt acts in the prop's own frame
            // before the yaw turns it.
            return PlacePrefab(parent, prefab, pos, Quaternion.Euler(tilt.x, yaw, tilt.z), sink);
        }

        private GameObject PlaceFacingCentre(GameObject parent, GameObject prefab, Vector3 pos, float sink)
        {
            // Points the local forward axis horizontally at the container origin.
            return PlacePrefab(parent, prefab, pos, Quaternion.LookRotation(new Vector3(-pos.x, 0f, -pos.z).normalized, Vector3.up), sink);
        }

        private static GameObject PlacePrefab(GameObject parent, GameObject prefab, Vector3 pos, Quaternion rot, float sink)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab, parent.transform, false);
            // Drops the "(Clone)" suffix Instantiate adds, so the object keeps the prefab's name.
            clone.name = prefab.name;
            clone.transform.localRotation = rot;
            // Puts the mesh's lowest point at pos.y minus sink. With a lowest point of -0.1 and
            // sink 0.02, y = 0 + 0.1 - 0.02 = 0.08.
            clone.transform.localPosition = new Vector3(pos.x, pos.y - MinY(prefab, rot) - sink, pos.z);
            return clone;
        }

        /// <summary>Places a pole with a banner hung against it.</summary>
        private void BannerOnPole(GameObject parent, string poleName, string bannerName, Vector3 pos, float yaw, Vector3 tilt, List<string> missing)
        {
            GameObject poleP = PrefabManager.Instance.GetPrefab(poleName);
            GameObject bannerP = PrefabManager.Instance.GetPrefab(bannerName);
            if (!poleP) missing.Add(poleName);
            if (!bannerP) missing.Add(bannerName);
            // Both names are recorded when missing, but either one missing skips the whole pair.
            if (!poleP || !bannerP)
                return;
            Quaternion rot = Quaternion.Euler(tilt.x, yaw, tilt.z);
            // The pole goes 0.8 m into the ground, deeper than the other props.
            GameObject pole = PlacePrefab(parent, poleP, pos, rot, 0.8f);
            // Both bounds are measured unrotated. The offset worked out from them is rotated by
            // rot later, so the cloth follows the pole's yaw and tilt.
            Bounds poleB = LocalBounds(poleP, Quaternion.identity);
            Bounds clothB = LocalBounds(bannerP, Quaternion.identity);
            // Thin side of the cloth against the pole, top edge just under the pole's top.
            bool thinAcrossX = clothB.size.x < clothB.size.z;
            Vector3 atPole;
            if (thinAcrossX)
                atPole = new Vector3(poleB.max.x - clothB.min.x - 0.03f, 0f, poleB.center.z - clothB.center.z);
            else
                atPole = new Vector3(poleB.center.x - clothB.center.x, 0f, poleB.max.z - clothB.min.z - 0.03f);
            // The cloth's top edge sits 0.15 m below the pole's top.
            atPole.y = poleB.max.y - 0.15f - clothB.max.y;
            GameObject cloth = UnityEngine.Object.Instantiate(bannerP, parent.transform, false);
            cloth.name = bannerP.name;
            cloth.transform.localRotation = rot;
            // Offset from the pole clone's position rather than pos, so the pole's 0.8 m sink
            // carries over to the banner.
            cloth.transform.localPosition = pole.transform.localPosition + rot * atPole;
        }

        /// <summary>A banner lying flat on the ground.</summary>
        private void FallenBanner(GameObject parent, string bannerName, Vector3 pos, float yaw, List<string> missing)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(bannerName);
            if (!prefab)
            {
                missing.Add(bannerName);
                return;
            }
            Bounds b = LocalBounds(prefab, Quaternion.identity);
            bool thinAcrossX = b.size.x < b.size.z;
            // Turns 90 degrees about the cloth's long horizontal axis, so its thin axis becomes
            // vertical and it lies flat.
            Quaternion rot = thinAcrossX ? Quaternion.Euler(0f, yaw, 90f) : Quaternion.Euler(90f, yaw, 0f);
            PlacePrefab(parent, prefab, pos, rot, 0.05f);
        }

        /// <summary>Lowest point of the prefab at the given rotation (zero if it has no mesh).</summary>
        private static float MinY(GameObject prefab, Quaternion rot)
        {
            Bounds b = LocalBounds(prefab, rot);
            // A zero-size result means no usable mesh was found, so nothing is lifted.
            return b.size == Vector3.zero ? 0f : b.min.y;
        }

        /// <summary>Mesh bounds of the prefab's meshes (MeshFilter only, every child), corners
        /// transformed by the prefab-to-parent matrix times rot.</summary>
        private static Bounds LocalBounds(GameObject prefab, Quaternion rot)
        {
            bool found = false;
            Bounds total = new Bounds(Vector3.zero, Vector3.zero);
            // Maps each mesh into the prefab root's local space: child-to-world, then
            // world-to-root.
            Matrix4x4 worldToThis = prefab.transform.worldToLocalMatrix;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh)
                    continue;
                Matrix4x4 m = worldToThis * mf.transform.localToWorldMatrix;
                Bounds mb = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 gives the
                // (+, -, +) corner of the mesh box.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = rot * m.MultiplyPoint3x4(c);
                    // The first corner seeds the box, so the origin is only included when a corner
                    // lies there.
                    if (!found)
                    {
                        total = new Bounds(p, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        total.Encapsulate(p);
                    }
                }
            }
            // Only MeshFilter meshes are measured; a prefab without one gives an empty box at the
            // origin.
            return total;
        }

        /// <summary>Detach the world-load hooks.</summary>
        public void Unhook()
        {
            // runeStoneTried is not reset here, so re-subscribing would not add a second
            // runestone.
            ZoneManager.OnVanillaLocationsAvailable -= OnVanillaLocationsAvailable;
            ZoneManager.OnLocationsRegistered -= OnLocationsRegistered;
        }
    }
}
