/*
 * Simulates and draws one room at a time, driven from outside through the public methods rather
 * than by Unity callbacks. Load builds the room from its character map into the grid, tile
 * sprites, enemies, wisps, chest, prisoner and forge hazards, and Unload tears all of it down.
 * Each Tick runs the dash and stamina first, then weapons, spells, enemies, shots, clouds, mines,
 * tides, forge hazards, deaths and wisp pickups, and last the fuel, door, chest, exit and death
 * checks. Draw runs on unscaled time and places every sprite, then clears and rebuilds the
 * Lighting from the same lists. StartAttempt and Gain set the held items and skills, then rebuild
 * S through RecomputeStats.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Aldemex
{
    /// <summary>
    /// The game itself, as a plain class the scene drives. Nothing here is a MonoBehaviour or
    /// reads a key; it is fed input each tick and draws itself through Px.
    /// </summary>
    public sealed class Game
    {

        /// <summary>
        /// Tags stored in Fx.Type and read by the switch in DrawFx. FxSpark has no case of its own
        /// there, so it takes the default branch, where velocity decays with drag.
        /// </summary>
        const int FxSpark = 0, FxRing = 1, FxRope = 2, FxEmber = 3, FxStab = 4;

        /// <summary>Blast radius of the anvil slam at the end of a dash.</summary>
        public const float AnvilRadius = 56f;
        /// <summary>Anvil slams landed so far.</summary>
        public int AnvilSlams;

        // The room is a fixed grid of tiles.
        public const int W = 20, H = 12;
        /// <summary>
        /// T equals Px.Tile. Grid cell (x, y) is centred at (x*T+16, y*T+16) in room coordinates,
        /// and sprite scales throughout are a size in pixels divided by T.
        /// </summary>
        const float T = Px.Tile;
        /// <summary>Outside the arena the king flees once his health reaches this.</summary>
        public const float BossFleeHp = 20f;
        /// <summary>
        /// Negative chest item ids that are not items. RemoveDead passes BossCache to SpawnChest
        /// when a boss dies in an arena.
        /// </summary>
        public const int BossCache = -2;
        public const int BossHoard = -3;

        /// <summary>
        /// skills holds only the keystones that SkillTree.Keystones picks out of the chosen tree
        /// nodes, so Has is false for an ordinary node even when it was chosen.
        /// </summary>
        public bool Has(int skill) { return skills.Contains(skill); }

        public RoomDef Room { get; private set; }
        public bool DoorOpen { get; private set; }
        /// <summary>The dash was asked for with stamina short or spent — the HUD may want to show why.</summary>
        public bool StaminaRefused { get { return staminaFail > 0f; } }
        /// <summary>
        /// StartAttempt and RecomputeStats replace S with a new instance. A reference to the old
        /// Stats kept by a caller stops seeing changes after either call.
        /// </summary>
        public Stats S = new Stats();
        public CharacterDef Character = Characters.Keeper;
        /// <summary>
        /// Upgrade levels handed to StartAttempt. RecomputeStats applies them to every rebuilt
        /// Stats through Upgrades.Apply.
        /// </summary>
        int[] meta = new int[Upgrades.Count];
        readonly HashSet<int> skills = new HashSet<int>();
        /// <summary>
        /// Every chosen tree node in order. SkillTree.Apply reads it for stat bonuses, while the
        /// skills set above keeps only keystones.
        /// </summary>
        readonly List<int> treeNodes = new List<int>();
        /// <summary>Set once a story boss falls.</summary>
        public bool BossDefeated;
        /// <summary>
        /// Per-spell upgrade counts, indexed 0 heal, 1 poison, 2 haste and 3 rage, as CastSpells
        /// and UpdateClouds read them.
        /// </summary>
        int[] spellUps = new int[4];
        /// <summary>The boss, while it lives.</summary>
        public Enemy Boss { get; private set; }
        /// <summary>Where the chest is, when one has been dropped.</summary>
        public Vector2 ChestPos { get; private set; }
        /// <summary>
        /// Still true after the chest has been opened. chestOpened records that.
        /// </summary>
        public bool HasChest { get { return chest != null; } }
        /// <summary>Arena boss kills so far.</summary>
        public int ArenaBossKills;
        /// <summary>Where the last boss died — for an effect that wants to hang somewhere real.</summary>
        public Vector2 LastBossDeath;
        /// <summary>Whether a prisoner stands in this room.</summary>
        public bool HasPrisoner { get { return prisoner != null; } }
        /// <summary>
        /// Dash afterimages (Has(Skills.Afterimage)) that burst when their Life runs out.
        /// </summary>
        readonly List<Cloud> mines = new List<Cloud>();
        // ---- the forge ---------------------------------------------------------------------
        const float VentPeriod = 3.6f, VentWarn = 0.8f, VentFire = 0.6f;
        /// <summary>
        /// Gust hurts the Keeper only within GustRange px and GustHalfAngle degrees of the breath's
        /// direction. UpdateBellows lays the warning marks out to 286 px at 0.95 of that half
        /// angle.
        /// </summary>
        const float GustRange = 270f, GustHalfAngle = 30f;
        /// <summary>
        /// ForgeTile fills vents and smokes at load. UpdateBellows fills jets, gustMarks and
        /// chainLinks during the fight, and ForgeCalm or ChainBroken empty them.
        /// </summary>
        readonly List<Vent> vents = new List<Vent>();
        readonly List<Smoke> smokes = new List<Smoke>();
        readonly List<Jet> jets = new List<Jet>();
        readonly List<SpriteRenderer> gustMarks = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> chainLinks = new List<SpriteRenderer>();
        /// <summary>The chain anchor that must fall before the furnace lets go; null once it has.</summary>
        Enemy chainAnchor;
        /// <summary>
        /// Set when the bellows falls below half health and cleared by ChainBroken. While it holds,
        /// Immune makes the bellows take no damage and Targetable hides it from aimed weapons.
        /// </summary>
        public bool BellowsShielded { get; private set; }
        /// <summary>
        /// Counts fire-line volleys. Every second volley is turned by 45 degrees, so a safe gap
        /// does not stay in one place.
        /// </summary>
        int jetSet;
        bool warnedGust, warnedJets, warnedSmoke;
        bool calm;        // the boss is down: the forge hazards stop
        /// <summary>
        /// Recomputed at the start of every UpdateForge, even after calm. While true, ForgeBurnMult
        /// makes the lantern burn 2.5 times as fast.
        /// </summary>
        public bool InSmoke { get; private set; }
        /// <summary>
        /// False once the anchor has been set to null by ChainBroken, and also while a dead anchor
        /// waits for RemoveDead.
        /// </summary>
        public bool HasChainAnchor { get { return chainAnchor != null && chainAnchor.Hp > 0f; } }
        // ---- state ------------------------------------------------------------------------
        public Vector2 P;
        public readonly List<Held> Carried = new List<Held>();     // weapons, worn on the body
        public readonly List<Held> Spells = new List<Held>();      // spells, bound to the lantern
        Vector2 facing = new Vector2(0f, -1f);
        /// <summary>
        /// Runs from 0 to 1. A dash needs at least S.StaminaCost, and regen stops at 1.
        /// </summary>
        public float Stamina = 1f;
        /// <summary>
        /// staminaDelay pauses regen for 0.3 s after a dash. staminaFail is the 0.35 s refusal
        /// window. staminaShow is the meter's visibility: it is held at 1 while stamina is below
        /// full or a refusal is showing, then fades at 2.5 per second.
        /// </summary>
        float staminaDelay, staminaFail, staminaShow;
        SpriteRenderer staminaBg, staminaFill, staminaTick;
        /// <summary>
        /// inv is invulnerability time left and dash is dash time left. walk adds up time spent
        /// moving, for the leg bob. time is the unscaled clock that Draw advances.
        /// </summary>
        float inv, dash, walk, time;
        /// <summary>
        /// Pickups within 1 s of each other build wispCombo, which raises the pickup pitch. Once
        /// the timer runs out, Tick resets the combo to 0.
        /// </summary>
        float wispComboTime;
        float hurtFlash, attackPulse;
        /// <summary>
        /// Attack advances flailAngle and uses it for hits, and Draw places the flail balls from
        /// the same angle, so a ball is drawn where it strikes.
        /// </summary>
        float flailAngle, wailCooldown;
        float fireSpark;
        /// <summary>
        /// The Haste spell sets hasteTime and hasteAmt, and the Rage spell sets rageTime and
        /// rageMult. Speed, CooldownMult and DamageMult use them only while their timer is
        /// positive.
        /// </summary>
        float hasteTime, hasteAmt, rageTime, rageMult = 1f;
        int wispCombo;
        /// <summary>
        /// Enemies already struck by the current Shadow Step dash. It is emptied when a dash
        /// starts.
        /// </summary>
        readonly HashSet<Enemy> dashHit = new HashSet<Enemy>();
        /// <summary>
        /// One bit per enemy kind. Tick clears it and Damage sets it, so each kind plays at most
        /// one hit sound per tick. Every kind other than s, p and b shares bit 8.
        /// </summary>
        int hitSoundMask;
        /// <summary>Once per attempt (Undying Flame), reset with the attempt.</summary>
        bool undyingUsed;
        bool moving;
        /// <summary>Second Wind, reset with every room.</summary>
        bool secondWindUsed;
        public int Kills, LightsFreed;
        SpriteRenderer chest;
        /// <summary>
        /// chestOpened stops a second opening. chestFree, set only by SpawnChest, lets a dropped
        /// chest open before the door does.
        /// </summary>
        bool chestOpened, chestFree;
        /// <summary>
        /// flames stays null until ShowCampfire runs. While it is set, Draw animates the fire,
        /// fixes light strength at 0.8, lights the camp and skips the Keeper's light trail.
        /// </summary>
        Vector2 campfire;
        SpriteRenderer[] flames;

        /// <summary>The door just opened.</summary>
        public bool JustCleared;
        /// <summary>The Keeper is standing at the way out through that door.</summary>
        public bool ReachedExit;
        public bool IsDead;
        public bool BossLow;
        public bool ChestJustOpened;
        /// <summary>Where the prisoner is held, for the light that glows on them.</summary>
        public Vector2 PrisonerPos;
        public string Notice;
        /// <summary>Enemies stand still and the lantern does not burn down.</summary>
        public bool EnemiesDormant;
        /// <summary>
        /// Each cinder warden warning Notice is shown once per room. Unload clears these flags.
        /// </summary>
        bool warnedSlam, warnedVolley;
        /// <summary>
        /// True only around the dash's Move call in Tick, which makes '=' tiles passable in Solid
        /// for that move alone.
        /// </summary>
        bool phasing;
        SpriteRenderer prisoner;
        // ---- room state ---------------------------------------------------------------------
        readonly char[,] grid = new char[H, W];
        Transform room;
        readonly Transform world;
        readonly Lighting light;

        readonly GameObject player;
        readonly SpriteRenderer playerSr, playerShadow;

        /// <summary>
        /// Draw lowers Shake, HurtPulse and FuelHit on unscaled time toward 0. HurtPlayer sets
        /// HitStop to 0.07, and Load resets all four to 0.
        /// </summary>
        public float Shake, HitStop, HurtPulse, FuelHit;   // HurtPulse also drives light size
        /// <summary>
        /// When a stun wears off, UpdateEnemies raises the enemy's Cd to at least this, so it
        /// cannot attack the instant it wakes.
        /// </summary>
        public const float WakeCd = 1.05f;   // what a stun leaves behind
        /// <summary>
        /// Load puts the door tile in column 9 into slot 0 and any other 'D' into slot 1. OpenDoor
        /// swaps the sprite of every slot that is filled.
        /// </summary>
        readonly SpriteRenderer[] doors = new SpriteRenderer[2];
        readonly List<SpriteRenderer> flailBalls = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> flailChain = new List<SpriteRenderer>();
        public readonly List<Enemy> Enemies = new List<Enemy>();
        readonly List<Wisp> wisps = new List<Wisp>();
        readonly List<Shot> shots = new List<Shot>();
        readonly List<Fx> fx = new List<Fx>();
        readonly List<Corpse> corpses = new List<Corpse>();
        readonly List<Cloud> clouds = new List<Cloud>();
        readonly List<Cloud> tides = new List<Cloud>();
        readonly List<Vector2> torches = new List<Vector2>();
        readonly List<Vector2> shrines = new List<Vector2>();
        /// <summary>The item this room's chest holds.</summary>
        public int ChestItem = -1;
        /// <summary>The cast the Keeper just used, or -1: what it sounds like hangs on which it is.</summary>
        public int SpellCast = -1;
        /// <summary>Whether the dash can be used at all.</summary>
        public bool DashUnlocked = true;
        /// <summary>Where the barrier veil row starts and ends, or -1 when there is none.</summary>
        public float BarrierTop = -1f, BarrierBottom = -1f;
        /// <summary>
        /// The -1 marks "no shown value yet", so the first Draw after a load snaps to the real fuel
        /// instead of easing up from zero.
        /// </summary>
        float shownFuel = -1f;  // the light eases between fuel values rather than stepping
        readonly List<SpriteRenderer> veils = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> seals = new List<SpriteRenderer>();
        readonly List<Cloud> slams = new List<Cloud>();

        /// <summary>
        /// Each map character maps to (Hp, Speed, R). AddEnemy gives elites 2.5 times the Hp and
        /// 1.2 times the radius, so an elite 'b' has 30 hp and radius 18. 'n' has speed 0 and is
        /// never moved by UpdateEnemies.
        /// </summary>
        static readonly Dictionary<char, Kind> Kinds = new Dictionary<char, Kind> { { 's', new Kind(3f, 62f, 10f) }, { 'p', new Kind(4f, 42f, 10f) }, { 'b', new Kind(12f, 38f, 15f) }, { 'k', new Kind(80f, 52f, 26f) }, { 'c', new Kind(64f, 44f, 24f) }, { 'd', new Kind(6f, 48f, 11f) }, { 'l', new Kind(3f, 44f, 9f) }, { 'W', new Kind(140f, 40f, 28f) }, { 'B', new Kind(160f, 22f, 30f) }, { 'n', new Kind(16f, 0f, 13f) } };

        /// <summary>
        /// Creates the World root under parent and the Keeper object with its shadow, body and
        /// three stamina meter sprites. The Keeper is left inactive until a Load without display
        /// turns it on.
        /// </summary>
        public Game(Transform parent, Lighting light)
        {
            this.light = light;
            world = new GameObject("World").transform;
            world.SetParent(parent, false);

            player = new GameObject("Keeper");
            player.transform.SetParent(world, false);
            playerShadow = Px.Spr(player.transform, "Shadow", Px.Disc, 50, new Color(0f, 0f, 0f, 0.4f));
            playerShadow.transform.localScale = new Vector3(18f / T, 6f / T, 1f);
            playerShadow.transform.localPosition = Px.ToLocal(0f, 12f);
            playerSr = WorldColor.Apply(Px.Spr(player.transform, "Body", Art.Keeper, 100, Color.white));
            staminaBg = Px.Spr(player.transform, "StaminaBg", Px.White, 1010, new Color(0.03f, 0.02f, 0.06f, 0.85f));
            staminaBg.transform.localScale = new Vector3(24f / T, 5f / T, 1f);
            staminaBg.transform.localPosition = Px.ToLocal(0f, 19f);
            staminaFill = Px.Spr(player.transform, "StaminaFill", Px.White, 1011, Color.white);
            staminaTick = Px.Spr(player.transform, "StaminaTick", Px.White, 1012, new Color(1f, 1f, 1f, 0.55f));
            staminaTick.transform.localScale = new Vector3(1f / T, 5f / T, 1f);

            player.SetActive(false);
        }
        /// <summary>
        /// Turns the whole world root on or off, the Keeper and the current room included.
        /// </summary>
        public bool Visible { set { world.gameObject.SetActive(value); } }
        /// <summary>
        /// Veil alpha swings between 0.5 and 1.0 with a phase that shifts per veil. The seals sit
        /// 120 degrees apart and orbit the prisoner on an ellipse 12 px wide and 6 px tall.
        /// </summary>
        void DrawLesson()
        {
            // The veils pulse; the seals circle the prisoner.
            for (int i = 0; i < veils.Count; i++)
            {
                Color c = veils[i].color; c.a = 0.75f + 0.25f * Mathf.Sin(time * 3f + i * 0.9f); veils[i].color = c;
            }
            for (int i = 0; i < seals.Count; i++)
            {
                float a = time * 1.6f + i * (Mathf.PI * 2f / 3f);
                seals[i].transform.localPosition = Px.ToWorld(PrisonerPos + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.5f) * 12f);
                seals[i].transform.localScale = Vector3.one * (26f / T);
            }
        }
        /// <summary>Removes the wind marks laid down for a breath.</summary>
        void ClearGustMarks()
        {
            foreach (SpriteRenderer m in gustMarks) UnityEngine.Object.Destroy(m.gameObject);
            gustMarks.Clear();
        }
        /// <summary>
        /// Only resets lists, references and flags, with no Destroy calls. Unload calls it right
        /// after it has destroyed the room object.
        /// </summary>
        void ForgeUnload()
        {
            vents.Clear(); smokes.Clear(); jets.Clear(); gustMarks.Clear(); chainLinks.Clear();
            chainAnchor = null; BellowsShielded = InSmoke = false; jetSet = 0;
            warnedGust = warnedJets = warnedSmoke = calm = false;
        }
        /// <summary>
        /// Draw calls this between light.Clear and light.Render. A firing vent throws a large light
        /// 8 px above itself and an idle vent a small glow. A flowing jet puts one light at its
        /// midpoint with half its length as radius, and a jet still warning lights each of its
        /// parts.
        /// </summary>
        void LightForge()
        {
            foreach (Vent v in vents)
            {
                // Vents fire from T = 3 up to VentPeriod 3.6, a 0.6 s burn that matches VentFire.
                // UpdateForge and DrawForge use the same threshold.
                float up = 3f;
                if (v.T >= up) light.Add(v.P.x, v.P.y - 8f, 70f, 0.6f); else light.Add(v.P.x, v.P.y, 18f);
            }
            foreach (Jet j in jets)
                if (j.Warn <= 0f) light.Add(j.O.x + j.Dir.x * j.Len * 0.5f, j.O.y + j.Dir.y * j.Len * 0.5f, j.Len * 0.5f, 0.4f);
                else foreach (SpriteRenderer p in j.Parts)
                {
                    Vector2 q = p.transform.localPosition * T;
                    // Turns a sprite's local position back into room coordinates, by multiplying
                    // by T and negating y, the same conversion Draw uses for rope tips and flail
                    // balls.
                    light.Add(q.x, -q.y, 16f, 0f);
                }
            // The anchor keeps its light while chainAnchor is set, even after its Hp reaches 0,
            // until ChainBroken clears it.
            if (chainAnchor != null) light.Add(chainAnchor.P.x, chainAnchor.P.y, 44f);
        }
        /// <summary>
        /// Called from DissolveEnemies when the boss is removed. It destroys hostile shots, pending
        /// slam rings and tides and stops the forge hazards, while friendly shots keep flying.
        /// </summary>
        void CalmRoom()
        {
            for (int i = shots.Count - 1; i >= 0; i--)
                if (!shots[i].Friendly) { UnityEngine.Object.Destroy(shots[i].Sr.gameObject); shots.RemoveAt(i); }
            foreach (Cloud s in slams) UnityEngine.Object.Destroy(s.Sr.gameObject);
            slams.Clear();
            foreach (Cloud t in tides) UnityEngine.Object.Destroy(t.Sr.gameObject);
            tides.Clear();
            ForgeCalm();
        }
        /// <summary>
        /// Each kind picks a vertical bob, a squash (sx, sy), a tilt in degrees (shake) and a tint,
        /// and bosses also a horizontal jitter. Windup progress is 1 - Cd/window, which climbs from
        /// 0 to 1 as Cd falls to 0. For a spitter at Cd 0.225 that is 0.5, stretching it by about
        /// 0.14 tall and 0.11 wide on top of its breathing.
        /// </summary>
        void DrawEnemy(Enemy e)
        {
            float bob = 0f, sx = 1f, sy = 1f, shake = 0f, jitter = 0f;
            Color c = Color.white;
            switch (e.Kind)
            {
                case 's': bob = Mathf.Sin(time * 4f + e.Phase) * 1.5f; sx = 1f + 0.07f * Mathf.Sin(time * 6f + e.Phase); sy = 1f - 0.07f * Mathf.Sin(time * 6f + e.Phase); break;
                case 'p':
                    float tell = e.Telegraphing ? Mathf.Clamp01(1f - e.Cd / 0.45f) : 0f;
                    sy = 1f + 0.04f * Mathf.Sin(time * 5f + e.Phase) + 0.28f * tell;
                    sx = 1f - 0.04f * Mathf.Sin(time * 5f + e.Phase) + 0.22f * tell;
                    c = Color.Lerp(Color.white, new Color(0.7f, 1.4f, 0.8f), tell);
                    break;
                case 'b': // heavy: a slow lurch on the step, tilting into each footfall
                    // UpdateEnemies counts Step down over 0.5 s between footfalls, so ph sweeps
                    // one full sine cycle per step and the tilt swings ±7 degrees.
                    float ph = (e.Step / 0.5f) * 2f * Mathf.PI;
                    shake = Mathf.Sin(ph) * 7f;
                    sy = 1f - 0.05f * Mathf.Abs(Mathf.Sin(ph)); break;
                case 'd': shake = Mathf.Sin(time * 3f + e.Phase) * 6f; bob = Mathf.Abs(Mathf.Sin(time * 3f + e.Phase)) * 1.5f; break;
                case 'l':
                    // It skids low and wide while coiled, then lets fly: a visibly different silhouette,
                    // so the lunge reads before it lands instead of at it.
                    float lunge = e.Telegraphing ? Mathf.Clamp01(1f - e.Cd / 0.45f) : 0f;
                    sx = 1f - 0.2f * lunge + (e.Charge > 0f ? 0.35f : 0f);
                    sy = 1f + 0.2f * lunge - (e.Charge > 0f ? 0.2f : 0f);
                    bob = Mathf.Sin(time * 8f + e.Phase) * 1f;
                    break;
                case 'W':
                    bob = Mathf.Sin(time * 1.6f + e.Phase) * 2.5f;
                    float winding = e.Telegraphing ? Mathf.Clamp01(1f - e.Cd / 0.7f) : 0f;
                    sx = 1f + 0.12f * winding; sy = 1f + 0.08f * winding;
                    jitter = winding * 1.5f;   // the whole mass juddering while it gathers
                    break;
                case 'B':
                    // Tinted while the shield is up.
                    float gust = e.Telegraphing ? Mathf.Clamp01(1f - e.Cd / 0.95f) : 0f;
                    sy = 1f + 0.05f * Mathf.Sin(time * 2f) + 0.16f * gust;
                    sx = 1f - 0.04f * Mathf.Sin(time * 2f) + 0.1f * gust;
                    jitter = gust * 1.5f;
                    if (BellowsShielded) c = new Color(0.75f, 0.65f, 1f);
                    break;
                case 'n': sx = sy = 1f + 0.08f * Mathf.Sin(time * 6f); break;
                default: // k: the king
                    bob = Mathf.Sin(time * 2.5f + e.Phase) * 2f;
                    float bWind = e.Telegraphing ? Mathf.Clamp01(1f - e.Cd / 0.55f) : 0f;
                    sx = 1f + 0.14f * bWind; sy = 1f - 0.14f * bWind;   // squash, not stretch
                    jitter = bWind * 2.5f;
                    // While the king charges, this fixed pose replaces the windup squash above.
                    if (e.Charge > 0f) { sx = 1.1f; sy = 0.92f; }
                    break;
            }
            // Order sets priority: the stun tint replaces the burn tint, and the hit flash
            // replaces both. The flash stretch k falls from 1 to 0 as Flash runs down from 0.14.
            if (e.Burn > 0f) c = Color.Lerp(c, new Color(1f, 0.65f, 0.35f), 0.5f + 0.3f * Mathf.Sin(time * 20f));
            if (e.Stun > 0f) { shake += Mathf.Sin(time * 25f) * 8f; c = new Color(0.75f, 0.85f, 1f); }
            if (e.Flash > 0f) { c = new Color(1f, 0.45f, 0.45f); float k = e.Flash / 0.14f; sx *= 1f + 0.2f * k; sy *= 1f - 0.15f * k; }

            // jitter is a random horizontal offset each frame, present only while winding up.
            e.Go.transform.localPosition = Px.ToWorld(e.P + new Vector2(UnityEngine.Random.Range(-jitter, jitter), 0f));
            e.Body.transform.localPosition = Px.ToLocal(0f, bob);
            // Elites are scaled after the per-kind shape. Their gold glow is skipped during a hit
            // flash so the red flash still shows.
            if (e.Elite) { sx *= 1.25f; sy *= 1.25f; if (e.Flash <= 0f) c = Color.Lerp(c, new Color(1f, 0.85f, 0.45f), 0.35f + 0.15f * Mathf.Sin(time * 4f)); }
            e.Body.transform.localScale = new Vector3(sx, sy, 1f);
            e.Body.transform.localRotation = Quaternion.Euler(0f, 0f, shake);
            // Sorting by y draws lower sprites in front, the same 100 + y rule the Keeper, chest
            // and prisoner use.
            e.Body.sortingOrder = 100 + (int)e.P.y;
            e.Body.color = c;
            // Only brutes and elites get bars. The bar is 28 px wide, scaled by the health
            // fraction and kept flush left, so at half health it is 14 px wide with its centre at
            // -7 and spans -14 to 0.
            if (e.BarFg != null)
            {
                float f = Mathf.Clamp01(e.Hp / e.MaxHp);
                float by = -e.R - 4.5f;
                e.BarBg.transform.localScale = new Vector3(28f / T, 3f / T, 1f);
                e.BarBg.transform.localPosition = Px.ToLocal(0f, by);
                e.BarFg.transform.localScale = new Vector3(28f * f / T, 3f / T, 1f);
                e.BarFg.transform.localPosition = Px.ToLocal(-14f + 14f * f, by);
            }
        }

        /// <summary>
        /// Sets up the frame before the systems run: the hit-sound mask is cleared, and facing
        /// keeps the last input direction held.
        /// </summary>
        public void Tick(float dt, Vector2 input, bool dashPressed) {
            // Tick paces the simulation, not the camera: legs, flails, timers and shots all run on
            // dt, so a slow dt slows the whole room, bosses included.
            hitSoundMask = 0;
            // The 0.01 threshold ignores stick drift. facing takes the unit direction before
            // clipping, so a light touch still turns the Keeper.
            moving = input.sqrMagnitude > 0.01f;
            if (moving) facing = input.normalized;
            // Input longer than 1 is cut to length 1, while a shorter analog push keeps its
            // partial speed.
            if (input.sqrMagnitude > 1f) input.Normalize();
            // Boots at level 3 or more double stamina regen and make the dash strike the enemies
            // it passes through.
            bool shadowStep = Level(Items.Boots) >= 3;
            if (!DashUnlocked) dashPressed = false;

            // Stamina: the dash is stamina's own meter, used with or without a weapon in hand.
            bool dashReady = dashPressed && dash <= 0f && Stamina >= S.StaminaCost - 0.001f;
            // The refusal blip plays only when no refusal window is open, so holding dash on an
            // empty meter sounds once every 0.35 s, not every tick.
            if (dashPressed && dash <= 0f && !dashReady && staminaFail <= 0f) { staminaFail = 0.35f; staminaShow = 1f; Sfx.Play(Sfx.Blip, 0.25f, 0.6f); }
            if (dashReady)
            {
                // The dash starts with at least 0.2 s of invulnerability and sets off the regen
                // delay and the meter display.
                dash = Character.DashTime; inv = Mathf.Max(inv, 0.2f);
                Stamina -= S.StaminaCost;
                staminaDelay = 0.3f; staminaShow = 1f;
                // Has(Skills.Afterimage) leaves an afterimage mine that bursts 0.5 s later in a 45 px radius (see
                // UpdateMines).
                if (Has(Skills.Afterimage)) { SpriteRenderer ai = Px.SprAt(room, "Afterimage", Art.Orb, 940, P); ai.color = Px.Hex("#ff8a2a"); mines.Add(new Cloud { P = P, Life = 0.5f, R = 45f, Sr = ai }); }
                // dashHit empties here, so the Shadow Step dash hit below can strike each enemy once
                // per dash.
                dashHit.Clear(); Sfx.Play(Sfx.Dash, 0.5f, Sfx.Vary(0.1f));
                Spark(P, new Color(0.8f, 0.85f, 1f, 0.8f), 6, 60f, 0.3f);
            }
            // Dividing by these factors speeds regen: Shadow Step doubles it, Has(Skills.LightStep) raises it by a
            // third, and a DashMult above 1 slows it.
            float regen = S.StaminaRegen / ((shadowStep ? 0.5f : 1f) * (Has(Skills.LightStep) ? 0.75f : 1f) * S.DashMult);
            // Example: StaminaRegen 0.5 with Shadow Step and Light Step and DashMult 1 gives 0.5 /
            // (0.5 × 0.75 × 1) ≈ 1.33 per second, so an empty meter refills in 0.75 s once the 0.3
            // s delay is over.
            if (staminaDelay > 0f) staminaDelay -= dt; else Stamina = Mathf.Min(1f, Stamina + regen * dt);
            staminaFail -= dt; staminaShow = Stamina < 1f || staminaFail > 0f ? 1f : staminaShow - dt * 2.5f;
            inv -= dt; hurtFlash -= dt; attackPulse -= dt; wailCooldown -= dt;
            hasteTime -= dt; rageTime -= dt; wispComboTime -= dt;
            if (wispComboTime <= 0f) wispCombo = 0;
            // Haste multiplies move speed by 1 + hasteAmt, so 1.4 times at amount 0.4.
            float spd = S.Speed * (hasteTime > 0f ? 1f + hasteAmt : 1f);
            if (dash > 0f) {
                // phasing is set only around this Move. Walking into '=' tiles stays blocked, and
                // only the dash carries the Keeper through the veil row.
                dash -= dt; phasing = true;   // a dash slips through the barrier
                Move(ref P, facing.x * 620f * dt, facing.y * 620f * dt, 9f);
                phasing = false;
                // A dash that ends with the Keeper's 9 px body overlapping the barrier row pushes
                // them out of it. Facing toward smaller y puts them 10 px past BarrierTop,
                // otherwise 10 px past BarrierBottom, so they land on the side they were heading
                // for.
                if (dash <= 0f && BarrierTop >= 0f && P.y + 9f > BarrierTop && P.y - 9f < BarrierBottom) P.y = (facing.y <= 0f ? BarrierTop - 10f : BarrierBottom + 10f);
                // Characters with DashSlam slam on the tick the dash runs out, at the end position
                // after any barrier push.
                if (dash <= 0f && Character.DashSlam) AnvilSlam();
                // This happens only with the Boots at level 3 or more; dashHit limits each enemy to
                // one hit per dash.
                if (shadowStep) foreach (Enemy ed in Enemies) if (!dashHit.Contains(ed) && Vector2.Distance(ed.P, P) < ed.R + 14f) { dashHit.Add(ed); Damage(ed, 1f, 10f, 0f, 1.5f); }
            } else Move(ref P, input.x * spd * (InWater(P) ? 0.6f : 1f) * dt, input.y * spd * (InWater(P) ? 0.6f : 1f) * dt, 9f);
            // Away from the dash, the Keeper moves at 0.6 of normal speed on '~' tiles. Ripple
            // sparks appear on about 15% of moving ticks there.
            if (moving && InWater(P) && UnityEngine.Random.value < 0.15f) Spark(P + new Vector2(0f, 10f), Px.Hex("#6fa8c8"), 1, 40f, 0.3f);
            if (moving) walk += dt;
            if (hasteTime > 0f && moving && UnityEngine.Random.value < 0.3f) Spark(P + new Vector2(0f, 8f), new Color(0.5f, 0.7f, 1f, 0.7f), 1, 20f, 0.3f);

            // Weapons attack on their own while the lantern keeps your hands.
            foreach (Held h in Carried) if (h.Def.Kind == ItemKind.Weapon) Attack(h, dt);
            // Only Weapon items attack, in the loop above. Other carried items act only through
            // RecomputeStats. Spells then cast on their own cooldowns.
            CastSpells(dt);
            // UpdateEnemies creates spit shots, volleys and tides before UpdateShots and
            // UpdateTides run, so new projectiles move on the same tick they appear.
            UpdateEnemies(dt); UpdateShots(dt); UpdateClouds(dt);
            UpdateMines(dt); UpdateTides(dt);
            UpdateForge(dt);
            // RemoveDead runs after every damage source of the tick, so kills from weapons,
            // clouds, mines and burns are all counted. Wisps they drop can be picked up at once,
            // and the door check below sees the last kill on the same tick.
            RemoveDead(); UpdateWisps(dt);

            // The lantern burns down; once it is empty, it costs health instead.
            if (!EnemiesDormant) S.Fuel -= 1.4f * S.Burn * ForgeBurnMult * dt;
            // Above, fuel burns at 1.4 × S.Burn per second, times 2.5 in smoke, and not at all
            // while enemies are dormant. With S.Burn 1 in smoke that is 3.5 per second. Flask 4 or
            // more then floors fuel at 25, so the health drain below cannot start.
            if (Level(Items.Flask) >= 4) S.Fuel = Mathf.Max(S.Fuel, 25f);   // never quite out
            // With the lantern empty, health drains 1 per second.
            if (S.Fuel <= 0f) { S.Fuel = 0f; S.Hp -= dt; }

            // The door opens once the room is cleared.
            if (!Room.Arena && !Room.Boss && !DoorOpen && Enemies.Count == 0 && (!Room.GatherAll || wisps.Count <= 0)) OpenDoor();

            // Standing on the chest opens it once the room is done or the chest was dropped.
            if (chest != null && !chestOpened && (DoorOpen || chestFree) && Vector2.Distance(P, ChestPos) < 22f) OpenChest();

            // Stepping through the open door.
            if (DoorOpen && P.y < 24f && Mathf.Abs(P.x - 320f) < 30f) ReachedExit = true;

            // Outside the arena, Damage, burns, poison and ember bursts hold the king at 1 hp or
            // more, so BossLow is how his fight ends there. The door check above also skips boss
            // and arena rooms.
            if (!Room.Arena && Boss != null && Boss.Kind == 'k' && Boss.Hp <= BossFleeHp) BossLow = true;

            // Second Wind: a killing blow still lands and the Keeper stands again.
            if (S.Hp <= 0f && Level(Items.Heart) >= 4 && !secondWindUsed) { secondWindUsed = true; S.Hp = 3f; inv = 1.5f; Ring(P, 50f, 0.5f, Px.Hex("#e5484d")); Spark(P, Px.Hex("#ffb347"), 16, 180f, 0.5f); Sfx.Play(Sfx.Shrine, 0.7f, 1.4f); Notice = "Second Wind!"; }
            // Undying Flame: once per attempt, a blow that would have ended the run leaves the
            // Keeper standing at half health with at least 50 fuel.
            if (S.Hp <= 0f && Has(Skills.UndyingFlame) && !undyingUsed) { undyingUsed = true; S.Hp = S.MaxHp * 0.5f; S.Fuel = Mathf.Max(S.Fuel, 50f); inv = 2f; Ring(P, 70f, 0.6f, Px.Hex("#ffe27a")); Spark(P, Px.Hex("#ffe27a"), 24, 200f, 0.6f); Sfx.Play(Sfx.Chime, 0.8f, 0.8f); Notice = "Undying Flame!"; }
            // Second Wind is checked before Undying Flame and sets Hp to 3. When both are ready,
            // the once-per-room Second Wind is used first and the once-per-attempt Undying Flame
            // is kept.
            if (S.Hp <= 0f) IsDead = true;
        }

        /// <summary>
        /// Measures to an enemy's edge, distance minus radius, and starts the bound at reach, so
        /// only enemies whose edge is closer than reach qualify. Returns null when none do, and on
        /// a tie keeps the earlier enemy in the list.
        /// </summary>
        Enemy Nearest(float reach) {
            Enemy best = null; float d = reach;
            foreach (Enemy e in Enemies) {
                // A shielded bellows cannot be struck at all, so it is no target.
                if (!Targetable(e)) continue;
                // A negative x is possible when the Keeper stands inside a large enemy's radius.
                // It still wins the comparison.
                float x = Vector2.Distance(e.P, P) - e.R;
                if (x < d) { d = x; best = e; }
            }
            return best;
        }
        public Enemy DebugNearest(float reach) { return Nearest(reach); }
        /// <summary>
        /// Counts down h.Cd, then fires the weapon whose id matches, once its cooldown is up and a
        /// target is found. The Flail hits every tick, and only its sound waits on the cooldown.
        /// </summary>
        void Attack(Held h, float dt) {
            h.Cd -= dt;
            int wl = h.Level, wid = h.Id;
            // The Knife is handled before the switch and returns once it strikes. With no target
            // in range it falls through to a switch that has no case for it.
            if (wid == Items.Knife && h.Cd <= 0f) {
                // Reach is 30 px at S.Range 52, times 1.35 from level 4, plus half of any Range
                // above 52. Example: Range 62 at level 4 gives 40.5 + 5 = 45.5 px, measured to the
                // enemy's edge.
                float r = 30f * (wl >= 4 ? 1.35f : 1f) + (S.Range - 52f) * 0.5f;
                List<Enemy> near = new List<Enemy>();
                foreach (Enemy e in Enemies) if (Targetable(e) && Vector2.Distance(e.P, P) - e.R < r) near.Add(e);
                if (near.Count != 0) {
                    // Sorted by centre distance, while the filter above used edge distance, so a
                    // large enemy can sort behind a smaller one whose edge is farther away.
                    near.Sort((x, y) => Vector2.Distance(x.P, P).CompareTo(Vector2.Distance(y.P, P)));
                    // The knife recovers in 0.7 of SwingCd, times 0.75 from level 3, times
                    // CooldownMult. h.Count counts stabs for the level-5 burst.
                    h.Cd = S.SwingCd * 0.7f * (wl >= 3 ? 0.75f : 1f) * CooldownMult; attackPulse = 0.1f; h.Count++;
                    // The loop hits near[1] up to near[others-1], and near[0] is struck just
                    // below. KnifeTargets therefore counts the nearest, so a value of 1 hits only
                    // that one. A value of 0 or less still hits the nearest.
                    int others = Mathf.Min(near.Count, Character.KnifeTargets);
                    for (int i = 1; i < others; i++) Damage(near[i], (wl >= 2 ? 1.4f : 1f) * WeaponDmg(Items.Knife), 6f, 0f, wl >= 5 ? 2f : 0f);
                    Enemy first = near[0];
                    Damage(first, (wl >= 2 ? 1.4f : 1f) * WeaponDmg(Items.Knife), 6f, 0f, wl >= 5 ? 2f : 0f);
                    // At level 5, every stab whose count is a multiple of 5 also strikes the
                    // enemies within 40 px of the target's centre plus their radius.
                    if (wl >= 5 && h.Count % 5 == 0)
                    { // every fifth stab bursts around its target
                        foreach (Enemy e in Enemies) if (e != first && Vector2.Distance(e.P, first.P) < 40f + e.R) Damage(e, WeaponDmg(Items.Knife), 8f, 0f, 2f);
                        Ring(first.P, 40f, 0.3f, Px.Hex("#ff8a2a")); Spark(first.P, Px.Hex("#ffb347"), 8, 120f, 0.3f);
                    }
                    // The thrust itself, drawn toward the target.
                    Vector2 dir = (first.P - P).normalized;
                    // The stab mark is gold at level 5. DrawFx fades it over 0.1 s at 16 px along
                    // the thrust.
                    SpriteRenderer bar = Px.Spr(room, "Stab", Px.White, 905, wl >= 5 ? Px.Hex("#ffb347") : new Color(1f, 1f, 1f, 0.9f));
                    bar.transform.localScale = new Vector3(20f / T, 3f / T, 1f);
                    // dir.y is negated, as in the other places where this class turns room
                    // coordinates into world-space values.
                    bar.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(-dir.y, dir.x) * Mathf.Rad2Deg);
                    fx.Add(new Fx { Type = FxStab, P = P + dir * 16f, Life = 0.1f, Max = 0.1f, Sr = bar });
                    Sfx.Play(Sfx.Swing, 0.25f, 1.8f + UnityEngine.Random.Range(-0.1f, 0.1f));
                    return;
                }
            }
            // Knife strikes return above. A knife with no one in reach reaches this switch and
            // matches no case.
            switch (wid) {
                case Items.Rope: {  // the lash
                    if (h.Cd > 0f) break;
                    // Reach is 54 px plus any Range above 52, times 1.2 from level 2, so 64.8 px
                    // at Range 52. The half angle is 40 degrees, or 60 from level 3.
                    float br = (54f + (S.Range - 52f)) * (wl >= 2 ? 1.2f : 1f);
                    float bh = (wl >= 3 ? 60f : 40f) * Mathf.Deg2Rad;
                    Enemy target = Nearest(br); if (target == null) break;
                    h.Cd = S.SwingCd * CooldownMult; h.Count++; attackPulse = 0.12f;
                    float ba = Mathf.Atan2(target.P.y - P.y, target.P.x - P.x);
                    // The sweep direction flips with every lash, and the level-4 back lash sweeps
                    // the other way.
                    float bs = (h.Count % 2 == 0 ? 1f : -1f);
                    Lash(ba, br, bh, bs, wl);
                    if (wl >= 4) Lash(ba + Mathf.PI, br, bh, -bs, wl);   // the cross: front and behind at once
                    Sfx.Play(Sfx.Whip, 0.45f, Sfx.Vary(0.1f)); break;
                }
                case Items.Sling: {   // sling of embers
                    if (h.Cd > 0f) break;
                    // Reach is 170 px at S.Range 52 and 238 px from level 2, ×1.3 more with
                    // Has(Skills.HunterEye).
                    float er = (170f + (S.Range - 52f) * 2f) * (wl >= 2 ? 1.4f : 1f) * (Has(Skills.HunterEye) ? 1.3f : 1f);
                    Enemy target = Nearest(er); if (target == null) break;
                    h.Cd = S.SwingCd * (wl >= 3 ? 1.2f : 1.5f) * CooldownMult; attackPulse = 0.12f;
                    float ea = Mathf.Atan2(target.P.y - P.y, target.P.x - P.x);
                    // Pellets fan out evenly around the aim. With five pellets at 12 degrees the
                    // offsets are -24, -12, 0, 12 and 24 degrees, and two pellets sit 3.5 degrees
                    // to either side.
                    int pellets = wl >= 5 ? 5 : (wl >= 3 ? 2 : 1);
                    float spread = (wl >= 5 ? 12f : 7f);
                    // Pierce is the number of extra enemies after the first. UpdateShots
                    // decrements it after each hit, so 0 stops at the first enemy and 2 passes
                    // through to a third.
                    int pierce = wl >= 5 ? 3 : (wl >= 4 ? 2 : 0);
                    for (int i = 0; i < pellets; i++)
                    {
                        float a = ea + (i - (pellets - 1) / 2f) * spread * Mathf.Deg2Rad;
                        Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        SpriteRenderer ember = Px.SprAt(room, "Ember", Art.Orb, 955, P);
                        ember.color = Px.Hex(wl >= 5 ? "#ff8a2a" : "#ffb347");
                        // Life is reach divided by 300 px/s plus 0.1, so pellets die just past the
                        // targeting reach: 0.67 s at 170 px.
                        shots.Add(new Shot { P = P + dir * 8f, V = dir * 300f, Life = er / 300f + 0.1f, Friendly = true, Pierce = pierce, Dmg = (wl >= 2 ? 0.8f : 0.7f) * WeaponDmg(Items.Sling), Hit = new HashSet<Enemy>(), Sr = ember });
                    }
                    Sfx.Play(Sfx.Sling, 0.35f, Sfx.Vary(0.1f)); break;
                }
                case Items.Hammer: {   // bell hammer
                    if (h.Cd > 0f) break;
                    // At Range 52 and level 2, nr is 100. The swing starts only when some enemy's
                    // edge is within 92 px, then strikes every enemy whose centre is within 100
                    // plus its radius.
                    float nr = S.Range + 28f + (wl >= 2 ? 20f : 0f); if (Nearest(nr - 8f) == null) break;
                    h.Cd = S.SwingCd * 2f * (wl >= 3 ? 0.75f : 1f) * CooldownMult; h.Count++;
                    // Count goes up before this check, so the big slam at level 4 lands on the
                    // 3rd, 6th and later swings, with double radius, more knockback and a longer
                    // stun.
                    bool big = wl >= 4 && h.Count % 3 == 0;
                    if (big) nr *= 2f;
                    attackPulse = 0.2f;
                    // Unlike the aimed weapons, this loop skips Targetable. A shielded bellows is
                    // turned away inside Damage by Immune.
                    foreach (Enemy e in Enemies) if (Vector2.Distance(e.P, P) < nr + e.R) Damage(e, 2.5f * WeaponDmg(Items.Hammer), big ? 34f : 26f, big ? 1.2f : 0.6f, 0f);
                    Ring(P, nr, big ? 0.45f : 0.3f, new Color(1, 0.9f, 0.6f));
                    Ring(P, nr * 0.6f, 0.22f, Color.white);
                    Spark(P, Px.Hex("#9a93ab"), big ? 20 : 12, 220f, 0.35f);
                    Shake = Mathf.Min(0.6f, Shake + (big ? 0.4f : 0.22f));
                    Sfx.Play(Sfx.Bong, big ? 0.8f : 0.6f, big ? 0.8f : Sfx.Vary(0.05f)); break;
                }
                case Items.Flail: {   // flail: orbiting ball(s)
                    // The balls orbit at Range + 8 px, 16 px more from level 3, which is the
                    // radius Draw also uses.
                    float fr = S.Range + 8f + (wl >= 3 ? 16 : 0);
                    // Spin rate scales with 0.55 / SwingCd and inversely with CooldownMult, so
                    // haste and attack speed spin the flail faster. At SwingCd 0.55 with no
                    // bonuses that is 5.5 rad/s, about 0.88 turns a second.
                    flailAngle += dt * 5.5f * (wl >= 3 ? 1.3f : 1f) * (0.55f / S.SwingCd) / CooldownMult;
                    // Hits use the number of built balls, with at least one, so a flail whose
                    // sprites were not built still strikes with one ball.
                    int flails = Mathf.Max(1, flailBalls.Count);
                    for (int fi = 0; fi < flails; fi++)
                    {
                        float a = flailAngle + fi * Mathf.PI * 2f / flails;
                        Vector2 ball = P + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * fr;
                        // HitCd is per enemy and shared by all balls, so an enemy takes at most
                        // one flail hit per 0.35 s however many balls pass it.
                        foreach (Enemy e in Enemies) if (e.HitCd <= 0f && Vector2.Distance(ball, e.P) <= e.R + 8f) { e.HitCd = 0.35f; Damage(e, 0.8f * WeaponDmg(Items.Flail), 10f, 0f, wl >= 4 ? 2f : 0f); }
                    }
                    if (h.Cd <= 0f) { h.Cd = 0.45f; Sfx.Play(Sfx.Swing, 0.12f, 1.5f); }   // sound only, paced coarsely
                    break;
                }
            }
        }
        /// <summary>
        /// Damages every enemy within reach plus its radius whose bearing lies within half + 0.2
        /// rad of angle a, or whose centre is within its radius + 12 px at any angle. It then adds
        /// a 12-part rope effect that DrawFx sweeps across the arc.
        /// </summary>
        void Lash(float a, float reach, float half, float sign, int lv)
        {
            foreach (Enemy e in Enemies)
            {
                // Distances run to the enemy's centre, with its radius added to the reach.
                Vector2 to = e.P - P; if (to.magnitude > reach + e.R) continue;
                float diff = Mathf.DeltaAngle(a * Mathf.Rad2Deg, Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                // Close enemies are struck regardless of angle.
                if (Mathf.Abs(diff) > half + 0.2f && to.magnitude > e.R + 12f) continue;
                Damage(e, WeaponDmg(Items.Rope), 14f, 0f, lv >= 5 ? 2.5f : 0f);
            }
            // Knots and a free tip travelling down the length: reads as rope at the pixel size
            // without a single stretched sprite.
            SpriteRenderer[] parts = new SpriteRenderer[12];
            for (int i = 0; i < parts.Length; i++)
            {
                bool tip = i == parts.Length - 1;
                parts[i] = Px.Spr(room, "Rope", tip ? Art.Orb : Px.White, 905,
                    tip ? Px.Hex(lv >= 5 ? "#ff8a2a" : "#ffcf5a") : Px.Hex(i % 2 == 0 ? "#c8a26a" : "#8a6a3a"));
                // Eleven small knot sprites, then a larger orb at the tip, which Draw also uses as
                // a light source.
                parts[i].transform.localScale = Vector3.one * (tip ? 0.7f : 0.125f);
            }
            fx.Add(new Fx { Type = FxRope, P = P, Life = 0.17f, Max = 0.17f, Radius = reach, Angle = a, Half = half, Sign = sign, Parts = parts });
        }
        /// <summary>
        /// Each spell counts down, and at zero it checks its condition. If that fails, Cd stays at
        /// or below zero and the check runs again every tick, so Heal waits ready until health
        /// drops.
        /// </summary>
        void CastSpells(float dt) {
            foreach (Held h in Spells) {
                // Spells whose condition fails keep their cooldown at or below zero and do not
                // cast.
                h.Cd -= dt; if (h.Cd > 0f) continue;
                int lv = h.Level; bool cast = false;
                switch (h.Id) {
                    // Casts below 40% MaxHp and heals 35, 45 or 55% of MaxHp by level, times 1 +
                    // 0.1 per upgrade, times SpellPow, capped at MaxHp. Example: MaxHp 10, level
                    // 2, one upgrade, SpellPow 1 gives 4.95.
                    case Items.Heal: if (S.Hp < 0.4f * S.MaxHp) { S.Hp = Mathf.Min(S.MaxHp, S.Hp + S.MaxHp * (lv >= 3 ? 0.55f : lv >= 2 ? 0.45f : 0.35f) * (1f + 0.1f * spellUps[0]) * SpellPow); h.Cd = (lv >= 2 ? 24f : 30f); Ring(P, 46f, 0.5f, Px.Hex("#7dffb0")); Spark(P, Px.Hex("#7dffb0"), 14, 90f, 0.6f); cast = true; } break;
                    // Needs an enemy edge within 220 px to start. Clouds are then placed on enemy
                    // centres up to 260 px away.
                    case Items.Poison: if (Nearest(220f) == null) break;
                        int cloudCount = lv >= 3 ? 2 : 1;
                        HashSet<Enemy> used = new HashSet<Enemy>();
                        for (int pi = 0; pi < cloudCount; pi++)
                        {
                            Enemy best = null; int score = -1;
                            // Scores each candidate by how many enemies have their centre within
                            // 60 px of it, itself included. The strict > keeps the first of a tie,
                            // and used stops the second cloud from picking the same enemy.
                            foreach (Enemy e in Enemies) if (!used.Contains(e) && Vector2.Distance(e.P, P) <= 260f) { int cnt = 0; foreach (Enemy o in Enemies) if (Vector2.Distance(o.P, e.P) < 60f) cnt++; if (cnt > score) { score = cnt; best = e; } }
                            if (best == null) break;
                            used.Add(best);
                            // Radius is 55 px, or 70 from level 2. Duration is 3 s, or 4 from
                            // level 2, plus 1.5 with Lingering Magic.
                            float cr = lv >= 2 ? 70f : 55f;
                            SpriteRenderer g = Px.SprAt(room, "Poison", Px.Disc, 60, best.P);
                            g.color = new Color(0.4f, 1f, 0.5f, 0.3f);
                            g.transform.localScale = Vector3.one * cr * 2f / T;
                            clouds.Add(new Cloud { P = best.P, Life = (lv >= 2 ? 4f : 3f) + (Has(Skills.LingeringMagic) ? 1.5f : 0), R = cr, Sr = g });
                        }
                        h.Cd = 8f; cast = true; break;
                    // Casts when four or more enemies are within 160 px or a boss is alive. It
                    // lasts 5 s, or 7 from level 2, plus a second per upgrade and 1.5 with
                    // Lingering Magic, at +40% or +60% from level 3.
                    case Items.Haste: { int enemiesNear = 0; foreach (Enemy e in Enemies) if (Vector2.Distance(e.P, P) < 160f) enemiesNear++; if (enemiesNear >= 4 || Boss != null) { hasteTime = (lv >= 2 ? 7f : 5f) + spellUps[2] + (Has(Skills.LingeringMagic) ? 1.5f : 0); hasteAmt = lv >= 3 ? 0.6f : 0.4f; h.Cd = 20f; Ring(P, 40f, 0.4f, Px.Hex("#6fa8ff")); cast = true; } break; }
                    // Casts below half health or while a boss is alive. The multiplier is 1.6, 1.8
                    // or 2.0 by level plus 0.1 per upgrade. DamageMult applies it for 6 s, and
                    // from level 3 Damage also scales knockback by 1.6.
                    case Items.Rage: if (S.Hp < S.MaxHp * 0.5f || Boss != null) { rageTime = 6f + (Has(Skills.LingeringMagic) ? 1.5f : 0); rageMult = (lv >= 3 ? 2f : lv >= 2 ? 1.8f : 1.6f) + 0.1f * spellUps[3]; h.Cd = lv >= 2 ? 22f : 25f; Ring(P, 50f, 0.45f, Px.Hex("#e5484d")); Spark(P, Px.Hex("#ff6a3d"), 12, 140f, 0.4f); cast = true; } break;
                }
                // The base cooldown is set first, then scaled by SpellCd and Has(Skills.SwiftCasting)'s 20% cut.
                // Has(Skills.SpellWard) grants 1 s of invulnerability on every cast.
                if (cast) { SpellCast = h.Id; h.Cd *= S.SpellCd * (Has(Skills.SwiftCasting) ? 0.8f : 1f); if (Has(Skills.SpellWard)) inv = Mathf.Max(inv, 1f); Sfx.Play(h.Id == Items.Heal ? Sfx.Shrine : h.Id == Items.Poison ? Sfx.Gurgle : h.Id == Items.Haste ? Sfx.Dash : Sfx.Roar, 0.55f, h.Id == Items.Rage ? 1.6f : h.Id == Items.Heal ? 1.3f : 1f); }
            }
        }
        // Land mines pulse while armed, then pop in place the way a cloud discharges.
        void UpdateMines(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next mine.
            for (int i = mines.Count - 1; i >= 0; i--)
            {
                Cloud m = mines[i]; m.Life -= dt;
                // The pulse runs on remaining Life, so it does not depend on the Draw clock.
                m.Sr.transform.localScale = Vector3.one * (0.6f + 0.3f * Mathf.Sin(m.Life * 40f));
                if (m.Life <= 0f)
                {
                    // The burst deals 2 through Damage, so DamageMult, crits and the bellows
                    // shield all apply, and it sets a 1.5 s burn.
                    foreach (Enemy e in Enemies) if (Vector2.Distance(e.P, m.P) < m.R + e.R) Damage(e, 2f, 12f, 0f, 1.5f);
                    Ring(m.P, m.R, 0.3f, Px.Hex("#ff8a2a")); Spark(m.P, Px.Hex("#ffb347"), 10, 160f, 0.35f);
                    Sfx.Play(Sfx.Kill, 0.3f, 0.7f);
                    UnityEngine.Object.Destroy(m.Sr.gameObject); mines.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Every 0.5 s each cloud strikes the enemies overlapping it. A cloud is removed once its
        /// Life runs out.
        /// </summary>
        void UpdateClouds(float dt) {
            for (int i = clouds.Count - 1; i >= 0; i--) {
                Cloud c = clouds[i]; c.Life -= dt; c.Tick -= dt;
                // Tick is not set when CastSpells creates a cloud, so the first pulse comes once
                // Tick reaches zero.
                if (c.Tick <= 0f) { c.Tick = 0.5f;
                    // Poison goes straight to Hp instead of through Damage: no crit, knockback or
                    // burn, and a shorter 0.08 flash. The shield check and the king's 1 hp floor
                    // outside the arena still apply. It deals 0.5 × DamageMult, plus 25% per
                    // poison upgrade.
                    foreach (Enemy e in Enemies) if (Vector2.Distance(e.P, c.P) < c.R + e.R && !Immune(e)) { e.Hp -= 0.5f * DamageMult * (1f + 0.25f * spellUps[1]); e.Flash = 0.08f; if (e.Kind == 'k' && !Room.Arena) e.Hp = Mathf.Max(e.Hp, 1f); }
                    Spark(c.P + UnityEngine.Random.insideUnitCircle * c.R * 0.7f, Px.Hex("#7dffb0"), 2, 30f, 0.5f);
                }
                if (c.Life <= 0f) { UnityEngine.Object.Destroy(c.Sr.gameObject); clouds.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Animation and decays run on Time.unscaledDeltaTime, so shake and pulses keep fading even
        /// when the time scale is slowed. The dt argument drives effects, corpses and the easing of
        /// the fuel light.
        /// </summary>
        public void Draw(float dt) {
            if (room == null) return;
            // time keeps running across frames and loads. DrawEnemy, DrawForge and the light
            // flicker all read it.
            time += Time.unscaledDeltaTime;
            Shake = Mathf.Max(0f, Shake - Time.unscaledDeltaTime * 2.2f);
            HurtPulse = Mathf.Max(0f, HurtPulse - Time.unscaledDeltaTime * 2f);
            FuelHit = Mathf.Max(0f, FuelHit - Time.unscaledDeltaTime * 2.5f);
            DrawFx(dt); DrawCorpses(dt);

            // The legs bob up to 2 px, six full cycles for each second spent moving.
            float legs = moving ? Mathf.Abs(Mathf.Sin(walk * 12f)) * 2f : 0f;
            player.transform.localPosition = Px.ToWorld(P);
            playerSr.transform.localPosition = Px.ToLocal(0f, -legs);
            // Nearly vertical facing keeps the last flip, so walking straight up or down does not
            // flicker the sprite.
            if (Mathf.Abs(facing.x) > 0.1f) playerSr.flipX = facing.x < 0f;
            playerSr.sortingOrder = 100 + (int)P.y;

            // hit and atk fall from 1 to 0 over the 0.3 s hurt flash and the 0.15 s attack pulse.
            float hit = Mathf.Clamp01(hurtFlash / 0.3f), atk = Mathf.Clamp01(attackPulse / 0.15f);
            playerSr.transform.localScale = new Vector3(1f + 0.25f * hit + 0.1f * atk, 1f - 0.2f * hit + 0.05f * atk, 1f);
            Color pc = Color.Lerp(Color.white, new Color(1f, 0.3f, 0.3f), hit);
            // The rage tint pulses only when no hurt flash is showing.
            if (rageTime > 0f && hit <= 0f) pc = Color.Lerp(Color.white, new Color(1f, 0.6f, 0.5f), 0.5f + 0.5f * Mathf.Sin(time * 12f));
            // During invulnerability the sprite blinks to 0.4 alpha, switching every 60 ms, but
            // not while the hurt flash is on.
            pc.a = inv > 0f && hit <= 0f && Mathf.FloorToInt(time * 1000f / 60f) % 2 == 1 ? 0.4f : 1f;
            playerSr.color = pc;
            DrawStamina();

            DrawLesson();
            DrawForge();

            if (flailBalls.Count > 0) {
                int fl = Level(Items.Flail);
                float fr = S.Range + 8f + (fl >= 3 ? 16 : 0);
                for (int i = 0; i < flailBalls.Count; i++) {
                    float a = flailAngle + i * Mathf.PI * 2f / flailBalls.Count;
                    Vector2 b = P + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * fr;
                    flailBalls[i].transform.localPosition = Px.ToWorld(b);
                    for (int j = 0; j < 3; j++) flailChain[i * 3 + j].transform.localPosition = Px.ToWorld(Vector2.Lerp(P, b, (j + 1f) / 4f));
                }
            }

            // Enemies are drawn before the light, and their eyes are set after Render, from
            // darkness read off the light just built.
            foreach (Enemy e in Enemies) DrawEnemy(e);
            foreach (Wisp w in wisps) w.Sr.transform.localPosition = Px.ToWorld(w.P + new Vector2(0f, Mathf.Sin(w.T * 5f) * 3f));
            foreach (Shot s in shots) {
                s.Sr.transform.localPosition = Px.ToWorld(s.P);
                if (s.Friendly) s.Sr.transform.localScale = Vector3.one * (0.7f + 0.15f * Mathf.Sin(time * 40f));
            }
            foreach (Cloud c in clouds) {
                c.Sr.transform.localScale = Vector3.one * c.R * 2f * (1f + 0.05f * Mathf.Sin(time * 6f)) / T;
                c.Sr.color = new Color(0.4f, 1f, 0.5f, 0.3f * Mathf.Clamp01(c.Life * 2f));
            }
            if (chest != null && !chestOpened) { float cg = DoorOpen ? 0.85f + 0.15f * Mathf.Sin(time * 5f) : 0.7f; chest.color = new Color(cg + 0.15f, cg + 0.1f, cg, 1f); }

            if (flames != null) DrawCampfire();

            // The light.
            light.Clear();
            // Eases toward real fuel by 1 - e^(-6·dt) of the gap per frame, about 9.5% at 60 fps.
            // A dt of zero, or the -1 set by Load, snaps straight to the value.
            shownFuel = shownFuel < 0f || dt <= 0f ? S.Fuel : shownFuel + (S.Fuel - shownFuel) * (1f - Mathf.Exp(-dt * 6f));
            // The campfire scene uses a fixed strength. Otherwise strength follows the eased fuel
            // fraction, which also drives the radius below.
            light.Strength = flames != null ? 0.8f : Lighting.FuelStrength(ShownFuelFraction);
            // WorldColor's pool setting is on in play rooms and off in the campfire scene.
            WorldColor.SetPool(flames == null);
            if (player.activeSelf) {
                // HurtPulse is rounded up to quarters. Example: 0.6 becomes 0.75, so the radius
                // drops to 0.745 of normal and intensity to 0.55, then returns in steps as
                // HurtPulse decays.
                float steps = Mathf.Ceil(HurtPulse * 4f) / 4f;   // stepped, not a lazy fade
                float pr = (LightRadiusAt(shownFuel) + Lighting.Flicker(time, 0f, 3f, 7f)) * (1f - 0.34f * steps);
                light.Add(P.x, P.y, pr, 1f - 0.6f * steps);
                // The trail is left out in the campfire scene.
                if (flames == null) light.AddTrail(P.x, P.y, pr * 0.85f);   // where you just were
            }
            // A telegraphing enemy lights itself so its windup shows even in the dark.
            foreach (Enemy e in Enemies) if (e.Telegraphing && e.Hp > 0f) light.Add(e.P.x, e.P.y, e.R + 16f, 0.3f);  // windups
            foreach (Cloud s in slams) light.Add(s.P.x, s.P.y, s.R + 8f, 0.3f);
            if (flames != null) light.Add(campfire.x, campfire.y - 4f, 140f + Lighting.Flicker(time, 1f, 6f, 6f), 1f);
            foreach (Vector2 t in torches) light.Add(t.x, t.y, 85f + Lighting.Flicker(time, t.x * 0.01f + t.y * 0.003f, 2f, 5f), 0f);
            foreach (Vector2 sh in shrines) light.Add(sh.x, sh.y - 6f, 70f, 0f);
            if (prisoner != null) light.Add(PrisonerPos.x, PrisonerPos.y, seals.Count > 0 ? 58f : 80f);
            foreach (Wisp w in wisps) light.Add(w.P.x, w.P.y, 38f);
            foreach (Shot s in shots) light.Add(s.P.x, s.P.y, s.Friendly ? 30f : 22f, s.Friendly ? 0.5f : 0f);
            foreach (Cloud c in clouds) light.Add(c.P.x, c.P.y, c.R * 0.8f);
            foreach (Cloud m in mines) light.Add(m.P.x, m.P.y, 26f, 0.5f);
            foreach (Fx f in fx) if (f.Type == FxRope) {
                Vector3 tip = f.Parts[f.Parts.Length - 1].transform.localPosition * T;   // the brand end, where it bites
                light.Add(tip.x, -tip.y, 34f, 0.6f);
            }
            if (chest != null) light.Add(ChestPos.x, ChestPos.y, chestOpened ? 50f : (DoorOpen ? 44f : 26f));
            foreach (SpriteRenderer d in flailBalls) { Vector3 dp = d.transform.localPosition * T; light.Add(dp.x, -dp.y, 30f, 0.5f); }
            if (DoorOpen) light.Add(320f, 10f, 70f);
            if (Boss != null) light.Add(Boss.P.x, Boss.P.y, 30f);
            LightForge();
            light.Render();

            // Eyes show through the dark.
            foreach (Enemy en in Enemies) {
                // Darkness is scaled by 1.6 and clamped, so eyes are fully opaque from 0.625
                // darkness upward and fade out toward lit areas.
                float lp = Mathf.Clamp01(light.DarknessAt(en.P) * 1.6f);
                if (en.Telegraphing) lp = Mathf.Max(lp, 0.6f + 0.4f * Mathf.Sin(time * 30f));   // a windup has to read in any pocket of light
                foreach (SpriteRenderer eye in en.Eyes) { Color c = eye.color; c.a = lp; eye.color = c; }
            }
        }
        /// <summary>
        /// Slam rings are created with Life equal to the warden's windup and run only while enemies
        /// are awake. The ring grows from 60% to full radius as Life runs out, then strikes once.
        /// It measures only to the Keeper's centre, and HurtPlayer ignores it during
        /// invulnerability, so a dash can carry them out or through.
        /// </summary>
        void UpdateSlams(float dt)
        {
            for (int i = slams.Count - 1; i >= 0; i--)
            {
                Cloud s = slams[i]; s.Life -= dt;
                // 0.9 is the warden's longer windup. With the 0.75 windup after half health, grow
                // starts at about 0.17 rather than 0.
                float grow = Mathf.Clamp01(1f - s.Life / 0.9f);   // growing ring = the window closing
                s.Sr.transform.localPosition = Px.ToWorld(s.P);
                s.Sr.transform.localScale = Vector3.one * s.R * 2f * (0.6f + 0.4f * grow) / T;
                s.Sr.color = new Color(1f, 0.55f, 0.2f, 0.45f + 0.5f * grow);
                if (s.Life <= 0f)
                {
                    // The Keeper is hurt only if their centre is inside the radius when the ring
                    // blows, not for standing in it earlier.
                    if (Vector2.Distance(P, s.P) < s.R) HurtPlayer(2f, Boss);
                    Ring(s.P, s.R, 0.35f, Px.Hex("#ff8a2a"));
                    Spark(s.P, Px.Hex("#ffb347"), 16, 170f, 0.45f); Shake = Mathf.Min(0.6f, Shake + 0.2f);
                    Sfx.Play(Sfx.Bong, 0.45f, 0.8f);
                    UnityEngine.Object.Destroy(s.Sr.gameObject); slams.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Destroys the seal sprites and plays the release effects. The prisoner sprite stays, and
        /// with seals gone Draw widens its light from 58 to 80 px.
        /// </summary>
        public void FreePrisoner()
        {
            foreach (SpriteRenderer p in seals) UnityEngine.Object.Destroy(p.gameObject);
            Spark(PrisonerPos, Px.Hex("#7a5ac0"), 20, 140f, 0.6f);
            seals.Clear();
            Ring(PrisonerPos, 40f, 0.5f, Px.Hex("#ffd36a"));
            Sfx.Play(Sfx.Shrine, 0.6f, 1.2f);
        }
        /// <summary>
        /// The meter is hidden entirely while the dash is locked, and otherwise follows
        /// staminaShow.
        /// </summary>
        void DrawStamina()
        {
            float vis = DashUnlocked ? Mathf.Clamp01(staminaShow) : 0f;   // no meter while the dash is locked
            // Same tolerance as the dash check in Tick, so the bar turns to its ready colour at
            // exactly the moment a dash would be allowed.
            bool ready = Stamina >= S.StaminaCost - 0.001f;
            bool tired = staminaFail > 0f;
            // The bar is 22 px wide, kept flush left at -11. The tick marks the cost: at cost 0.35
            // it sits at -11 + 7.7 = -3.3.
            float w = 22f * Stamina;
            staminaFill.transform.localScale = new Vector3(w / T, 3f / T, 1f);
            staminaFill.transform.localPosition = Px.ToLocal(-11f + w / 2f, 19f);
            Color fill = tired ? Px.Hex("#ff5a4a") : (ready ? Px.Hex("#bfe8ff") : Px.Hex("#5f7d99"));
            fill.a = vis; staminaFill.color = fill;
            staminaBg.color = new Color(0.03f, 0.02f, 0.06f, 0.85f * vis);
            staminaTick.transform.localPosition = Px.ToLocal(-11f + 22f * S.StaminaCost, 19f);
            staminaTick.color = new Color(1f, 1f, 1f, 0.55f * vis);
        }
        /// <summary>
        /// Vents warm and flame, smoke puffs drift, jets flicker, and during a bellows fight the
        /// gust marks and chain are placed.
        /// </summary>
        void DrawForge()
        {
            foreach (Vent v in vents)
            {
                // Pale first; it snaps to a fierce orange just before it goes.
                float up = 3f;
                // A vent cycle is idle until T 2.2, warns from 2.2 to 3.0, and fires from 3.0
                // until it wraps at 3.6.
                bool firing = v.T >= up, going = v.T >= up - VentWarn && !firing;
                // w ramps from 0 to 1 across the warning. Halfway, at T 2.6, it is 0.5 and the
                // tint flickers up to half strength.
                float w = going ? (v.T - (up - VentWarn)) / VentWarn : 0f;
                v.Sr.color = Color.Lerp(Color.white, new Color(1.6f, 1.1f, 0.7f), firing ? 1f : w * (0.6f + 0.4f * Mathf.Sin(time * 30f)));
                v.Flame.enabled = firing;
                if (firing)
                {
                    // e runs from 0 to 1 over the burn, raising the flame and shifting it to the
                    // darker colour.
                    float e = (v.T - up) / VentFire;   // the flame grows while it runs
                    v.Flame.transform.localPosition = Px.ToWorld(v.P + new Vector2(0f, -6f - 6f * e));
                    v.Flame.transform.localScale = new Vector3(26f / T, (36f + Mathf.Sin(time * 40f) * 4f) / T, 1f);
                    v.Flame.color = Color.Lerp(Px.Hex("#ffb347"), Px.Hex("#e0602a"), e);
                }
                else if (going && UnityEngine.Random.value < 0.2f) Spark(v.P, Px.Hex("#ff8a2a"), 1, 40f, 0.3f);
            }
            for (int i = 0; i < smokes.Count; i++)
                for (int k = 0; k < smokes[i].Puffs.Length; k++)
                {
                    // Puffs of different phase never line up, so the cloud is not a fixed shape.
                    float ph = time * 0.7f + k * 2.1f + i;
                    // Each puff drifts up to 8 px sideways and 6 px vertically around the smoke
                    // tile's centre.
                    Vector2 pos = smokes[i].P + new Vector2(Mathf.Sin(ph) * 8f, Mathf.Cos(ph * 0.8f) * 6f);
                    smokes[i].Puffs[k].transform.localPosition = Px.ToWorld(pos);
                    smokes[i].Puffs[k].transform.localScale = Vector3.one * (34f + 6f * Mathf.Sin(ph * 1.3f)) / T;
                }
            foreach (Jet j in jets)
            {
                // Jets still warning are faint pulsing dots. Once flowing, their parts change
                // colour and size at random every frame.
                bool flowing = j.Warn <= 0f;
                foreach (SpriteRenderer p in j.Parts)
                {
                    p.color = flowing ? Color.Lerp(Px.Hex("#fff2b0"), Px.Hex("#e0602a"), UnityEngine.Random.value)
                        : new Color(1f, 0.55f, 0.2f, 0.2f + 0.35f * Mathf.Abs(Mathf.Sin(time * 14f)));
                    p.transform.localScale = Vector3.one * (flowing ? 18f + UnityEngine.Random.value * 6f : 10f) / T;
                }
            }
            if (Boss != null && Boss.Kind == 'B')
            {
                // The gust marks fade in with the bellows windup, from 0.2 to 0.7 alpha. 0.95
                // matches the non-enraged windup in UpdateBellows.
                float tell = Boss.Telegraphing ? Mathf.Clamp01(1f - Boss.Cd / 0.95f) : 0f;
                for (int i = 0; i < gustMarks.Count; i++)
                { Color c = gustMarks[i].color; c.a = 0.2f + 0.5f * tell; gustMarks[i].color = c; }
                if (chainAnchor != null && chainLinks.Count > 0)
                    for (int i = 0; i < chainLinks.Count; i++)
                    {
                        // Links are spaced evenly with the ends left out, so 10 links sit at 1/11
                        // up to 10/11 of the way. The sag peaks at mid-chain at 14 px, plus a 2 px
                        // sway.
                        float f = (i + 1f) / (chainLinks.Count + 1f);
                        Vector2 sag = new Vector2(0f, Mathf.Sin(f * Mathf.PI) * 14f + Mathf.Sin(time * 4f + i) * 2f);
                        chainLinks[i].transform.localPosition = Px.ToWorld(Vector2.Lerp(Boss.P, chainAnchor.P, f) + sag);
                    }
            }
        }

        /// <summary>
        /// Hits every enemy within AnvilRadius of the Keeper plus its radius, with heavy knockback
        /// and a 0.5 s stun. AnvilSlams counts uses.
        /// </summary>
        void AnvilSlam()
        {
            Ring(P, AnvilRadius, 0.35f, Px.Hex("#ffb347"));
            Spark(P, Px.Hex("#c98a4a"), 14, 160f, 0.4f);
            Shake = Mathf.Min(0.6f, Shake + 0.18f);
            Sfx.Play(Sfx.Bong, 0.45f, 0.7f);
            // The slam is scaled by the Knife's multiplier whether or not that weapon is carried.
            foreach (Enemy e in Enemies)
                if (Vector2.Distance(e.P, P) < AnvilRadius + e.R) Damage(e, 2f * WeaponDmg(Items.Knife), 30f, 0.5f, 0f);
            AnvilSlams++;
        }

        /// <summary>
        /// Looks in Carried, then Spells, and returns the first level found, or 0 when the item is
        /// not held.
        /// </summary>
        public int Level(int id)
        {
            foreach (Held h in Carried) if (h.Id == id) return h.Level;
            foreach (Held h in Spells) if (h.Id == id) return h.Level;
            return 0;
        }

        /// <summary>
        /// Order matters. Skills and items must be set before RecomputeStats, because it reads
        /// Level and Has. Stats starts fresh so nothing carries over from the last attempt.
        /// </summary>
        public void StartAttempt(int[] upgrades, IEnumerable<int> skillList, int[] spellUpgrades, IList<int> ids, IList<int> levels)
        {
            // A null upgrades or spell array gets a zeroed one of the expected length, so indexing
            // stays in range.
            meta = upgrades ?? new int[Upgrades.Count];
            skills.Clear(); treeNodes.Clear();
            if (skillList != null) treeNodes.AddRange(skillList);
            // Keystones are asked for with the full node list, and only what comes back enters
            // skills.
            foreach (int k in SkillTree.Keystones(treeNodes)) skills.Add(k);
            spellUps = spellUpgrades ?? new int[4];
            undyingUsed = false;
            Carried.Clear(); Spells.Clear();
            for (int i = 0; i < ids.Count; i++)
            {
                // Missing levels default to 1, and any level below 1 is raised to 1. A 0.3 s
                // starting cooldown holds the first attack briefly.
                Held h = new Held { Id = ids[i], Level = i < levels.Count ? Mathf.Max(1, levels[i]) : 1, Cd = 0.3f };
                if (h.Def.Kind == ItemKind.Spell) Spells.Add(h); else Carried.Add(h);
            }
            // Has(Skills.Bonfire) raises the Knife to at least level 2 at the start.
            if (Has(Skills.Bonfire)) foreach (Held h in Carried) if (h.Id == Items.Knife && h.Level < 2) h.Level = 2;
            // A fresh Stats here means RecomputeStats starts from default Hp and Fuel rather than
            // last attempt's values. Both are then topped to the new maxima below.
            S = new Stats();
            RecomputeStats();
            // Character.Sprite is invoked when present, otherwise the default Keeper art is used.
            playerSr.sprite = Character.Sprite != null ? Character.Sprite.Invoke() : Art.Keeper;
            S.Hp = S.MaxHp; S.Fuel = S.MaxFuel;
            hasteTime = rageTime = 0f;
            // Flail sprites need a room and an active Keeper, so this does nothing before the
            // first Load that shows the Keeper.
            BuildFlail();
        }

        /// <summary>
        /// Raises a held item one level, capped at its Max, and returns the new level. An item not
        /// yet held is added at level 0 first, so the first gain gives level 1.
        /// </summary>
        public int Gain(int id)
        {
            ItemDef def = Items.Get(id);
            List<Held> list = def.Kind == ItemKind.Spell ? Spells : Carried;
            Held held = null;
            // If an id appeared twice, the last match would be the one raised.
            foreach (Held h in list) if (h.Id == id) held = h;
            if (held == null) { held = new Held { Id = id, Level = 0, Cd = 0.3f }; list.Add(held); }
            // At Max the level stays the same, but the stat rebuild and flail rebuild below still
            // run.
            held.Level = Mathf.Min(def.Max, held.Level + 1);
            // The Heart adds 3 max health per level up to level 3 (see RecomputeStats). This adds the
            // same 3 to current health.
            if (id == Items.Heart && held.Level <= 3) S.Hp += 3f;
            // RecomputeStats keeps current Hp, so the Heart's health bonus is added on the line
            // above, before the rebuild raises MaxHp.
            RecomputeStats();
            BuildFlail();
            return held.Level;
        }

        /// <summary>
        /// Builds Stats from scratch: character base, meta upgrades, tree nodes, then item bonuses.
        /// Current Hp and Fuel carry over, clamped to the new maxima.
        /// </summary>
        void RecomputeStats()
        {
            // Read before the new Stats exists, so losing a max, for example, clips the current
            // value instead of resetting it.
            float hp = S.Hp, fuel = S.Fuel;
            Stats s = new Stats();
            // Character.Base may be null, and then the defaults stand.
            Character.Base?.Invoke(s);
            Upgrades.Apply(meta, s);
            SkillTree.Apply(treeNodes, s);
            // Item bonuses are capped: Heart and Flask stop at level 3, Boots at 2 and Whetstone
            // at 3. Higher levels only unlock the effects checked elsewhere with Level.
            int lvHp = Mathf.Min(Level(Items.Heart), 3), lvBurn = Mathf.Min(Level(Items.Flask), 3), lvSpeed = Mathf.Min(Level(Items.Boots), 2);
            int lvWisp = Level(Items.Charm), lvDmg = Mathf.Min(Level(Items.Whetstone), 3);
            s.MaxHp += 3 * lvHp;
            // Each Flask level cuts the burn by 15%, so three levels give 0.85³ ≈ 0.614.
            s.Burn *= Mathf.Pow(0.85f, lvBurn);
            s.Speed += 15 * lvSpeed;
            // Charm gives +50 magnet and +3 fuel per wisp for each of its first two levels, and at
            // level 3 each wisp also heals 0.5.
            s.Magnet += 50 * Mathf.Min(lvWisp, 2);
            s.WispFuel += 3 * Mathf.Min(lvWisp, 2);
            if (lvWisp >= 3) s.Heal += 0.5f;
            // DmgMult is assigned here, not multiplied, so after this line it depends only on
            // Whetstone: 1.2, 1.4 or 1.6.
            s.DmgMult = 1f + 0.2f * lvDmg;
            // Deep Reservoir sets MaxFuel to 125 outright. Load-time fuel clamping and the light
            // fraction use this larger maximum.
            if (Has(Skills.DeepReservoir)) s.MaxFuel = 125f;
            s.Hp = Mathf.Min(hp, s.MaxHp);
            s.Fuel = Mathf.Min(fuel, s.MaxFuel);
            S = s;
        }

        /// <summary>
        /// Destroys the room object and drops every per-room list and reference, then hides the
        /// Keeper. The Keeper itself lives under world, not the room, so it survives.
        /// </summary>
        public void Unload()
        {
            if (room != null) UnityEngine.Object.Destroy(room.gameObject);
            room = null;
            // Lists of room sprites are cleared without Destroy calls, after the room object has
            // been destroyed above.
            Enemies.Clear(); wisps.Clear(); shots.Clear(); fx.Clear(); corpses.Clear();
            clouds.Clear(); mines.Clear(); tides.Clear(); torches.Clear(); shrines.Clear();
            ForgeUnload();
            veils.Clear(); seals.Clear(); slams.Clear();
            prisoner = null;
            BarrierTop = BarrierBottom = -1f;
            EnemiesDormant = false;
            warnedSlam = warnedVolley = false;
            Boss = null; chest = null; flames = null;
            flailBalls.Clear(); flailChain.Clear();
            player.SetActive(false);
        }

        /// <summary>
        /// Calls Unload first, so loading over a live room is allowed. With display true only
        /// scenery is built: no wisps, chest or enemies, the Keeper stays hidden, and no flail is
        /// made.
        /// </summary>
        public void Load(RoomDef def, bool display = false)
        {
            Unload();
            Room = def;
            // secondWindUsed resets here, which makes Second Wind once per room, while undyingUsed
            // resets only in StartAttempt.
            DoorOpen = chestOpened = chestFree = secondWindUsed = false;
            ChestItem = def.ChestItem;
            JustCleared = ReachedExit = IsDead = BossLow = ChestJustOpened = BossDefeated = false;
            SpellCast = -1; Notice = null;
            Shake = HitStop = HurtPulse = 0f;
            shownFuel = -1f;
            light.ClearTrail();
            // The room object is the parent of every tile, enemy and effect made until the next
            // Unload.
            room = new GameObject("Room " + def.Id).transform;
            room.SetParent(world, false);
            // The default spawn point, used when the map has no 'P'.
            P = new Vector2(320f, 320f);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // def.Map is read as [row][column] for all H rows and W columns. A shorter map
                    // would throw here.
                    char c = def.Map[y][x];
                    grid[y, x] = c;
                    Vector2 at = new Vector2(x * T + 16f, y * T + 16f);
                    // These tiles block movement and get the higher sort order. '=' is drawn as
                    // floor but blocked by Solid unless the Keeper is phasing.
                    bool solid = c == '#' || c == 'T' || c == 'D';
                    // Floor variants come from the cell coordinates, so a room looks the same on
                    // every load.
                    Sprite look = c == 'T' ? Art.TorchWall : c == '#' ? Art.Wall : c == '~' ? Art.Water : c == 'D' ? Art.DoorClosed : Art.Floor[(x * 5 + y * 3) % 3];
                    SpriteRenderer tile = WorldColor.Apply(Px.SprAt(room, "Tile", look, solid ? 1 : 0, at));
                    if (def.Look == RoomLook.Flooded && c != '~')
                        tile.color = solid ? new Color(0.78f, 0.85f, 0.95f) : new Color(0.72f, 0.84f, 1f);
                    else if (def.Look == RoomLook.Forge)
                        tile.color = solid ? new Color(0.96f, 0.86f, 0.78f) : new Color(0.93f, 0.83f, 0.74f);
                    if (!solid && c != '~' && FloorAccents.On(def)) FloorAccents.Add(room, look, def, x, y, at);
                    // Torches here are only light positions, lit each frame in Draw.
                    if (c == 'D') doors[x == 9 ? 0 : 1] = tile;
                    else if (c == 'T') torches.Add(at);
                    else if (c == '=')
                    {
                        veils.Add(Px.SprAt(room, "Veil", Art.Veil, 2, at));
                        // BarrierTop and BarrierBottom span one row of tiles. If '=' appears on
                        // several rows, the last row read wins.
                        BarrierTop = y * T; BarrierBottom = (y + 1) * T;
                    }
                    else if (c == 'M' || c == 'R')
                    {
                        // PrisonerPos is also the reference point the bellows uses to place its
                        // chain anchor.
                        PrisonerPos = at;
                        prisoner = WorldColor.Apply(Px.SprAt(room, c == 'M' ? "Mira" : "Toren", c == 'M' ? Art.Mira : Art.Toren, 100 + (int)at.y, at));
                        for (int i = 0; i < 3; i++) seals.Add(Px.Spr(room, "Seal", Px.Ring, 101 + (int)at.y, Px.Hex("#7a5ac0")));
                    }
                    else if (c == 'P') P = at;
                    else if (c == 'S') { shrines.Add(at); Px.SprAt(room, "Shrine", Art.Shrine, 100 + (int)at.y, at); }
                    ForgeTile(c, at, x, y);
                    // Tiles above this line appear even in display mode. Below it, wisps, chest
                    // and enemies are placed only in play. Elite rolls are skipped for the boss
                    // kinds and the chain anchor.
                    if (display) continue;
                    if (c == 'w') AddWisp(at);
                    else if (c == 'C') { ChestPos = at; chest = Px.SprAt(room, "Chest", Art.ChestClosed, 100 + (int)at.y, at); }
                    else if (Kinds.ContainsKey(c)) AddEnemy(c, at, true, "kWcBn".IndexOf(c) < 0 && UnityEngine.Random.value < def.EliteChance);
                }
            // Dash, invulnerability and stamina start each room fresh.
            facing = new Vector2(0f, -1f);
            inv = dash = 0f;
            Stamina = 1f;
            staminaDelay = staminaFail = staminaShow = 0f;
            // Weapons wait 0.4 s after entering. Spells wait at least 2 s, but a longer cooldown
            // carried from the last room is kept.
            foreach (Held h in Carried) h.Cd = 0.4f;
            foreach (Held h in Spells) h.Cd = Mathf.Max(h.Cd, 2f);
            player.SetActive(!display);
            if (!display) BuildFlail();
        }

        /// <summary>
        /// Needs a loaded room. Setting flames switches Draw into the campfire mode.
        /// </summary>
        public void ShowCampfire(Vector2 at)
        {
            campfire = at;
            WorldColor.Apply(Px.SprAt(room, "Logs", Art.Campfire, 150, at + new Vector2(0f, 8f)));
            // Three layered flame discs that DrawCampfire sizes and moves each frame.
            flames = new SpriteRenderer[] { Px.Spr(room, "Flame", Px.Disc, 151, Px.Hex("#e0602a")), Px.Spr(room, "Flame", Px.Disc, 152, Px.Hex("#ffb347")), Px.Spr(room, "Flame", Px.Disc, 153, Px.Hex("#fff2b0")) };
            WorldColor.Apply(Px.SprAt(room, "Keeper", Art.Keeper, 149, at + new Vector2(-34f, 2f)));
        }

        /// <summary>
        /// Builds the enemy's sprites and eyes, plus a health bar for brutes and elites. register
        /// is false for spawns made while UpdateEnemies walks Enemies; those callers collect them
        /// in spawned and add them after the loop.
        /// </summary>
        Enemy AddEnemy(char k, Vector2 p, bool register = true, bool elite = false)
        {
            Kind kind = Kinds[k];
            // Cd starts between 1 and 3 s and Phase and Step at random, so enemies loaded together
            // do not attack or animate in step.
            Enemy e = new Enemy { Kind = k, P = p, Hp = kind.Hp, MaxHp = kind.Hp, R = kind.R, Cd = 1f + UnityEngine.Random.value * 2f, Phase = UnityEngine.Random.value * 6f, Step = UnityEngine.Random.value * 0.5f, Elite = elite };
            // Elite stats replace the table's values: 2.5 times the Hp and 1.2 times the radius.
            if (elite) { e.Hp = e.MaxHp = kind.Hp * 2.5f; e.R = kind.R * 1.2f; }
            e.Go = new GameObject("Enemy " + k);
            e.Go.transform.SetParent(room, false);
            e.Shadow = Px.Spr(e.Go.transform, "Shadow", Px.Disc, 50, new Color(0f, 0f, 0f, 0.4f));
            e.Shadow.transform.localScale = new Vector3(e.R * 2f / T, e.R * 2f / 3f / T, 1f);
            e.Shadow.transform.localPosition = Px.ToLocal(0f, e.R * 0.8f);
            Sprite look;
            switch (k)
            {
                case 's': look = Art.Shade; break;
                case 'p': look = Art.Spitter; break;
                case 'l': look = Art.Lamprey; break;
                case 'd': look = Art.Drowned; break;
                case 'b': look = Art.Brute; break;
                case 'c': look = Art.CinderWarden; break;
                case 'W': look = Art.Warden; break;
                case 'n': look = Art.ChainAnchor; break;
                case 'B': look = Art.IronBellows; break;
                default: look = Art.King; break;
            }
            e.Body = WorldColor.Apply(Px.Spr(e.Go.transform, "Body", look, 100, Color.white));
            float eyeSize = 4f;
            Color eye = Px.Hex("#ff3b7a");
            switch (k)
            {
                case 's': e.EyeOffsets = new[] { new Vector2(-4f, -2f), new Vector2(4f, -2f) }; break;
                case 'p': e.EyeOffsets = new[] { new Vector2(0f, -2f) }; eye = Px.Hex("#ffe14d"); eyeSize = 6f; break;
                case 'b': e.EyeOffsets = new[] { new Vector2(-6f, -6f), new Vector2(6f, -6f) }; eye = Px.Hex("#ff6a3d"); break;
                case 'd': e.EyeOffsets = new[] { new Vector2(-3f, -7f), new Vector2(3f, -7f) }; eye = Px.Hex("#8fffe8"); eyeSize = 3f; break;
                case 'l': e.EyeOffsets = new[] { new Vector2(-7f, -3f) }; eye = Px.Hex("#8fffe8"); eyeSize = 3f; break;
                case 'W': e.EyeOffsets = new[] { new Vector2(-8f, -14f), new Vector2(8f, -14f) }; eye = Px.Hex("#8fffe8"); eyeSize = 4f; break;
                case 'c': e.EyeOffsets = new[] { new Vector2(-2f, -14f), new Vector2(2f, -14f) }; eye = Px.Hex("#ff8a2a"); eyeSize = 3f; break;
                case 'B': e.EyeOffsets = new[] { new Vector2(-4f, -2f), new Vector2(6f, -2f) }; eye = Px.Hex("#ff8a2a"); eyeSize = 4f; break;
                case 'n': e.EyeOffsets = new[] { new Vector2(0f, 0f) }; eye = Px.Hex("#cfa8ff"); eyeSize = 5f; break;
                default: e.EyeOffsets = new[] { new Vector2(-5f, -7f), new Vector2(5f, -7f) }; eye = Px.Hex("#ff6a3d"); eyeSize = 3f; break;
            }
            e.Eyes = new SpriteRenderer[e.EyeOffsets.Length];
            for (int i = 0; i < e.Eyes.Length; i++)
            {
                e.Eyes[i] = Px.Spr(e.Body.transform, "Eye", Px.White, 1001, eye);
                e.Eyes[i].transform.localScale = Vector3.one * eyeSize / T;
                e.Eyes[i].transform.localPosition = Px.ToLocal(e.EyeOffsets[i].x, e.EyeOffsets[i].y);
            }
            if (k == 'b')
            {
                e.BarBg = Px.Spr(e.Go.transform, "BarBg", Px.White, 990, new Color(0f, 0f, 0f, 0.65f));
                e.BarFg = Px.Spr(e.Go.transform, "BarFg", Px.White, 991, Px.Hex("#e5484d"));
            }
            if (elite)
            {
                foreach (SpriteRenderer s in e.Eyes) s.color = Px.Hex("#ffd447");
                if (e.BarFg == null)
                {
                    e.BarBg = Px.Spr(e.Go.transform, "BarBg", Px.White, 990, new Color(0f, 0f, 0f, 0.65f));
                    e.BarFg = Px.Spr(e.Go.transform, "BarFg", Px.White, 991, Px.Hex("#ffd447"));
                }
            }
            // Every boss kind made here becomes Boss, so if a room held two, the later one would
            // be the one tracked.
            if (k == 'k' || k == 'W' || k == 'c' || k == 'B') Boss = e;
            // Unregistered enemies are returned for the caller to add.
            if (register) Enemies.Add(e);
            return e;
        }

        void AddWisp(Vector2 p)
        {
            wisps.Add(new Wisp { P = p, T = UnityEngine.Random.value * 3f, Sr = Px.SprAt(room, "Wisp", Art.Wisp, 95, p) });
        }

        /// <summary>
        /// Each spark gets a random velocity within speed and is moved and faded by DrawFx's
        /// default branch.
        /// </summary>
        void Spark(Vector2 p, Color c, int n, float speed = 160f, float life = 0.4f)
        {
            for (int i = 0; i < n; i++)
            {
                SpriteRenderer s = Px.Spr(room, "Spark", Px.White, 900, c);
                s.transform.localScale = Vector3.one * 3f / T;
                fx.Add(new Fx { Type = FxSpark, P = p, V = UnityEngine.Random.insideUnitCircle * speed, Life = life, Max = life, Sr = s });
            }
        }

        /// <summary>
        /// DrawFx grows the ring from 45% to 100% of radius while it fades out.
        /// </summary>
        void Ring(Vector2 p, float radius, float life, Color c)
        {
            SpriteRenderer s = Px.Spr(room, "Ring", Px.Ring, 900, c);
            fx.Add(new Fx { Type = FxRing, P = p, Life = life, Max = life, Radius = radius, Sr = s });
        }

        /// <summary>
        /// Rebuilds the flail sprites from scratch whenever the room or Flail level changes. Draw
        /// reads the chain as three links per ball at index i*3 + j.
        /// </summary>
        void BuildFlail()
        {
            if (room == null) return;
            foreach (SpriteRenderer b in flailBalls) if (b) UnityEngine.Object.Destroy(b.gameObject);
            foreach (SpriteRenderer c in flailChain) if (c) UnityEngine.Object.Destroy(c.gameObject);
            flailBalls.Clear(); flailChain.Clear();
            int lv = Level(Items.Flail);
            // No sprites when the flail is not held or the Keeper is hidden, which is why Load
            // calls this only after showing the Keeper.
            if (lv == 0 || !player.activeSelf) return;
            // 1 ball at level 1, 2 at levels 2 and 3, 3 from level 4.
            int balls = lv >= 4 ? 3 : lv >= 2 ? 2 : 1;
            for (int i = 0; i < balls; i++)
            {
                flailBalls.Add(Px.Spr(room, "Flail", Art.Orb, 960, Px.Hex(lv >= 4 ? "#ff8a2a" : "#ffcf5a")));
                for (int j = 0; j < 3; j++)
                {
                    SpriteRenderer link = Px.Spr(room, "Chain", Px.White, 959, Px.Hex("#c8ccd8"));
                    link.transform.localScale = Vector3.one * 2.5f / T;
                    flailChain.Add(link);
                }
            }
        }

        /// <summary>
        /// Positions outside the grid count as solid. Doors block until the door opens, and '='
        /// blocks except during a dash.
        /// </summary>
        bool Solid(float x, float y)
        {
            int tx = Mathf.FloorToInt(x / T), ty = Mathf.FloorToInt(y / T);
            // The x < 0 and y < 0 checks catch negative positions before FloorToInt can give a
            // negative index.
            if (x < 0f || y < 0f || tx >= W || ty >= H) return true;
            char c = grid[ty, tx];
            if (c == 'D') return !DoorOpen;
            if (c == '=') return !phasing;
            return c == '#' || c == 'T';
        }

        /// <summary>
        /// Tests the four corners of a square of half-size r around the point.
        /// </summary>
        bool Blocked(float x, float y, float r)
        {
            // Only corners are sampled, so this is exact for bodies no wider than a tile.
            return Solid(x - r, y - r) || Solid(x + r, y - r) || Solid(x - r, y + r) || Solid(x + r, y + r);
        }

        /// <summary>
        /// Each axis is tried on its own, so a body blocked on one axis still slides along the
        /// other, which makes walls feel smooth instead of sticky.
        /// </summary>
        void Move(ref Vector2 p, float dx, float dy, float r)
        {
            if (!Blocked(p.x + dx, p.y, r)) p.x += dx;
            if (!Blocked(p.x, p.y + dy, r)) p.y += dy;
        }

        /// <summary>
        /// Bosses cost 14 fuel, brutes 9, drowned 8, and other enemies or no source 3, with 7 more
        /// for an elite. An elite brute costs 16.
        /// </summary>
        static float FuelLossFrom(Enemy e)
        {
            if (e == null) return 3f;
            return (e.Kind == 'k' || e.Kind == 'W' || e.Kind == 'c' || e.Kind == 'B' ? 14f : e.Kind == 'b' ? 9f : e.Kind == 'd' ? 8f : 3f) + (e.Elite ? 7f : 0f);
        }

        /// <summary>
        /// Skips during invulnerability. Otherwise, after the evasion roll, it takes health and
        /// fuel, starts 0.9 s of invulnerability and the hurt effects, and knocks the Keeper back
        /// from the source.
        /// </summary>
        void HurtPlayer(float dmg, Enemy from)
        {
            // This is what limits contact, vent and shot damage to once per 0.9 s.
            if (inv > 0f) return;
            // Has(Skills.Evasion) gives a 15% dodge: no damage, and 0.4 s of invulnerability.
            if (Has(Skills.Evasion) && UnityEngine.Random.value < 0.15f)
            {
                inv = 0.4f;
                Spark(P, new Color(0.8f, 0.9f, 1f), 8, 120f, 0.3f);
                Sfx.Play(Sfx.Dash, 0.35f, 1.4f);
                return;
            }
            S.Hp -= dmg;
            // FuelGuard takes off a fraction of the loss. At 0.5 a boss hit costs 7 fuel, FuelHit
            // becomes 0.7, and the notice reads "-7 lantern fuel".
            float lost = FuelLossFrom(from) * (1f - S.FuelGuard);
            S.Fuel = Mathf.Max(0f, S.Fuel - lost);
            // Losses of 10 or more give a full FuelHit.
            FuelHit = Mathf.Clamp01(lost / 10f);
            if (lost >= 6f)
            {
                Spark(P + new Vector2(9f, 4f), Px.Hex("#ffb347"), 10, 120f, 0.5f);
                // The notice appears only for losses of 6 or more, so ordinary hits stay quiet.
                Notice = "-" + Mathf.RoundToInt(lost) + " lantern fuel";
            }
            // HurtPulse 1 also shrinks the lantern light in stepped quarters in Draw.
            inv = 0.9f; hurtFlash = 0.3f; HurtPulse = 1f;
            Shake = Mathf.Min(0.6f, Shake + 0.3f + 0.1f * dmg);
            HitStop = 0.07f;
            // Hits with no source, such as shots, vents and tides, and characters marked Steady,
            // give no knockback.
            if (from != null && !Character.Steady)
            {
                float a = Mathf.Atan2(P.y - from.P.y, P.x - from.P.x);
                Move(ref P, Mathf.Cos(a) * 14f, Mathf.Sin(a) * 14f, 9f);
            }
            Spark(P, Px.Hex("#ff4d5a"), 10, 160f, 0.4f);
            Sfx.Play(Sfx.Hurt, 0.65f, Sfx.Vary(0.05f));
        }

        /// <summary>
        /// The undelayed radius from current fuel. Enemy sight uses it, while Draw uses the eased
        /// shownFuel.
        /// </summary>
        float LightRadius { get { return LightRadiusAt(S.Fuel); } }
        /// <summary>
        /// With no bonuses, 0 fuel gives 38 px and 100 fuel gives 168 px. Has(Skills.SteadyFlame) adds 15%, and
        /// LightMult scales the result.
        /// </summary>
        float LightRadiusAt(float fuel) { return (38f + fuel * 1.3f) * (Has(Skills.SteadyFlame) ? 1.15f : 1f) * S.LightMult; }
        /// <summary>
        /// These pass through to the Lighting object the game was built with.
        /// </summary>
        public float AmbientDark { get { return light.Strength; } }
        public float TrailAt(Vector2 p) { return light.TrailAt(p); }
        public float DarknessAt(Vector2 p) { return light.DarknessAt(p); }
        public bool DarknessVisible { set { light.Visible = value; } }
        /// <summary>
        /// Uses the eased fuel, so HUD bars follow the light rather than jumping, and gives 0 when
        /// MaxFuel is not positive.
        /// </summary>
        public float ShownFuelFraction { get { return S.MaxFuel > 0f ? Mathf.Clamp01(shownFuel / S.MaxFuel) : 0f; } }

        /// <summary>
        /// Spreads n wisps along a short row near the Keeper: for n 4 the x offsets are -4, -1, 2
        /// and 5.
        /// </summary>
        public void DebugSpawnWisps(int n)
        {
            for (int i = 0; i < n; i++) AddWisp(P + new Vector2(i * 3 - n, 2f));
        }

        /// <summary>
        /// Potent Spells adds 25% on top of S.SpellPower. Only Heal's amount reads it.
        /// </summary>
        float SpellPow { get { return S.SpellPower * (Has(Skills.PotentSpells) ? 1.25f : 1f); } }
        /// <summary>
        /// Per-weapon multiplier from Stats, with Rope Edge adding 50% to the rope only.
        /// </summary>
        float WeaponDmg(int id) { return S.WeaponMult[id] * (id == Items.Rope && Has(Skills.RopeEdge) ? 1.5f : 1f); }
        /// <summary>
        /// Base damage times Whetstone times Rage. It applies to weapon hits, clouds, burns and
        /// ember bursts alike.
        /// </summary>
        float DamageMult { get { return S.Dmg * S.DmgMult * (rageTime > 0f ? rageMult : 1f); } }
        /// <summary>
        /// Haste and attack speed each divide cooldowns: haste 0.4 with AttackSpeed 0.2 and Has(Skills.QuickDraw)
        /// gives 1 / 1.4 / 1.3 ≈ 0.55.
        /// </summary>
        float CooldownMult { get { return (hasteTime > 0f ? 1f / (1f + hasteAmt) : 1f) / (1f + S.AttackSpeed + (Has(Skills.QuickDraw) ? 0.1f : 0f)); } }

        /// <summary>
        /// Scales raw damage, rolls ignite and crit, applies it, then stun, burn and knockback, and
        /// plays the hit sound once per kind per tick. Example: 1 knife damage at DamageMult 1.4 on
        /// a burning enemy with Fan Flames is 1.82, and 5.46 on a crit.
        /// </summary>
        void Damage(Enemy e, float dmg, float knock, float stun = 0f, float burn = 0f)
        {
            // A shielded bellows takes nothing at all, not even knockback or a flash.
            if (Immune(e)) return;
            dmg *= DamageMult;
            // Fan Flames checks the enemy's existing burn, before this hit can add one.
            if (Has(Skills.FanFlames) && e.Burn > 0f) dmg *= 1.3f;
            if (UnityEngine.Random.value < (Has(Skills.Kindling) ? 0.1f : 0f) + S.Ignite) burn = Mathf.Max(burn, 2f);
            // Crit chance is S.Crit, plus 20% with Whetstone level 4 or more. A crit triples the
            // damage.
            if (UnityEngine.Random.value < (Level(Items.Whetstone) >= 4 ? 0.2f : 0f) + S.Crit) { dmg *= 3f; Spark(e.P, Px.Hex("#ffe27a"), 6, 220f, 0.3f); }
            e.Hp -= dmg;
            // Outside the arena, the king cannot drop below 1 hp from a hit.
            if (e.Kind == 'k' && !Room.Arena) e.Hp = Mathf.Max(e.Hp, 1f);
            e.Flash = 0.14f;
            // Heavy Hands adds 25% knockback and extends only stuns that were already going to
            // happen.
            if (Has(Skills.HeavyHands)) { knock *= 1.25f; if (stun > 0f) stun += 0.3f; }
            e.Stun = Mathf.Max(e.Stun, stun);
            e.Burn = Mathf.Max(e.Burn, burn);
            // give is knockback taken: the king 0.2, brutes 0.45, the bellows 0.1, the anchor 0
            // and everyone else 1.
            float give = e.Kind == 'k' ? 0.2f : e.Kind == 'b' ? 0.45f : e.Kind == 'B' ? 0.1f : e.Kind == 'n' ? 0f : 1f;
            if (rageTime > 0f && Level(Items.Rage) >= 3) knock *= 1.6f;
            // An enemy right on top of the Keeper is pushed in a random direction, since no away
            // direction exists.
            Vector2 away = (e.P - P).sqrMagnitude > 0.01f ? (e.P - P).normalized : UnityEngine.Random.insideUnitCircle.normalized;
            // Knockback goes through Move with the enemy's radius, so walls stop it.
            Move(ref e.P, away.x * knock * give, away.y * knock * give, e.R);
            Spark(e.P, Color.white, 4, 160f, 0.4f);
            // One hit sound per kind per tick.
            int bit = e.Kind == 's' ? 1 : e.Kind == 'p' ? 2 : e.Kind == 'b' ? 4 : 8;
            // Kinds beyond s, p and b share one bit, so a single wide hit on several of them plays
            // one sound between them.
            if ((hitSoundMask & bit) != 0) return;
            hitSoundMask |= bit;
            switch (e.Kind)
            {
                case 'p': Sfx.Play(Sfx.SpitHit, 0.45f, Sfx.Vary(0.12f)); break;
                case 'b': Sfx.Play(Sfx.BruteGrunt, 0.5f, Sfx.Vary(0.08f)); Sfx.Play(Sfx.Hit, 0.35f, 0.8f); break;
                case 's': Sfx.Play(Sfx.ShadeHit, 0.45f, Sfx.Vary(0.12f)); break;
                default: Sfx.Play(Sfx.KingHit, 0.5f, Sfx.Vary(0.05f)); break;
            }
        }

        /// <summary>
        /// Aimed weapons skip a shielded bellows. Area hits still reach it, and Immune turns them
        /// away.
        /// </summary>
        bool Targetable(Enemy e) { return e.Kind != 'B' || !BellowsShielded; }

        /// <summary>
        /// Moves and attacks every enemy by kind, ticks burns and stuns, and applies contact
        /// damage. Spawns made during the loop are gathered in spawned and added after it, since
        /// Enemies cannot change while it is being walked.
        /// </summary>
        void UpdateEnemies(float dt)
        {
            // While dormant, slam rings also freeze, since UpdateSlams is called below.
            if (EnemiesDormant) return;
            UpdateSlams(dt);
            // Enemies created mid-loop (minions, shades, the chain anchor) wait here and act from
            // the next tick.
            List<Enemy> spawned = new List<Enemy>();
            // The first time an enemy comes within the lantern radius plus 20 px it is marked
            // Noticed. Shades also wail then, no more than once per 0.8 s across all shades.
            float sight = LightRadius;
            foreach (Enemy e in Enemies)
            {
                // Cd keeps falling below zero when the attack condition fails, so an enemy attacks
                // the moment the condition holds again.
                e.Flash -= dt; e.Cd -= dt; e.HitCd -= dt;
                if (e.Burn > 0f)
                {
                    e.Burn -= dt; e.BurnTick -= dt;
                    if (e.BurnTick <= 0f)
                    {
                        e.BurnTick = 0.5f;
                        // Burn ticks every 0.5 s for 0.5 × DamageMult, with no crit or knockback.
                        if (!Immune(e)) e.Hp -= 0.5f * DamageMult;
                        if (e.Kind == 'k' && !Room.Arena) e.Hp = Mathf.Max(e.Hp, 1f);
                        Spark(e.P + new Vector2(0f, -e.R * 0.5f), Px.Hex("#ff8a2a"), 2, 50f, 0.35f);
                    }
                }
                float dist = Vector2.Distance(e.P, P);
                float ang = Mathf.Atan2(P.y - e.P.y, P.x - e.P.x);
                float sp = Kinds[e.Kind].Speed * WaterFactor(e);
                if (!e.Noticed && dist < sight + 20f)
                {
                    e.Noticed = true;
                    if (e.Kind == 's' && wailCooldown <= 0f) { wailCooldown = 0.8f; Sfx.Play(Sfx.ShadeWail, 0.22f, Sfx.Vary(0.15f)); }
                }
                // A stunned enemy cancels any windup, with a bellows breath also losing its marks,
                // and skips moving, attacking and contact damage for the tick.
                if (e.Stun > 0f)
                {
                    e.Stun -= dt;
                    if (e.Telegraphing) { e.Telegraphing = false; if (e.Kind == 'B') BellowsInterrupted(e); }
                    // On the tick the stun ends, Cd is raised to at least WakeCd, giving the
                    // Keeper a gap before the next attack.
                    if (e.Stun <= 0f) e.Cd = Mathf.Max(e.Cd, WakeCd);
                    // continue also skips the contact check at the bottom, so touching a stunned
                    // enemy does no harm.
                    continue;
                }
                if (e.Kind == 'p')
                {
                    // Keeps its distance, then spits.
                    float step = dist < 150f ? -1f : dist > 260f ? 1f : 0f;
                    // Spitters back away inside 150 px, close in beyond 260, and hold still
                    // between.
                    Move(ref e.P, Mathf.Cos(ang) * sp * step * dt, Mathf.Sin(ang) * sp * step * dt, e.R);
                    // The 0.45 s windup starts only within 420 px, and the spit follows once Cd
                    // reaches 0 with the Keeper still in range.
                    if (!e.Telegraphing && e.Cd <= 0.45f && dist < 420f) { e.Telegraphing = true; Sfx.Play(Sfx.Gurgle, 0.3f, Sfx.Vary(0.1f)); }
                    if (e.Cd <= 0f && dist < 420f)
                    {
                        // The shot flies at 140 px/s toward the Keeper's position at release, for
                        // up to 6 s.
                        e.Cd = 2f; e.Telegraphing = false;
                        SpriteRenderer orb = Px.SprAt(room, "Orb", Art.Orb, 950, e.P);
                        shots.Add(new Shot { P = e.P, V = new Vector2(Mathf.Cos(ang) * 140f, Mathf.Sin(ang) * 140f), Life = 6f, Sr = orb });
                        Sfx.Play(Sfx.Spit, 0.3f, Sfx.Vary(0.1f));
                    }
                }
                else if (e.Kind == 'l')
                {
                    // While charging, a lamprey flies straight along its locked direction and
                    // ignores the Keeper's movement.
                    if (e.Charge > 0f)
                    {
                        e.Charge -= dt;
                        Move(ref e.P, e.ChargeDir.x * 330f * dt, e.ChargeDir.y * 330f * dt, e.R);
                    }
                    else
                    {
                        if (!e.Telegraphing && e.Cd <= 0.45f && dist < 260f) { e.Telegraphing = true; Sfx.Play(Sfx.Gurgle, 0.25f, 1.6f); }
                        // The lamprey stops walking while coiled, which is what makes the coil
                        // read as a tell.
                        if (!e.Telegraphing) Move(ref e.P, Mathf.Cos(ang) * sp * dt, Mathf.Sin(ang) * sp * dt, e.R);
                        if (e.Cd <= 0f)
                        {
                            if (dist < 260f)
                            {
                                // A 0.35 s lunge at 330 px/s covers about 115 px. If the Keeper is
                                // beyond 260 px when Cd runs out, there is no lunge, but the
                                // cooldown still resets.
                                e.Charge = 0.35f;
                                e.ChargeDir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                                Sfx.Play(Sfx.Dash, 0.35f, 0.7f);
                            }
                            // The next lunge comes after 2.6 to 3.6 s.
                            e.Cd = 2.6f + UnityEngine.Random.value; e.Telegraphing = false;
                        }
                    }
                }
                else if (e.Kind == 'W')
                {
                    // The warden stands still while winding up and walks otherwise.
                    if (!e.Telegraphing) Move(ref e.P, Mathf.Cos(ang) * sp * dt, Mathf.Sin(ang) * sp * dt, e.R);
                    if (!e.Telegraphing && e.Cd <= 0.7f) { e.Telegraphing = true; Sfx.Play(Sfx.Roar, 0.4f, 0.7f); }
                    if (e.Cd <= 0f)
                    {
                        // Each tide begins at the warden's radius and grows outward in
                        // UpdateTides.
                        e.Cd = 4.2f; e.Telegraphing = false;
                        SpriteRenderer wave = Px.Spr(room, "Tide", Px.Ring, 905, Px.Hex("#8fd8ff"));
                        tides.Add(new Cloud { P = e.P, R = e.R, Sr = wave });
                        Sfx.Play(Sfx.Bong, 0.5f, 0.6f);
                        Shake = Mathf.Min(0.6f, Shake + 0.15f);
                    }
                    // Each quarter of health lost calls up a pair of the drowned.
                    int stage = e.Hp < e.MaxHp * 0.25f ? 3 : e.Hp < e.MaxHp * 0.5f ? 2 : e.Hp < e.MaxHp * 0.75f ? 1 : 0;
                    // The threshold is chosen from current health, so one blow from 80% down to
                    // 20% jumps straight to stage 3 but summons only one pair.
                    if (stage > e.Stage)
                    {
                        e.Stage = stage;
                        spawned.Add(SpawnMinion('d', e.P + new Vector2(34f, 0f)));
                        spawned.Add(SpawnMinion('d', e.P + new Vector2(-34f, 0f)));
                        Sfx.Play(Sfx.KingSummon, 0.5f, 0.8f);
                        Ring(e.P, 50f, 0.5f, Px.Hex("#8fd8ff"));
                    }
                }
                else if (e.Kind == 'c')
                {
                    if (!e.Telegraphing) Move(ref e.P, Mathf.Cos(ang) * sp * dt, Mathf.Sin(ang) * sp * dt, e.R);
                    // After half health the windup shortens from 0.9 to 0.75 s and the cycle from
                    // 2.9 to 2.3 s.
                    float windup = e.Stage > 0 ? 0.75f : 0.9f;
                    if (!e.Telegraphing && e.Cd <= windup)
                    {
                        // Alternates the fire ring and the cinder volley.
                        e.Telegraphing = true;
                        // Step is used here as a toggle: 1 means this windup is the fire ring, 0
                        // the cinder volley.
                        e.Step = e.Step > 0.5f ? 0f : 1f;
                        if (e.Step > 0.5f)
                        {
                            // The ring is centred where the Keeper stood when the windup began and
                            // blows when Cd hits 0, so moving away in time avoids it.
                            SpriteRenderer ring = Px.SprAt(room, "Slam", Px.Ring, 902, P);
                            ring.color = Px.Hex("#ff8a2a");
                            slams.Add(new Cloud { P = P, Life = windup, R = 46f, Sr = ring });
                            Sfx.Play(Sfx.Roar, 0.35f, 1.2f);
                            if (!warnedSlam) { warnedSlam = true; Notice = "Mira: The ring! Get out of it, dash!"; }
                        }
                        else
                        {
                            Sfx.Play(Sfx.Gurgle, 0.35f, 0.6f);
                            if (!warnedVolley) { warnedVolley = true; Notice = "Mira: Cinders! Slip between them!"; }
                        }
                    }
                    if (e.Cd <= 0f)
                    {
                        // The ring already blows in UpdateSlams. Only the volley fires from here.
                        e.Cd = e.Stage > 0 ? 2.3f : 2.9f; e.Telegraphing = false;
                        if (e.Step <= 0.5f)
                            for (int i = -2; i <= 2; i++)
                            {
                                // Five cinders 0.32 rad apart, centred on the Keeper's bearing at
                                // release, leave gaps to slip through.
                                float a = ang + i * 0.32f;
                                SpriteRenderer cinder = Px.SprAt(room, "Cinder", Art.Orb, 950, e.P);
                                cinder.color = Px.Hex("#ff8a2a");
                                shots.Add(new Shot { P = e.P, V = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 150f, Life = 5f, Sr = cinder });
                            }
                    }
                    // Once, at half health, the warden calls two shades. Stage 1 also shortens its
                    // cycle.
                    if (e.Stage == 0 && e.Hp < e.MaxHp * 0.5f)
                    {
                        e.Stage = 1;
                        spawned.Add(SpawnShadeAt(e.P + new Vector2(40f, 0f)));
                        spawned.Add(SpawnShadeAt(e.P + new Vector2(-40f, 0f)));
                        Sfx.Play(Sfx.KingSummon, 0.5f, 1.1f);
                        Ring(e.P, 50f, 0.5f, Px.Hex("#ff8a2a"));
                        Notice = "Mira: It's calling shades. Keep moving!";
                    }
                }
                else if (e.Kind == 'B') UpdateBellows(e, ang, dist, sp, spawned, dt);
                else if (e.Kind == 'n') continue;
                else if (e.Kind == 'k')
                {
                    if (e.Charge > 0f)
                    {
                        e.Charge -= dt;
                        Move(ref e.P, e.ChargeDir.x * 380f * dt, e.ChargeDir.y * 380f * dt, e.R);
                        if (UnityEngine.Random.value < 0.5f) Spark(e.P + UnityEngine.Random.insideUnitCircle * 10f, Px.Hex("#7d4a95"), 1, 40f, 0.3f);
                    }
                    else
                    {
                        if (!e.Telegraphing && e.Cd <= 0.55f) { e.Telegraphing = true; Sfx.Play(Sfx.Roar, 0.35f, 1.35f); }
                        if (!e.Telegraphing) Move(ref e.P, Mathf.Cos(ang) * sp * dt, Mathf.Sin(ang) * sp * dt, e.R);
                        if (e.Cd <= 0f)
                        {
                            // The king charges for 0.5 s at 380 px/s, about 190 px, every 3.5 s.
                            e.Cd = 3.5f; e.Charge = 0.5f; e.Telegraphing = false;
                            e.ChargeDir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                            Shake = Mathf.Min(0.6f, Shake + 0.12f);
                            // The cap counts pending spawns too, so the room holds at most seven
                            // before any shade is summoned.
                            if (Enemies.Count + spawned.Count < 7)
                            {
                                spawned.Add(SpawnShadeAt(e.P));
                                Sfx.Play(Sfx.KingSummon, 0.45f, 1f);
                                Ring(e.P, 40f, 0.4f, Px.Hex("#9b5fd0"));
                            }
                        }
                    }
                }
                else
                {
                    // Other kinds walk straight at the Keeper at their table speed, times the
                    // water factor.
                    Move(ref e.P, Mathf.Cos(ang) * sp * dt, Mathf.Sin(ang) * sp * dt, e.R);
                    if (e.Kind == 'b')
                    {
                        e.Step -= dt;
                        if (e.Step <= 0f)
                        {
                            e.Step = 0.5f;
                            // Footstep volume falls off linearly to silence at 420 px, and the
                            // screen shakes slightly within 160 px.
                            float near = Mathf.Clamp01(1f - dist / 420f);
                            if (near > 0f) Sfx.Play(Sfx.BruteStep, 0.45f * near, Sfx.Vary(0.08f));
                            if (dist < 160f) Shake = Mathf.Min(0.6f, Shake + 0.04f);
                        }
                    }
                }
                // Contact is the enemy's radius plus the Keeper's 9 px. Heavy kinds deal 2, others
                // 1, and elites 1 more. The anchor skipped this through its continue above.
                if (dist < e.R + 9f) HurtPlayer((e.Kind == 'b' || e.Kind == 'k' || e.Kind == 'W' || e.Kind == 'c' || e.Kind == 'B' ? 2 : 1) + (e.Elite ? 1 : 0), e);
            }
            // Added after the loop, so new enemies move and can hurt from the next tick.
            Enemies.AddRange(spawned);
        }

        /// <summary>
        /// Moves every shot, ends it on a wall or when its life runs out, and applies hits.
        /// Friendly shots strike enemies they have not already struck, and hostile shots strike the
        /// Keeper.
        /// </summary>
        void UpdateShots(float dt)
        {
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                Shot s = shots[i];
                s.P += s.V * dt; s.Life -= dt;
                // Only the shot's centre is tested against walls.
                bool gone = s.Life <= 0f || Solid(s.P.x, s.P.y);
                if (!gone && s.Friendly)
                {
                    foreach (Enemy e in Enemies)
                        if (!s.Hit.Contains(e) && Vector2.Distance(s.P, e.P) <= e.R + 5f)
                        {
                            s.Hit.Add(e);
                            Damage(e, s.Dmg, 8f);
                            Spark(s.P, Px.Hex("#ffb347"), 5);
                            // Post-decrement: with Pierce 0 the first hit ends the shot, and each
                            // extra point lets it through one more enemy.
                            if (s.Pierce-- <= 0) { gone = true; break; }
                        }
                }
                else if (!gone && !s.Friendly && Vector2.Distance(s.P, P) < 12f)
                {
                    gone = true;
                    HurtPlayer(1f, null);
                }
                // Hostile shots burst when they end, even on a wall.
                if (gone)
                {
                    if (!s.Friendly) Spark(s.P, Px.Hex("#7dffb0"), 4, 80f, 0.4f);
                    UnityEngine.Object.Destroy(s.Sr.gameObject);
                    shots.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Walks backwards so removal is safe. Each dead enemy counts a kill, plays its kind's
        /// effects, drops wisps, may spread an ember burst, and leaves its body as a corpse.
        /// </summary>
        void RemoveDead()
        {
            for (int i = Enemies.Count - 1; i >= 0; i--)
            {
                Enemy e = Enemies[i];
                // Dead means Hp at or below 0, whatever brought it there.
                if (e.Hp > 0f) continue;
                Kills++;
                switch (e.Kind)
                {
                    case 's': Sfx.Play(Sfx.ShadeDie, 0.4f, Sfx.Vary(0.12f)); Spark(e.P, Px.Hex("#5a4a8f"), 10, 90f, 0.6f); break;
                    case 'p': Sfx.Play(Sfx.SpitDie, 0.5f, Sfx.Vary(0.1f)); Spark(e.P, Px.Hex("#5fae86"), 14, 200f, 0.45f); break;
                    case 'b': Sfx.Play(Sfx.BruteDie, 0.6f, Sfx.Vary(0.05f)); Spark(e.P, Px.Hex("#7a3434"), 12, 140f, 0.5f); Shake = Mathf.Min(0.6f, Shake + 0.15f); break;
                    case 'd': Sfx.Play(Sfx.SpitDie, 0.5f, 0.7f); Spark(e.P, Px.Hex("#6fa8c8"), 14, 150f, 0.5f); break;
                    case 'l': Sfx.Play(Sfx.ShadeDie, 0.4f, 1.4f); Spark(e.P, Px.Hex("#5a4a8f"), 10, 140f, 0.4f); break;
                    case 'n': Sfx.Play(Sfx.KingHit, 0.6f, 0.7f); Spark(e.P, Px.Hex("#cfa8ff"), 18, 160f, 0.5f); ChainBroken(); break;
                    case 'B':
                    case 'W':
                    case 'c':
                    case 'k':
                        Sfx.Play(Sfx.Roar, 0.8f, 0.6f);
                        Spark(e.P, Px.Hex(e.Kind == 'W' ? "#8fd8ff" : e.Kind == 'c' || e.Kind == 'B' ? "#ff8a2a" : "#9b5fd0"), 30, 220f, 0.8f);
                        Shake = 0.6f;
                        // LastBossDeath is kept after the boss is gone, for effects placed
                        // afterward.
                        LastBossDeath = e.P;
                        // The king is left out, so in story rooms his fight ends through BossLow
                        // instead.
                        if ((e.Kind == 'W' || e.Kind == 'c' || e.Kind == 'B') && !Room.Arena) BossDefeated = true;
                        // An arena boss kill drops a chest that can be opened at once, since
                        // SpawnChest sets chestFree.
                        if (Room.Arena) { SpawnChest(e.P, BossCache); ArenaBossKills++; }
                        break;
                }
                Sfx.Play(Sfx.Kill, 0.25f, Sfx.Vary(0.15f));
                Spark(e.P, Px.Hex("#ffd36a"), 8, 160f, 0.4f);
                // Every kill drops one wisp. Brutes and drowned drop two, bosses seven, elites two
                // more, and Scavenger a 25% chance at one more.
                AddWisp(e.P);
                if (e.Kind == 'b' || e.Kind == 'd') AddWisp(e.P + new Vector2(10f, 0f));
                if (e.Kind == 'k' || e.Kind == 'W' || e.Kind == 'c' || e.Kind == 'B')
                    for (int j = 0; j < 6; j++) AddWisp(e.P + UnityEngine.Random.insideUnitCircle * 30f);
                // Boss is cleared, so Draw drops its light and forge fights stop reading it.
                if (e == Boss) Boss = null;
                if (e.Elite) { AddWisp(e.P + new Vector2(-10f, 0f)); AddWisp(e.P + new Vector2(0f, 10f)); }
                if (Has(Skills.Scavenger) && UnityEngine.Random.value < 0.25f) AddWisp(e.P + new Vector2(-8f, 6f));
                // A burning death hits neighbours within 40 px plus their radius for 2 ×
                // DamageMult, outside Damage. Neighbours it kills at lower list indices are
                // removed later in this same pass, and those at higher indices on the next tick.
                if (Has(Skills.EmberBurst) && e.Burn > 0f)
                {
                    // A burning death spreads to its neighbours.
                    foreach (Enemy o in Enemies)
                        if (o != e && Vector2.Distance(o.P, e.P) < 40f + o.R && !Immune(o))
                        {
                            o.Hp -= 2f * DamageMult;
                            o.Flash = 0.14f;
                            if (o.Kind == 'k' && !Room.Arena) o.Hp = Mathf.Max(o.Hp, 1f);
                        }
                    Ring(e.P, 40f, 0.3f, Px.Hex("#ff8a2a"));
                    Spark(e.P, Px.Hex("#ff8a2a"), 10, 160f, 0.35f);
                }
                // The body is moved under the room, keeping its world position, so it outlives
                // e.Go being destroyed. DrawCorpses animates it and then destroys it.
                SpriteRenderer body = e.Body;
                body.transform.SetParent(room, true);
                foreach (SpriteRenderer eye in e.Eyes) eye.enabled = false;
                corpses.Add(new Corpse { Kind = e.Kind, P = e.P, Sr = body });
                UnityEngine.Object.Destroy(e.Go);
                Enemies.RemoveAt(i);
            }
        }

        /// <summary>
        /// Wisps inside S.Magnet drift to the Keeper at 180 px/s. Within 14 px they are collected
        /// for fuel and health, capped at the maxima.
        /// </summary>
        void UpdateWisps(float dt)
        {
            for (int i = wisps.Count - 1; i >= 0; i--)
            {
                Wisp w = wisps[i];
                w.T += dt;
                float d = Vector2.Distance(w.P, P);
                // d is taken before the move, so a wisp pulled inside 14 px this tick is collected
                // next tick.
                if (d < S.Magnet)
                {
                    float a = Mathf.Atan2(P.y - w.P.y, P.x - w.P.x);
                    w.P += new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 180f * dt;
                }
                if (d < 14f)
                {
                    S.Fuel = Mathf.Min(S.MaxFuel, S.Fuel + S.WispFuel);
                    S.Hp = Mathf.Min(S.MaxHp, S.Hp + S.Heal);
                    LightsFreed++;
                    // The post-increment gives the first pickup pitch 1.0, and each chained pickup
                    // adds 6%, up to 1.48 after eight.
                    Sfx.Play(Sfx.Wisp, 0.4f, 1f + 0.06f * Mathf.Min(wispCombo++, 8));
                    wispComboTime = 1f;
                    Spark(P, Px.Hex("#ffd36a"), 4, 60f, 0.35f);
                    UnityEngine.Object.Destroy(w.Sr.gameObject);
                    wisps.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Summoned enemies start awake with a 2 s grace before attacking, are never elite, and are
        /// left for the caller to add to Enemies.
        /// </summary>
        Enemy SpawnMinion(char kind, Vector2 p)
        {
            Enemy e = AddEnemy(kind, p, false, false);
            e.Cd = 2f;
            e.Noticed = true;
            return e;
        }

        /// <summary>
        /// Positions off the grid are never water.
        /// </summary>
        bool InWater(Vector2 p)
        {
            int x = Mathf.FloorToInt(p.x / T), y = Mathf.FloorToInt(p.y / T);
            return x >= 0 && y >= 0 && x < W && y < H && grid[y, x] == '~';
        }

        /// <summary>
        /// Lampreys speed up 1.5 times in water, drowned and the warden ignore it, and everyone
        /// else slows to 0.7.
        /// </summary>
        float WaterFactor(Enemy e)
        {
            if (!InWater(e.P)) return 1f;
            if (e.Kind == 'l') return 1.5f;
            if (e.Kind == 'd' || e.Kind == 'W') return 1f;
            return 0.7f;
        }

        /// <summary>
        /// A tide ring expands at 170 px/s and fades out between a radius of 300 and 420 px, where
        /// it is removed. From the warden's 28 px that takes about 2.3 s.
        /// </summary>
        void UpdateTides(float dt)
        {
            for (int i = tides.Count - 1; i >= 0; i--)
            {
                Cloud t = tides[i];
                // The ring's alpha below is recomputed from R each tick.
                t.R += 170f * dt;
                t.Sr.transform.localPosition = Px.ToWorld(t.P);
                t.Sr.transform.localScale = Vector3.one * t.R * 2f / T;
                Color c = t.Sr.color; c.a = Mathf.Clamp01((420f - t.R) / 120f); t.Sr.color = c;
                // A wave strikes once; a dash slips through it.
                if (t.Tick == 0f && Mathf.Abs(Vector2.Distance(P, t.P) - t.R) < 11f && !(dash > 0f && inv > 0f))
                {
                    // Tick is used here as a hit-once flag: after striking, this ring does no more
                    // harm.
                    t.Tick = 1f;
                    HurtPlayer(1f, null);
                }
                if (t.R > 420f) { UnityEngine.Object.Destroy(t.Sr.gameObject); tides.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Tries up to 40 random interior cells and stops at the first open one more than 220 px
        /// from the Keeper. If none is far enough, the last open cell tried is used, and (48, 48)
        /// if none was open at all.
        /// </summary>
        public Enemy SpawnAtEdge(char kind, bool elite, float hpMult)
        {
            Vector2 at = new Vector2(48f, 48f);
            for (int tries = 0; tries < 40; tries++)
            {
                // Random.Range with ints leaves out the upper bound, so cells come from columns 1
                // to 18 and rows 1 to 10, inside the border.
                int x = UnityEngine.Random.Range(1, 19), y = UnityEngine.Random.Range(1, 11);
                char c = grid[y, x];
                if (c == '#' || c == 'T' || c == 'D') continue;
                at = new Vector2(x * T + 16f, y * T + 16f);
                if (Vector2.Distance(at, P) > 220f) break;
            }
            Enemy e = AddEnemy(kind, at, true, elite);
            // The multiplier applies after elite scaling, and resets Hp to the full new maximum.
            e.Hp = e.MaxHp = e.MaxHp * hpMult;
            Spark(at, Px.Hex("#7d4a95"), 6, 80f, 0.4f);
            return e;
        }

        public int Alive { get { return Enemies.Count; } }

        /// <summary>
        /// Shades made this way have a fixed 3 hp, start awake, get a 2 s grace, and are left for
        /// the caller to add.
        /// </summary>
        Enemy SpawnShadeAt(Vector2 p)
        {
            Enemy e = AddEnemy('s', p, false, false);
            e.Hp = e.MaxHp = 3f;
            e.Cd = 2f;
            e.Noticed = true;
            return e;
        }

        /// <summary>
        /// Sets JustCleared, swaps both door sprites and makes door tiles passable in Solid.
        /// </summary>
        void OpenDoor()
        {
            DoorOpen = true;
            JustCleared = true;
            foreach (SpriteRenderer d in doors) if (d) d.sprite = Art.DoorOpen;
            Sfx.Play(Sfx.Door, 0.7f, 1f);
            // Has(Skills.Hearthwarmth) heals 1 whenever a door opens.
            if (Has(Skills.Hearthwarmth)) S.Hp = Mathf.Min(S.MaxHp, S.Hp + 1f);
        }

        /// <summary>
        /// Replaces any existing chest, resets it to closed, and sets chestFree so it opens without
        /// the door.
        /// </summary>
        public void SpawnChest(Vector2 at, int item)
        {
            if (chest != null) UnityEngine.Object.Destroy(chest.gameObject);
            ChestPos = at;
            ChestItem = item;
            chest = Px.SprAt(room, "Chest", Art.ChestClosed, 100 + (int)at.y, at);
            chestOpened = false;
            chestFree = true;
            Ring(at, 46f, 0.6f, Px.Hex("#ffd36a"));
            Spark(at, Px.Hex("#ffd36a"), 16, 120f, 0.6f);
            Sfx.Play(Sfx.Chime, 0.5f, 0.9f);
        }

        void OpenChest()
        {
            chestOpened = true;
            ChestJustOpened = true;
            chest.sprite = Art.ChestOpen;
            Spark(ChestPos, Px.Hex("#ffd36a"), 18, 150f, 0.7f);
            Ring(ChestPos, 40f, 0.5f, Px.Hex("#ffd36a"));
            Sfx.Play(Sfx.ChestOpen, 0.7f, 1f);
            Sfx.Play(Sfx.Chime, 0.45f, 1.2f);
        }

        /// <summary>
        /// Removes enemies with no kill count, wisps or corpses. Without includeBoss the boss
        /// stays. With it, Boss is cleared and CalmRoom stops hostile shots and hazards.
        /// </summary>
        public void DissolveEnemies(bool includeBoss)
        {
            for (int i = Enemies.Count - 1; i >= 0; i--)
            {
                Enemy e = Enemies[i];
                if (e == Boss && !includeBoss) continue;
                Spark(e.P, Px.Hex("#7d4a95"), 8, 160f, 0.4f);
                UnityEngine.Object.Destroy(e.Go);
                Enemies.RemoveAt(i);
            }
            if (includeBoss) { Boss = null; CalmRoom(); }
        }

        /// <summary>
        /// The king outside the arena is set to BossFleeHp rather than 0, so BossLow triggers
        /// instead of a kill. Everyone else dies in the next RemoveDead.
        /// </summary>
        public void DebugKillAll()
        {
            foreach (Enemy e in Enemies) e.Hp = e.Kind == 'k' && !Room.Arena ? BossFleeHp : 0f;
        }

        /// <summary>
        /// Places the Keeper 10 px past the barrier's far edge in y, facing smaller y, ready to
        /// dash through.
        /// </summary>
        public void DebugStandAtBarrier()
        {
            if (BarrierBottom > 0f)
            {
                P = new Vector2(320f, BarrierBottom + 10f);
                facing = new Vector2(0f, -1f);
            }
        }

        /// <summary>
        /// Wisps are moved onto the Keeper and collected by the next UpdateWisps.
        /// </summary>
        public void DebugGatherWisps()
        {
            foreach (Wisp w in wisps) w.P = P;
        }

        public void DebugKillEverything()
        {
            foreach (Enemy e in Enemies) e.Hp = 0f;
        }

        /// <summary>
        /// Raises the item through Gain, so stats, health and the flail rebuild the same way they
        /// do in play.
        /// </summary>
        public void DebugSetLevel(int id, int level)
        {
            while (Level(id) < level) Gain(id);
        }

        /// <summary>
        /// Also stops any running haste or rage.
        /// </summary>
        public void DebugClearSpells()
        {
            Spells.Clear();
            hasteTime = rageTime = 0f;
        }

        /// <summary>
        /// Shades rise and thin out over 0.6 s, spitters swell and vanish over 0.28 s, and the rest
        /// slump into the floor over 0.75 s. Each corpse's sprite is destroyed at the end.
        /// </summary>
        void DrawCorpses(float dt)
        {
            for (int i = corpses.Count - 1; i >= 0; i--)
            {
                Corpse c = corpses[i];
                c.T += dt;
                float dur = c.Kind == 's' ? 0.6f : c.Kind == 'p' ? 0.28f : 0.75f;
                float k = Mathf.Clamp01(c.T / dur);
                if (c.Kind == 's')
                {
                    // Shades rise and thin out.
                    c.Sr.transform.localPosition = Px.ToWorld(c.P + new Vector2(0f, -30f * k));
                    c.Sr.transform.localScale = new Vector3(1f - 0.5f * k, 1f + 0.8f * k, 1f);
                    c.Sr.color = new Color(0.8f, 0.7f, 1f, 1f - k);
                }
                else if (c.Kind == 'p')
                {
                    // Spitters burst.
                    c.Sr.transform.localScale = Vector3.one * (1f + 0.7f * k);
                    c.Sr.color = new Color(0.8f, 1f, 0.8f, 1f - k);
                }
                else
                {
                    // The rest slump into the floor.
                    c.Sr.transform.localPosition = Px.ToWorld(c.P + new Vector2(0f, 8f * k));
                    c.Sr.transform.localScale = new Vector3(1f + 0.3f * k, 1f - 0.8f * k, 1f);
                    c.Sr.transform.localRotation = Quaternion.identity;
                    c.Sr.color = new Color(0.6f, 0.55f, 0.55f, 1f - k * k);
                }
                if (k >= 1f) { UnityEngine.Object.Destroy(c.Sr.gameObject); corpses.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Ages every effect and destroys it when its life runs out, its single sprite and its
        /// parts alike. k runs from 0 at birth to 1 at death.
        /// </summary>
        void DrawFx(float dt)
        {
            for (int i = fx.Count - 1; i >= 0; i--)
            {
                Fx f = fx[i];
                f.Life -= dt;
                if (f.Life <= 0f)
                {
                    if (f.Sr) UnityEngine.Object.Destroy(f.Sr.gameObject);
                    if (f.Parts != null) foreach (SpriteRenderer s in f.Parts) UnityEngine.Object.Destroy(s.gameObject);
                    fx.RemoveAt(i);
                    continue;
                }
                float k = 1f - f.Life / f.Max;
                Color c;
                switch (f.Type)
                {
                    case FxRing:
                        f.Sr.transform.localPosition = Px.ToWorld(f.P);
                        // The floor of 0.01 keeps a zero-radius ring from getting a zero scale.
                        f.Sr.transform.localScale = Vector3.one * Mathf.Max(0.01f, f.Radius * (0.45f + 0.55f * k) * 2f / T);
                        c = f.Sr.color; c.a = 1f - k; f.Sr.color = c;
                        break;
                    case FxRope:
                        // The rope sweeps across its arc, reaching out as it goes.
                        float sweep = f.Angle - f.Sign * f.Half + 2f * f.Sign * f.Half * Mathf.SmoothStep(0f, 1f, k);
                        // Reach starts at sin 0.3 ≈ 0.30 of the radius, peaks at 1 around k ≈
                        // 0.62, then settles back to cos 0.3 ≈ 0.955 by the end.
                        float reach = Mathf.Sin(Mathf.Clamp01(k * 1.3f) * Mathf.PI * 0.5f + 0.3f);
                        for (int j = 0; j < f.Parts.Length; j++)
                        {
                            float along = (j + 1f) / f.Parts.Length;
                            // Parts nearer the hand lag the sweep by up to 0.6 rad, which bends
                            // the rope into a curve.
                            float a = sweep - f.Sign * (1f - along) * 0.6f;
                            Vector2 q = P + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * f.Radius * along * reach;
                            f.Parts[j].transform.localPosition = Px.ToWorld(q);
                            // Parts stay opaque until k 0.75, then fade out in the last quarter.
                            Color pc = f.Parts[j].color; pc.a = k > 0.75f ? (1f - k) * 4f : 1f; f.Parts[j].color = pc;
                        }
                        break;
                    case FxStab:
                        f.Sr.transform.localPosition = Px.ToWorld(f.P);
                        c = f.Sr.color; c.a = 1f - k; f.Sr.color = c;
                        break;
                    case FxEmber:
                        f.P += f.V * dt;
                        f.Sr.transform.localPosition = Px.ToWorld(f.P);
                        c = f.Sr.color; c.a = 1f - k; f.Sr.color = c;
                        break;
                    default:
                        f.P += f.V * dt;
                        // Sparks lose 3 times their velocity per second, so they slow quickly
                        // rather than flying off screen.
                        f.V *= 1f - 3f * dt;
                        f.Sr.transform.localPosition = Px.ToWorld(f.P);
                        c = f.Sr.color; c.a = Mathf.Clamp01((1f - k) * 1.5f); f.Sr.color = c;
                        break;
                }
            }
        }

        /// <summary>
        /// Moves the three flame discs with layered sine waves and releases an ember every 0.08 to
        /// 0.25 s. Embers rise at 30 to 60 px/s and are animated by DrawFx.
        /// </summary>
        void DrawCampfire()
        {
            float t = time;
            float[] sizes = { 22f, 15f, 8f };
            for (int i = 0; i < flames.Length; i++)
            {
                float lick = Mathf.Sin(t * (9 + i * 3) + i) * 2f + Mathf.Sin(t * 5.3f + i * 2) * 1.5f;
                // Each flame layer sits 3 px higher than the one before and licks at its own
                // frequency.
                flames[i].transform.localPosition = Px.ToWorld(campfire + new Vector2(Mathf.Sin(t * 3f + i) * 1.2f, -4 - i * 3 - lick * 0.4f));
                flames[i].transform.localScale = new Vector3(sizes[i] * 0.8f / T, (sizes[i] + lick + 6f) / T, 1f);
            }
            // Timed on unscaled time like the rest of Draw's animation.
            fireSpark -= Time.unscaledDeltaTime;
            if (fireSpark <= 0f)
            {
                fireSpark = UnityEngine.Random.Range(0.08f, 0.25f);
                SpriteRenderer ember = Px.Spr(room, "Ember", Px.White, 154, Px.Hex(UnityEngine.Random.value < 0.5f ? "#ffb347" : "#ffd36a"));
                ember.transform.localScale = Vector3.one * 2f / T;
                float life = UnityEngine.Random.Range(0.8f, 1.6f);
                fx.Add(new Fx { Type = FxEmber, P = campfire + new Vector2(UnityEngine.Random.Range(-6f, 6f), -10f), V = new Vector2(UnityEngine.Random.Range(-12f, 12f), UnityEngine.Random.Range(-60f, -30f)), Life = life, Max = life, Sr = ember });
            }
        }

        /// <summary>
        /// t runs from 0 to 1: the body flattens, spreads, drops 26 px and fades to 0.4 alpha, and
        /// the eyes go out at 0.9. Does nothing when no boss is tracked.
        /// </summary>
        public void SinkBoss(float t)
        {
            if (Boss == null) return;
            // The 0.02 floor keeps the y scale from reaching zero.
            Boss.Body.transform.localScale = new Vector3(1f + t * 0.3f, Mathf.Max(0.02f, 1f - t), 1f);
            Boss.Body.transform.localPosition = Px.ToLocal(0f, t * 26f);
            Color c = Boss.Body.color; c.a = 1f - t * 0.6f; Boss.Body.color = c;
            foreach (SpriteRenderer eye in Boss.Eyes) eye.enabled = t < 0.9f;
            Boss.Shadow.transform.localScale = new Vector3(Boss.R * 2f * (1f + t) / T, Boss.R * 2f / 3f / T, 1f);
        }

        /// <summary>
        /// Stops all forge hazards for the rest of the room. Smoke is still checked each tick by
        /// UpdateForge.
        /// </summary>
        void ForgeCalm()
        {
            // calm makes UpdateForge return before vents and jets.
            calm = true;
            foreach (Jet j in jets) foreach (SpriteRenderer p in j.Parts) UnityEngine.Object.Destroy(p.gameObject);
            jets.Clear();
            ClearGustMarks();
            foreach (SpriteRenderer l in chainLinks) UnityEngine.Object.Destroy(l.gameObject);
            chainLinks.Clear();
            foreach (Vent v in vents)
            {
                v.T = 0f;
                v.Flame.enabled = false;
                v.Sr.color = Color.white;
            }
        }

        /// <summary>
        /// A stun during the breath windup (Step 1) removes its marks and sets Step to 0, so Gust
        /// does not fire when the cooldown ends and the next windup starts a new breath.
        /// </summary>
        void BellowsInterrupted(Enemy e)
        {
            // A stunned breath never blows.
            if (e.Step > 0.5f) { ClearGustMarks(); e.Step = 0f; }
        }

        /// <summary>
        /// 'v' makes a vent, with a start time of Px.Hash(x, y, 11) × VentPeriod, and a hidden
        /// flame. 'z' makes three smoke puffs.
        /// </summary>
        void ForgeTile(char c, Vector2 center, int x, int y)
        {
            if (c == 'v')
            {
                SpriteRenderer grate = Px.SprAt(room, "Vent", Art.Vent, 1, center);
                SpriteRenderer flame = Px.SprAt(room, "VentFire", Px.Disc, 940, center);
                flame.enabled = false;
                // The start time comes from the cell, so a vent's timing is the same on every
                // load.
                vents.Add(new Vent { P = center, T = Px.Hash(x, y, 11) * VentPeriod, Sr = grate, Flame = flame });
                return;
            }
            if (c == 'z')
            {
                SpriteRenderer[] puffs = new SpriteRenderer[3];
                for (int i = 0; i < 3; i++)
                {
                    puffs[i] = Px.SprAt(room, "Smoke", Px.Disc, 960, center);
                    puffs[i].color = new Color(0.28f, 0.2f, 0.4f, 0.4f);
                }
                smokes.Add(new Smoke { P = center, Puffs = puffs });
            }
        }

        /// <summary>
        /// Off the grid there is no smoke.
        /// </summary>
        bool IsSmoke(Vector2 p)
        {
            int x = Mathf.FloorToInt(p.x / T), y = Mathf.FloorToInt(p.y / T);
            return x >= 0 && y >= 0 && x < W && y < H && grid[y, x] == 'z';
        }

        float ForgeBurnMult { get { return InSmoke ? 2.5f : 1f; } }

        /// <summary>
        /// Checks smoke, then, unless calm, cycles the vents, hurting the Keeper near a firing one,
        /// and runs the jets from warning to flow to removal.
        /// </summary>
        void UpdateForge(float dt)
        {
            // This line runs before the calm check, so smoke keeps speeding the lantern's burn
            // after the boss is down.
            InSmoke = IsSmoke(P);
            if (InSmoke && !warnedSmoke) { warnedSmoke = true; Notice = "Shade-smoke smothers your lantern: get out of it"; }
            if (calm) return;
            foreach (Vent v in vents)
            {
                float before = v.T;
                // T wraps at VentPeriod. On a crossing tick the check below compares the value
                // before and after the step.
                v.T = (v.T + dt) % VentPeriod;
                float up = 3f;
                if (before < up && v.T >= up) { Sfx.Play(Sfx.Bong, 0.18f, 1.6f); Spark(v.P, Px.Hex("#ffb347"), 8, 120f, 0.4f); }
                // Within 20 px of a firing vent the Keeper is hurt for 1, at most once per
                // invulnerability window.
                if (v.T >= up && Vector2.Distance(P, v.P) < 20f) HurtPlayer(1f, null);
            }
            for (int i = jets.Count - 1; i >= 0; i--)
            {
                Jet j = jets[i];
                if (j.Warn > 0f)
                {
                    j.Warn -= dt;
                    if (j.Warn <= 0f) { Sfx.Play(Sfx.Roar, 0.25f, 1.6f); Shake = Mathf.Min(0.6f, Shake + 0.08f); }
                }
                else
                {
                    j.Burn -= dt;
                    // Each jet hurts the Keeper at most once, within 13 px of its line, for as
                    // long as it flows.
                    if (!j.Hit && DistToSegment(P, j.O, j.O + j.Dir * j.Len) < 13f) { j.Hit = true; HurtPlayer(2f, Boss); }
                    if (j.Burn <= 0f)
                    {
                        foreach (SpriteRenderer p in j.Parts) UnityEngine.Object.Destroy(p.gameObject);
                        jets.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Projects p onto the segment and clamps to the ends. The 0.001 floor keeps a zero-length
        /// segment from dividing by zero and treats it as the point a.
        /// </summary>
        static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.001f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// The bellows alternates a wind breath with a star of fire lines, runs faster after the
        /// chain breaks, and at half health shields itself and summons its anchor and two shades.
        /// </summary>
        void UpdateBellows(Enemy e, float ang, float dist, float sp, List<Enemy> spawned, float dt)
        {
            // The bellows stays put while shielded and while winding up.
            if (!e.Telegraphing && !BellowsShielded) Move(ref e.P, Mathf.Cos(ang) * sp * dt, Mathf.Sin(ang) * sp * dt, e.R);
            // Stage 2, set once the chain breaks, shortens the windup from 0.95 to 0.75 s and the
            // cycle from 3.1 to 2.4 s.
            float windup = e.Stage == 2 ? 0.75f : 0.95f;
            if (!e.Telegraphing && e.Cd <= windup)
            {
                // Alternates a breath of wind and a star of fire lines.
                e.Telegraphing = true;
                // Step is used as the attack toggle: 1 means a breath, 0 fire lines. A stun sets
                // it back to 0 through BellowsInterrupted.
                e.Step = e.Step > 0.5f ? 0f : 1f;
                if (e.Step > 0.5f)
                {
                    e.ChargeDir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    // Rows of three marks every 36 px out from the body, up to 286 px. A radius of
                    // 30 gives 7 rows, 21 marks in all.
                    for (int row = 1; e.R + row * 36 <= 286f; row++)
                        for (int side = -1; side <= 1; side++)
                        {
                            float a = ang + side * GustHalfAngle * 0.95f * Mathf.Deg2Rad;
                            SpriteRenderer mark = Px.SprAt(room, "Gust", Px.Disc, 903, e.P + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (e.R + row * 36));
                            mark.color = new Color(0.85f, 0.85f, 0.95f, 0f);
                            mark.transform.localScale = Vector3.one * 8f / T;
                            gustMarks.Add(mark);
                        }
                    Sfx.Play(Sfx.Rumble, 0.35f, 1.4f);
                    if (!warnedGust) { warnedGust = true; Notice = "Toren: It's drawing breath! Get out of the wind, dash aside!"; }
                }
                else
                {
                    // jetSet counts volleys, so volleys alternate between straight and turned by
                    // 45 degrees.
                    float turn = jetSet++ % 2 == 0 ? 0f : Mathf.PI / 4f;
                    int lines = e.Stage == 2 ? 6 : 4;
                    for (int i = 0; i < lines; i++)
                    {
                        float a = turn + i * Mathf.PI * 2f / lines;
                        Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        // Length grows in 14 px steps while the point 14 px farther on is open,
                        // stopping at the first step of 380 or more, so at most 392 px.
                        float len = 0f;
                        while (len < 380f && !Solid(e.P.x + dir.x * (len + 14f), e.P.y + dir.y * (len + 14f))) len += 14f;
                        List<SpriteRenderer> parts = new List<SpriteRenderer>();
                        // Warning dots every 22 px from the body's edge to the wall.
                        for (float r = e.R; r < len; r += 22f)
                        {
                            SpriteRenderer s = Px.SprAt(room, "Jet", Px.Disc, 941, e.P + dir * r);
                            s.color = new Color(1f, 0.55f, 0.2f, 0.25f);
                            s.transform.localScale = Vector3.one * 10f / T;
                            parts.Add(s);
                        }
                        // Warn equals the windup, so the lines begin flowing on the tick Cd
                        // reaches 0. Their origin stays where the bellows stood, even if it moves
                        // later.
                        jets.Add(new Jet { O = e.P, Dir = dir, Len = len, Warn = windup, Burn = 0.55f, Parts = parts.ToArray() });
                    }
                    Sfx.Play(Sfx.Gurgle, 0.35f, 0.5f);
                    if (!warnedJets) { warnedJets = true; Notice = "Toren: Fire lines! Stand between them!"; }
                }
            }
            if (e.Cd <= 0f)
            {
                // The cooldown resets for both attacks, and the breath only blows if its windup
                // was not interrupted.
                e.Cd = e.Stage == 2 ? 2.4f : 3.1f;
                e.Telegraphing = false;
                if (e.Step > 0.5f) Gust(e);
            }
            if (e.Stage == 0 && e.Hp < e.MaxHp * 0.5f)
            {
                // At half health it shields itself, chained to an anchor across the room.
                e.Stage = 1;
                BellowsShielded = true;
                // The anchor goes to the far side of the reference x from the bellows: 96 px
                // across and 88 px down from the prisoner, or from (320, 48) when there is none.
                float side = e.P.x <= (HasPrisoner ? PrisonerPos.x : 320f) ? 1f : -1f;
                Vector2 at = (HasPrisoner ? PrisonerPos : new Vector2(320f, 48f)) + new Vector2(side * 96f, 88f);
                // SpawnMinion leaves the anchor unregistered, so it joins Enemies through spawned
                // after the loop.
                chainAnchor = SpawnMinion('n', at);
                chainAnchor.Noticed = true;
                spawned.Add(chainAnchor);
                for (int i = 0; i < 10; i++)
                {
                    SpriteRenderer link = Px.SprAt(room, "Chain", Px.Disc, 902, e.P);
                    link.color = Px.Hex("#7a5ac0");
                    link.transform.localScale = Vector3.one * 6f / T;
                    chainLinks.Add(link);
                }
                spawned.Add(SpawnShadeAt(e.P + new Vector2(40f, 0f)));
                spawned.Add(SpawnShadeAt(e.P + new Vector2(-40f, 0f)));
                Ring(e.P, 60f, 0.5f, Px.Hex("#7a5ac0"));
                Sfx.Play(Sfx.KingSummon, 0.5f, 0.7f);
                Notice = "Toren: The chain on the furnace! Break it and its shell cracks!";
            }
        }

        /// <summary>
        /// Clears the marks and blows 18 wind sparks. The Keeper is hurt and shoved only within
        /// GustRange and GustHalfAngle of the direction locked at the windup, and not while
        /// invulnerable.
        /// </summary>
        void Gust(Enemy e)
        {
            ClearGustMarks();
            Sfx.Play(Sfx.Dash, 0.6f, 0.45f);
            Shake = Mathf.Min(0.6f, Shake + 0.2f);
            for (int i = 0; i < 18; i++)
            {
                float a = Mathf.Atan2(e.ChargeDir.y, e.ChargeDir.x) + UnityEngine.Random.Range(-0.5f, 0.5f);
                SpriteRenderer wind = Px.Spr(room, "Wind", Px.White, 900, new Color(0.85f, 0.85f, 0.95f, 0.8f));
                wind.transform.localScale = Vector3.one * 3f / T;
                fx.Add(new Fx { Type = FxSpark, P = e.P + e.ChargeDir * e.R, V = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(260f, 420f), Life = 0.5f, Max = 0.5f, Sr = wind });
            }
            Vector2 to = P - e.P;
            // The cone uses the direction locked when the windup began, so side-stepping during
            // the windup is enough to get out.
            if (to.magnitude > GustRange || Vector2.Angle(e.ChargeDir, to) > GustHalfAngle || inv > 0f) return;
            HurtPlayer(1f, e);
            // The push is 120 px, or 45 for a Steady character, split into 8 steps.
            Vector2 push = e.ChargeDir * (Character.Steady ? 45f : 120f) / 8f;
            // Each step goes through Move, so a wall stops the shove partway rather than letting
            // the Keeper pass through it.
            for (int i = 0; i < 8; i++) Move(ref P, push.x, push.y, 9f);
        }

        /// <summary>
        /// Drops the shield and the chain, stuns the bellows for 2.5 s and moves it to stage 2, its
        /// faster cycle.
        /// </summary>
        void ChainBroken()
        {
            BellowsShielded = false;
            foreach (SpriteRenderer l in chainLinks) UnityEngine.Object.Destroy(l.gameObject);
            chainLinks.Clear();
            chainAnchor = null;
            if (Boss != null && Boss.Kind == 'B')
            {
                // Stage 2 also stops the half-health check in UpdateBellows from firing again.
                Boss.Stage = 2;
                Boss.Stun = 2.5f;
                Ring(Boss.P, 70f, 0.6f, Px.Hex("#ffb347"));
                Spark(Boss.P, Px.Hex("#cfa8ff"), 20, 180f, 0.6f);
            }
            Sfx.Play(Sfx.Shrine, 0.6f, 0.6f);
            Shake = Mathf.Min(0.6f, Shake + 0.3f);
            Notice = "Toren: Now! Its shell is open!";
        }

        /// <summary>
        /// Only a bellows while shielded is immune. About 15% of turned blows show a small clink.
        /// </summary>
        bool Immune(Enemy e)
        {
            if (e.Kind != 'B' || !BellowsShielded) return false;
            // The clink is rolled per blow, so a burst of hits from many sources sparks only now
            // and then.
            if (UnityEngine.Random.value < 0.15f)
            {
                Spark(e.P, Px.Hex("#9aa0b8"), 3, 90f, 0.25f);
                Sfx.Play(Sfx.Blip, 0.15f, 0.5f);
            }
            return true;
        }

        /// <summary>Debug surface for the forge room.</summary>
        public bool DebugStandOnFiringVent()
        {
            // Returns false when the room has no vents. Otherwise it stands the Keeper on the
            // first vent with no invulnerability or dash.
            if (vents.Count == 0) return false;
            P = vents[0].P;
            // 3.01 is just past the firing threshold, so the vent fires on the next UpdateForge
            // unless the forge is calm.
            if (!calm) vents[0].T = 3.01f;
            inv = 0f; dash = 0f;
            return true;
        }

        /// <summary>
        /// Returns false when the room has no smoke tile.
        /// </summary>
        public bool DebugStandInSmoke()
        {
            if (smokes.Count == 0) return false;
            P = smokes[0].P;
            return true;
        }

        /// <summary>
        /// Goes through Damage, so multipliers, crits and the shield all apply, but with no
        /// knockback.
        /// </summary>
        public void DebugHitBoss(float dmg)
        {
            if (Boss != null) Damage(Boss, dmg, 0f, 0f, 0f);
        }

        public void DebugBreakChain()
        {
            if (chainAnchor != null) chainAnchor.Hp = 0f;
        }

        public void DebugBossHp(float frac)
        {
            if (Boss != null) Boss.Hp = Boss.MaxHp * frac;
        }

        public Enemy DebugChainAnchor { get { return chainAnchor; } }
        public int DebugHazards { get { return jets.Count + gustMarks.Count; } }
        public int DebugGustMarks { get { return gustMarks.Count; } }

        /// <summary>
        /// The farthest gust mark from the boss, in room coordinates. It is 0 when no boss is
        /// tracked or no marks are present.
        /// </summary>
        public float DebugGustMarkReach()
        {
            float far = 0f;
            if (Boss != null)
                foreach (SpriteRenderer m in gustMarks)
                    far = Mathf.Max(far, Vector2.Distance(Boss.P, Px.FromWorld(m.transform.localPosition)));
            return far;
        }

        /// <summary>
        /// Table row for one enemy kind: health, walking speed in px per second, and body radius.
        /// </summary>
        struct Kind
        {
            public float Hp, Speed, R;
            public Kind(float hp, float sp, float r) { Hp = hp; Speed = sp; R = r; }
        }

        /// <summary>
        /// A fire vent: its position, where it is in the VentPeriod cycle, its grate sprite and the
        /// flame shown only while firing.
        /// </summary>
        sealed class Vent
        {
            public Vector2 P;
            /// <summary>
            /// Seconds into the cycle: warning from 2.2, firing from 3.0, wrapping at 3.6.
            /// </summary>
            public float T;
            public SpriteRenderer Sr, Flame;
        }

        sealed class Smoke
        {
            public Vector2 P;
            public SpriteRenderer[] Puffs;
        }

        /// <summary>
        /// A fire line from the bellows: origin, unit direction and length, with warning time left,
        /// flow time left, and whether it has already hit.
        /// </summary>
        sealed class Jet
        {
            public Vector2 O, Dir;
            /// <summary>
            /// Warn counts down first, and Burn only starts once Warn reaches 0.
            /// </summary>
            public float Len, Warn, Burn;
            public SpriteRenderer[] Parts;
            public bool Hit;
        }
    }
}
