/*
 * Exercises the catch log and its window in the running game. Land fights a fish to the rod tip
 * and then keeps it or lets it go. Reload saves the character, destroys it and loads a new one
 * from the saved package. Click and Headings work from the GUI items GUIRecord captured. The
 * journal sits in the player's custom data under the Saved key, so tests read it through
 * Journal.All, corrupt it and check what survives a reload. The constructor moves the Recipe
 * Book's key off I, and Dispose puts it back and closes whatever is still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tidekeeper.Tests
{
    // The Recipe Book shares the log key I; these tests move it to B, so that I opens the log
    // itself, unless a test puts it back.
    public class LogTests : IDisposable
    {
        /// <summary>
        /// Custom-data key of the saved journal; entries are joined by semicolons, which lets a
        /// test append raw ones.
        /// </summary>
        private const string Saved = "dalvolin.Tidekeeper.journal";
        /// <summary>
        /// The Recipe Book key as it was before the test, set back in Dispose.
        /// </summary>
        private readonly KeyboardShortcut m_bookKey;

        public LogTests()
        {
            Game.Start();
            m_bookKey = RecipeBook.Plugin.Key.Value;
            RecipeBook.Plugin.Key.Value = new KeyboardShortcut(KeyCode.B);
        }

        public void Dispose()
        {
            RecipeBook.Plugin.Key.Value = m_bookKey;
            RecipeBook.Plugin.Open = false;
            Menu.instance.Hide();
            // Escape is tapped only if the log or the wheel is still up, so no window is left open
            // for the next test.
            if (LogBook.Open || LogWheel.Open)
            {
                Input.Tap(KeyCode.Escape);
                Loop.Frame();
            }
        }

        private static void Click(string button)
        {
            // Clicks the centre of the first button with that text; First throws if no such button
            // is on screen.
            Input.Click(GUIRecord.Items.First(i => i.Kind == "button" && i.Text == button).Rect.center);
            Loop.Run(0.1f);
        }

        // A fight to the rod tip, then Use keeps the fish or Hide lets it go.
        private static FightState Land(KeyCode decide)
        {
            Game.Hook();
            Assert.True(Game.Play(() => Game.Hanging));
            Input.Release(KeyCode.Mouse1);
            Loop.Run(1f);
            // The fight state is read while the fish hangs, before the decision ends the fight.
            FightState st = Fight.Shown;
            Input.Tap(decide);
            Loop.Run(0.4f);
            return st;
        }

        // The character is saved, the world unloads and the character loads again.
        private static Player Reload()
        {
            // The new player loads from a package rebuilt from the saved one's base64 text.
            var pkg = new ZPackage();
            Game.Player.Save(pkg);
            UnityEngine.Object.Destroy(Game.Player.gameObject);
            // The new player spawns at Game.Edge; 0.1 s lets it finish loading.
            Player p = VanillaWorld.SpawnPlayer(Game.Edge);
            p.Load(new ZPackage(pkg.GetBase64()));
            Loop.Run(0.1f);
            return p;
        }

        // The list's group headings: the labels that start where its rows start.
        private static List<string> Headings()
        {
            // The first ??? row sets the left edge, and only labels at exactly that x are
            // returned.
            float x = GUIRecord.Items.First(i => i.Text == "???").Rect.x;
            return GUIRecord.Items.Where(i => i.Kind == "label" && i.Rect.x == x).Select(i => i.Text).ToList();
        }

        [Fact]
        public void J15_TheKeyOpensAegirsLogByBiomeAndEscClosesItWithoutTheMenu()
        {
            // One perch is kept, so the log reads 1 of 12.
            FightState st = Land(KeyCode.E);
            Input.Tap(KeyCode.I);
            Loop.Run(0.1f);
            Click("All");
            string text = GUIRecord.Text();
            Assert.Contains("Ægir's Log", text);
            Assert.Contains("1 of 12 fish caught", text);
            // The All tab lists the biomes in order; the caught perch shows its length in whole cm
            // and unknown fish show as ???.
            Assert.Contains("Deep North\nMeadows\nPerch\n" + st.LenCm.ToString("0") + " cm\n???\nBlack Forest\n???\nSwamp\n???\nMountains\n???", text);
            // While the log is open, the cursor is free and visible.
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

            Click("Perch");
            text = GUIRecord.Text();
            // The perch's page gives its biome, bait and dish, then its counts and its best length
            // to one decimal.
            Assert.Contains("Perch\nMeadows   ·   caught\nA perch.\nLikes\nFishing Bait\nDish\nPerch Skewer (cauldron).", text);
            Assert.Contains("Kept\n1\nLet go\n0\nGot away\n0\nYour best\nLongest\n" + st.LenCm.ToString("0.0") + " cm", text);

            // The wheel scrolls the list to the last biome, and the camera does not zoom.
            float zoom = GameCamera.instance.m_distance;
            // Scrolling with the mouse over the list must move it to the last biomes without
            // zooming the camera; W must not move the player either.
            Input.MoveMouse(new Vector2(640f, 400f));
            Input.Scroll(-10f);
            Loop.Frame();
            Assert.Contains("Ashlands\n???\nDeep North\n???", GUIRecord.Text());
            Assert.Equal(zoom, GameCamera.instance.m_distance);
            Vector3 at = Game.Player.transform.position;
            Input.Press(KeyCode.W);
            Loop.Run(0.5f);
            Input.Release(KeyCode.W);
            Assert.Equal(at, Game.Player.transform.position);
            Click("Ocean");
            Assert.Contains("Deep North\n???\n???\nPerch\n", GUIRecord.Text());

            // Escape closes only the log: the game menu stays shut and the cursor is locked again.
            Input.Tap(KeyCode.Escape);
            Loop.Run(0.1f);
            Assert.False(LogBook.Open);
            Assert.False(Menu.IsVisible());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.DoesNotContain("Ægir's Log", GUIRecord.Text());

            // Death closes it too.
            Input.Tap(KeyCode.I);
            Loop.Run(0.1f);
            Assert.True(LogBook.Open);
            try
            {
                // Death closes the log; the dead flag is cleared in finally so the player is alive
                // for later tests.
                Game.Player.OnDeath();
                Loop.Frame();
                Assert.False(LogBook.Open);
            }
            finally { AccessTools.Field(typeof(Character), "m_dead").SetValue(Game.Player, false); }
        }

        [Fact]
        public void J16_OnTheBooksKeyTheWheelRisesAndLeftOpensTheLogRightTheBook()
        {
            RecipeBook.Plugin.Key.Value = new KeyboardShortcut(KeyCode.I);
            Input.Press(KeyCode.I);
            Loop.Run(0.1f);
            Assert.True(LogWheel.Open);
            Assert.Contains("Ægir's Log\nÆgir's Log", GUIRecord.Text());
            Assert.Contains("Recipe Book\nRecipe Book", GUIRecord.Text());
            Input.MoveMouse(new Vector2(700f, 540f));
            Input.Release(KeyCode.I);
            Loop.Run(0.1f);
            Assert.True(LogBook.Open);
            Assert.False(RecipeBook.Plugin.Open);
            Assert.Contains("of 12 fish caught", GUIRecord.Text());
            Input.Tap(KeyCode.I);
            Loop.Run(0.1f);
            Assert.False(LogBook.Open);

            // A tap in the middle leaves the wheel up for a click; a click on the right opens the book.
            Input.MoveMouse(new Vector2(960f, 540f));
            Input.Tap(KeyCode.I);
            Loop.Run(0.1f);
            Assert.True(LogWheel.Open);
            Input.Click(new Vector2(1220f, 540f));
            Loop.Run(0.1f);
            Assert.False(LogWheel.Open || LogBook.Open);
            Assert.True(RecipeBook.Plugin.Open);
            Assert.Contains("Recipe Book: ", GUIRecord.Text());
            Input.Tap(KeyCode.I);
            Loop.Run(0.1f);
            Assert.False(RecipeBook.Plugin.Open || LogWheel.Open);
        }

        [Fact]
        public void J17_CatchesReleasesEscapesAndPickupsAreLoggedAndSurviveAReload()
        {
            var catches = new List<FightState> { Land(KeyCode.E) };
            // The first perch kept is a first catch and plays the first-catch sound along with the
            // level-up.
            Assert.True(catches[0].FirstCatch && Game.Played("Tidekeeper_First") && Game.Played("skill_levelup"));
            catches.Add(Land(KeyCode.R));
            // With the bests so far set low, the next fish kept is a record and plays the record's fanfare.
            Journal.Entry low = Journal.All(Game.Player)["Fish1"];
            low.BestCm = low.BestKg = 0f;
            // The audio log is cleared so the record fanfare can only come from the next landing.
            AudioLog.Plays.Clear();
            catches.Add(Land(KeyCode.E));
            Assert.True(catches[2].NewRecord && Game.Played("Tidekeeper_Record") && Game.Played("skill_levelup"));
            Fish gone = Game.Hook();
            // With no surges this fish can only be lost to slack, which 8 s ensures.
            gone.m_escapeMin = gone.m_escapeMax = gone.m_escapeMaxPerLevel = 0f;
            Input.Release(KeyCode.Mouse1);
            Loop.Run(8f);
            // A perch spawned by the player is picked up with E and counted as kept.
            VanillaWorld.SpawnFish("Fish1", Game.Edge + Vector3.forward);
            Input.Tap(KeyCode.E);
            Loop.Run(0.2f);

            // Every catch but the one let go was kept, and so was the fish picked up.
            Journal.Entry e = Journal.All(Game.Player)["Fish1"];
            // Landings kept, let go and kept, plus one pickup: catches.Count is 3, matching the
            // two kept landings and the pickup, with one release and one escape.
            Assert.Equal((true, catches.Count, 1, 1), (e.Caught, e.Kept, e.Released, e.Escaped));
            // The best comes from the third landing, since the bests were lowered just before it.
            Assert.Equal((catches[2].LenCm, catches[2].Kg), (e.BestCm, e.BestKg));
            FightState last = catches.Last();
            // Kept fish carry their size as length|weight, with one and two decimals, in invariant
            // culture.
            Assert.Contains(Game.Player.GetInventory().GetAllItems(), i => i.m_customData.TryGetValue(Journal.SizeKey, out string s)
                && s == FormattableString.Invariant($"{last.LenCm:0.0}|{last.Kg:0.00}"));

            // After a reload every count matches, and the bests match to the decimals they are
            // stored with.
            Journal.Entry back = Journal.All(Reload())["Fish1"];
            Assert.Equal((e.Seen, e.Bait, e.Caught, e.Kept, e.Released, e.Escaped), (back.Seen, back.Bait, back.Caught, back.Kept, back.Released, back.Escaped));
            Assert.Equal(e.BestCm, back.BestCm, 1);
            Assert.Equal(e.BestKg, back.BestKg, 2);

            // ResetLog wipes the log as the character loads, and turns itself off.
            Plugin.ResetLog.Value = true;
            try
            {
                // With ResetLog on, the reload empties the log and the setting turns itself off
                // within 3.1 s; a fish picked up afterwards counts from 1 and survives another
                // reload.
                Player p = Reload();
                Loop.Run(3.1f);
                Assert.False(Plugin.ResetLog.Value);
                Assert.Empty(Journal.All(p));
                VanillaWorld.SpawnFish("Fish1", Game.Edge + Vector3.forward);
                Input.Tap(KeyCode.E);
                Loop.Run(0.2f);
                Assert.Equal(1, Journal.All(Reload())["Fish1"].Kept);
            }
            finally { Plugin.ResetLog.Value = false; }
        }

        [Fact]
        public void J19_DetailedLogWritesTheFishDumpAndTheWaterShader()
        {
            Plugin.DetailedLog.Value = true;
            try
            {
                // The world loads again with DetailedLog on; the float lands on the water.
                ZNetScene.instance.Awake();
                Game.Cast();
                List<string> lines = BepInEx.Logging.Logger.Lines;
                // Dump lines for the perch's depth and bait, the fish count, the rod's attack and
                // the water shader's properties.
                Assert.Contains(lines, l => l.Contains("[fish] Fish1 '$item_fish1' depth 0.5-6") && l.Contains("baits: FishingBait=0.7 weight 1 maxQuality 5"));
                Assert.Contains(lines, l => l.EndsWith("[fish] 12 fish prefabs"));
                Assert.Contains(lines, l => l.Contains("[rod] attack Projectile bowDraw True"));
                Assert.Contains(lines, l => l.Contains("[water] watersurface shader Custom/Water:") && l.Contains("_Depth=8") && l.Contains("_FoamTex=Texture"));
            }
            finally { Plugin.DetailedLog.Value = false; }
        }

        // A save with a broken entry keeps the rest; a kept fish that stayed out of a full bag is not
        // counted again when it is picked up by hand.
        [Fact]
        public void ABrokenEntryIsDroppedAloneAndAKeptFishIsCountedOnce()
        {
            Inventory bag = Game.Player.GetInventory();
            // 1500 wood fills the bag, so the kept perch cannot go into it.
            bag.AddItem(VanillaWorld.DB.GetItemPrefab("Wood"), 1500);
            Land(KeyCode.E);
            Assert.DoesNotContain(bag.GetAllItems(), i => i.m_dropPrefab.name == "Fish1");
            // Removing the last stack makes room; E picks the fish up, and the kept count stays 1.
            bag.RemoveItem(bag.GetAllItems().Last());
            Input.Tap(KeyCode.E);
            Loop.Run(0.2f);
            Assert.Contains(bag.GetAllItems(), i => i.m_dropPrefab.name == "Fish1");
            Assert.Equal(1, Journal.All(Game.Player)["Fish1"].Kept);

            // Fish2's second field is not a number, so only that entry is dropped; Fish5 reads as
            // kept 2 with a best length of 60.
            Game.Player.m_customData[Saved] += ";Fish2=7|one|0|0|50.0|2.00;Fish5=5|2|0|1|60.0|3.00";
            Dictionary<string, Journal.Entry> log = Journal.All(Reload());
            Assert.Equal(new[] { "Fish1", "Fish5" }, log.Keys.OrderBy(k => k));
            Assert.Equal((1, 2, 60f), (log["Fish1"].Kept, log["Fish5"].Kept, log["Fish5"].BestCm));
        }

        // With the Pike's likeliest bait an ocean one, it is listed with the ocean's fish.
        [Fact]
        public void TheAllTabHeadsEachBiomeOnce()
        {
            // The Pike prefab is shared by every test, so the ocean bait added here is removed in
            // finally.
            Fish pike = Game.Prefab("Fish2").GetComponent<Fish>();
            var ocean = new Fish.BaitSetting { m_bait = VanillaWorld.DB.GetItemPrefab("FishingBaitOcean").GetComponent<ItemDrop>(), m_chance = 0.9f };
            pike.m_baits.Add(ocean);
            try
            {
                Input.Tap(KeyCode.I);
                Loop.Run(0.1f);
                Click("All");
                // Headings are read at the top and again after scrolling to the bottom; neither
                // view may repeat a biome, and together they give all nine in order.
                List<string> top = Headings();
                Input.MoveMouse(new Vector2(640f, 400f));
                Input.Scroll(-10f);
                Loop.Frame();
                List<string> bottom = Headings();
                Assert.Equal(top.Distinct(), top);
                Assert.Equal(bottom.Distinct(), bottom);
                Assert.Equal(new[] { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Ocean", "Mistlands", "Ashlands", "Deep North" },
                    top.Union(bottom));
                Assert.Contains("Ocean\n???\n???\n???\nMistlands", GUIRecord.Text());
            }
            finally { pike.m_baits.Remove(ocean); }
        }
    }
}
