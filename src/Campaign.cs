/*
 * Defines the campaign as static data and answers questions about it by room index. Rooms is an
 * ordered array of RoomDef entries, each holding a character map, flags and dialogue. StageOf,
 * IsCheckpoint, CheckpointFor, ActOf and ActStart all take a position in that array, so reordering
 * entries changes what every index and every named index constant refers to. Validate walks Rooms,
 * checks each map's shape, door, start cell, chest and boss glyphs against the room's flags,
 * confirms that the named room constants still point at the expected ids, and returns the number
 * of problems it logged. The flooded halls, the trial arena and the cutscene dialogue are kept in
 * separate fields outside Rooms.
 */
using System.Collections.Generic;
using UnityEngine;

// Campaign data — hand-crafted rooms.
// Every room is a 20x12 grid of 32px cells with one door on the north wall at
// columns 9-10. (0,0) is the top-left of the playfield.
//   #  wall            .  floor        D  north door    T  torch wall
//   P  entry           S  shrine       s  shade         =  shadow wall
//   w  wisp            d  drowned      l  lamprey       v  vent
//   b  brute           z  shade-smoke  p  spit spewer   ~  shallow water
//   k  boss            c  Cinder Warden  B  Iron Bellows  W  Tide Warden
//   M  Mira's cage     R  Toren        C  chest
//
// Enter lines are the Keeper's soliloquy; Clear lines are what a room earns
// AFTER its last enemy falls, so a player never reads a monster before they
// are done facing it.
//
// The five ChestItem/UnlockItem links pay off LATER: give the light
// time to be taken away before it is given back.
namespace Aldemex
{
    /// <summary>
    /// One room: its map rows, the flags the framework reads, and its dialogue. Fields that an
    /// entry leaves unset keep the defaults declared here, and the Campaign entries rely on those
    /// defaults.
    /// </summary>
    public sealed class RoomDef
    {
        public RoomLook Look;
        /// <summary>
        /// Rows run top to bottom, one character per cell, using the legend above. Validate expects
        /// as many rows as the arena map has (12), each row Game.W characters long, a wall
        /// character at both ends, and the door in row 0 at columns 9 and 10.
        /// </summary>
        public string[] Map;
        public bool Shrine;       // a checkpoint: the Keeper respawns here
        public bool GatherAll;    // clearing the wisps below is a duty, not a toll
        public bool Boss;         // routes to the boss ceremony
        public bool BoonAfter;    // offer a boon on first clear
        /// <summary>
        /// Stays 0 in rooms that don't set it. The entries here use values from 0.12 to 0.20.
        /// </summary>
        public float EliteChance; // fraction of shades that start empowered
        /// <summary>
        /// Must be unique within Rooms, because Validate logs each repeat. The ids at three fixed
        /// indices are also compared against expected values.
        /// </summary>
        public string Id;
        public string Chapter;
        public string Title;
        /// <summary>
        /// Each line is a speaker, a bar, then the text, with nothing before the bar for narration.
        /// Both arrays start empty, so a room that sets neither still has non-null collections.
        /// </summary>
        public string[] Enter = new string[0];
        public string[] Clear = new string[0];
        /// <summary>
        /// -1 means no chest item and no unlock. Validate requires ChestItem to be 0 or more
        /// exactly when the map holds one C, so a chest glyph without an item, or an item without a
        /// glyph, gets reported.
        /// </summary>
        public int ChestItem = -1;
        public int UnlockItem = -1;
        /// <summary>
        /// In the shown data, only the trial room further down sets this.
        /// </summary>
        public bool Arena;
        public int Act = 1;    // which act the room belongs to
        // Stage number, and whether this room opens its stage.
        public int Stage;
        /// <summary>
        /// Stage stays 0 in rooms that don't set it, as in Act II and the flooded halls. StageStart
        /// makes a room a checkpoint in IsCheckpoint even without a shrine, as in A1-3 and A1-5.
        /// </summary>
        public bool StageStart;
        // The room's objective line.
        public string Objective;
    }

    public static class Campaign
    {
        public const string Prologue = "Prologue · The Crypt Gate";
        public const string ActOne = "Act I · The Crypt";
        public const string ActTwo = "Act II · What the Forge Remembers";
        // Act I's five stages.
        private const string S1 = "Act I · Stage 1 · The Last Lantern";
        private const string S2 = "Act I · Stage 2 · The First Dash";
        private const string S3 = "Act I · Stage 3 · The Stolen Lights";
        private const string S4 = "Act I · Stage 4 · The Cinder Watchtower";
        /// <summary>
        /// Each S string is the Chapter of its stage's rooms: stages 1 to 4 have two rooms each,
        /// and stage 5 has only the boss room A1-7.
        /// </summary>
        private const string S5 = "Act I · Stage 5 · The Cinder Warden";
        /// <summary>
        /// Index 0 is empty, so a stage number from StageOf indexes this array directly.
        /// StageNames[StageOf(4)] is "The Stolen Lights", and a room outside the five stages gives
        /// the empty string.
        /// </summary>
        public static readonly string[] StageNames = {
            "", "The Last Lantern", "The First Dash", "The Stolen Lights",
            "The Cinder Watchtower", "The Cinder Warden" };

        // Stage of a room — 0 outside the campaign.
        public static int StageOf(int room)
        {
            // The bounds check runs before Rooms is indexed, so -1 or Rooms.Length returns 0
            // instead of throwing. For example, StageOf(5) reads A1-4 and returns 3, while
            // StageOf(9) returns 0 because the Act II rooms leave Stage unset.
            return room < 0 || room >= Rooms.Length ? 0 : Rooms[room].Stage;
        }
        // A shrine or the first room of a stage.
        public static bool IsCheckpoint(int room)
        {
            // Short-circuit evaluation keeps the range checks ahead of the array reads. Room 5
            // qualifies through Shrine alone and room 4 through StageStart alone.
            return room >= 0 && room < Rooms.Length &&
                   (Rooms[room].Shrine || Rooms[room].StageStart);
        }
        // Where the Keeper respawns: the nearest checkpoint at or before this room.
        public static int CheckpointFor(int room)
        {
            // Clamp turns out-of-range input into a valid starting index, then the loop walks
            // backward to the first checkpoint. For example, CheckpointFor(7) tests A1-6, which is
            // neither a shrine nor a stage start, then stops at 6, A1-5. CheckpointFor(3) returns
            // 2, and CheckpointFor(-4) clamps to 0.
            for (int r = Mathf.Clamp(room, 0, Rooms.Length - 1); r >= 0; r--)
                if (IsCheckpoint(r)) return r;
            // Returned only when nothing at or before the start qualifies. Room 0 is a shrine in
            // the present data, so the loop returns before reaching this line.
            return 0;
        }

        /// <summary>
        /// This north wall row is shared by every room. The D cells at columns 9 and 10 are the
        /// door Validate requires, and the T cells at columns 2 and 17 are torch walls.
        /// </summary>
        private const string NorthWall = "##T######DD######T##";
        /// <summary>
        /// This is the last row of every room, the south wall. It has torch walls at columns 2 and
        /// 17 and solid wall where the north row has its door.
        /// </summary>
        private const string SouthWall = "##T##############T##";

        // Room indices the framework references directly.
        public const int DashRoom   = 2;   // A1-1, the Hall of Names
        /// <summary>
        /// Validate reads the ids at BossOneRoom, BossTwoRoom and DashRoom and logs an error unless
        /// they are A1-7, A2-7 and A1-1. These constants must change whenever a room is inserted
        /// ahead of them in Rooms.
        /// </summary>
        public const int BossOneRoom = 8;  // A1-7, The Cinder Watch
        /// <summary>
        /// Index 2 is A1-1, the first room after the two prologue rooms, and index 9 is A2-1. These
        /// two bounds are what ActOf and ActStart split on, and Validate does not compare them
        /// against ids.
        /// </summary>
        public const int ActOneStart = 2;
        public const int ActTwoStart = 9;

        public static readonly RoomDef[] Rooms = {

            // ----- Prologue · The Crypt Gate (P1, P2) -------
            // The first room has nothing to fight: the gathering is the duty.
            new RoomDef {
                // The opening room is a shrine, a stage start and a gather-all room, with five
                // wisps and no enemies. It has no C and leaves ChestItem at -1, which passes
                // Validate's chest rule.
                Id = "P1", Chapter = S1, Title = "The Crypt Gate", Shrine = true,
                GatherAll = true, Stage = 1, StageStart = true,
                Objective = "Gather the wisps to feed your lantern",
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#........w.........#",
                    "#...##........##...#",
                    "#...##...w....##...#",
                    "#..................#",
                    "#.....w......w.....#",
                    "#..................#",
                    "#...##....w...##...#",
                    "#...##........##...#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "Keeper|The lights... they're down here. Every window in Emberfall.",
                    "|Move with WASD, the arrow keys or the left stick. Gather the drifting wisps: they feed your lantern.",
                    "|Your lantern burns down over time. When it runs low, your light shrinks." },
                Clear = new[] {
                    "Keeper|They're warm. Like holding someone's hand.",
                    "|The way deeper is open. Go through the door at the top." }
            },

            new RoomDef {
                Id = "P2", Chapter = S1, Title = "The Ossuary Steps", BoonAfter = true,
                Stage = 1, Objective = "Defeat the shades to free their light",
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#....s........s....#",
                    "#..................#",
                    "#.......####.......#",
                    "#.......####.......#",
                    "#..................#",
                    "#..##..........##..#",
                    "#..##..........##..#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] {
                    "Keeper|Eyes. Out past the light.",
                    "|Your knife stabs any enemy right next to you, all by itself: just get close.",
                    "|Shades carry stolen light. Defeat them to set it free." },
                Clear = new[] { "|A freed light circles your lantern. It remembers a name, and wants to help." }
            },

            // ----- Act I · Stage 2 · The First Dash (A1-1, A1-2) ---------
            new RoomDef {
                Id = "A1-1", Chapter = S2, Title = "Hall of Names", Shrine = true, BoonAfter = true,
                Stage = 2, StageStart = true, Objective = "Dash through the shadow wall, then clear the hall",
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#...s....s....s....#",
                    "#..................#",
                    "#..##..........##..#",
                    "#..##....##....##..#",
                    "#........##........#",
                    "#..................#",
                    "#==================#",  // shadow wall = Dash gate
                    "#..................#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "|A shrine of the old Keepers. It mends your wounds and fills your lantern, and remembers where you are.",
                    "Keeper|Names carved in every wall. Grandmother's name is here too." },
                Clear = new[] { "Keeper|One more light. Hold on, all of you." }
            },
            new RoomDef {
                Id = "A1-2", Chapter = S2, Title = "The Long Gallery", BoonAfter = true,
                Stage = 2, Objective = "Dash through the spit orbs or step aside",
                Enter = new[] {
                    "Keeper|Something spits in the dark. Green light... that isn't ours.",
                    "|Spit orbs fly slowly. Step aside, or dash straight through them." },
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#.s..............s.#",
                    "#.####......####...#",
                    "#........p.........#",
                    "#...####......####.#",
                    "#.s..............s.#",
                    "#..................#",
                    "#..................#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall }
            },

            // ----- Act I · Stage 3 · The Stolen Lights (A1-3, A1-4) ------
            new RoomDef {
                Id = "A1-3", Chapter = S3, Title = "The Bone Pit", BoonAfter = true,
                Stage = 3, StageStart = true, Objective = "Clear the pit, then open the chest",
                ChestItem = Items.Whetstone, EliteChance = 0.12f,
                Map = new[] {
                    NorthWall,
                    "#.C................#",
                    "#..s.....b......s..#",
                    "#..................#",
                    "#..##...s..s...##..#",
                    "#..##..........##..#",
                    "#..................#",
                    "#.p..............s.#",
                    "#..................#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] {
                    "|Something heavy drags its feet across the bones. Brutes hit twice as hard.",
                    "Keeper|A chest, up in the corner. Clear the room first.",
                    "|Some enemies here burn with gold eyes: elites. They hit harder and drain far more of your lantern." }
            },
            new RoomDef {
                Id = "A1-4", Chapter = S3, Title = "The Quiet Chapel", Shrine = true,
                BoonAfter = true, UnlockItem = Items.Charm, EliteChance = 0.12f, Stage = 3,
                Objective = "Free the stolen lights",
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#.s...s......s...s.#",
                    "#.......####.......#",
                    "#..p....#..#....p..#",
                    "#.......#b.#.......#",
                    "#.s...........s....#",
                    "#..................#",
                    "#..................#",
                    "#..................#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "|Empty lanterns hang from every beam, each one tagged with a name from Emberfall.",
                    "Keeper|Ansel's. The baker's. Ours. The shades carry what was inside them.",
                    "|Every shade is made from a stolen light. Free it, and it comes home with you as a wisp.",
                    "|Beside it, a small bell on a cord: Ansel the bell-ringer's charm. Freed lights may now offer you the Bell Charm." }
            },

            // ----- Act I · Stage 4 · The Cinder Watchtower (A1-5, A1-6) --
            new RoomDef {
                Id = "A1-5", Chapter = S4, Title = "The Watchtower Stair", BoonAfter = true,
                Stage = 4, StageStart = true, Objective = "Climb the Cinder Watchtower",
                Map = new[] {
                    NorthWall,
                    "#.p......s.......p.#",
                    "#..................#",
                    "#.s.##..s..s..##.s.#",
                    "#...##........##...#",
                    "#........b.........#",
                    "#.s..............s.#",
                    "#..................#",
                    "#..##..........##..#",
                    "#..##..........##..#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] {
                    "Keeper|Ash on the steps, still warm. Something up there burns without any heat." },
                EliteChance = 0.15f
            },
            new RoomDef {
                Id = "A1-6", Chapter = S4, Title = "The Ember Landing", BoonAfter = true,
                Stage = 4, Objective = "Reach the top of the tower",
                Map = new[] {
                    NorthWall,
                    "#.s......p.......s.#",
                    "#..................#",
                    "#..####......####..#",
                    "#.s..p...b....p..s.#",
                    "#..................#",
                    "#.s..s........s..s.#",
                    "#..................#",
                    "#.##............##.#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] {
                    "|A blue scarf is knotted to the railing, singed at the edges.",
                    "Keeper|Mira's. She led half the village to the square that night.",
                    "Keeper|Hold on, Mira. I'm coming." },
                Clear = new[] { "|Above, chains rattle. Something heavy paces in the firelight. The shrine beyond the door will hold your place." },
                EliteChance = 0.2f
            },
            new RoomDef {
                Id = "A1-7", Chapter = S5, Title = "The Cinder Watch", Shrine = true,
                Boss = true, Stage = 5, StageStart = true, Objective = "Defeat the Cinder Warden  ·  free Mira",
                Map = new[] {
                    NorthWall,
                    "#........M.........#",  // Mira's cage: the ceremony's prize
                    "#..................#",
                    "#...s....c.....s...#",
                    "#..................#",
                    "#..##..........##..#",
                    "#..##..........##..#",
                    "#..................#",
                    "#..................#",
                    "#..................#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "Mira|Keeper?! No, go back! It's guarding the lights!",
                    "Cinder Warden|The King's lights stay with the King. Yours too, little flame.",
                    "Keeper|Not tonight.",
                    "Mira|Watch its brazier! When it flares, fire falls where you stand. Dash out of the ring!" }
            },

            // ----- Act II · What the Forge Remembers ---------------------------
            new RoomDef {
                Id = "A2-1", Act = 2, Look = RoomLook.Forge, Chapter = ActTwo,
                Title = "The Rootbound Tunnel", Shrine = true, BoonAfter = true,
                Objective = "Follow the tunnel to the forge",
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#..s..........s....#",
                    "#....##......##....#",
                    "#....##..zz..##....#",
                    "#........zz........#",
                    "#..p............p..#",
                    "#.....##....##.....#",
                    "#.....##....##.....#",
                    "#..................#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "|Past the Cinder Watchtower the road sinks into root-choked tunnels. Somewhere ahead, a forge is breathing.",
                    "Keeper|Smoke. And it moves on its own.",
                    "|Shade-smoke smothers your lantern: it burns faster while you stand in it." },
                Clear = new[] { "Keeper|The roots grew over old rails. Carts once ran this way, to the forge." }
            },
            new RoomDef {
                Id = "A2-2", Act = 2, Look = RoomLook.Forge, Chapter = ActTwo,
                Title = "The Cold Furnaces", BoonAfter = true, EliteChance = 0.12f,
                Objective = "Watch the vents: they glow before they burn",
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#..s....v..v....s..#",
                    "#..................#",
                    "#..##..........##..#",
                    "#..##...v..v...##..#",
                    "#..................#",
                    "#.b..............b.#",
                    "#.....v......v.....#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] {
                    "|Cracked furnaces line the hall. Their vents glow brighter just before they spit fire.",
                    "Keeper|Mira would know a way around these. I'll find my own." }
            },
            new RoomDef {
                Id = "A2-3", Act = 2, Look = RoomLook.Forge, Chapter = ActTwo,
                Title = "The Rootbound Foundry", BoonAfter = true, ChestItem = Items.Sling, EliteChance = 0.15f,
                Map = new[] {
                    NorthWall,
                    "#.C................#",
                    "#..................#",
                    "#zzz..##....##..zzz#",
                    "#zzz..##.v..##..zzz#",
                    "#..................#",
                    "#..s....p..p....s..#",
                    "#..................#",
                    "#..b.....v......b..#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] { "Keeper|A chest among the old moulds. Clear the foundry first." }
            },
            new RoomDef {
                Id = "A2-4", Act = 2, Look = RoomLook.Forge, Chapter = ActTwo,
                Title = "The Maker's Door", Shrine = true, BoonAfter = true, UnlockItem = Items.Boots,
                EliteChance = 0.15f,
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#..p....s..s....p..#",
                    "#..................#",
                    "#...##..v..v..##...#",
                    "#...##........##...#",
                    "#.s..............s.#",
                    "#..................#",
                    "#zz..............zz#",
                    "#zz..............zz#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "|Beside a sealed door, a maker's mark is cut into the stone: a flame inside a lantern frame.",
                    "Keeper|That's the mark on my lantern. The same lines. The same hand.",
                    "|A smith's old boots hang by the quench trough. Freed lights may now offer you the Swift Boots." },
                Clear = new[] { "|The sealed door stays shut. But the stone around the mark is warm." }
            },
            new RoomDef {
                Id = "A2-5", Act = 2, Look = RoomLook.Forge, Chapter = ActTwo,
                Title = "The Slag Run", BoonAfter = true, EliteChance = 0.18f,
                Enter = new[] {
                    "Keeper|The slag still runs warm. Someone kept these fires fed." },
                Map = new[] {
                    NorthWall,
                    "#.s.....b........s.#",
                    "#..................#",
                    "#..v..zzzz..zzzz.v.#",
                    "#.....zzzz..zzzz...#",
                    "#..................#",
                    "#..v............v..#",
                    "#..p....s..s....p..#",
                    "#..................#",
                    "#.....v......v.....#",
                    "#.........P........#",
                    SouthWall }
            },
            new RoomDef {
                Id = "A2-6", Act = 2, Look = RoomLook.Forge, Chapter = ActTwo,
                Title = "The Bellows Gate", BoonAfter = true, EliteChance = 0.20f,
                Enter = new[] {
                    "|Beyond the gate something huge wheezes in and out, like a forge drawing breath." },
                Clear = new[] {
                    "|The forge horn sounds once. There is no one left to blow it.",
                    "Keeper|Toren? Toren, is that you?" },
                Map = new[] {
                    NorthWall,
                    "#.s..v........v..s.#",
                    "#..................#",
                    "#.####........####.#",
                    "#.#..p...zz...p..#.#",
                    "#.#......zz......#.#",
                    "#.#..s...bb...s..#.#",
                    "#..................#",
                    "#v................v#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall }
            },
            new RoomDef {
                Id = "A2-7", Act = 2, Look = RoomLook.Forge, Chapter = ActTwo,
                Title = "Bellows Hall", Shrine = true, Boss = true,
                Objective = "Defeat the Iron Bellows  ·  free Toren",
                Enter = new[] {
                    "Toren|Keeper? Get out of here! It eats anything that burns!",
                    "|Toren is chained to the furnace, forced to feed shade-iron into its fire.",
                    "Keeper|Not without you.",
                    "Toren|Then watch its breath. When it swells, wind or fire comes next!" },
                Map = new[] {
                    NorthWall,
                    "#........R.........#",
                    "#..................#",
                    "#..v.....B......v..#",
                    "#..................#",
                    "#..##..........##..#",
                    "#..##..........##..#",
                    "#..................#",
                    "#.v..............v.#",
                    "#..................#",
                    "#..S......P........#",
                    SouthWall }
            },
        };

        /// <summary>
        /// As a const it can be used anywhere, even though it is declared after Rooms. Index 15 is
        /// the sixteenth and last entry, A2-7, which Validate checks by id.
        /// </summary>
        public const int BossTwoRoom = 15; // A2-7, Bellows Hall

        // ----- Act III · The Flooded Halls (FH) -------------
        public const string FloodedChapter = "The Flooded Halls";
        /// <summary>
        /// This is a separate array, so its positions are not Rooms indices, and StageOf,
        /// IsCheckpoint, CheckpointFor and Validate read none of these rooms. Every entry sets Act
        /// 3 and the Flooded look, and none sets Stage or Objective.
        /// </summary>
        public static readonly RoomDef[] FloodedHalls = {
            new RoomDef {
                // The flooded maps add ~ for shallow water, d for the drowned and l for lampreys.
                // FH-7's W is one of the four glyphs that Validate's boss count matches.
                Id = "FH-1", Act = 3, Look = RoomLook.Flooded, Chapter = FloodedChapter,
                Title = "The Sunken Stair", Shrine = true, BoonAfter = true,
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#..~l~~......~~l~..#",
                    "#..~~~~......~~~~..#",
                    "#........dd........#",
                    "#..................#",
                    "#.~~~..........~~~.#",
                    "#.~~~..........~~~.#",
                    "#..................#",
                    "#..................#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "|The stair runs down into black water. Somewhere below, the Hollow King is waiting.",
                    "Keeper|The water is cold. It wants the flame.",
                    "|Shallow water slows you down. The Drowned douse your lantern when they touch you." },
                Clear = new[] { "Keeper|Every drowned soul down here was someone's light." }
            },
            new RoomDef {
                Id = "FH-2", Act = 3, Look = RoomLook.Flooded, Chapter = FloodedChapter,
                Title = "The Drowned Archive", BoonAfter = true, EliteChance = 0.12f,
                Enter = new[] {
                    "Edda|(a memory) The old Keepers kept these halls dry, child. Then he let the water in.",
                    "|Lampreys hide in the water. When one coils, it is about to lunge." },
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#.d..####..####..d.#",
                    "#....#..#..#..#....#",
                    "#~~~.#.d#..#d.#.~~~#",
                    "#~l~.#..#..#..#.~l~#",
                    "#~~~............~~~#",
                    "#..................#",
                    "#.p..............p.#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall }
            },
            new RoomDef {
                Id = "FH-3", Act = 3, Look = RoomLook.Flooded, Chapter = FloodedChapter,
                Title = "The Weir", BoonAfter = true, ChestItem = Items.Sling, EliteChance = 0.15f,
                Map = new[] {
                    NorthWall,
                    "#.C................#",
                    "#..................#",
                    "#~~~~~~~~..~~~~~~~~#",
                    "#~~l~~~~~..~~~~~l~~#",
                    "#~~~~~~~~..~~~~~~~~#",
                    "#....d........d....#",
                    "#..b............b..#",
                    "#..................#",
                    "#.....d......d.....#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] { "Keeper|A chest on the far bank, past the weir. Clear the room first." }
            },
            new RoomDef {
                Id = "FH-4", Act = 3, Look = RoomLook.Flooded, Chapter = FloodedChapter,
                Title = "Lamplighter's Rest", Shrine = true, BoonAfter = true, UnlockItem = Items.Boots,
                EliteChance = 0.15f,
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#.l~~~........~~~l.#",
                    "#..~~~...dd...~~~..#",
                    "#..................#",
                    "#...##...pp...##...#",
                    "#...##........##...#",
                    "#.d..............d.#",
                    "#~~~............~~~#",
                    "#~~~............~~~#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "|An old lamplighter's boots sit dry on a high shelf. Freed lights may now offer you the Swift Boots.",
                    "Edda|(a memory) His name was Aldric. He taught me to trim a wick, long ago.",
                    "Keeper|The Hollow King... was Aldric?" }
            },
            new RoomDef {
                Id = "FH-5", Act = 3, Look = RoomLook.Flooded, Chapter = FloodedChapter,
                Title = "The Undertow", BoonAfter = true, EliteChance = 0.18f,
                Map = new[] {
                    NorthWall,
                    "#.d.....b........d.#",
                    "#..................#",
                    "#~~~~~..~~~~..~~~~~#",
                    "#~l~~~..~~l~..~~~l~#",
                    "#~~~~~..~~~~..~~~~~#",
                    "#..................#",
                    "#..p....d..d....p..#",
                    "#..................#",
                    "#..................#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] { "Keeper|The current pulls toward the gate. So does something else." }
            },
            new RoomDef {
                Id = "FH-6", Act = 3, Look = RoomLook.Flooded, Chapter = FloodedChapter,
                Title = "Gate of Tides", BoonAfter = true, EliteChance = 0.20f,
                Map = new[] {
                    NorthWall,
                    "#.d..l........l..d.#",
                    "#..................#",
                    "#.####~~~~~~~~####.#",
                    "#.#..p~~~~~~~~p..#.#",
                    "#.#..............#.#",
                    "#.#..d...bb...d..#.#",
                    "#..................#",
                    "#~~..............~~#",
                    "#~~..d........d..~~#",
                    "#.........P........#",
                    SouthWall },
                Enter = new[] { "|Something enormous moves behind the gate. The water rises and falls with its breath." },
                Clear = new[] { "Keeper|Whatever you are, you're between me and him." }
            },
            new RoomDef {
                Id = "FH-7", Act = 3, Look = RoomLook.Flooded, Chapter = FloodedChapter,
                Title = "The Tide Warden", Shrine = true, Boss = true,
                Map = new[] {
                    NorthWall,
                    "#..................#",
                    "#~~..............~~#",
                    "#~~.....d..d.....~~#",
                    "#.........W........#",
                    "#..................#",
                    "#..~~..........~~..#",
                    "#..~~..........~~..#",
                    "#..................#",
                    "#..................#",
                    "#..S......P........#",
                    SouthWall },
                Enter = new[] {
                    "Tide Warden|...a flame. It has been so long since a flame came down the stair.",
                    "Tide Warden|Aldric bound me here to drown every light. Forgive me, little Keeper.",
                    "Keeper|Then I'll set you free.",
                    "|The Warden's tide rings spread across the room. Dash through a ring to get past it unharmed." }
            },
        };

        /// <summary>
        /// The trial room uses its own wall rows instead of the shared ones: its top and bottom
        /// rows have torches at columns 2, 8, 11 and 17 and no D. Its 12 rows also set the row
        /// count that Validate requires of every Rooms entry.
        /// </summary>
        public static readonly RoomDef Arena = new RoomDef {
            Id = "TRIAL", Arena = true, Act = 1,
            Chapter = "Trial of the Lantern", Title = "Wave 1",
            Map = new[] {
                "##T#####T##T#####T##",
                "#..................#",
                "#..................#",
                "#...##........##...#",
                "#...##........##...#",
                "#..................#",
                "#..................#",
                "#...##........##...#",
                "#...##........##...#",
                "#..................#",
                "#.........P........#",
                "##T#####T##T#####T##",
            }
        };

        // Lines spoken once the Tide Warden is freed.
        public static readonly string[] WardenFreed = {
            "Tide Warden|...warm. I had forgotten warm.",
            "Tide Warden|He waits in the Ember Deep, where the stolen sun still burns. Go, little Keeper.",
            "Keeper|Rest now. I'll bring the light home." };
        /// <summary>
        /// The cutscene arrays use the same speaker-bar-text form as Enter and Clear lines, with an
        /// empty speaker marking narration.
        /// </summary>
        public static readonly string[] MiraFreed = {
            "|The Warden's brazier gutters out. The shadow seals around Mira crumble to ash.",
            "Mira|You always did take the dangerous road.",
            "Keeper|It was the only one I could find. Can you walk?",
            "Mira|I can run. Ask me again once we're outside.",
            "Keeper|Then we go together." };
        public static readonly string[] TorenFreed = {
            "|The Bellows' shell splits apart. The dark chain falls from Toren's wrists.",
            "Toren|That frame. I know the maker's mark.",
            "Keeper|Whose?",
            "Toren|Your mother's. She brought the pattern to my forge.",
            "Keeper|She made this?",
            "Toren|I made the metal. She taught me what it had to carry.",
            "Keeper|Light?",
            "Toren|A way home. She said the two weren't always the same.",
            "Toren|The Forge Lantern is sealed behind the great furnace. I'll show you." };
        // Back home after the Forge.
        public static readonly string[] ForgeHome = {
            "Edda|Green on the vines again. I had forgotten that colour.",
            "Edda|Your mother used to hum while she mended lanterns. This was hers.",
            "|Edda gives you a faded strip of cloth, embroidered with a lullaby pattern.",
            "|Somewhere beneath the village, a bell rings. No one is pulling its rope." };
        // The Hollow King escapes.
        public static readonly string[] BossFlee = {
            "Hollow King|Enough! You burn brighter than I thought.",
            "Hollow King|Follow me down, little Keeper. If your flame lasts." };
        public static readonly string[] AfterFlee = {
            "Keeper|He's running. Deeper.",
            "Keeper|Then so am I." };

        // ----- the framework's check on itself -------
        // Grid shape, one door on the north wall, at most one chest matching
        // ChestItem, and one boss per boss room.
        public static int Validate()
        {
            // The local check function captures this counter, so the errors found in every room
            // add up to the single total that is returned.
            int problems = 0;
            // HashSet.Add returns false for an id already seen, which is how duplicates are
            // caught. The room still goes through check afterwards.
            var ids = new HashSet<string>();
            // Only Rooms is walked here. Each entry gets the id test, then the per-room map tests.
            foreach (var rm in Rooms)
            {
                if (!ids.Add(rm.Id))
                {
                    Debug.LogError("[LB] Duplicate room id " + rm.Id); problems++;
                }
                // check is a local function declared further down, and C# allows calling it before
                // that point.
                check(rm);
            }
            // Guards the named index constants. After a room is inserted before index 8, Rooms[8]
            // holds a different id, and this logs one error however many of the three constants
            // are out of date.
            if (Rooms[BossOneRoom].Id != "A1-7" || Rooms[BossTwoRoom].Id != "A2-7" ||
                Rooms[DashRoom].Id != "A1-1")
            {
                Debug.LogError("[LB] Room index constants are out of date"); problems++;
            }

            // Runs every per-room rule, and each failed rule adds one to problems.
            void check(RoomDef rm)
            {
                // Compares the row count with the arena map's 12 rows. On a mismatch it logs and
                // returns early, so no later test runs for that room, including the door test that
                // reads Map[0].
                if (rm.Map.Length != Arena.Map.Length)
                {
                    Debug.LogError("[LB] Room " + rm.Id + " has " + rm.Map.Length + " rows"); problems++;
                    return;
                }
                // Glyph tallies over the whole map: P for the start, k, W, c or B for a boss, and
                // C for a chest.
                int players = 0, bosses = 0, chests = 0;
                // Rows count from 0, the north wall, so the error messages number rows top-down,
                // matching the header's coordinates.
                for (int row = 0; row < rm.Map.Length; row++)
                {
                    string line = rm.Map[row];
                    // Game.W is the expected column count. A row of the wrong length is logged and
                    // skipped, so its glyphs go uncounted, which can cause a second report such as
                    // a missing P.
                    if (line.Length != Game.W)
                    {
                        Debug.LogError("[LB] Room " + rm.Id + " row " + row + " has " + line.Length + " columns");
                        problems++;
                        continue;
                    }
                    // Tests column 0 and column 19, the two side walls of a 20-column row.
                    // Interior walls are free-form.
                    if (line[0] != '#' || line[19] != '#')
                    { Debug.LogError("[LB] Room " + rm.Id + " row " + row + " is not walled"); problems++; }
                    // The scan covers every cell in the row, walls included.
                    foreach (char code in line)
                    {
                        if (code == 'P') players++;
                        // Four glyphs count as a boss: k, c for the Cinder Warden, B for the Iron
                        // Bellows and W for the Tide Warden.
                        if (code == 'k' || code == 'W' || code == 'c' || code == 'B') bosses++;
                        if (code == 'C') chests++;
                    }
                }
                // A room passes with either no C and ChestItem -1, or one C and ChestItem 0 or
                // more. Two C glyphs fail whatever ChestItem holds, and so does one C with
                // ChestItem left at -1.
                if (chests > 1 || (chests == 1) != (rm.ChestItem >= 0))
                { Debug.LogError("[LB] Room " + rm.Id + " chest/ChestItem mismatch"); problems++; }
                // Zero P glyphs and two P glyphs both trigger this error.
                if (players != 1)
                { Debug.LogError("[LB] Room " + rm.Id + " needs exactly one P"); problems++; }
                // The door must sit exactly at columns 9 and 10 of the top row, which are the
                // positions NorthWall supplies.
                if (rm.Map[0][9] != 'D' || rm.Map[0][10] != 'D')
                { Debug.LogError("[LB] Room " + rm.Id + " door must be at columns 9-10"); problems++; }
                // Boss must be true exactly when the map holds one boss glyph, so a boss room with
                // none or two fails, and so does an ordinary room with one. For example, A1-7 sets
                // Boss and holds one c, so it passes.
                if (rm.Boss != (bosses == 1))
                { Debug.LogError("[LB] Room " + rm.Id + " boss flag does not match k count"); problems++; }
            }
            // The summary is logged even when there are no problems. The caller receives the
            // count, where 0 means every room in Rooms passed.
            Debug.Log("[LB] Campaign validated: " + Rooms.Length + " rooms, " + problems + " problems");
            return problems;
        }

        // ----- acts ---------------------------------------------------
        public static int ActOf(int roomIndex) { return roomIndex < ActTwoStart ? (roomIndex < ActOneStart ? 0 : 1) : 2; }
        /// <summary>
        /// Maps an act back to its first room index, undoing ActOf at the act boundaries.
        /// ActStart(1) is 2 and ActOf(2) is 1, ActStart(2) is 9, an act below 1 gives 0, and any
        /// act from 2 upward gives 9. ActOf splits indices at 2 and 9, so ActOf(1) is 0, ActOf(8)
        /// is 1, and index 9 or beyond yields 2.
        /// </summary>
        public static int ActStart(int act) { return act >= 2 ? ActTwoStart : (act == 1 ? ActOneStart : 0); }
    }
}
