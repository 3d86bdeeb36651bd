/*
 * Drives bite alerts, automatic bait and the Bait Pouch through the running game as a player
 * would. Each test starts from Game.Start's reset, builds the bag it needs with Game.Give, opens
 * the pouch by right-clicking it in InventoryGui, and moves time on with Loop.Frame and Loop.Run
 * before checking the audio log, the inventories and the float. The pouch's contents live in the
 * Inventory behind the GUI's container grid, so a test keeps that Inventory before hiding the
 * screen. Dispose hides the inventory after every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tidekeeper.Tests
{
    // Bite alerts, automatic bait and the Bait Pouch; the inventory screen is closed after each test.
    public class BaitTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test runs after its own Game.Start
        /// reset.
        /// </summary>
        public BaitTests() { Game.Start(); }

        /// <summary>
        /// Runs after every test, pass or fail, so a pouch left open cannot carry into the next
        /// test.
        /// </summary>
        public void Dispose() { InventoryGui.instance.Hide(); }

        private static InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// The container grid is private to InventoryGui and is read by field name; while a pouch
        /// is open, its Inventory holds the pouch's contents.
        /// </summary>
        private static InventoryGrid Chest => Game.Private<InventoryGrid>(Gui, "m_containerGrid");

        // Only the given bait in the bag, none of the basic bait the reset gave.
        private static void OnlyBait(string prefab, int n)
        {
            // Single throws unless the bag holds exactly one stack of basic bait, so this relies
            // on the reset giving exactly one such stack.
            Game.Bag.RemoveItem(Game.Bag.GetAllItems().Single(i => i.m_dropPrefab.name == "FishingBait"));
            Game.Give(prefab, n);
        }

        // The inventory opens and the player right-clicks the pouch in the bag.
        private static void Open(ItemDrop.ItemData pouch)
        {
            Gui.Show();
            // The frame after Show lets the screen set itself up before the right-click; the frame
            // after the click lets the pouch open before the caller reads the grid.
            Loop.Frame();
            Gui.OnRightClickItem(Gui.m_playerGrid, pouch, pouch.m_gridPos);
            Loop.Frame();
        }

        /// <summary>
        /// The fish's network id, which RPC_Nibble takes to name the fish that nibbles.
        /// </summary>
        private static ZDOID Id(Fish f) { return f.GetComponent<ZNetView>().GetZDO().m_uid; }

        [Fact]
        public void J8_APlipForTheRightBaitADullToneForTheWrongAndBubblesOverTakers()
        {
            // The setting is put back to 1 in finally, so a failing assert cannot leave other
            // tests at half volume.
            Plugin.AlertVolume.Value = 0.5f;
            try
            {
                // Holding the cast for 2.6 s reaches full draw, so LastLanding holds the predicted
                // spot; the three fish are placed one unit below it, around it, before the
                // release.
                Input.Press(KeyCode.Mouse0);
                Loop.Run(2.6f);
                Vector3 at = CastTweaks.LastLanding + Vector3.down;
                Fish perch = VanillaWorld.SpawnFish("Fish1", at + Vector3.right);
                VanillaWorld.SpawnFish("Fish2", at + Vector3.left);
                VanillaWorld.SpawnFish("Fish5", at + Vector3.back);
                Input.Release(KeyCode.Mouse0);
                Loop.Run(3f);
                // Two of the three fish must bubble, each at 0.45, which is 0.9 of the 0.5
                // setting.
                var bubbles = AudioLog.Plays.Where(p => p.Clip == "Tidekeeper_Bubble").ToList();
                Assert.Equal(2, bubbles.Count);
                Assert.All(bubbles, b => Assert.Equal(0.45f, b.Volume, 3));
                // All three are marked seen in the journal, whether or not they bubbled.
                Assert.All(new[] { "Fish1", "Fish2", "Fish5" }, f => Assert.True(Journal.All(Game.Player)[f].Seen));

                FishingFloat ff = FishingFloat.FindFloat(Game.Player);
                // The same perch nibbles once per case: the right bait plays the plip at 0.225 and
                // the wrong one the dull tone at 0.21, each read as the last sound logged.
                foreach (var (right, clip, volume) in new[] { (true, "Tidekeeper_Plip", 0.225f), (false, "Tidekeeper_Dull", 0.21f) })
                {
                    ff.RPC_Nibble(0L, Id(perch), right);
                    Assert.Equal(clip, AudioLog.Plays.Last().Clip);
                    Assert.Equal(volume, AudioLog.Plays.Last().Volume, 3);
                }
            }
            finally { Plugin.AlertVolume.Value = 1f; }
        }

        [Fact]
        public void J9_PouchBaitIsCastUnusedAndTheHookedFishsBaitLeavesThePouch()
        {
            OnlyBait("FishingBaitForest", 5);
            Open(Game.Give(Pouch.PrefabName));
            // Stack-all moves every bait out of the bag; the pouch Inventory is kept before Hide
            // so it can still be read once the screen is closed.
            Gui.OnStackAll();
            Inventory pouch = Chest.GetInventory();
            Gui.Hide();
            Assert.DoesNotContain(Game.Bag.GetAllItems(), Baits.IsBait);

            // The cast takes its bait from the pouch without spending it: no ammo is equipped, the
            // forest stack at (1, 0) stays at 5, and the float carries forest bait.
            FishingFloat ff = Game.Cast();
            Assert.Null(Game.Player.GetAmmoItem());
            Assert.Equal(5, pouch.GetItemAt(1, 0).m_stack);
            Assert.Equal("FishingBaitForest", Baits.Carried(ff));

            Fish troll = VanillaWorld.SpawnFish("Fish5", ff.transform.position + new Vector3(1f, -1f, 0f));
            // With a hook chance of 1 the wait ends at the first nibble; the 500-frame cap makes a
            // fish that never nibbles fail the assert instead of stalling the test.
            troll.m_baseHookChance = 1f;
            for (int i = 0; i < 500 && Game.Private<Fish>(ff, "m_nibbler") == null; i++) Loop.Frame();
            // Blocking on the nibble hooks the fish, and only then does one bait leave the pouch,
            // taking the stack from 5 to 4.
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.1f);
            Assert.Equal(troll, ff.GetCatch());
            Assert.Equal(4, pouch.GetItemAt(1, 0).m_stack);

            // CDEV's ammo box stands over the rod's hotbar slot, and is hidden.
            HotkeyBar bar = UnityEngine.Object.FindObjectOfType<HotkeyBar>();
            // Element 0 of the hotbar elements is taken as the rod's slot, and the child is found
            // by name; Find returns null if it is absent, and the test then stops with an
            // exception.
            Transform box = Game.Private<List<HotkeyBar.ElementData>>(bar, "m_elements")[0].m_go.transform.Find("CDEV_Ammo");
            Assert.False(box.gameObject.activeSelf);
        }

        [Fact]
        public void J10_ThePouchOpensTakesOnlyBaitsIntoTheirPocketsAndKeepsThemAndTheMark()
        {
            // Both items are given first so the drops below can try each one on the open pouch.
            ItemDrop.ItemData wood = Game.Give("Wood", 3), cave = Game.Give("FishingBaitCave", 4);
            Open(Game.Give(Pouch.PrefabName));
            Assert.True(Gui.m_container.gameObject.activeSelf);
            Assert.Equal("Bait Pouch", Gui.m_containerName.text);
            InventoryGrid grid = Chest;
            // Wood is refused outright; cave bait dropped on cell (0, 0) is accepted but ends up
            // in its own pocket at (3, 0), and the weight label shows its count, 4.
            Assert.False(grid.DropItem(Game.Bag, wood, 3, new Vector2i(0, 0)));
            Assert.True(grid.DropItem(Game.Bag, cave, 4, new Vector2i(0, 0)));
            Loop.Frame();
            Assert.Contains(wood, Game.Bag.GetAllItems());
            ItemDrop.ItemData held = grid.GetInventory().GetItemAt(3, 0);
            Assert.Equal(("FishingBaitCave", 4, "4"), (held.m_dropPrefab.name, held.m_stack, Gui.m_containerWeight.text));

            // Right-clicking the bait marks it, again clears it; marked once more, only it is offered.
            foreach (bool ticked in new[] { true, false, true })
            {
                // Each right-click on the held bait flips its mark; the loop expects marked,
                // cleared, then marked again.
                Gui.OnRightClickItem(grid, held, held.m_gridPos);
                Loop.Frame();
                Assert.Equal(ticked, grid.GetElement(3, 0, 5).m_equiped.enabled);
            }
            Gui.Hide();
            // With only the cave bait marked, the cast carries it.
            Assert.Equal("FishingBaitCave", Baits.Carried(Game.Cast()));

            // The player is saved and loaded back from the package's base64 text; the pouch must
            // come back with its stack of 4 and the mark still set.
            var saved = new ZPackage();
            Game.Player.Save(saved);
            Game.Player.Load(new ZPackage(saved.GetBase64()));
            Open(Game.Bag.GetAllItems().Single(i => i.m_dropPrefab.name == Pouch.PrefabName));
            Assert.Equal(4, grid.GetInventory().GetItemAt(3, 0).m_stack);
            Assert.True(grid.GetElement(3, 0, 5).m_equiped.enabled);
        }

        [Fact]
        public void TheBaitListMatchesWholeNamesOnly()
        {
            // The perch's bait list names FishingBait, the first part of FishingBaitForest, so a
            // match on the start of a name would let it take the forest bait.
            OnlyBait("FishingBaitForest", 5);
            FishingFloat ff = Game.Cast();
            Fish perch = VanillaWorld.SpawnFish("Fish1", ff.transform.position + Vector3.down);
            Fish troll = VanillaWorld.SpawnFish("Fish5", ff.transform.position + Vector3.down);
            // TestBate is tried 20 times because a bite is a chance: the perch must never take the
            // forest bait, and the troll fish must take it at least once.
            Assert.DoesNotContain(Enumerable.Range(0, 20), _ => perch.TestBate(ff));
            Assert.Contains(Enumerable.Range(0, 20), _ => troll.TestBate(ff));
            // Basic bait picked up while the float is out is on the list within a second.
            Game.Give("FishingBait", 1);
            // 1.1 s covers the one-second refresh, with a margin.
            Loop.Run(1.1f);
            Assert.Contains(Enumerable.Range(0, 20), _ => perch.TestBate(ff));
        }

        [Fact]
        public void ThePrimitiveRodTakesOnlyBasicBaitAndSaysSo()
        {
            OnlyBait("FishingBaitForest", 5);
            Game.Player.EquipItem(Game.Give("TK_PrimitiveRod"));
            Input.Press(KeyCode.Mouse0);
            // Carrying only forest bait, the primitive rod is not drawn after half a second of
            // holding, and a message says why.
            Loop.Run(0.5f);
            Assert.False(Game.Player.IsDrawingBow());
            Assert.Contains("The Primitive Fishing Rod only takes basic Fishing Bait", MessageHud.Shown);

            // With basic bait in the bag too it casts with that alone, and uses up no bait.
            Input.Release(KeyCode.Mouse0);
            Game.Give("FishingBait", 3);
            // The cast leaves all 8 baits in the bag (5 forest plus 3 basic) and the float carries
            // only the basic bait.
            FishingFloat ff = Game.Cast(1f);
            Assert.Equal(("FishingBait", 8), (Baits.Carried(ff), Game.Bag.GetAllItems().Where(Baits.IsBait).Sum(i => i.m_stack)));

            // A fish that names the forest bait before the basic one is hooked on the basic bait, so that one is used up.
            Fish perch = Game.Nibble(ff);
            // The list is rebuilt with forest bait first and the fish's original first entry
            // second; the hook must still spend basic bait, leaving 5 forest and 2 basic.
            perch.m_baits = new List<Fish.BaitSetting> { new Fish.BaitSetting { m_bait = Game.Prefab("FishingBaitForest").GetComponent<ItemDrop>() }, perch.m_baits[0] };
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.1f);
            Assert.Equal((5, 2), (Game.Bag.CountItems("$item_fishingbaitforest"), Game.Bag.CountItems("$item_fishingbait")));
        }

        [Fact]
        public void StackAllPutsOnlyBaitsInTheirPocketsAndTakeAllEmptiesThePouch()
        {
            // The bag then holds the reset's basic bait, 7 ocean bait and 3 wood.
            Game.Give("FishingBaitOcean", 7);
            ItemDrop.ItemData wood = Game.Give("Wood", 3);
            Open(Game.Give(Pouch.PrefabName));
            Gui.OnStackAll();
            Loop.Frame();
            Inventory pouch = Chest.GetInventory();
            // Stack-all puts the basic stack of 20 at (0, 0) and the ocean 7 at (0, 1); the weight
            // label shows 20 + 7 = 27.
            Assert.Equal((20, 7, "27"), (pouch.GetItemAt(0, 0).m_stack, pouch.GetItemAt(0, 1).m_stack, Gui.m_containerWeight.text));
            Assert.DoesNotContain(Game.Bag.GetAllItems(), Baits.IsBait);
            // The wood stays in the bag.
            Assert.Contains(wood, Game.Bag.GetAllItems());

            // Take-all empties the pouch and returns both stacks to the bag at full size.
            Gui.OnTakeAll();
            Assert.Empty(pouch.GetAllItems());
            Assert.Equal((20, 7), (Game.Bag.CountItems("$item_fishingbait"), Game.Bag.CountItems("$item_fishingbaitocean")));
        }

        [Fact]
        public void AnUnreadablePouchIsLeftAsItWas()
        {
            ItemDrop.ItemData pouch = Game.Give(Pouch.PrefabName);
            // The pouch's stored contents are replaced with text that cannot be read as a pouch.
            pouch.m_customData["dalvolin.Tidekeeper.baits"] = "not a pouch";
            Open(pouch);
            // Opening fails: the container stays hidden and a log line says the pouch was left as
            // it was.
            Assert.False(Gui.m_container.gameObject.activeSelf);
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Could not read a Bait Pouch (left as it was)"));
            Gui.Hide();
            // The rod still casts, and the stored text is unchanged.
            Assert.NotNull(Game.Cast());
            Assert.Equal("not a pouch", pouch.m_customData["dalvolin.Tidekeeper.baits"]);
        }
    }
}
