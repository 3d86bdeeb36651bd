/*
 * Checks the biome dishes in the running game. A kept catch unlocks a recipe; eaten dishes change
 * stamina cost, a ship's speed and the wisp's reach; a dish whose ingredient is missing from the
 * item database gets no recipe. Eat and Swing act as a player would, through the inventory screen
 * and the attack key, and each test moves time on with Loop.Run before reading values back. Ships,
 * cauldrons and databases a test creates are destroyed in finally.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tidekeeper.Tests
{
    public class DishTests
    {
        /// <summary>
        /// Runs before every test, since xUnit creates a new instance for each one.
        /// </summary>
        public DishTests() { Game.Start(); }

        // The player opens the bag and right-clicks the dish.
        private static void Eat(ItemDrop.ItemData dish)
        {
            InventoryGui gui = InventoryGui.instance;
            gui.Show();
            Loop.Frame();
            // The right-click on the dish eats it; the screen is hidden at once, and one frame
            // runs before the caller reads the player's stats.
            gui.OnRightClickItem(gui.m_playerGrid, dish, dish.m_gridPos);
            gui.Hide();
            Loop.Frame();
        }

        // One swing of the tool taken in hand, and the stamina it cost.
        private static float Swing(string tool)
        {
            Game.Player.EquipItem(Game.Give(tool));
            // The stamina read before the tap, minus the stamina 0.8 s later, is returned as the
            // swing's cost.
            float before = Game.Player.GetStamina();
            Input.Tap(KeyCode.Mouse0);
            Loop.Run(0.8f);
            return before - Game.Player.GetStamina();
        }

        [Fact]
        public void J18_ACaughtTrollfishOpensItsStewWhichCutsMiningStamina()
        {
            // The stew recipe starts disabled.
            Recipe stew = Dishes.All.Single(d => d.Id == "TK_TrollfishStew").RecipeObj;
            Assert.False(stew.m_enabled);
            Game.Hook("Fish5");
            // Game.Play runs until the hooked trollfish hangs at the rod tip; releasing block and
            // tapping E keeps it, which enables the recipe and shows the new-dish message.
            Assert.True(Game.Play(() => Game.Hanging));
            Input.Release(KeyCode.Mouse1);
            Loop.Run(1f);
            Input.Tap(KeyCode.E);
            Loop.Run(0.2f);
            Assert.True(stew.m_enabled);
            Assert.Contains("New dish: Trollfish Mushroom Stew", MessageHud.Shown);

            // A cauldron 2 m to the player's left lets the stew be crafted; it is destroyed in
            // finally even if an assert fails.
            GameObject cauldron = Object.Instantiate(Game.Prefab("piece_cauldron"), Game.Player.transform.position + Vector3.left * 2f, Quaternion.identity);
            try
            {
                Game.Give("Mushroom", 2);
                Game.Give("Carrot");
                Assert.True(Game.Player.Craft(stew));
                Eat(Game.Bag.GetAllItems().Single(i => i.m_dropPrefab.name == "TK_TrollfishStew"));
                // After the stew, a pickaxe swing must cost 8 and a sword swing 10, to three
                // decimals.
                Assert.Equal(8f, Swing("PickaxeAntler"), 3);
                Assert.Equal(10f, Swing("SwordBronze"), 3);
            }
            finally { Object.Destroy(cauldron); }
        }

        [Fact]
        public void TheSailorsChowderSpeedsOnlyTheShipAtTheHelm()
        {
            // Two bare ships with rigidbodies; gravity is turned off below so their speed changes
            // come from the ships themselves.
            Ship[] ships = { new GameObject("Karve", typeof(Rigidbody), typeof(Ship)).GetComponent<Ship>(),
                             new GameObject("Karve", typeof(Rigidbody), typeof(Ship)).GetComponent<Ship>() };
            try
            {
                foreach (Ship s in ships) s.GetComponent<Rigidbody>().useGravity = false;
                Game.Player.SetControlledShip(ships[0]);
                Eat(Game.Give("TK_SailorsChowder"));
                float[] before = ships.Select(s => s.GetComponent<Rigidbody>().linearVelocity.magnitude).ToArray();
                Loop.Run(1f);
                float[] gain = ships.Select((s, i) => s.GetComponent<Rigidbody>().linearVelocity.magnitude - before[i]).ToArray();
                // Over one second the ship at the helm must gain 1.33 times the speed the other
                // ship gains.
                Assert.Equal(1.33f, gain[0] / gain[1], 3);
            }
            finally
            {
                // The player lets go of the helm before the ships are destroyed.
                Game.Player.SetControlledShip(null);
                foreach (Ship s in ships) Object.Destroy(s.gameObject);
            }
        }

        // The wisp's reach grows by half once while the fillet lasts, and goes back when it ends or
        // when the dishes are turned off.
        [Fact]
        public void TheAnglerFilletWidensTheWispOnceAndPutsItBack()
        {
            ParticleSystemForceField wisp = Game.Player.GetComponentInChildren<Demister>().m_forceField;
            Eat(Game.Give("TK_AnglerFillet"));
            Loop.Run(1.5f);
            // The reach goes from 10 to 15, half again; the same 15 at 3 s shows it was not
            // widened a second time to 22.5.
            Assert.Equal(15f, wisp.endRange, 3);
            Loop.Run(1.5f);
            Assert.Equal(15f, wisp.endRange, 3);
            // Turning dishes off must bring the reach back to 10 within a second; the setting is
            // restored in finally, and the reach returns to 15 while the fillet still lasts.
            Plugin.Dishes.Value = false;
            try
            {
                Loop.Run(1f);
                Assert.Equal(10f, wisp.endRange, 3);
            }
            finally { Plugin.Dishes.Value = true; }
            Loop.Run(1f);
            Assert.Equal(15f, wisp.endRange, 3);
            StatusEffect fillet = Game.Player.GetSEMan().GetStatusEffects().Single();
            // Setting elapsed time to the time-to-live ends the fillet, the only status effect,
            // and the reach falls back to 10.
            fillet.m_time = fillet.m_ttl;
            Loop.Run(1f);
            Assert.Equal(10f, wisp.endRange, 3);
        }

        [Fact]
        public void ADishMissingAnIngredientGetsNoRecipe()
        {
            ObjectDB live = ObjectDB.instance;
            // Two fresh databases: source holds the live items minus Honey, and copy is built from
            // it with CopyOtherDB.
            var source = new GameObject("source").AddComponent<ObjectDB>();
            var copy = new GameObject("copy").AddComponent<ObjectDB>();
            try
            {
                source.m_items = live.m_items.Where(g => g.name != "Honey").ToList();
                copy.CopyOtherDB(source);
                // Without honey the perch skewer gets no recipe, while the pike roast still gets
                // one.
                Assert.DoesNotContain(copy.m_recipes, r => r.m_item.name == "TK_PerchSkewer");
                Assert.Contains(copy.m_recipes, r => r.m_item.name == "TK_PikeRoast");
            }
            finally
            {
                Object.Destroy(source.gameObject);
                Object.Destroy(copy.gameObject);
                // The live database is set back as the instance so later tests use it, whatever
                // the new components changed.
                ObjectDB.instance = live;
            }
        }
    }
}
