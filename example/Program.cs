// The start: does the loader's part and the game's part, which BepInEx and the game do in real play, so
// that the plug-in's own code runs. Besides the sword's glow lines, all it prints is the plug-in's log.
using System;
using System.Globalization;
using NH_JesterSword02;
using UnityEngine;

// The loader's part: BepInEx's chain loader adds each plug-in to its manager GameObject.
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Plugin>();

// The game's part: the vanilla prefabs arrive, then a world loads its locations.
ValheimGame.Start();
ValheimGame.LoadWorld();

// The player's part: "spawn NH_JesterSword02" instantiates the prefab registered in ZNetScene.
GameObject sword = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("NH_JesterSword02"));
Light glow = sword.GetComponentInChildren<Light>(true);
ParticleSystem smoke = sword.GetComponentInChildren<ParticleSystem>(true);
for (int second = 1; second <= 5; second++)
{
    StandIn.RunFrames(30, 1f / 30f);
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "t={0:F0}s glow intensity {1:F3}, smoke playing {2}",
        Time.time, glow.intensity, smoke && smoke.isPlaying));
}

// Quitting: the plug-in's GameObject is destroyed.
UnityEngine.Object.Destroy(manager);
