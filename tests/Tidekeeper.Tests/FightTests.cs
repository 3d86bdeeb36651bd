/*
 * Plays the fishing fight from cast to landing in the running game and checks it through the GUI
 * text, shown messages, the audio log and the fish and float objects. Most tests reach their start
 * with Game.Cast, Game.Nibble or Game.Hook, then press keys: Mouse0 draws the cast, Mouse1 blocks
 * to hook and reel, E keeps a hanging fish and R lets it go. Loop.Run moves game time, so every
 * duration checked here is in game seconds. Settings a test changes are restored in finally.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tidekeeper.Tests
{
    public class FightTests
    {
        public FightTests() { Game.Start(); }

        private static int CastPower()
        {
            // Reads the percentage from the cast bar's text, or returns -1 when the bar is not
            // drawn, as happens once the cast is released.
            Match m = Regex.Match(GUIRecord.Text(), @"Cast power (\d+)%");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }

        /// <summary>
        /// True if any message shown so far contains the text.
        /// </summary>
        private static bool Said(string text) { return MessageHud.Shown.Any(m => m.Contains(text)); }

        /// <summary>
        /// Looked up again on every read, so it is null once the float is gone.
        /// </summary>
        private static FishingFloat Float => FishingFloat.FindFloat(Game.Player);

        [Fact]
        public void J3_TheDrawTakesTwoAndAHalfSecondsAndTheFloatLandsWherePredicted()
        {
            Input.Press(KeyCode.Mouse0);
            Loop.Run(1.25f);
            // Halfway through the 2.5 s draw the bar reads 45 to 52 percent; at 2.55 s it reads
            // 100 and a landing spot has been predicted.
            Assert.InRange(CastPower(), 45, 52);
            Loop.Run(1.3f);
            Assert.Equal(100, CastPower());
            Assert.True(CastTweaks.LastHit);
            Vector3 predicted = CastTweaks.LastLanding;
            Input.Release(KeyCode.Mouse0);
            Loop.Run(2f);
            Assert.Equal(-1, CastPower());
            FishingFloat ff = Float;
            Assert.True(ff.GetComponent<FloatInfo>().Landed);
            // The float must come down within 0.5 of the predicted spot, measured with Flat.
            Assert.InRange(CastTweaks.Flat(ff.transform.position, predicted), 0f, 0.5f);

            // An empty line glides in at 1.2 m/s; a hooked fish gets the float's own speed back.
            float before = CastTweaks.Flat(ff.transform.position, Game.Player.transform.position);
            // Holding block for 1 s with nothing hooked must bring the float 1.1 to 1.3 closer,
            // around the 1.2 m/s glide.
            Input.Press(KeyCode.Mouse1);
            Loop.Run(1f);
            float after = CastTweaks.Flat(ff.transform.position, Game.Player.transform.position);
            Assert.InRange(before - after, 1.1f, 1.3f);
            // Block is released first so the next press counts as a new block on the nibble.
            Input.Release(KeyCode.Mouse1);
            Fish fish = Game.Nibble(ff);
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.1f);
            Assert.Equal(fish, ff.GetCatch());
        }

        [Fact]
        public void J4_BlockingLaterThanTheGamesHalfSecondStillHooks()
        {
            FishingFloat ff = Game.Cast();
            Fish fish = Game.Nibble(ff);
            // Waiting 0.8 s after the nibble, past the game's half-second, must still hook.
            Loop.Run(0.8f);
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.1f);
            Assert.Equal(fish, ff.GetCatch());
        }

        [Fact]
        public void J4_AHookPartAndAWaryFishMoveTheWindow()
        {
            // A tier-5 fish is wary: 1 - 0.24 = 0.76 s; a hook of tier 7 adds 0.4 s.
            Assert.Equal(0.76f, 1f - Parts.FishWary(5), 3);
            FishingFloat ff = Game.Cast();
            Fish fish = Game.Nibble(ff, "Fish3");
            // Fish3 nibbles; a 0.9 s wait is past the 0.76 s window, so the block misses and the
            // miss message is shown.
            Loop.Run(0.9f);
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.1f);
            Assert.Null(ff.GetCatch());
            Assert.True(Said("Missed it"));

            // A tier-7 hook widens the window to 0.76 + 0.4 = 1.16 s, so after a new nibble from
            // the same fish the same 0.9 s wait hooks.
            Parts.Set(Game.Player.GetCurrentWeapon(), Parts.Slot.Hook, 7);
            Input.Release(KeyCode.Mouse1);
            ff.RPC_Nibble(0L, fish.GetComponent<ZNetView>().GetZDO().m_uid, true);
            Loop.Run(0.9f);
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.1f);
            Assert.Equal(fish, ff.GetCatch());
        }

        [Fact]
        public void J5_AFightRunToTheRodTipAndKeptGoesIntoTheBag()
        {
            Fish fish = Game.Hook();
            Assert.True(Fight.Active);
            // Half a second into the fight, the player neither walks off, jumps nor runs.
            Loop.Run(0.5f);
            // Walking, running and jumping for a second must leave the player within 0.1 of where
            // they stood.
            Vector3 at = Game.Player.transform.position;
            Input.Press(KeyCode.W);
            Input.Press(KeyCode.LeftShift);
            Input.Tap(KeyCode.Space);
            Loop.Run(1f);
            Input.Release(KeyCode.W);
            Input.Release(KeyCode.LeftShift);
            Assert.InRange(Vector3.Distance(at, Game.Player.transform.position), 0f, 0.1f);
            // A forced upward jump must not take the player more than 0.01 above the land height
            // after 0.2 s.
            Game.Player.ForceJump(Vector3.up * 6f);
            Loop.Run(0.2f);
            Assert.InRange(Game.Player.transform.position.y, VanillaWorld.LandHeight - 0.01f, VanillaWorld.LandHeight + 0.01f);

            // Once the fish hangs at the rod tip, it must stay within 0.3 of its place over a
            // second with no input.
            Assert.True(Game.Play(() => Game.Hanging));
            Input.Release(KeyCode.Mouse1);
            Loop.Run(1f);
            Vector3 hung = fish.transform.position;
            Loop.Run(1f);
            Assert.InRange(Vector3.Distance(hung, fish.transform.position), 0f, 0.3f);
            // E keeps the fish: it goes into the bag with its size in custom data, the float is
            // gone and the fight is over.
            Input.Tap(KeyCode.E);
            Loop.Run(0.2f);
            ItemDrop.ItemData kept = Game.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Fish1");
            Assert.True(kept.m_customData.ContainsKey(Journal.SizeKey));
            Assert.Null(Float);
            Assert.False(Fight.Active);
            Assert.True(Said("Caught: Perch"));
        }

        [Fact]
        public void J5_HideLetsTheHangingFishGo()
        {
            Fish fish = Game.Hook();
            Assert.True(Game.Play(() => Game.Hanging));
            Loop.Run(1f);
            Assert.True(Game.Hanging);
            // R lets the hanging fish go: nothing goes into the bag, the fish is back below the
            // water line and the rod stays in hand.
            Input.Tap(KeyCode.R);
            Loop.Run(0.2f);
            Assert.False(Fight.Active);
            Assert.True(Said("You let the fish go"));
            Assert.DoesNotContain(Game.Player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "Fish1");
            Assert.True(fish != null && fish.transform.position.y < VanillaWorld.WaterLevel);
            Assert.NotNull(Game.Player.GetCurrentWeapon());
        }

        [Fact]
        public void J6_TheFightScreenFollowsTheFight()
        {
            Fish fish = Game.Hook();
            Input.Release(KeyCode.Mouse1);
            Loop.Run(0.3f);
            // With the line loose, the screen asks to reel in and shows the distance to one
            // decimal.
            Assert.Matches(@"Line is loose: reel in|Reel in", GUIRecord.Text());
            Assert.Matches(@"\d+\.\d m", GUIRecord.Text());
            Input.Press(KeyCode.Mouse1);
            Loop.Run(1f);
            Assert.Contains("Reeling in...", GUIRecord.Text());
            // The fish surges now.
            AccessTools.Field(typeof(Fish), "m_nextEscape").SetValue(fish, AccessTools.Field(typeof(Fish), "s_time").GetValue(null));
            Loop.Run(0.1f);
            Assert.Contains("Surge! Let go!", GUIRecord.Text());

            // While the fish hangs, the screen shows the lift and NEW FISH; after 0.8 s the card
            // names the fish and its level and offers both choices.
            Assert.True(Game.Play(() => Game.Hanging));
            Assert.Contains("Lifting...", GUIRecord.Text());
            Assert.Contains("NEW FISH!", GUIRecord.Text());
            Loop.Run(0.8f);
            string card = GUIRecord.Text();
            Assert.Contains("Perch", card);
            Assert.Contains("Level 1", card);
            Assert.Contains("Keep it", card);
            Assert.Contains("Let it go", card);
            Assert.Contains("Decide before it wriggles free", card);
        }

        [Fact]
        public void J7_ReelingClicksAndASnapCracksOnTheSfxBus()
        {
            FishingFloat ff = Game.Cast();
            Input.Press(KeyCode.Mouse1);
            Loop.Run(0.5f);
            // Reeling an empty line plays the click within half a second.
            Assert.True(Game.Played("Tidekeeper_Click"));
            Input.Release(KeyCode.Mouse1);
            Fish fish = Game.Nibble(ff);
            Input.Press(KeyCode.Mouse1);
            // Holding block on the hooked fish for 15 s frays the line and snaps it; every sound
            // whose clip starts with Tidekeeper_ must play on the Sfx group.
            Loop.Run(15f);
            Assert.True(Game.Played("Tidekeeper_Fray1"));
            Assert.True(Game.Played("Tidekeeper_Crack"));
            Assert.All(AudioLog.Plays.Where(p => p.Clip.StartsWith("Tidekeeper_")), p => Assert.Equal("Sfx", p.Group));
        }

        // Held hard against the fish, the line wears, tints, thickens and snaps; the pulls shake the
        // camera, jitter the model and make the player's feet slide.
        [Fact]
        public void WearFraysThenSnapsTheLine()
        {
            Game.Hook();
            LineRenderer line = Float.GetComponentInChildren<LineRenderer>();
            Transform model = Game.Player.GetComponentInChildren<Animator>().transform;
            bool jittered = false, shook = false;
            // Runs until the line's wear reaches 6, the fight ends or 1000 frames pass; jitter and
            // shake are checked every frame because they come and go.
            for (int i = 0; i < 1000 && Fight.Active && Fight.Shown.Wear < 6f; i++)
            {
                Loop.Frame();
                jittered |= model.localPosition != Vector3.zero;
                shook |= Game.Private<float>(GameCamera.instance, "m_shakeIntensity") > 0f;
            }
            // By then the line must be more than 1.3 wide and tinted away from white.
            Assert.True(line.widthMultiplier > 1.3f);
            Assert.NotEqual(Color.white, line.startColor);
            Assert.True(jittered && shook);
            Assert.True(Game.Played("slide"));
            // Ten more seconds must break the line, remove the float and end the fight.
            Loop.Run(10f);
            Assert.True(Said("The line broke"));
            Assert.Null(Float);
            Assert.False(Fight.Active);
        }

        [Fact]
        public void ALineLongerThanTheFloatsMaximumSnaps()
        {
            Game.Hook();
            // Cutting the float's maximum to 10 makes the current line too long, and it breaks
            // within 0.1 s.
            Float.m_maxDistance = 10f;
            Loop.Run(0.1f);
            Assert.True(Said("The line broke"));
            Assert.Null(Float);
        }

        [Fact]
        public void FourSecondsOfSlackLoseTheFish()
        {
            Fish fish = Game.Hook();
            // With all escape times at zero the fish never surges, so only slack can lose it; 8 s
            // of slack is twice the four-second limit.
            fish.m_escapeMin = fish.m_escapeMax = fish.m_escapeMaxPerLevel = 0f;
            Input.Release(KeyCode.Mouse1);
            Loop.Run(8f);
            Assert.True(Said("The fish got away"), string.Join("|", MessageHud.Shown));
            // The float stays out with nothing on it, and the journal counts one escape.
            Assert.NotNull(Float);
            Assert.Null(Float.GetCatch());
            Assert.True(Journal.All(Game.Player)["Fish1"].Escaped == 1);
        }

        [Fact]
        public void AFishLeftHangingThrashesOffAfterFifteenSeconds()
        {
            Game.Hook();
            Assert.True(Game.Play(() => Game.Hanging));
            Input.Release(KeyCode.Mouse1);
            // At 14 s the fish still hangs; by 15.5 s it has thrashed off, is not in the bag and
            // counts as escaped.
            Loop.Run(14f);
            Assert.True(Game.Hanging);
            Loop.Run(1.5f);
            Assert.True(Said("The fish thrashed off the hook!"));
            Assert.DoesNotContain(Game.Player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "Fish1");
            Assert.True(Journal.All(Game.Player)["Fish1"].Escaped == 1);
        }

        [Fact]
        public void AnAttackEndsTheFight()
        {
            Game.Hook();
            Loop.Run(1f);
            Input.Release(KeyCode.Mouse1);
            // An attack in the middle of the fight ends it and removes the float.
            Input.Press(KeyCode.Mouse0);
            Loop.Run(0.2f);
            Assert.False(Fight.Active);
            Assert.Null(Float);
        }

        [Fact]
        public void WithLineTensionOffTheGamesOwnFishingLandsTheFish()
        {
            // With LineTension off, the game's own fishing runs the fight; the setting is restored
            // in finally.
            Plugin.Fight.Value = false;
            try
            {
                Game.Hook("Fish1", 1.5f);
                // The game's own fight reels the fish at the float's own speed, not the glide.
                Assert.Equal(2f, Game.Private<float>(FishingFloat.FindFloat(Game.Player), "m_pullLineSpeed"));
                // 25 s gives the game's own fight time to land the fish in the bag.
                Loop.Run(25f);
                Assert.False(Fight.Active);
                Assert.True(Said("Caught: Perch"), string.Join("|", MessageHud.Shown));
                Assert.Contains(Game.Player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "Fish1");
            }
            finally { Plugin.Fight.Value = true; }
        }
    }
}
