using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tidekeeper.Tests
{
    // Starts the stand-in game once for every test, as the host does, with the two other mods'
    // stand-ins loaded too; before each test the player is back at the water's edge with a rod and
    // some bait, and the world holds no fish or float.
    internal static class Game
    {
        internal static readonly Vector3 Edge = new Vector3(0f, VanillaWorld.LandHeight, -0.5f);
        private static bool s_started;

        internal static Player Player => Player.m_localPlayer;

        internal static void Start()
        {
            if (!s_started)
            {
                s_started = true;
                string dir = Path.Combine(Path.GetTempPath(), "tidekeeper-tests-" + Environment.ProcessId);
                Directory.CreateDirectory(dir);
                Directory.SetCurrentDirectory(dir);
                VanillaWorld.Build();
                Chainloader.Load(Assembly.Load("EquipmentSlots"), Assembly.Load("RecipeBook"), typeof(Plugin).Assembly);
                VanillaWorld.Wake();
                VanillaWorld.SpawnPlayer(Edge);
            }
            Reset();
        }

        private static void Reset()
        {
            foreach (FishingFloat f in UnityEngine.Object.FindObjectsByType<FishingFloat>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(f.gameObject);
            foreach (Fish f in UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(f.gameObject);
            Input.ResetAll();
            UnityEngine.Random.InitState(7);
            Player p = Player;
            p.transform.position = Edge;
            p.transform.rotation = Quaternion.identity;
            p.SetLookDir(Vector3.forward);
            Inventory inv = p.GetInventory();
            foreach (var i in inv.GetAllItems().ToList()) inv.RemoveItem(i);
            inv.AddItem(VanillaWorld.DB.GetItemPrefab("FishingRod"), 1);
            inv.AddItem(VanillaWorld.DB.GetItemPrefab("FishingBait"), 20);
            p.EquipItem(inv.GetAllItems()[0]);
            Loop.Errors.Clear();
            MessageHud.Shown.Clear();
            AudioLog.Plays.Clear();
            Loop.Run(0.2f);
        }

        internal static GameObject Prefab(string name) { return ZNetScene.instance.GetPrefab(name); }

        internal static T Private<T>(object o, string field)
        {
            return (T)HarmonyLib.AccessTools.Field(o.GetType(), field).GetValue(o);
        }
    }
}
