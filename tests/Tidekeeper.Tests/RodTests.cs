/*
 * Drives the running game through input and frame steps to check the rod features end to end:
 * crafting and casting a rod, unlocking part recipes by picking up fish, fitting parts in the
 * stand's window, painting the held rod and its line, parsing the parts string, and closing the
 * window by distance. Pieces come from Build with the hammer and are destroyed in finally blocks,
 * so later tests meet the same world. OpenStand builds the stand and interacts with it; Shown and
 * SlotAt find drawn GUI items by their text so Click can hit them.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Tidekeeper.Tests
{
    public class RodTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so Game.Start runs before each one.
        /// </summary>
        public RodTests() { Game.Start(); }

        /// <summary>
        /// Single throws unless exactly one recipe makes the named item, so a missing or doubled
        /// recipe fails the test here.
        /// </summary>
        private static Recipe RecipeOf(string item) { return ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == item); }

        /// <summary>
        /// Distance of the float from the player as measured by CastTweaks.Flat; tests compare
        /// these as ratios between rods.
        /// </summary>
        private static float Out(FishingFloat ff) { return CastTweaks.Flat(ff.transform.position, Game.Player.transform.position); }

        // A piece built with the hammer, its resources given first.
        private static GameObject Build(string piece, Vector3 at, params (string, int)[] needs)
        {
            // Resources go into the bag before the hammer is equipped and the piece placed.
            foreach (var (item, n) in needs) Game.Give(item, n);
            Game.Player.EquipItem(Game.Give("Hammer"));
            return Game.Player.PlacePiece(Game.Prefab(piece), at, Quaternion.identity);
        }

        private static void Nibble(FishingFloat ff)
        {
            // Makes the float bite, presses the right mouse button and runs a tenth of a second,
            // after which the tests read Fight.Shown.
            Game.Nibble(ff);
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.1f);
        }

        // Opens the window at a stand built behind the player, and lets the camera settle on the rod.
        private static GameObject OpenStand()
        {
            // The stand goes 1.5 m toward -z from Game.Edge, so the player's side of it is +z.
            GameObject stand = Build("TK_RodStand", Game.Edge + new Vector3(0f, 0f, -1.5f), ("Wood", 6), ("Resin", 2));
            // E interacts with the stand; a second of frames lets the window open and the camera
            // settle.
            Input.Tap(KeyCode.E);
            Loop.Run(1f);
            return stand;
        }

        /// <summary>
        /// Last takes the most recent item drawn with exactly this text, and throws if none is
        /// shown.
        /// </summary>
        private static GUIRecord.Item Shown(string text) { return GUIRecord.Items.Last(i => i.Text == text); }

        // The slot box sits just above its name.
        private static Vector2 SlotAt(string slot) { Rect r = Shown(slot).Rect; return new Vector2(r.center.x, r.y - 40f); }

        // A click, and the frame after it that lets the button up again.
        private static void Click(Vector2 at, int button = 0)
        {
            Input.Click(at, button);
            Loop.Run(0.04f);
        }

        [Fact]
        public void J11_ThePrimitiveRodIsMadeAtTheWorkbenchCastsShortAndHoldsTierOne()
        {
            // The workbench is the station the rod recipe needs; it is destroyed in finally.
            GameObject bench = Build("piece_workbench", Game.Edge + new Vector3(1.5f, 0f, -1.5f));
            try
            {
                // The stock FishingRod is cast first to give the baseline distance for the ratio
                // below.
                Game.Player.EquipItem(Game.Bag.GetAllItems().First(i => i.m_dropPrefab.name == "FishingRod"));
                Loop.Run(0.1f);
                float vanilla = Out(Game.Cast());
                // Exactly the recipe's costs, so crafting must leave no wood in the bag.
                Game.Give("Wood", 4); Game.Give("Resin", 2); Game.Give("LeatherScraps", 2);
                Assert.True(Game.Player.Craft(RecipeOf("TK_PrimitiveRod")));
                Assert.Equal(0, Game.Bag.CountItems("$item_wood"));
                ItemDrop.ItemData rod = Game.Bag.GetAllItems().Single(i => i.m_dropPrefab.name == "TK_PrimitiveRod");
                Game.Player.EquipItem(rod);
                Loop.Run(0.1f);
                FishingFloat ff = Game.Cast();
                // The primitive rod must cast between 0.5 and 0.8 of the stock distance, e.g. 12 m
                // against 20 m gives 0.6.
                Assert.InRange(Out(ff) / vanilla, 0.5f, 0.8f);
                Nibble(ff);
                Assert.Equal((1, 0.75f), (Fight.Shown.RodTier, Fight.Shown.RodStrength));
            }
            finally { Object.Destroy(bench); }
        }

        [Fact]
        public void J12_ALinePartRaisesTheRodTheTooltipListsItAndTheLogOpensRecipes()
        {
            // Every fish of tiers 1 and 2 picked up opens the tier-3 parts, and only those.
            foreach (string kind in new[] { "Fish1", "Fish2", "Fish5" })
            {
                // Checked before every pickup, so the tier-3 line recipe stays off until all three
                // fish are picked up.
                Assert.False(RecipeOf("TK_Part_Line_3").m_enabled);
                VanillaWorld.SpawnFish(kind, Game.Player.transform.position + Vector3.forward);
                // E picks up the fish spawned a metre ahead.
                Input.Tap(KeyCode.E);
                Loop.Run(0.1f);
            }
            Assert.True(RecipeOf("TK_Part_Line_3").m_enabled);
            // Tier 4 stays off, so the log opens tiers only up to 3.
            Assert.False(RecipeOf("TK_Part_Line_4").m_enabled);
            Assert.Contains(Logger.Lines, l => l.EndsWith("your log opened the rod parts up to tier 3"));

            ItemDrop.ItemData rod = Game.Player.GetCurrentWeapon();
            // Writes the parts string directly as Slot:tier, here a tier-5 line, instead of
            // fitting a part through the window.
            rod.m_customData[Parts.Key] = "Line:5";
            Nibble(Game.Cast());
            // With a line fitted, the fight shows the line's tier and Parts.LineStrength of it.
            Assert.Equal((5, Parts.LineStrength(5)), (Fight.Shown.RodTier, Fight.Shown.RodStrength));
            string tip = ItemDrop.ItemData.GetTooltip(rod, 1, false, 0f);
            Assert.Contains("Line: <color=yellow>Silver Fishing Line</color>", tip);
            Assert.Contains("Holds fish of the ocean", tip);
        }

        [Fact]
        public void J13_TheStandsWindowFitsAPartFromTheBagAndARightClickGivesItBack()
        {
            ItemDrop.ItemData rod = Game.Player.GetCurrentWeapon();
            // A tier-3 line part in the bag is listed in the window as Bronze Fishing Line.
            Game.Give("TK_Part_Line_3");
            GameObject stand = OpenStand();
            try
            {
                Assert.True(RodWindow.Open);
                Assert.Contains("] Fit rod parts", Localization.instance.Localize(Game.Player.FindHover().GetComponent<Hoverable>().GetHoverText()));
                Assert.Contains("Holds the fish of the meadows and the black forest", GUIRecord.Text());
                // The rod stands in the stand, the camera looks at it from the player's side, four slots show.
                Assert.NotNull(Utils.FindChild(stand.transform, "standing rod"));
                Transform cam = GameCamera.instance.transform;
                // The camera must be more than 2.5 m toward +z from the stand and look nearly
                // straight along -z.
                Assert.True(cam.position.z - stand.transform.position.z > 2.5f && cam.forward.z < -0.9f);
                // Shown throws if a slot name is not drawn, so any missing slot fails here.
                Assert.All(new[] { "Line", "Reel", "Grip", "Hook" }, slot => Shown(slot));
                // Clicking the Line slot and then the part's entry fits it: the rod reads tier 3
                // and the part leaves the bag.
                Click(SlotAt("Line"));
                Click(Shown("Bronze Fishing Line").Rect.center);
                Assert.Equal(3, Parts.TierOn(rod, Parts.Slot.Line));
                Assert.Equal(0, Game.Bag.CountItems("Bronze Fishing Line"));
                // Button 1 is the right click; it empties the slot and puts the part back in the
                // bag.
                Click(SlotAt("Line"), 1);
                Assert.Equal(0, Parts.TierOn(rod, Parts.Slot.Line));
                Assert.Equal(1, Game.Bag.CountItems("Bronze Fishing Line"));
            }
            finally
            {
                RodWindow.Close();
                Object.Destroy(stand);
            }
        }

        [Fact]
        public void J14_TheRodInHandIsPaintedByItsPartsAndTheLineTakesTheLineTiersColour()
        {
            ItemDrop.ItemData rod = Game.Player.GetCurrentWeapon();
            // Fits a tier-5 line and a tier-3 grip through the parts string.
            rod.m_customData[Parts.Key] = "Line:5|Grip:3";
            // Two presses of R, each followed by frames, make the held model again after the parts
            // string changed.
            Input.Tap(KeyCode.R);
            Loop.Run(0.1f);
            Input.Tap(KeyCode.R);
            Loop.Run(0.1f);
            // m_rightItemInstance is private on VisEquipment, so it is read through Game.Private.
            GameObject model = Game.Private<GameObject>(Game.Player.GetComponent<VisEquipment>(), "m_rightItemInstance");
            Assert.Equal(6, model.GetComponentInChildren<MeshFilter>().sharedMesh.subMeshCount);
            Material[] mats = model.GetComponentInChildren<MeshRenderer>().sharedMaterials;
            Material game = mats[0];
            // Material slots 1, 3 and 5 carry their own materials while the others share the first
            // one.
            Assert.Equal(new[] { false, true, false, true, false, true }, mats.Select(m => m != game).ToArray());
            // The first pixel of a part texture must differ from the game texture's, so the part
            // is really repainted.
            Assert.NotEqual(((Texture2D)game.mainTexture).GetPixel(0, 0), ((Texture2D)mats[1].mainTexture).GetPixel(0, 0));

            LineRenderer line = Game.Cast().GetComponentInChildren<LineRenderer>();
            // The tier-5 line is expected to colour the cast line with MetalColor[2].
            Assert.Equal(Parts.MetalColor[2], line.startColor);
        }

        // A broken entry in the rod's parts string drops out and the rest stays; only a real slot and
        // tier in its name make an item a part.
        [Fact]
        public void ThePartsStringSurvivesABrokenEntryAndIsPartRejectsABadName()
        {
            var rod = new ItemDrop.ItemData();
            // Only Line:5 and Hook:7 are well formed: Reel lacks a tier, Bogus is no slot and
            // Grip's tier is no number.
            rod.m_customData[Parts.Key] = "Line:5|Reel|Bogus:4|Grip:x|Hook:7";
            Assert.Equal(new Dictionary<Parts.Slot, int> { { Parts.Slot.Line, 5 }, { Parts.Slot.Hook, 7 } }, Parts.On(rod));
            // Only the first name passes: Rod is no slot, 9 lies outside the tiers, x is no number
            // and the last has no tier.
            foreach (string name in new[] { "TK_Part_Line_5", "TK_Part_Rod_5", "TK_Part_Line_9", "TK_Part_Line_x", "TK_Part_Line" })
            {
                var go = new GameObject(name);
                // Only the result is checked; both out values are discarded.
                bool part = Parts.IsPart(new ItemDrop.ItemData { m_dropPrefab = go }, out _, out _);
                Object.Destroy(go);
                Assert.Equal(name == "TK_Part_Line_5", part);
            }
        }

        [Fact]
        public void TheWindowClosesAtSixMetres()
        {
            GameObject stand = OpenStand();
            try
            {
                Assert.True(RodWindow.Open);
                // 5.9 m is inside the limit and 6.1 m just past it, each checked after a single
                // frame.
                Game.Player.transform.position = stand.transform.position + new Vector3(0f, 0f, 5.9f);
                Loop.Frame();
                Assert.True(RodWindow.Open);
                Game.Player.transform.position = stand.transform.position + new Vector3(0f, 0f, 6.1f);
                Loop.Frame();
                Assert.False(RodWindow.Open);
            }
            finally
            {
                RodWindow.Close();
                Object.Destroy(stand);
            }
        }
    }
}
