using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    /// <summary>The bosses, the act stories and the save, played as the Player does.</summary>
    public class StoryTests : EngineTests
    {
        const string SkipHint = "SPACE  next      ESC  skip";

        static GameRoot R => GameRoot.I;

        /// <summary>A save in today's format, as NewGame writes it, of a player who has seen the opening.</summary>
        static SaveData Returning() => new SaveData
        {
            treeVersion = 1, expansionVersion = 1, pointsVersion = 2, skillPoints = 3, onboardingVersion = 1, forgeVersion = 1,
            openingSeen = true, prologueDone = true, dashUnlocked = true, dashTutorialDone = true, intros = { 1 }
        };

        /// <summary>The save the Cinder Warden's flow leaves: Act I done, Mira home, the menu open.</summary>
        static SaveData AfterActOne()
        {
            SaveData s = Returning();
            s.act1Complete = s.cinderWardenDefeated = s.hearthTutorialDone = s.menuUnlocked = s.weaponSlot2 = true;
            s.greatLanterns.Add(1);
            s.worldStage = 1;
            s.rescued.Add("mira");
            s.items.AddRange(new[] { 0, 8 });
            s.intros.Add(1008);
            s.skillPoints = 6;
            s.bossWins = 1;
            s.act2Items = new List<int> { 13, 0 };
            s.act2Levels = new List<int> { 3, 1 };
            return s;
        }

        /// <summary>Quits and starts the game again on the same save folder.</summary>
        static void Relaunch()
        {
            Host.Reset();
            Host.PersistentDataPath = SaveDir;
            Boot();
        }

        void WaitUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.1f) Do("wait 0.1");
            Assert.True(done(), "still waiting after " + seconds + " s");
        }

        /// <summary>Clicks a button by its label once it has faded in.</summary>
        void Click(string label)
        {
            WaitUntil(() => Player.Driver.Find(label) != null, 2f);
            Do("click " + label);
        }

        /// <summary>Waits for a line or a [button] to show (buttons fade in).</summary>
        void Sees(string line) => WaitUntil(() => Screen.Contains(line), 2f);

        /// <summary>Reads the open dialogue to its end, one press a line (a press first shows a line whole).</summary>
        void ReadDialogue()
        {
            for (int i = 0; i < 60 && R.Mode == Mode.Dialogue; i++) Do("press Space", "wait 0.05");
            Assert.NotEqual(Mode.Dialogue, R.Mode);
        }

        /// <summary>Continues the saved attempt and reads the boss room's greeting.</summary>
        void EnterBossRoom(int index)
        {
            WaitUntil(() => R.Mode == Mode.Dialogue, 5f);
            Assert.Equal(index, R.RoomIndex);
            ReadDialogue();
            Assert.Equal(Mode.Play, R.Mode);
        }

        /// <summary>Steps onto the chest that the boss flow left and waits for what it holds.</summary>
        void OpenChest(string title)
        {
            Assert.True(R.Game.HasChest);
            // Walking there is not what is tested: the Keeper is put on the chest.
            R.Game.P = R.Game.ChestPos;
            WaitUntil(() => Screen.Contains(title), 3f);
        }

        [Fact]
        public void TheCinderWardenFreesMiraLeavesTheRopeAndActOneEndsWithAChoice()
        {
            SaveData seed = Returning();
            seed.hearthTutorialDone = true;
            seed.intros.Add(1008);
            seed.runActive = true;
            seed.runRoom = Campaign.BossOneRoom;
            seed.runItems = new List<int> { 13 };
            seed.runLevels = new List<int> { 3 };
            SaveStore.Write(seed);
            Boot();
            Click("Continue");
            EnterBossRoom(Campaign.BossOneRoom);

            // The fight is not what is tested: the game's own debug blow fells the Warden.
            R.Game.DebugKillAll();
            WaitUntil(() => R.Mode == Mode.Dialogue, 3f);
            Assert.Contains("mira", SaveStore.Load().rescued);
            ReadDialogue();
            Assert.Contains("Mira is free", Screen);
            Click("Continue");

            OpenChest("Ember Rope  ·  a second weapon slot");
            Click("Take it");
            WaitUntil(() => Screen.Contains("The Crypt falls quiet."), 5f);
            Assert.True(R.CutsceneLocked);
            Assert.DoesNotContain(SkipHint, Screen);

            WaitUntil(() => R.ActOneChoiceOpen, 45f);
            Assert.Contains("Act I Complete", Screen);
            Sees("[Continue to Act II]");
            Sees("[Return to Main Menu]");
            SaveData s = SaveStore.Load();
            Assert.True(s.act1Complete && s.cinderWardenDefeated && s.menuUnlocked && s.weaponSlot2);
            Assert.Equal(new List<string> { "mira" }, s.rescued);
            Assert.Equal(new List<int> { 1 }, s.greatLanterns);
            Assert.Equal(1, s.worldStage);
            Assert.Equal(1, s.bossWins);
            Assert.Equal(6, s.skillPoints);
            Assert.Contains(0, s.items);
            Assert.Contains(8, s.items);
            Assert.Contains("A1-7", s.cleared);
            Assert.False(s.runActive);
            Assert.Contains(0, s.act2Items);

            Click("Return to Main Menu");
            Assert.Equal(Mode.Title, R.Mode);
            Assert.Contains("[STORY MODE]", Screen);
            Assert.Contains("Continue · Act II", Screen);
        }

        [Fact]
        public void TheHollowKingsEchoFleesAndLeavesAChestThatEndsActOne()
        {
            SaveData seed = Returning();
            seed.runActive = true;
            seed.runRoom = Campaign.BossOneRoom;
            seed.runItems = new List<int> { 13 };
            seed.runLevels = new List<int> { 3 };
            SaveStore.Write(seed);
            Boot();
            Click("Continue");
            WaitUntil(() => R.Mode == Mode.Dialogue, 5f);
            // No room of the demo holds the echo ('k'), so the game's own debug hook shows the
            // Cinder Watch with the echo in the Warden's place.
            RoomDef watch = Campaign.Rooms[Campaign.BossOneRoom];
            R.DebugShowRoom(new RoomDef { Id = watch.Id, Chapter = watch.Chapter, Title = watch.Title, Boss = true,
                Map = Array.ConvertAll(watch.Map, row => row.Replace('c', 'k')) });
            Do("wait 0.1");
            Assert.Equal('k', R.Game.Boss.Kind);

            // The fight is not what is tested: the game's own debug blow brings the echo low.
            R.Game.DebugKillAll();
            WaitUntil(() => R.Mode == Mode.Dialogue, 2f);
            ReadDialogue();
            WaitUntil(() => R.Mode == Mode.Dialogue, 3f);
            Assert.Null(R.Game.Boss);
            ReadDialogue();
            Assert.Contains("A chest rises where the echo sank", Screen);

            OpenChest("Ember Rope  ·  a second weapon slot");
            Click("Take it");
            WaitUntil(() => R.ActOneChoiceOpen, 45f);
            Assert.Contains("Act I Complete", Screen);
            SaveData s = SaveStore.Load();
            Assert.True(s.act1Complete && s.weaponSlot2);
            Assert.Equal(new List<int> { 1 }, s.greatLanterns);
            Assert.Equal(1, s.worldStage);
            Assert.Equal(6, s.skillPoints);
            Assert.Contains(8, s.items);
            Assert.Contains(0, s.act2Items);
            Assert.False(s.runActive);
        }

        [Fact]
        public void TheIronBellowsFreesTorenLeavesAHoardAndTheDemoEnds()
        {
            SaveData seed = AfterActOne();
            seed.intros.AddRange(new[] { 2, 1015 });
            seed.runActive = true;
            seed.runRoom = Campaign.BossTwoRoom;
            seed.runItems = new List<int> { 13, 0 };
            seed.runLevels = new List<int> { 3, 2 };
            SaveStore.Write(seed);
            Boot();
            Click("STORY MODE");
            Click("Continue  ·  Bellows Hall");
            EnterBossRoom(Campaign.BossTwoRoom);

            // The fight is not what is tested: the game's own debug blow fells the Bellows.
            R.Game.DebugKillAll();
            WaitUntil(() => R.Mode == Mode.Dialogue, 3f);
            ReadDialogue();
            Assert.Contains("Toren is free", Screen);
            Click("Continue");

            OpenChest("The boss's hoard");
            Click("Choose a gift");
            Assert.Equal(Mode.Boon, R.Mode);
            Do("press Alpha1");
            WaitUntil(() => R.Mode == Mode.Cutscene, 3f);
            Assert.True(R.CutsceneLocked);

            WaitUntil(() => R.Mode == Mode.Dialogue, 45f);
            ReadDialogue();
            Assert.Contains("Thank you for playing", Screen);
            Sees("[Back to Emberfall]");
            Sees("[Trial of the Lantern]");
            SaveData s = SaveStore.Load();
            Assert.True(s.act2Complete);
            Assert.Equal(new List<string> { "mira", "toren" }, s.rescued);
            Assert.Equal(new List<int> { 1, 2 }, s.greatLanterns);
            Assert.Equal(2, s.worldStage);
            Assert.Equal(2, s.bossWins);
            Assert.Equal(9, s.skillPoints);
            Assert.Contains("A2-7", s.cleared);
            Assert.False(s.runActive);
        }

        [Fact]
        public void TheActTwoOpeningPlaysInFullOnceBeforeTheRootboundTunnel()
        {
            SaveStore.Write(AfterActOne());
            Boot();
            Click("STORY MODE");
            Click("Continue  ·  Act II");
            Assert.Equal(Mode.Cutscene, R.Mode);
            Assert.True(R.CutsceneLocked);
            Assert.Equal(Campaign.ActTwoStart, R.RoomIndex);
            Assert.DoesNotContain(SkipHint, Screen);
            WaitUntil(() => Screen.Contains("What the Forge Remembers"), 25f);
            Assert.Contains("ACT II", Screen);

            WaitUntil(() => R.Mode == Mode.Dialogue, 10f);
            Assert.Contains("The Rootbound Tunnel", Screen);
            Assert.Contains(2, SaveStore.Load().intros);

            // Seen once, the story is not told again: the next launch goes straight to the tunnel.
            Relaunch();
            Click("STORY MODE");
            Click("Continue  ·  The Rootbound Tunnel");
            Assert.NotEqual(Mode.Cutscene, R.Mode);
            WaitUntil(() => R.Mode == Mode.Dialogue, 3f);
            Assert.Equal(Campaign.ActTwoStart, R.RoomIndex);
        }

        [Fact]
        public void EscSkipsASeenStoryAndPausesALockedOne()
        {
            SaveStore.Write(Returning());
            Boot();
            Click("Replay the opening");
            Do("wait 1");
            Assert.Equal(Mode.Cutscene, R.Mode);
            Assert.Contains(SkipHint, Screen);
            Do("press Escape", "wait 0.5");
            Assert.Equal(Mode.Title, R.Mode);
            WaitUntil(() => Screen.Contains("[Replay the opening]"), 2f);

            // A new player's first opening is locked: Esc pauses it instead.
            File.Delete(SavePath);
            Relaunch();
            Do("wait 1");
            Assert.True(R.CutsceneLocked);
            Assert.DoesNotContain(SkipHint, Screen);
            Do("press Escape");
            Assert.Contains("The story waits for you.", Screen);
            Do("wait 5");
            Assert.Contains("The story waits for you.", Screen);
            Assert.Contains("Once, the sun rose over Emberfall.", Screen);
            Do("press Escape");
            Assert.DoesNotContain("The story waits for you.", Screen);
            WaitUntil(() => Screen.Contains("Every window held a light,"), 8f);
            Assert.Equal(Mode.Cutscene, R.Mode);
        }

        [Fact]
        public void ANewGamesSaveIsReadBackAtTheNextLaunchAsItWasWritten()
        {
            Boot();
            Do("wait 0.5");
            Assert.True(File.Exists(SavePath));
            Assert.False(File.Exists(SavePath + ".tmp"));
            string written = File.ReadAllText(SavePath);
            SaveData s = JsonUtility.FromJson<SaveData>(written);
            Assert.Equal(3, s.version);
            Assert.Equal(3, s.skillPoints);
            Assert.False(s.openingSeen);
            Assert.Equal(Items.StartingUnlocks(), s.items);

            // Quit during the opening: the next launch replays it on the same save, changing nothing.
            Relaunch();
            Assert.Equal(Mode.Cutscene, R.Mode);
            Assert.Equal(written, JsonUtility.ToJson(R.Save, true));
        }

        [Fact]
        public void AnOldSaveFromAfterActOneIsUpgradedAtLaunch()
        {
            File.WriteAllText(SavePath, "{\"version\":1,\"embers\":30,\"upgrades\":[2,1,0,0,0,99],\"skills\":[2,5,40],"
                + "\"weapons\":[0,1],\"act1Complete\":true,\"trialBestWave\":17,\"runActive\":true,\"runRoom\":5,"
                + "\"runItems\":[13],\"runLevels\":[2]}");
            Boot();
            Do("wait 0.5");
            // The menu opens, with the old tree refunded as embers (85 + 60) and 3 + 14 skill points.
            Assert.Contains("[STORY MODE]", Screen);
            Assert.Contains("Continue · Act II", Screen);
            Assert.Contains("175 embers", Screen);
            Assert.Contains("17 points", Screen);
            SaveData s = R.Save;
            Assert.Equal(3, s.version);
            Assert.True(s.prologueDone && s.weaponSlot2 && s.openingSeen && s.dashUnlocked && s.cinderWardenDefeated && s.menuUnlocked);
            Assert.Empty(s.skills);
            Assert.Equal(new List<int> { 4, 5, 13, 1, 0, 8 }, s.items);
            Assert.Null(s.weapons);
            Assert.Equal(new List<int> { 1 }, s.greatLanterns);
            Assert.Equal(1, s.worldStage);
            Assert.Equal(new List<string> { "mira" }, s.rescued);
            Assert.Equal(15, s.trialBossBest);
            Assert.Equal(Upgrades.Max(5), s.upgrades[5]);
            Assert.Equal(Campaign.Rooms.Length, s.cleared.Count);
            Assert.False(s.runActive);
        }

        [Fact]
        public void AnOldSaveFromBeforeActOneIsUpgradedAtLaunch()
        {
            File.WriteAllText(SavePath, "{\"version\":2,\"embers\":5,\"upgrades\":[1,0,0,0,0,0],\"skills\":[3],"
                + "\"prologueDone\":true,\"cleared\":[\"P1\",\"P2\",\"A1-1\"],\"runActive\":true,\"runRoom\":5,"
                + "\"runItems\":[13,8],\"runLevels\":[2,1]}");
            Boot();
            Do("wait 0.5");
            // The journey screen, at the Hall of Names, with the old tree refunded (120 embers).
            Assert.Contains(Brand.Title, Screen);
            Assert.Contains("Act I · Stage 2 · The First Dash Checkpoint: Hall of Names 125 embers", Screen);
            Assert.Contains("[Edda's Hearth]", Screen);
            Assert.Contains("[Replay the opening]", Screen);
            SaveData s = R.Save;
            Assert.True(s.dashUnlocked && s.dashTutorialDone && s.hearthTutorialDone);
            Assert.False(s.menuUnlocked || s.runActive);
            Assert.Equal(3, s.skillPoints);
            Assert.Equal(Items.StartingUnlocks(), s.items);
        }
    }
}
