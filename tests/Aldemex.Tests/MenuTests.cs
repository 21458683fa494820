/*
 * Plays the menus through the Player driver, each test starting from a save written before boot.
 * The tests cover pause and leave, the journey screen, a confirmed new game, character choice, the
 * hearth shop and its tutorial, the skill tree, the journal, settings, the trial and quit. Each
 * test writes a SaveData with SaveStore and boots as the Player does. It then sends driver
 * commands and checks the screen lines, the root's Mode and what SaveStore reads back from disk.
 * Buttons show on screen in square brackets, and disabled ones end in " (not interactable)".
 */
using System.Collections.Generic;
using System.Linq;
using Player;
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    /// <summary>The menus the player finds around the story: pause, the journey screen and the main menu.</summary>
    public class MenuTests : EngineTests
    {
        static GameRoot Root => GameRoot.I;

        /// <summary>A returning player's save that has seen the opening.</summary>
        static SaveData Returning()
        {
            // skillPoints = 3 is the figure the skill tree and new game tests count from.
            return new SaveData { treeVersion = 1, expansionVersion = 1, pointsVersion = 2, onboardingVersion = 1, forgeVersion = 1, openingSeen = true, skillPoints = 3 };
        }

        /// <summary>A save that has finished Act I, so the main menu is open.</summary>
        static SaveData AfterActOne()
        {
            SaveData s = Returning();
            // The chained assignment sets all seven flags to true. One great lantern, Mira rescued
            // and 40 embers give the hearth, character and journal screens something to show.
            s.prologueDone = s.act1Complete = s.menuUnlocked = s.dashUnlocked = s.dashTutorialDone = s.cinderWardenDefeated = s.weaponSlot2 = true;
            s.greatLanterns.Add(1);
            s.rescued.Add(Characters.MiraId);
            s.embers = 40;
            return s;
        }

        static void BootWith(SaveData s)
        {
            // The save is on disk before Boot, so the booted game starts from it.
            SaveStore.Write(s);
            Boot();
        }

        /// <summary>Reads the lines of dialogue until the room is live.</summary>
        void PlayOn()
        {
            // Runs up to 80 rounds: Space advances a line of dialogue, otherwise 0.1 s passes.
            // That is at most 8 s of waiting when no dialogue shows.
            for (int i = 0; i < 80 && Root.Mode != Mode.Play; i++)
                Do(Root.Mode == Mode.Dialogue ? "press Space" : "wait 0.1");
            Assert.Equal(Mode.Play, Root.Mode);
        }

        static void Shows(params string[] lines)
        {
            List<string> screen = Screen;
            // Each expected line must equal a whole screen line; ShowsText below matches a part of
            // a line.
            foreach (string line in lines) Assert.Contains(line, screen);
        }

        static bool ShowsText(string part) => Screen.Any(l => l.Contains(part));

        /// <summary>Clicks a skill tree node, which shows an icon and no label: nodes are built in table order, from [Skill 1].</summary>
        void ClickNode(int id) => Do("click Skill " + (id + 1));

        [Fact]
        public void EscPausesPlayAndLeavingReturnsToTheJourneyScreen()
        {
            BootWith(Returning());
            // Continue resumes the returning save, and PlayOn then reads through any dialogue
            // until play starts.
            Do("wait 0.3", "click Continue");
            PlayOn();

            // M toggles the mute both ways, which is checked through Sfx.Muted and the on-screen
            // notice.
            Do("press M", "wait 0.1");
            Assert.True(Sfx.Muted);
            Shows("Sound off (M)");
            Do("press M");
            Assert.False(Sfx.Muted);

            Do("press Escape", "wait 0.3");
            Assert.Equal(Mode.Pause, Root.Mode);
            Shows("Paused", "[Resume]", "[Settings]", "[Leave (resume at the checkpoint)]");
            // Holding D while paused must leave the Keeper where it was; after Resume the same
            // hold must move it east.
            Vector2 at = Root.Game.P;
            Do("hold D 0.3");
            Assert.Equal(at, Root.Game.P);

            Do("click Resume", "wait 0.2");
            Assert.Equal(Mode.Play, Root.Mode);
            Assert.DoesNotContain("Paused", Screen);
            Do("hold D 0.3");
            Assert.True(Root.Game.P.x > at.x);

            Do("press Escape", "wait 0.3", "click Settings", "wait 0.3");
            Shows("Settings", "Music");
            Do("click Back", "wait 0.3");
            Shows("Paused");

            // Leave asks first. Keep playing goes back to the pause menu, and only the second
            // Leave, once confirmed, returns to the title.
            Do("click Leave (resume at the checkpoint)", "wait 0.3");
            Shows("Leave for now?", "[Keep playing]");
            Do("click Keep playing", "wait 0.3");
            Shows("Paused");
            Do("click Leave (resume at the checkpoint)", "wait 0.3", "click Leave", "wait 0.3");
            Assert.Equal(Mode.Title, Root.Mode);
            Shows(Brand.Title, "[Continue]");
            // After leaving, the save keeps the run active at room 0.
            SaveData saved = SaveStore.Load();
            Assert.True(saved.runActive);
            Assert.Equal(0, saved.runRoom);
        }

        [Fact]
        public void TheJourneyScreenNamesTheCheckpointAndContinuesThere()
        {
            SaveData s = Returning();
            s.prologueDone = true;
            s.embers = 12;
            BootWith(s);
            Do("wait 0.3");
            Assert.Equal(Mode.Title, Root.Mode);
            Assert.True(ShowsText("Checkpoint: Hall of Names"));
            Assert.True(ShowsText("12 embers"));
            Shows("[Continue]", "[Replay the opening]", "[Settings]", "[Quit]");
            // This save has no menuUnlocked, and the hearth and STORY MODE buttons must be absent.
            Assert.DoesNotContain("[Edda's Hearth]", Screen);
            Assert.DoesNotContain("[STORY MODE]", Screen);

            Do("click Continue", "wait 0.2");
            // The checkpoint named on the title is room index 2, and Continue must load it.
            Assert.Equal(2, Root.RoomIndex);
            Shows("Hall of Names");
        }

        [Fact]
        public void ANewGameErasesTheSaveOnlyOnceConfirmed()
        {
            BootWith(AfterActOne());
            Do("wait 0.3", "click STORY MODE", "wait 0.3", "click New Game", "wait 0.3");
            Shows("Start a new game?", "[Erase and start]", "[Cancel]");
            Do("click Cancel", "wait 0.3");
            Assert.Equal(Mode.Title, Root.Mode);
            Shows("[STORY MODE]");
            Assert.True(SaveStore.Load().act1Complete);

            Do("click STORY MODE", "wait 0.3", "click New Game", "wait 0.3", "click Erase and start");
            SaveData saved = SaveStore.Load();
            // Erasing clears progress, embers and rescues, but three skill points remain.
            Assert.False(saved.act1Complete);
            Assert.False(saved.menuUnlocked);
            Assert.Equal(0, saved.embers);
            Assert.Equal(3, saved.skillPoints);
            Assert.Empty(saved.rescued);
            // The opening was seen before, so this time it can be skipped.
            Assert.True(saved.openingSeen);
            Assert.Equal(Mode.Cutscene, Root.Mode);
            // Confirming starts the opening cutscene straight away.
            Assert.False(Root.CutsceneLocked);
        }

        [Fact]
        public void OnlyRescuedCharactersCanBeChosenAndTheChoiceIsSaved()
        {
            BootWith(AfterActOne());
            Do("wait 0.3", "click Characters", "wait 0.4");
            // Of the three companions only Mira is rescued in this save, so only she gets a Play
            // button; Toren and Neri show how to unlock them.
            Shows("CHARACTERS", "[Playing]", "[Play as Mira]", "Rescue Toren in Act II to play.", "Rescue Neri in Act III to play.");
            Assert.DoesNotContain("[Play as Toren]", Screen);

            Do("click Play as Mira", "wait 0.4");
            // The choice is on disk before the screen is left.
            Assert.Equal(Characters.MiraId, SaveStore.Load().character);
            Shows("[Play as the Keeper]", "[Playing]");
            Do("click Back", "wait 0.3");
            // Back on the main menu, the card names Mira's class, and the game holds the Mira
            // instance itself.
            Shows("MIRA  ·  SCOUT");
            Assert.Same(Characters.Mira, Root.Game.Character);
        }

        [Fact]
        public void TheHearthSellsUpgradesForEmbersAndKeepsSpellsLocked()
        {
            SaveData s = AfterActOne();
            s.hearthTutorialDone = true;
            BootWith(s);
            Do("wait 0.3", "click Edda's Hearth", "wait 0.4");
            // With hearthTutorialDone set, the shop opens without Edda's tutorial.
            Shows("Edda's Hearth", "40 embers", "Vitality", "[Buy  ·  15]");

            // The first row offered at 15 is Vitality.
            Do("click Buy  ·  15", "wait 0.4");
            SaveData saved = SaveStore.Load();
            // 40 − 15 = 25 embers, and upgrade 0 is now at level 1. Its next level costs 30, more
            // than the 25 left, so that button is disabled.
            Assert.Equal(25, saved.embers);
            Assert.Equal(1, saved.upgrades[0]);
            Shows("25 embers", "[Buy  ·  30] (not interactable)");

            // The row at 25 is upgrade 2, and buying it leaves 0 embers. The row at 15 is then
            // disabled too, and Driver.Find gives null for it.
            Do("click Buy  ·  25", "wait 0.4");
            saved = SaveStore.Load();
            Assert.Equal(0, saved.embers);
            Assert.Equal(1, saved.upgrades[2]);
            Shows("0 embers", "[Buy  ·  15] (not interactable)");
            Assert.Null(Driver.Find("Buy  ·  15"));

            Do("click Spells", "wait 0.4");
            // Spells stay locked in this save, shown by the lock text and a disabled LOCKED
            // button.
            Shows(SpellUpgrades.LockedText, "[LOCKED] (not interactable)");
            Do("click Back", "wait 0.3");
            Shows("[STORY MODE]", "0 embers");
        }

        [Fact]
        public void TheFirstHearthVisitIsEddasTutorial()
        {
            BootWith(AfterActOne());
            Do("wait 0.3", "click Edda's Hearth");
            // Runs up to 20 rounds of Space or a 0.1 s wait until Edda's guide is open.
            for (int i = 0; i < 20 && !Root.HearthGuideOpen; i++) Do(Root.Mode == Mode.Dialogue ? "press Space" : "wait 0.1");
            Do("wait 0.4");
            Shows("1 / 3", "Every light you carry home becomes an ember. You have 40 embers: the count is up there, top right.");
            Do("click Next", "wait 0.4");
            Shows("2 / 3");
            Do("click Next", "wait 0.4");
            Shows("3 / 3", "SUGGESTED", "Embers buy permanent upgrades. You have 40. Try Vitality for 15: it stays with you through every attempt.");
            // Paging to 3 / 3 does not yet set hearthTutorialDone on disk.
            Assert.False(SaveStore.Load().hearthTutorialDone);
        }

        [Fact]
        public void TheSkillTreeStaysShutBeforeActOne()
        {
            SaveData s = Returning();
            s.menuUnlocked = s.hearthTutorialDone = true;
            BootWith(s);
            Do("wait 0.3", "click Skill Tree", "wait 0.3");
            Assert.True(ShowsText("The skill tree opens after you complete Act I."));
            Assert.True(ShowsText("You have 3 skill points waiting."));
            // No node buttons exist before Act I, so [Skill 1] is absent.
            Assert.DoesNotContain("[Skill 1]", Screen);
            Do("click Back", "wait 0.3");
            Shows("[STORY MODE]");
        }

        [Fact]
        public void TheSkillTreeTeachesThenLearnsAndResetsSkills()
        {
            // These are branch 0's nodes in table order; the test expects the second to need the
            // first.
            List<SkillNode> flame = SkillTree.Nodes.Where(n => n.Branch == 0).ToList();
            SkillNode first = flame[0], second = flame[1], third = flame[2];
            SaveData s = AfterActOne();
            s.hearthTutorialDone = true;
            BootWith(s);
            Do("wait 0.3", "click Skill Tree", "wait 0.4");
            Shows("Skill Tree", "3 skill points", "1 / 3", "Skill points come only from beating bosses, 3 for each. You have 3 to spend.");
            Do("click Next", "wait 0.4");
            Shows("2 / 3");
            // Got it closes the guide and sets skillTutorialDone on disk.
            Do("click Next", "wait 0.4", "click Got it", "wait 0.4");
            Assert.True(SaveStore.Load().skillTutorialDone);
            Assert.DoesNotContain("[Got it]", Screen);

            // A node that cannot be learned yet is only inspected.
            ClickNode(second.Id);
            Do("wait 0.4");
            Shows(second.Name, "Locked: learn " + first.Name + " first.", "[Locked] (not interactable)");

            ClickNode(first.Id);
            Do("wait 0.4");
            // Clicking a node that can be learned asks for confirmation; Cancel leaves its card
            // open with a Learn button.
            Shows("Learn " + first.Name + "?", "[Learn]", "[Cancel]");
            Do("click Cancel", "wait 0.4");
            Shows(first.Name, "Cost: 1 skill point", "[Learn  ·  1 pt]");
            Do("click Learn  ·  1 pt", "wait 0.4", "click Learn", "wait 0.4");
            SaveData saved = SaveStore.Load();
            Assert.Equal(new List<int> { first.Id }, saved.skills);
            // One point is spent, 3 − 1 = 2, and skills holds only the first node's id.
            Assert.Equal(2, saved.skillPoints);
            Shows("2 skill points", "Learned.");
            // The learned damage reaches the menu card's Damage figure.
            Do("click Back", "wait 0.4");
            // The figure is 1 + Value / 100 in the format 0.0#, so a Value of 10 would read 1.1
            // and a Value of 25 would read 1.25.
            Shows("Damage", (1f + first.Value / 100f).ToString("0.0#"));
            Do("click Skill Tree", "wait 0.4");

            ClickNode(second.Id);
            Do("wait 0.4", "click Learn", "wait 0.4");
            // The second node takes both remaining points, 2 − 2 = 0.
            Assert.Equal(0, SaveStore.Load().skillPoints);

            ClickNode(third.Id);
            Do("wait 0.4");
            // With 0 points, the third node opens a not-enough notice instead of a confirmation;
            // Back leaves its card with Learn disabled.
            Shows("Not enough skill points", third.Name + " costs 1 skill point. You have 0.");
            Do("click Back", "wait 0.4");
            Shows("Not enough skill points yet.", "[Learn  ·  1 pt] (not interactable)");

            Do("click Reset skills", "wait 0.4");
            // The reset gives back every point spent, 1 + 2 = 3.
            Shows("Reset all skills?", "All 2 learned skills are forgotten, and 3 skill points come back to spend again.");
            Do("click Reset", "wait 0.4");
            saved = SaveStore.Load();
            Assert.Empty(saved.skills);
            Assert.Equal(3, saved.skillPoints);
            Shows("3 skill points", "Skills reset  ·  3 points returned");
        }

        [Fact]
        public void TheJournalShowsWhatWasFoundAndMet()
        {
            SaveData s = AfterActOne();
            s.hearthTutorialDone = s.skillTutorialDone = true;
            s.seen.Add('s');
            BootWith(s);
            Do("wait 0.3");
            // The found count is read from the save as stored after boot. It must match the menu's
            // count out of 14 and the number of [FOUND] labels.
            int found = SaveStore.Load().items.Count;
            Shows(found + " / 14 found");
            Do("click Keeper's Journal", "wait 0.5");
            Shows("Keeper's Journal", "Keeper's Knife", "Found: " + Items.Get(Items.Knife).Where);
            Assert.Equal(found, Screen.Count(l => l == "[FOUND]"));

            // The Ember Rope is the first weapon still to find.
            Do("click ACT I", "wait 0.2");
            Shows(Items.Get(Items.Rope).Name, "Not found yet:  " + Items.Get(Items.Rope).Where);
            Do("click MET", "wait 0.2");
            Shows("ENEMY");
            Do("click ???", "wait 0.2");
            Shows("???", "Not met yet.");
            Do("click Back", "wait 0.3");
            Shows("[STORY MODE]");
        }

        [Fact]
        public void SettingsKeepVolumesInPlayerPrefsAndSwitchTheDisplay()
        {
            SaveData s = AfterActOne();
            s.hearthTutorialDone = s.skillTutorialDone = true;
            BootWith(s);
            Do("wait 0.3", "click Settings", "wait 0.4");
            Shows("Settings", "Music", "Sound effects", "Lantern fire", "Ambience", "[Display:  Fullscreen   (click to switch)]");

            // Dragging the first slider, the music volume.
            Do("drag Slider 1 0.35", "wait 0.1");
            Shows("35%");
            Assert.Equal(0.35f, Sfx.MusicVol);

            Do("click Display:  Fullscreen   (click to switch)");
            // The display button turns Screen.fullScreen off and relabels itself as Window.
            Assert.False(UnityEngine.Screen.fullScreen);
            Shows("[Display:  Window   (click to switch)]");
            Do("click Back", "wait 0.3");
            Shows("[STORY MODE]");

            // Read back from disk, as the next launch would.
            Host.Reset();
            // The default of 0 would fail this assert if nothing had been stored under lb.music.
            Assert.Equal(0.35f, PlayerPrefs.GetFloat("lb.music", 0f));
        }

        [Fact]
        public void TheTrialRunsItsWavesAndRecordsTheBestTime()
        {
            SaveData s = AfterActOne();
            s.hearthTutorialDone = s.skillTutorialDone = true;
            BootWith(s);
            Do("wait 0.3", "click TRIAL OF THE LANTERN", "wait 0.4");
            // Endless Mode is locked in this save, and since it is disabled, Driver.Find does not
            // find it.
            Shows("[20 Min Survival]", "20 waves", "[Endless Mode] (not interactable)", "Locked");
            Assert.Null(Driver.Find("Endless Mode"));

            Do("click 20 Min Survival", "wait 0.6");
            PlayOn();
            Do("wait 0.1");
            Assert.True(Root.InTrial);
            Assert.Equal(1, Root.TrialWave);
            Assert.True(ShowsText("Wave 1 / 20"));

            // Nine minutes pass: the tenth wave begins with a freed light's gift.
            Root.TrialTime = 540f;
            Do("wait 0.1");
            Assert.Equal(Mode.Boon, Root.Mode);
            // Alpha1 takes the first gift and returns to play.
            Do("press Alpha1", "wait 0.1");
            Assert.Equal(Mode.Play, Root.Mode);
            Assert.Equal(10, Root.TrialWave);
            Shows("Wave 10  ·  something big is coming");

            // The fight with the wave's big foe is helped along: its health is spent.
            Enemy king = Root.Game.Enemies.First(e => e.Kind == 'k');
            king.Hp = 0f;
            Do("wait 0.1");
            Shows("Boss defeated  ·  +3 skill points");
            SaveData saved = SaveStore.Load();
            // Beating the boss adds 3 to the save's 3, so 6 are on disk at once, and wave 10 is
            // kept as the best boss wave.
            Assert.Equal(6, saved.skillPoints);
            Assert.Equal(10, saved.trialBossBest);

            Do("press Escape", "wait 0.3", "click Return to menu", "wait 0.3");
            Shows("End the trial?");
            // Ending the trial leads to the end-of-run screen with its summary.
            Do("click End trial", "wait 0.4");
            Shows("Your light goes out", "[Try again]", "[Return to Emberfall]");
            Assert.True(ShowsText("wave 10"));
            Assert.True(ShowsText("+3 skill points"));
            Assert.True(ShowsText("Best Trial: 9:00  ·  highest wave 10"));
            saved = SaveStore.Load();
            // The best time is the trial clock, 540 s plus the short waits after it, so it stays
            // under 541 s.
            Assert.InRange(saved.trialBestTime, 540f, 541f);
            Assert.Equal(10, saved.trialBestWave);

            Do("click Return to Emberfall", "wait 0.4");
            Assert.False(Root.InTrial);
            // The menu's trial summary reads the stored best time and wave.
            Shows("[STORY MODE]", "Best 9:00 · wave 10");
        }

        [Fact]
        public void QuitClosesTheGame()
        {
            SaveData s = AfterActOne();
            s.hearthTutorialDone = s.skillTutorialDone = true;
            BootWith(s);
            Do("wait 0.3");
            // The Quit click makes Do return false, and 0 is the code that a plain
            // Application.Quit() stores in Host.QuitCode.
            Assert.False(Driver.Do("click Quit", Out));
            Assert.Equal(0, Host.QuitCode);
        }
    }
}
