using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    /// <summary>The play jobs: the opening, the first rooms, gifts, chests, shrines, death and a room's music.</summary>
    public class PlayTests : EngineTests
    {
        static GameRoot Root => GameRoot.I;
        static Game Game => GameRoot.I.Game;

        /// <summary>A returning player's save: NewGame's, with the opening seen, then changed by <paramref name="set"/>.</summary>
        static void Seed(Action<SaveData> set)
        {
            var s = new SaveData { treeVersion = 1, expansionVersion = 1, pointsVersion = 2, skillPoints = 3, onboardingVersion = 1, forgeVersion = 1, openingSeen = true };
            set(s);
            SaveStore.Write(s);
        }

        /// <summary>Holds the arrow keys toward a spot, across and then along, as a player steers, until play stops or a wall does.</summary>
        void WalkTo(float x, float y)
        {
            for (int axis = 0; axis < 2; axis++)
                for (int i = 0; i < 100 && Root.Mode == Mode.Play; i++)
                {
                    float d = axis == 0 ? Game.P.x - x : Game.P.y - y;
                    if (Mathf.Abs(d) <= 4f) break;
                    Vector2 was = Game.P;
                    Do("hold " + (axis == 0 ? (d < 0f ? "RightArrow" : "LeftArrow") : (d > 0f ? "UpArrow" : "DownArrow")) + " " + Step(d));
                    if (Vector2.Distance(Game.P, was) < 0.01f) break;
                }
        }

        static string Step(float d) => Mathf.Clamp(Mathf.Abs(d) / 150f, 0.02f, 0.2f).ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Waits in short steps, at most <paramref name="seconds"/>, until the condition holds.</summary>
        void WaitUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.25f) Do("wait 0.25");
        }

        /// <summary>Reads dialogue on with Space until play resumes.</summary>
        void ReadOn()
        {
            for (int i = 0; i < 20 && Root.Mode == Mode.Dialogue; i++) Do("press Space", "wait 0.05");
        }

        /// <summary>An attempt saved in that room, after the prologue, carrying the knife.</summary>
        static void Attempt(SaveData s, int room)
        {
            s.prologueDone = s.dashUnlocked = s.dashTutorialDone = true;
            s.runActive = true;
            s.runRoom = room;
            s.runItems = new List<int> { Items.Knife };
            s.runLevels = new List<int> { 1 };
        }

        /// <summary>Continues the saved attempt and reads the room's dialogue until play resumes.</summary>
        void ContinueIntoPlay()
        {
            Do("click Continue", "wait 1.2");
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            ReadOn();
        }

        static int LevelsCarried() => Game.Carried.Sum(h => h.Level) + Game.Spells.Sum(h => h.Level);

        [Fact]
        public void AFreshLaunchPlaysTheLockedOpeningThenTypesOutTheFirstRoomsDialogue()
        {
            const string first = "The lights... they're down here. Every window in Emberfall.";
            const string second = "Move with WASD, the arrow keys or the left stick. Gather the drifting wisps: they feed your lantern.";
            Boot();
            Do("wait 1");
            Assert.Equal(Mode.Cutscene, Root.Mode);
            Assert.Contains("Once, the sun rose over Emberfall.", Screen);

            // Space does not skip a first viewing (Esc pausing it is StoryTests').
            Do("press Space", "wait 5");
            Assert.Equal(Mode.Cutscene, Root.Mode);
            Assert.Contains("Every window held a light,", Screen);

            WaitUntil(() => Root.Mode == Mode.Dialogue, 60f);
            Do("wait 0.2");
            Assert.Equal(0, Root.RoomIndex);
            Assert.True(SaveStore.Load().openingSeen);
            Assert.Contains("The Crypt Gate", Screen);
            // The first line types out; a press shows it whole, the next press moves on.
            Assert.Contains("KEEPER", Screen);
            Assert.DoesNotContain(first, Screen);
            Assert.Contains(Screen, s => s.Length > 0 && first.StartsWith(s));
            Do("press Space");
            Assert.Contains(first, Screen);
            Assert.Contains("NEXT", Screen);
            Do("press Return", "wait 0.1");
            Assert.DoesNotContain(first, Screen);
            Assert.DoesNotContain(second, Screen);
            Assert.Contains(Screen, s => s.Length > 0 && second.StartsWith(s));
            Do("click");
            Assert.Contains(second, Screen);
            Do("click", "wait 2");
            Assert.Contains("Your lantern burns down over time. When it runs low, your light shrinks.", Screen);
            Do("press KeypadEnter", "wait 0.1");
            Assert.Equal(Mode.Play, Root.Mode);
            Assert.Contains("Gather the wisps to feed your lantern", Screen);
        }

        [Fact]
        public void PlayWalksGathersFightsAndLeavesRoomByRoomToTheDashLesson()
        {
            Seed(s => { });
            Boot();
            Do("wait 0.5", "click Continue", "wait 1.2");
            Assert.Contains("STAGE 1", Screen);
            Assert.Contains("The Last Lantern", Screen);
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            ReadOn();

            // The Crypt Gate: WASD walks, the lantern burns, and each wisp gathered refills it and is carried as a light.
            Vector2 start = Game.P;
            Do("hold W 0.3");
            Assert.True(Game.P.y < start.y - 30f);
            Assert.Equal(start.x, Game.P.x);
            Assert.Contains("1 light", Screen);
            Do("hold A 0.4");
            Assert.True(Game.P.x < start.x - 40f);
            float fuel = Game.S.Fuel;
            Do("wait 0.5");
            Assert.True(Game.S.Fuel < fuel);
            // As if it had burnt for a while.
            Game.S.Fuel = 50f;
            WalkTo(208, 208);
            Assert.True(Game.S.Fuel > 55f);
            Assert.Contains("2 lights", Screen);
            Assert.False(Game.DoorOpen);
            WalkTo(432, 208);
            WalkTo(304, 144);
            WalkTo(304, 80);
            Assert.Contains("5 lights", Screen);
            WaitUntil(() => Root.Mode == Mode.Dialogue, 2f);
            Do("wait 0.1", "press Space");
            Assert.Contains("They're warm. Like holding someone's hand.", Screen);
            ReadOn();
            Assert.True(Game.DoorOpen);
            WalkTo(320, 0);
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            Assert.Equal(1, Root.RoomIndex);
            Assert.Contains("The Ossuary Steps", Screen);
            ReadOn();

            // The Ossuary Steps: the knife stabs the shades that come close, and the door stays shut until they fall.
            Assert.Equal(2, Game.Enemies.Count);
            Assert.False(Game.DoorOpen);
            WalkTo(176, 100);
            WaitUntil(() => Game.Enemies.Count < 2, 8f);
            WalkTo(464, 100);
            WaitUntil(() => Game.Enemies.Count == 0, 8f);
            Assert.Empty(Game.Enemies);
            ReadOn();
            Assert.True(Game.DoorOpen);
            // Each shade frees its light as a wisp.
            WaitUntil(() => Game.LightsFreed == 7, 2f);
            Assert.Contains("7 lights", Screen);
            WalkTo(320, 0);
            Do("wait 0.5");
            Assert.Contains("A freed light offers a gift", Screen);
            Assert.Contains("[1]", Screen);
            Assert.Contains("[2]", Screen);
            Assert.Contains("[3]", Screen);
            Do("click 3");
            Assert.Equal(2, LevelsCarried());

            // Hall of Names, the third room: its stage card, then the dash lesson.
            Do("wait 1");
            Assert.Equal(2, Root.RoomIndex);
            Assert.Contains("STAGE 2", Screen);
            Assert.Contains("The First Dash", Screen);
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            ReadOn();
            Assert.Contains("DASH  ·  Press Space or Shift to burst through the shadow wall", Screen);
            Do("hold W 1");
            Assert.True(Game.P.y > Game.BarrierBottom);
            Assert.Equal(1f, Game.Stamina);
            Do("press LeftShift", "wait 0.3");
            Assert.True(Game.P.y < Game.BarrierTop);
            Assert.True(Game.Stamina < 0.2f);
            Assert.True(SaveStore.Load().dashTutorialDone);
            Do("press Space");
            Assert.Contains("Through! The light carried me.", Screen);
            ReadOn();
            // The lesson's dash spent the stamina; a dash straight after is refused until it refills.
            Do("wait 0.2");
            Vector2 at = Game.P;
            Do("press Space", "wait 0.1");
            Assert.True(Game.StaminaRefused);
            Assert.Equal(at, Game.P);
            Do("wait 1.2", "hold A 0.2");
            at = Game.P;
            Do("press Space", "wait 0.2");
            Assert.True(Game.P.x < at.x - 60f);
        }

        [Fact]
        public void AChestRewardAndAGiftPickedByKeyGoIntoTheAttemptTheNextShrineSaves()
        {
            Seed(s => Attempt(s, 4));
            Boot();
            Do("wait 0.5");
            Assert.Contains("Act I · Stage 3 · The Stolen Lights Checkpoint: The Bone Pit", Screen);
            Do("click Continue", "wait 1.2");
            Assert.Contains("STAGE 3", Screen);
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            ReadOn();

            // The Bone Pit's chest opens only once the pit is cleared.
            Assert.False(Game.DoorOpen);
            // The fight is not this test's job: the pit's enemies fall at once.
            foreach (Enemy e in Game.Enemies) e.Hp = 0f;
            Do("wait 0.1");
            Assert.True(Game.DoorOpen);
            WalkTo(Game.ChestPos.x, Game.ChestPos.y);
            Do("wait 1");
            Assert.Contains("New tool:  Whetstone", Screen);
            Assert.Contains(Items.Whetstone, SaveStore.Load().items);
            Do("click Take it");
            Assert.Equal(Mode.Play, Root.Mode);
            Assert.Equal(1, Game.Level(Items.Whetstone));

            // Wounded on the way out; the gift is chosen with a number key.
            Game.S.Hp = 3f;
            WalkTo(320, 48);
            WalkTo(320, 0);
            Do("wait 0.5");
            List<string> gift = Screen;
            Assert.Contains("A freed light offers a gift", gift);
            string second = gift[gift.IndexOf("[2]") + 1];
            Do("press Alpha2", "wait 1");

            // The Quiet Chapel's shrine mends and saves the attempt with what was carried in.
            Assert.Equal(5, Root.RoomIndex);
            Assert.Contains("Shrine  ·  health and lantern restored  ·  progress saved", Screen);
            Assert.Equal(Game.S.MaxHp, Game.S.Hp);
            SaveData saved = SaveStore.Load();
            Assert.True(saved.runActive);
            Assert.Equal(5, saved.runRoom);
            Assert.Contains(Items.Whetstone, saved.runItems);
            Assert.Contains(saved.runItems, id => Items.Get(id).Name == second);
            Assert.Equal(3, saved.runLevels.Sum());
        }

        /// <summary>Continues the saved attempt and returns what the first weapon hit takes from an enemy.</summary>
        float FirstHit()
        {
            ContinueIntoPlay();
            for (int i = 0; i < 600; i++, Do("wait 0.016"))
                foreach (Enemy e in Game.Enemies) if (e.Hp < e.MaxHp) return e.MaxHp - e.Hp;
            return 0f;
        }

        [Fact]
        public void KeenEdgeBoughtAtTheHearthMakesEachHitTakeMore()
        {
            Action<SaveData> bonePit = s =>
            {
                Attempt(s, 4);
                s.hearthTutorialDone = true;
                s.embers = 25;
            };
            Seed(bonePit);
            Boot();
            Do("wait 0.5");
            float plain = FirstHit();
            Assert.True(plain > 0f);

            Host.Reset();
            Seed(bonePit);
            Boot();
            Do("wait 0.5", "click Edda's Hearth", "wait 0.5", "click Buy  ·  25", "wait 0.5");
            Assert.Equal(1, SaveStore.Load().upgrades[2]);
            Do("click Back", "wait 0.5");
            Assert.Equal(1.5f * plain, FirstHit(), 3);
        }

        /// <summary>
        /// Each track's volume, by Track, a few seconds into the attempt saved in that room. Sfx
        /// builds its audio once per process, so the sources are read from Music itself.
        /// </summary>
        float[] VolumesIn(int room)
        {
            Host.Reset();
            Seed(s => Attempt(s, room));
            Boot();
            Do("wait 0.5");
            ContinueIntoPlay();
            Do("wait 4");
            var sources = (AudioSource[])typeof(Music).GetField("sources", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return sources.Select(s => s?.volume ?? 0f).ToArray();
        }

        [Fact]
        public void ACryptRoomPlaysTheCryptTrackAndABossRoomTheBossTrack()
        {
            float[] crypt = VolumesIn(4);
            Assert.Equal(0.8f * Sfx.MusicVol, crypt[(int)Track.Crypt], 2);
            Assert.Equal(0f, crypt[(int)Track.Menu], 2);
            Assert.Equal(0f, crypt[(int)Track.Boss], 2);

            float[] boss = VolumesIn(Campaign.BossOneRoom);
            Assert.Equal(Sfx.MusicVol, boss[(int)Track.Boss], 2);
            Assert.Equal(0f, boss[(int)Track.Crypt], 2);
        }

        [Fact]
        public void AFirstLossAtTheCinderWardenTeachesTheHearthThenDefeatOffersTryAgainAtTheCheckpoint()
        {
            Seed(s =>
            {
                s.prologueDone = s.dashUnlocked = s.dashTutorialDone = true;
                s.runActive = true;
                s.runRoom = 8;
                s.runItems = new List<int> { Items.Knife, Items.Whetstone };
                s.runLevels = new List<int> { 2, 1 };
                s.runLights = 20;
            });
            Boot();
            Do("wait 0.5", "click Continue", "wait 1.2");
            Assert.Contains("STAGE 5", Screen);
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            ReadOn();
            Assert.Equal('c', Game.Boss.Kind);

            // The lantern runs dry and the last health burns away: Edda meets the first loss here, not the defeat screen.
            Game.S.Fuel = 0f;
            Game.S.Hp = 0.5f;
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            Do("wait 0.1", "press Space");
            Assert.Contains("There you are. The dark carried you home, and the lights you held came with you.", Screen);
            Assert.DoesNotContain("Your light goes out", Screen);
            SaveData lost = SaveStore.Load();
            Assert.Equal((20, 1, 0, 8), (lost.embers, lost.deaths, lost.runLights, lost.runRoom));
            Assert.False(lost.hearthTutorialDone);
            ReadOn();
            Do("wait 0.5");
            Assert.Contains("Edda's Hearth", Screen);
            Assert.Contains("20 embers", Screen);
            Do("click Next", "wait 0.5", "click Next", "wait 0.5");
            Assert.Contains("Embers buy permanent upgrades. You have 20. Try Vitality for 15: it stays with you through every attempt.", Screen);
            Do("click Buy  ·  15", "wait 0.5");
            Assert.Contains("5 embers", Screen);
            Do("click Return to the Cinder Warden", "wait 1.2");

            // Back at the checkpoint with its gear and the new strength; the Warden gets a short hint this time.
            Assert.Equal(8, Root.RoomIndex);
            Assert.Contains("12/12", Screen);
            SaveData taught = SaveStore.Load();
            Assert.True(taught.hearthTutorialDone);
            Assert.Equal((5, 1), (taught.embers, taught.upgrades[0]));
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            Do("wait 0.1", "press Space");
            Assert.Contains("You came back! When its brazier flares, get out of the ring. Dash!", Screen);
            ReadOn();
            Assert.Equal(Mode.Play, Root.Mode);
            Assert.Equal((2, 1), (Game.Level(Items.Knife), Game.Level(Items.Whetstone)));

            // A second loss shows the defeat screen with the embers banked, and Try again resumes at the checkpoint.
            Game.S.Fuel = 0f;
            Game.S.Hp = 0.5f;
            Do("wait 1");
            Assert.Contains("Your light goes out", Screen);
            Assert.Contains("The lights you carried become embers:  +0  (5 total). Spend them at Edda's Hearth before you try again.  You start again at The Cinder Watch  (Stage 5).", Screen);
            Assert.Contains("[Edda's Hearth]", Screen);
            Assert.Equal(2, SaveStore.Load().deaths);
            Do("click Try again", "wait 1.2");
            Assert.Equal(8, Root.RoomIndex);
            WaitUntil(() => Root.Mode == Mode.Dialogue, 3f);
            ReadOn();
            Assert.Equal(Mode.Play, Root.Mode);
            Assert.Equal(Game.S.MaxHp, Game.S.Hp);
            Assert.Equal('c', Game.Boss.Kind);
        }
    }
}
