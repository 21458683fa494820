/*
 * Loads and saves the player's progress as one JSON file. SaveData holds every persistent field,
 * and SaveStore reads it with JsonUtility. Load then upgrades older saves in steps, each guarded
 * by a version counter that it raises so the step runs once. It also repairs null or out-of-range
 * fields against the live Upgrades, Items, SkillTree and Campaign tables. Write puts the JSON in a
 * temp file, swaps it into place, and logs a summary line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Aldemex
{
    /// <summary>Fallback values come from fields that older saves do not have.</summary>
    [Serializable]
    public sealed class SaveData
    {
        /// <summary>Save format version.</summary>
        public int version = 3;
        public int embers;
        /// <summary>
        /// The length follows Upgrades.Count. Load replaces an array of any other length with a
        /// zeroed one, so a size change wipes every upgrade level.
        /// </summary>
        public int[] upgrades = new int[Upgrades.Count];
        public List<int> items = Items.StartingUnlocks();
        public int skillPoints;
        public List<int> skills = new List<int>();
        public List<string> cleared = new List<string>();
        public int bossWins;
        /// <summary>
        /// Load replaces this array with four zeroes whenever it is null or its length is not 4.
        /// </summary>
        public int[] spellUps = new int[4];
        public List<int> seen = new List<int>();
        public List<int> intros = new List<int>();
        public List<int> greatLanterns = new List<int>();
        public List<string> rescued = new List<string>();
        /// <summary>
        /// treeVersion, expansionVersion, pointsVersion, onboardingVersion and forgeVersion are
        /// one-shot migration markers. Each 0 means the matching block in Load has not yet run for
        /// this save.
        /// </summary>
        public int treeVersion;
        public bool weaponSlot2;
        public bool prologueDone;
        public bool act1Complete;
        public bool act2Complete;
        public string character = "keeper";
        public int worldStage;
        public int trialAppearance;
        public List<int> act2Items = new List<int>();
        public List<int> act2Levels = new List<int>();
        public bool storyComplete;
        /// <summary>Migration level of the great-lantern story and kit.</summary>
        public int expansionVersion;
        public int pointsVersion;
        public int trialBossBest;
        public bool openingSeen;
        public bool dashUnlocked;
        public bool dashTutorialDone;
        public bool cinderWardenDefeated;
        public bool hearthTutorialDone;
        public bool skillTutorialDone;
        public bool menuUnlocked;
        public int onboardingVersion;
        public int forgeVersion;
        public int trialBestWave;
        public int trialWins;
        public float trialBestTime;
        public float endlessBestTime;
        public int deaths;

        // Active attempt stored by value. Only resumed from a checkpoint room.
        public bool runActive;
        /// <summary>
        /// runRoom indexes Campaign.Rooms. runItems and runLevels are parallel lists: the item at
        /// index i has the level at the same index.
        /// </summary>
        public int runRoom;
        public int runLights;
        public List<int> runItems = new List<int>();
        public List<int> runLevels = new List<int>();
        /// <summary>
        /// This is a legacy list. Only the pre-version-3 step in Load reads it, and that step sets
        /// it to null afterwards.
        /// </summary>
        public List<int> weapons;
    }

    /// <summary>One save file under Application.persistentDataPath.</summary>
    public static class SaveStore
    {
        static string dir;

        static string Dir
        {
            get
            {
                // The lookup runs once, and later calls reuse the cached path.
                if (dir != null) return dir;
                var cl = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(cl, "-lbSaveDir");
                // "-lbSaveDir" must be followed by a value. If the flag is the last argument, the
                // default persistentDataPath is used.
                dir = i >= 0 && i + 1 < cl.Length ? cl[i + 1] : Application.persistentDataPath;
                return dir;
            }
        }

        static string FilePath => Path.Combine(Dir, "aldemex_save.json");

        public static bool Exists => File.Exists(FilePath);

        /// <summary>Worldmap art stage 0-5, from lit Great Lanterns.</summary>
        public static int StageFor(int lanterns) => Mathf.Clamp(lanterns, 0, WorldColor.Full);

        public static SaveData Load()
        {
            try
            {
                // A missing file and an unparsable one both give null, the same result as a read
                // error.
                if (!Exists) return null;
                var s = JsonUtility.FromJson<SaveData>(File.ReadAllText(FilePath));
                if (s == null) return null;
                if (s.version < 3)
                {
                    // Saves older than version 2 have no prologue flag, so it is taken from
                    // act1Complete.
                    if (s.version < 2) s.prologueDone = s.act1Complete;
                    s.items = Items.StartingUnlocks();
                    // The old weapon id 1 is the only entry carried into the new item list, which
                    // is rebuilt from the starter set.
                    if (s.weapons != null && s.weapons.Contains(1)) s.items.Add(1);
                    s.weapons = null;
                    s.runActive = false;
                    s.version = 3;
                }
                if (s.upgrades == null || s.upgrades.Length != Upgrades.Count) s.upgrades = new int[Upgrades.Count];
                // Clamp levels against the live tables.
                for (int i = 0; i < Upgrades.Count; i++) s.upgrades[i] = Mathf.Clamp(s.upgrades[i], 0, Upgrades.Max(i));
                if (s.items == null) s.items = Items.StartingUnlocks();
                if (s.skills == null) s.skills = new List<int>();
                if (s.cleared == null) s.cleared = new List<string>();
                if (s.intros == null) s.intros = new List<int>();
                if (s.greatLanterns == null) s.greatLanterns = new List<int>();
                if (s.rescued == null) s.rescued = new List<string>();
                if (string.IsNullOrEmpty(s.character)) s.character = "keeper";
                if (s.expansionVersion < 1)
                {
                    if (s.act1Complete)
                    {
                        s.weaponSlot2 = true;
                        if (!s.greatLanterns.Contains(1)) s.greatLanterns.Add(1);
                        if (!s.items.Contains(Items.Rope)) s.items.Add(Items.Rope);
                    }
                    if (s.act2Complete && !s.greatLanterns.Contains(2)) s.greatLanterns.Add(2);
                    s.expansionVersion = 1;
                }
                if (s.pointsVersion < 1) { s.skillPoints += 3; s.pointsVersion = 1; }
                if (s.pointsVersion < 2)
                {
                    // Integer division rounds the best wave down to a multiple of five. For
                    // example, a best wave of 13 becomes a boss best of 10.
                    s.trialBossBest = s.trialBestWave / 5 * 5;
                    s.pointsVersion = 2;
                }
                if (s.onboardingVersion < 1)
                {
                    s.openingSeen = true;
                    bool anyUpgrade = false;
                    if (s.upgrades != null) foreach (int u in s.upgrades) if (u > 0) anyUpgrade = true;
                    // This chained assignment sets all five flags true at once for saves that
                    // finished act 1.
                    if (s.act1Complete) s.dashUnlocked = s.dashTutorialDone = s.cinderWardenDefeated = s.hearthTutorialDone = s.menuUnlocked = true;
                    else { s.dashUnlocked = s.dashTutorialDone = s.cleared.Contains("A1-1"); s.hearthTutorialDone = anyUpgrade; }
                    if (s.act1Complete && !s.rescued.Contains("mira")) s.rescued.Add("mira");
                    s.onboardingVersion = 1;
                }
                if (s.forgeVersion < 1)
                {
                    if (s.act2Complete && !s.rescued.Contains("toren")) s.rescued.Add("toren");
                    s.forgeVersion = 1;
                }
                // The stage never drops. A stored stage of 4 with 2 lanterns stays 4, and 0 with 3
                // lanterns rises to 3.
                s.worldStage = Mathf.Clamp(Mathf.Max(s.worldStage, StageFor(s.greatLanterns.Count)), 0, WorldColor.Full);
                if (s.treeVersion < 1)
                {
                    // Refund the old 12-node tree in embers. One-shot conversion.
                    int[] cost = { 40, 60, 85, 120 };
                    // The refund uses the node id modulo 4. For example, id 6 maps to cost[2] and
                    // refunds 85 embers. Ids outside 0 to 11 refund nothing.
                    foreach (int id in s.skills) if (id >= 0 && id < 12) s.embers += cost[id % 4];
                    s.skills.Clear();
                    if (s.act1Complete)
                    {
                        s.skillPoints += 14; s.bossWins = Mathf.Max(s.bossWins, 1);
                        foreach (RoomDef r in Campaign.Rooms) if (!s.cleared.Contains(r.Id)) s.cleared.Add(r.Id);
                    }
                    s.treeVersion = 1;
                }
                // Id 0 is removed along with any id past the end of SkillTree.Nodes.
                s.skills.RemoveAll(id => id <= 0 || id >= SkillTree.Nodes.Count);
                if (s.spellUps == null || s.spellUps.Length != 4) s.spellUps = new int[4];
                if (s.seen == null) s.seen = new List<int>();
                if (s.act1Complete && !s.items.Contains(Items.Whetstone)) s.items.Add(Items.Whetstone);
                // Starter gear is always present.
                foreach (int id in Items.StartingUnlocks())
                    if (!s.items.Contains(id)) s.items.Add(id);
                // This filter runs after the starter ids are added, so a starter id that is out of
                // range is dropped too.
                s.items.RemoveAll(id => id < 0 || id >= Items.Count);            // ids still live
                // If the parallel run lists are missing or differ in length, the run cannot be
                // rebuilt, so the attempt is discarded.
                if (s.runItems == null || s.runLevels == null || s.runItems.Count != s.runLevels.Count)
                {
                    s.runItems = new List<int>(); s.runLevels = new List<int>(); s.runActive = false;
                }
                if (s.runActive)
                {
                    // Must name a checkpoint the campaign still knows.
                    if (s.runRoom < 0 || s.runRoom >= Campaign.Rooms.Length || !Campaign.IsCheckpoint(s.runRoom))
                        s.runActive = false;
                }
                return s;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into null, so the caller sees the same result
                // as when no save exists.
                Debug.LogWarning("[LB] Save could not be read: " + ex.Message);
                return null;
            }
        }

        public static void Write(SaveData s)
        {
            try
            {
                // The save folder is created first, because File.WriteAllText fails if the
                // directory does not exist.
                Directory.CreateDirectory(Dir);
                string path = FilePath;
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(s, true));
                // Writing to a temp file first leaves the previous save untouched if serialising
                // or writing fails. File.Replace swaps in the new file, and its null backup
                // argument means no backup copy is kept. File.Move is used only for the first
                // save, because File.Replace needs an existing target.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                // Diagnostic line so a player reporting a lost attempt has something to quote.
                var parts = new List<string>(s.runItems.Count);
                for (int i = 0; i < s.runItems.Count; i++)
                    parts.Add(Items.Get(s.runItems[i]).Name + " " + s.runLevels[i]);
                Debug.Log("[LB] Saved: embers " + s.embers + ", upgrades " + string.Join(",", s.upgrades) + ", unlocked " + s.items.Count +
                    (s.runActive ? ", attempt at " + Campaign.Rooms[s.runRoom].Id + " [" + string.Join(", ", parts) + "], " + s.runLights + " lights" : ", no attempt"));
            }
            catch (Exception ex)
            {
                // Write failures are logged and swallowed, so the caller gets no signal that
                // nothing was written.
                Debug.LogWarning("[LB] Save failed: " + ex.Message);
            }
        }
    }
}
