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
            p.m_customData.Clear();
            p.GetSEMan().GetStatusEffects().Clear();
            HarmonyLib.AccessTools.Field(typeof(Player), "m_stamina").SetValue(p, 100f);
            p.GetComponent<Skills>().ResetSkills();
            HarmonyLib.AccessTools.Field(typeof(Journal), "_for").SetValue(null, null);
            // The world's database is loaded again, so the mod's recipes are back on it and shut.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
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

        // Draws the rod for the given time and lets go; the float that lands.
        internal static FishingFloat Cast(float hold = 2.6f)
        {
            Input.Press(KeyCode.Mouse0);
            Loop.Run(hold);
            Input.Release(KeyCode.Mouse0);
            Loop.Run(2f);
            return FishingFloat.FindFloat(Player);
        }

        // A fish of the kind under the float, nibbling the right bait.
        internal static Fish Nibble(FishingFloat ff, string kind = "Fish1")
        {
            Fish fish = VanillaWorld.SpawnFish(kind, ff.transform.position + Vector3.down);
            ff.RPC_Nibble(0L, fish.GetComponent<ZNetView>().GetZDO().m_uid, true);
            return fish;
        }

        // A cast, a fish under the float that nibbles, and the block that sets the hook.
        internal static Fish Hook(string kind = "Fish1", float hold = 2.6f)
        {
            Fish fish = Nibble(Cast(hold), kind);
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.1f);
            return fish;
        }

        // Reels the way a player does, letting go in a surge, a head shake or the red, until done.
        internal static bool Play(System.Func<bool> done, float seconds = 40f)
        {
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                if (done()) return true;
                FightState st = Fight.Shown;
                bool ease = st != null && (st.Phase == 1 || st.Phase == 3 || st.Tension >= 0.7f);
                if (ease) Input.Release(KeyCode.Mouse1); else Input.Press(KeyCode.Mouse1);
                Loop.Frame();
            }
            return done();
        }

        internal static bool Hanging => Fight.Shown != null && Fight.Shown.Hanging;

        internal static Inventory Bag => Player.GetInventory();

        internal static ItemDrop.ItemData Give(string prefab, int n = 1)
        {
            Bag.AddItem(Prefab(prefab), n);
            return Bag.GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        }

        internal static bool Played(string clip) { return AudioLog.Plays.Any(p => p.Clip == clip); }

        internal static GameObject Prefab(string name) { return ZNetScene.instance.GetPrefab(name); }

        internal static T Private<T>(object o, string field)
        {
            return (T)HarmonyLib.AccessTools.Field(o.GetType(), field).GetValue(o);
        }
    }
}
