using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NH_JesterSword02.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The path is relative to the working directory and is named after the plug-in's GUID.
        /// Load deletes the file first, so one test's values never leak into the next.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine("BepInEx", "config", Plugin.PluginGUID + ".cfg");

        // An empty scene with the given settings file (none when null); beforePlugin runs at the game's
        // start ahead of the plug-in. Then the plug-in is added as BepInEx's loader adds it.
        private static Plugin Load(string settings = null, Action beforePlugin = null)
        {
            // The scene is reset before anything else, so prefabs, recipes and locations from an
            // earlier test are gone.
            StandIn.NewScene();
            // With no file present the plug-in starts from its defaults and writes a fresh file,
            // as the Settings test checks.
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllText(SettingsFile, settings);
            }
            // A multicast event calls its handlers in the order they were added. Subscribing
            // before the plug-in exists puts this handler ahead of any handler the plug-in adds.
            if (beforePlugin != null) PrefabManager.OnVanillaPrefabsAvailable += beforePlugin;
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// This yields null when nothing was registered under the name, which the Unload test
        /// relies on.
        /// </summary>
        private static GameObject Sword => ZNetScene.instance.GetPrefab("NH_JesterSword02");

        /// <summary>
        /// Single throws unless exactly one location has this name. FindObjectsOfTypeAll also finds
        /// inactive prefabs.
        /// </summary>
        private static GameObject Camp => Resources.FindObjectsOfTypeAll<Location>().Select(l => l.gameObject).Single(g => g.name == JesterCryCamp.LocationName);

        /// <summary>
        /// Only direct children are listed, in hierarchy order, so callers can check both the order
        /// and repeated names.
        /// </summary>
        private static string[] Children(GameObject go) => go.transform.Cast<Transform>().Select(t => t.name).ToArray();

        [Fact]
        public void Load_RegistersTheChaosBladeWithItsRecipeIconAndBundleVisual()
        {
            Load();
            ValheimGame.Start();

            GameObject sword = Sword;
            Assert.Contains(sword, ObjectDB.instance.m_items);
            ItemDrop.ItemData.SharedData shared = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Chaos Blade", shared.m_name);
            Assert.Equal("NH_JesterSword02_Icon", Assert.Single(shared.m_icons).name);
            Recipe recipe = Assert.Single(ObjectDB.instance.m_recipes);
            Assert.Same(sword.GetComponent<ItemDrop>(), recipe.m_item);
            Assert.Equal(("forge", 1), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            // Each resource reads "name amount/amountPerLevel", so Bronze 8/4 means 8 bronze for
            // the first craft and 4 for each upgrade level.
            Assert.Equal(new[] { "Bronze 8/4", "Wood 2/1", "LeatherScraps 4/2" },
                recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + "/" + r.m_amountPerLevel));
            Transform visual = sword.transform.Find("attach/NH_JesterSword02_Visual");
            Assert.Equal(new Vector3(0f, -0.01f, 0.3f), visual.localPosition);
            // The base sword's mesh stays in place but is no longer rendered.
            Assert.False(sword.transform.Find("attach/Viking_Sword (1)").GetComponent<MeshRenderer>().enabled);
            Assert.Empty(visual.GetComponentsInChildren<Collider>(true));
            // The true argument includes inactive children, so every transform under the visual
            // must be on layer 12.
            Assert.All(visual.GetComponentsInChildren<Transform>(true), t => Assert.Equal(12, t.gameObject.layer));
        }

        [Fact]
        public void NothingRegisters_WhenTheBundleOrSwordBronzeIsMissingOrItemManagerRefusesTheName()
        {
            // The bundle must sit next to the plug-in's assembly. The finally block moves it back
            // even if the load throws, so later tests still find it.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "nh_jestersword02");
            File.Move(bundle, bundle + ".away");
            try { Load(); ValheimGame.Start(); }
            finally { File.Move(bundle + ".away", bundle); }
            AssertNothingRegistered();

            // SwordBronze is destroyed before the plug-in's handler runs, so the prefab it would
            // clone is gone.
            Load(beforePlugin: () => Object.DestroyImmediate(ZNetScene.instance.GetPrefab("SwordBronze")));
            ValheimGame.Start();
            AssertNothingRegistered();

            // the name is taken in ItemManager only: the plug-in's half-built clone must go
            Load(beforePlugin: () =>
            {
                var other = new CustomItem("NH_JesterSword02", "Wood", new ItemConfig());
                ItemManager.Instance.AddItem(other);
                Object.DestroyImmediate(other.ItemPrefab);
            });
            ValheimGame.Start();
            AssertNothingRegistered();
        }

        private static void AssertNothingRegistered()
        {
            // The world is loaded so the location step has also had its chance to register
            // something.
            ValheimGame.LoadWorld();
            // The search covers every loaded object, including inactive ones, so a leftover
            // half-built clone would fail this check.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "NH_JesterSword02");
            Assert.Empty(ObjectDB.instance.m_recipes);
            Assert.Empty(ZoneSystem.instance.m_locations);
        }

        [Fact]
        public void Aura_GlowFromTheSettingsFileAndSmokeTintedFromWraithSmoke()
        {
            // The text is in BepInEx's format: a section header followed by key = value lines.
            Load("[Glow and aura]\nGlowIntensity = 5\nGlowRange = 2.5\n");
            ValheimGame.Start();

            GameObject visual = Sword.transform.Find("attach/NH_JesterSword02_Visual").gameObject;
            JesterAura aura = visual.GetComponent<JesterAura>();
            Assert.Equal((5f, 2.5f), (aura.glow.intensity, aura.glow.range));
            Assert.Equal("NH_JesterSword02_Glow", aura.glow.name);
            ParticleSystem smoke = visual.transform.Find("NH_JesterSword02_Smoke").GetComponent<ParticleSystem>();
            Assert.Same(smoke, aura.smoke);
            Assert.Equal(new Vector3(0f, 0.271028f, 0.01f), smoke.transform.localPosition);
            // These are the values at the default smoke amount. At 1.5 they scale to 14 × 1.5 = 21
            // and 60 × 1.5 = 90, as the live test shows.
            Assert.Equal((14f, 60), (smoke.emission.rateOverTime.constant, smoke.main.maxParticles));
            Material material = smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            Assert.Equal("NH_JesterSword02_SmokeMat (wraith_smoke)", material.name);
            Assert.Equal(new Color(0.35f, 0.05f, 0.6f, 1f), material.GetColor("_Color"));
            Assert.Equal(Color.black, material.GetColor("_EmissionColor"));
        }

        [Fact]
        public void LiveAura_PulsesOutOfStepWithinEightPercentAndReappliesChangedSettings()
        {
            Load();
            ValheimGame.Start();
            // Two instances are made so their pulses can be compared with each other.
            GameObject a = Object.Instantiate(Sword), b = Object.Instantiate(Sword);
            Light glowA = a.GetComponentInChildren<Light>(true), glowB = b.GetComponentInChildren<Light>(true);

            var seen = new List<float>();
            bool outOfStep = false;
            // This runs 50 frames of 0.1 s each, five seconds in total.
            for (int i = 0; i < 50; i++)
            {
                StandIn.RunFrames(1, 0.1f);
                seen.Add(glowA.intensity);
                outOfStep |= glowA.intensity != glowB.intensity;
            }
            // With the default intensity of 3, every sample must stay between 2.76 and 3.24.
            Assert.All(seen, v => Assert.InRange(v, 3f * 0.92f, 3f * 1.08f));
            // More than 25 distinct values proves the glow really varies. outOfStep proves the two
            // copies differed on at least one frame.
            Assert.True(seen.Distinct().Count() > 25 && outOfStep);

            // The new value must take effect on the very next frame, without reloading the game.
            GlowAura.GlowIntensity.Value = 6f;
            StandIn.RunFrames(1, 0.1f);
            Assert.InRange(glowA.intensity, 6f * 0.92f, 6f * 1.08f);

            ParticleSystem smoke = a.GetComponentInChildren<ParticleSystem>(true);
            Assert.True(smoke.isPlaying);
            GlowAura.SmokeAmount.Value = 1.5f;
            StandIn.RunFrames(1, 0.1f);
            Assert.Equal((21f, 90), (smoke.emission.rateOverTime.constant, smoke.main.maxParticles));
            // Turning smoke off must both deactivate the object and stop the particles. Turning it
            // back on must restart them.
            GlowAura.SmokeEnabled.Value = false;
            StandIn.RunFrames(1, 0.1f);
            Assert.False(smoke.gameObject.activeSelf || smoke.isPlaying);
            GlowAura.SmokeEnabled.Value = true;
            StandIn.RunFrames(1, 0.1f);
            Assert.True(smoke.gameObject.activeSelf && smoke.isPlaying);
        }

        [Fact]
        public void Camp_ChestAlwaysHoldsTheLootAndTheGuardFollowsTheSetting()
        {
            Load();
            ValheimGame.Start();

            DropTable loot = ZNetScene.instance.GetPrefab(JesterCryCamp.ChestName).GetComponent<Container>().m_defaultItems;
            Assert.Equal(new[] { "NH_JesterSword02 1-1", "Coins 15-35", "Amber 1-3" },
                loot.m_drops.Select(d => d.m_item.name + " " + d.m_stackMin + "-" + d.m_stackMax));
            // With three entries, exactly three drops, oneOfEach and a chance of 1, every opening
            // yields all three stacks.
            Assert.Equal((3, 3, 1f, true), (loot.m_dropMin, loot.m_dropMax, loot.m_dropChance, loot.m_oneOfEach));
            // The list order is the order of the children. wood_pole_log_4_worn appears twice.
            Assert.Equal(new[] { "NH_JesterCry_Ground", "fire_pit", "NH_JesterCry_Chest", "jute_carpet", "wood_pole2", "rug_straw",
                "wood_pole_log_4_worn", "piece_banner09", "wood_pole_log_4_worn", "piece_banner04", "piece_banner08",
                "bone_stack", "Skull1", "Skull2", "Spawner_Greydwarf" }, Children(Camp));
            Assert.Equal(0f, Camp.transform.Find("fire_pit").GetComponent<Fireplace>().m_startFuel);
            Assert.True(Camp.GetComponentInChildren<TerrainModifier>(true).m_level);

            // This is a second load within the same test, with the guard turned off.
            Load("[Jester Cry camp]\nGuard = false\n");
            ValheimGame.Start();
            Assert.DoesNotContain("Spawner_Greydwarf", Children(Camp));
        }

        [Fact]
        public void Placement_PropsRestSinkDeepBannersHangUnderThePoleTopAndChestAndStoneFaceTheCentre()
        {
            Load();
            ValheimGame.Start();
            ValheimGame.LoadWorld();
            Transform camp = Camp.transform;

            // Each value is how far the prop's lowest mesh corner must sit below the camp's origin
            // plane; for example the rune stone sinks 0.15.
            var sinks = new Dictionary<string, float> { ["fire_pit"] = 0.02f, ["wood_pole2"] = 0.05f, ["Skull1"] = 0.03f,
                ["piece_banner08"] = 0.05f, ["NH_JesterCry_Chest"] = 0.02f, ["NH_JesterCry_RuneStone"] = 0.15f };
            foreach (KeyValuePair<string, float> sink in sinks)
                Assert.Equal(-sink.Value, CornerHeights(camp.Find(sink.Key), camp).Min(), 4);
            Transform pole = camp.Find("wood_pole_log_4_worn");
            // In the first pole's frame, the banner's highest corner must be exactly 0.15 below
            // the pole's highest corner.
            Assert.Equal(CornerHeights(pole, pole).Max() - 0.15f, CornerHeights(camp.Find("piece_banner09"), pole).Max(), 4);
            foreach (string name in new[] { "NH_JesterCry_Chest", "NH_JesterCry_RuneStone" })
            {
                Transform t = camp.Find(name);
                // This is the flat direction from the prop to the camp origin, ignoring height.
                Vector3 toCentre = new Vector3(-t.localPosition.x, 0f, -t.localPosition.z).normalized;
                // A dot product of 1 means the prop's forward axis points straight at the centre.
                Assert.Equal(1f, Vector3.Dot(t.localRotation * Vector3.forward, toCentre), 4);
            }
        }

        // Heights of the mesh box corners under t, in space's frame.
        private static IEnumerable<float> CornerHeights(Transform t, Transform space)
        {
            // The true argument includes meshes on inactive children.
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                // This maps mesh-local points into space's frame by going through world space.
                Matrix4x4 m = space.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                // The low bits of i pick the sign for each axis: i % 2 for x, (i / 2) % 2 for y
                // and i / 4 for z. For example, i = 5 gives (+1, -1, +1).
                for (int i = 0; i < 8; i++)
                    yield return m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1))).y;
            }
        }

        [Fact]
        public void WorldLoad_AddsTheRunestoneAndUsesTheQuantitySetSinceTheStart()
        {
            Plugin plugin = Load();
            ValheimGame.Start();
            // Binding an existing section and key returns the plug-in's own entry. Setting it to 7
            // after the start but before the world loads tests that the world load reads the
            // current value.
            plugin.Config.Bind("Jester Cry camp", "Quantity", 0, "").Value = 7;
            ValheimGame.LoadWorld();

            ZoneSystem.ZoneLocation zone = ZoneManager.Instance.GetZoneLocation(JesterCryCamp.LocationName);
            Assert.Equal((7, Heightmap.Biome.BlackForest), (zone.m_quantity, zone.m_biome));
            RuneStone stone = Camp.transform.Find("NH_JesterCry_RuneStone").GetComponent<RuneStone>();
            Assert.Equal("Jester Cry", stone.m_topic);
            Assert.Empty(stone.m_randomTexts);
            // The settings store a line break as a backslash and n. The stone must receive real
            // line breaks.
            Assert.Equal(JesterCryCamp.DefaultLore.Replace("\\n", "\n"), stone.m_text);
            Assert.Equal(3, stone.m_text.Split('\n').Length);
        }

        [Fact]
        public void LiveLore_ANewLoreTextRewritesTheStoneAtOnce()
        {
            Plugin plugin = Load();
            ValheimGame.Start();
            ValheimGame.LoadWorld();

            // The world is not loaded again, so the stone must change as soon as the setting is
            // written.
            plugin.Config.Bind("Jester Cry camp", "LoreText", "", "").Value = "a\\nb";
            Assert.Equal("a\nb", Camp.transform.Find("NH_JesterCry_RuneStone").GetComponent<RuneStone>().m_text);
        }

        [Fact]
        public void LoreFromConfigValue_NullIsEmptyAndARealNewLineStays()
        {
            Assert.Equal("", JesterCryCamp.LoreFromConfigValue(null));
            // A real line break is kept as it is, and the escaped one becomes a real line break as
            // well.
            Assert.Equal("a\nb\nc", JesterCryCamp.LoreFromConfigValue("a\nb\\nc"));
        }

        [Fact]
        public void Unload_APluginDestroyedBeforeTheGameStartsRegistersNothing()
        {
            Plugin plugin = Load();
            // The plug-in is destroyed before the game starts, so its start and world-load steps
            // must add nothing.
            Object.Destroy(plugin.gameObject);
            ValheimGame.Start();
            ValheimGame.LoadWorld();

            Assert.Null(Sword);
            Assert.Empty(ZoneSystem.instance.m_locations);
        }

        [Fact]
        public void Settings_TheSevenAreWrittenAtTheFirstStart()
        {
            Load();

            // Comment lines start with # and section headers have no " = ", so only key lines
            // remain, in the order they appear in the file.
            Assert.Equal(new[] { "Quantity", "Guard", "LoreText", "GlowIntensity", "GlowRange", "SmokeEnabled", "SmokeAmount" },
                File.ReadAllLines(SettingsFile).Where(l => !l.StartsWith("#") && l.Contains(" = ")).Select(l => l.Substring(0, l.IndexOf(" = "))));
        }
    }
}
