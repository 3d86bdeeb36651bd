/*
 * Checks what the mod adds to the game's databases: its items in both ObjectDB and ZNetScene, the
 * stations, levels and costs of their recipes, the rod stand on the hammer, the dish count and the
 * hook chances of two fish. The second test copies a database without the mod's items and checks
 * that copying adds them back only while their setting is on, then restores the settings and the
 * live instance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tidekeeper.Tests
{
    public class WorldItemTests
    {
        /// <summary>
        /// xUnit runs this for every test, so each starts from Game.Start.
        /// </summary>
        public WorldItemTests() { Game.Start(); }

        /// <summary>
        /// Single fails the test when no recipe or more than one makes the item.
        /// </summary>
        private static Recipe RecipeOf(ObjectDB db, string item)
        {
            return db.m_recipes.Single(r => r.m_item != null && r.m_item.name == item);
        }

        private static string Needs(Recipe r)
        {
            // Lists costs in order as amount and name, e.g. "4 Wood, 2 Resin", so one string
            // compare checks items, amounts and order.
            return string.Join(", ", r.m_resources.Select(q => q.m_amount + " " + q.m_resItem.name));
        }

        [Fact]
        public void J2_WakingWorldMakesTheModsItemsRecipesAndBiteFloors()
        {
            ObjectDB db = ObjectDB.instance;
            foreach (string name in new[] { "TK_PrimitiveRod", "TK_BaitPouch", "TK_Part_Line_3", "TK_Part_Hook_7", "TK_TrollfishStew" })
            {
                // Each item must be registered in ObjectDB and in ZNetScene.
                Assert.NotNull(db.GetItemPrefab(name));
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            }
            Recipe rod = RecipeOf(db, "TK_PrimitiveRod");
            Assert.Equal(("piece_workbench", "4 Wood, 2 Resin, 2 LeatherScraps"), (rod.m_craftingStation.name, Needs(rod)));
            Recipe pouch = RecipeOf(db, "TK_BaitPouch");
            Assert.Equal(("piece_workbench", "4 LeatherScraps, 2 DeerHide"), (pouch.m_craftingStation.name, Needs(pouch)));

            var parts = db.m_items.Where(g => g.name.StartsWith("TK_Part_")).ToList();
            Assert.Equal(20, parts.Count);
            foreach (GameObject p in parts)
            {
                // The tier is the last character of the name, so TK_Part_Line_3 gives 3.
                int tier = int.Parse(p.name.Substring(p.name.Length - 1));
                Recipe r = RecipeOf(db, p.name);
                // Tier 7 is made at the blackforge at level 1; other tiers at the forge at level
                // tier minus 2, so tier 3 needs level 1 and tier 6 level 4.
                Assert.Equal(tier == 7 ? ("blackforge", 1) : ("forge", tier - 2), (r.m_craftingStation.name, r.m_minStationLevel));
            }
            Assert.Equal("2 Bronze, 4 LeatherScraps", Needs(RecipeOf(db, "TK_Part_Line_3")));

            // The hammer's build pieces come from its shared item data, where the stand must
            // appear exactly once.
            PieceTable hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject stand = hammer.m_pieces.Single(g => g.name == "TK_RodStand");
            Assert.Equal("6 Wood, 2 Resin", string.Join(", ", stand.GetComponent<Piece>().m_resources.Select(q => q.m_amount + " " + q.m_resItem.name)));

            // Counts prefabs whose name matches an Id in Dishes.All.
            var dishes = db.m_items.Where(g => Dishes.All.Any(d => d.Id == g.name)).ToList();
            Assert.Equal(11, dishes.Count);
            Recipe stew = RecipeOf(db, "TK_TrollfishStew");
            // The stew recipe must start disabled.
            Assert.Equal(("piece_cauldron", "1 Fish5, 2 Mushroom, 1 Carrot", false), (stew.m_craftingStation.name, Needs(stew), stew.m_enabled));
            Assert.NotNull(dishes.First().GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect);

            // The fish prefabs must carry these base hook chances once the world is up.
            Assert.Equal(0.25f, Game.Prefab("Fish1").GetComponent<Fish>().m_baseHookChance);
            Assert.Equal(0.15f, Game.Prefab("Fish5").GetComponent<Fish>().m_baseHookChance);
        }

        // A database copied at world load gets the items again, but only those whose setting is on.
        [Fact]
        public void ItemsStayOutWhileTheirSettingIsOff()
        {
            ObjectDB live = ObjectDB.instance;
            var source = new GameObject("source").AddComponent<ObjectDB>();
            var copy = new GameObject("copy").AddComponent<ObjectDB>();
            // The source holds every live item except the mod's TK_ ones.
            source.m_items = live.m_items.Where(g => !g.name.StartsWith("TK_")).ToList();
            // With all three settings off, the copy must leave out the rod, part and dish, while
            // the bait pouch still comes in.
            Plugin.PrimitiveRod.Value = Plugin.RodParts.Value = Plugin.Dishes.Value = false;
            try
            {
                copy.CopyOtherDB(source);
                Assert.Null(copy.GetItemPrefab("TK_PrimitiveRod"));
                Assert.Null(copy.GetItemPrefab("TK_Part_Reel_4"));
                Assert.Null(copy.GetItemPrefab("TK_PikeRoast"));
                Assert.NotNull(copy.GetItemPrefab("TK_BaitPouch"));

                // Turning on only RodParts brings the parts back on the next copy but not the rod.
                Plugin.RodParts.Value = true;
                copy.CopyOtherDB(source);
                Assert.NotNull(copy.GetItemPrefab("TK_Part_Reel_4"));
                Assert.Null(copy.GetItemPrefab("TK_PrimitiveRod"));
            }
            finally
            {
                Plugin.PrimitiveRod.Value = Plugin.RodParts.Value = Plugin.Dishes.Value = true;
                Object.Destroy(source.gameObject);
                Object.Destroy(copy.gameObject);
                // The databases made here may have taken the place of ObjectDB.instance, so the
                // live one is set back for later tests.
                ObjectDB.instance = live;
            }
        }
    }
}
