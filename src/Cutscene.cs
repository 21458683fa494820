/*
 * Plays the game's story cutscenes as coroutines: the opening, a short intro before each act, and
 * the closing sequence after an act. Each public entry point calls Begin. Then, for every shot, it
 * calls NewStage to get a fresh child object of the root, lays out sprites, and yields Scene.
 * Scene calls a per-frame lambda with the elapsed time until the duration runs out or the player
 * skips or presses on. End then tears the stage down and hands the screen back to the game. The
 * lambdas drive Lighting, Sfx, Music, WorldColor and the Ui each frame, using Cue for one-off
 * sounds and Caption for timed lines; prevT and curT are shared by Scene and Cue, so Cue only has
 * meaning inside the running Scene's frame callback.
 */
using System.Collections;
using System.Collections.Generic;
using Aldemex;
using UnityEngine;

namespace Aldemex
{
    /// <summary>
    /// The story scenes: the opening, the start of each act and the end of each act.
    /// Each scene builds its own stage first. After that it draws itself every frame
    /// as a function of elapsed time.
    /// </summary>
    public sealed class Cutscene
    {
        /// <summary>
        /// Holds the camera, save data, input flags and game view; every scene reads and writes
        /// that state through it.
        /// </summary>
        readonly GameRoot root;
        /// <summary>
        /// Created by NewStage and destroyed by the next NewStage or by End, so each shot's sprites
        /// live only for that shot.
        /// </summary>
        Transform stage;                      // everything this cutscene draws
        /// <summary>
        /// Filled by MakeVillageArt the first time BuildVillage runs and kept for the life of this
        /// object, so later village shots reuse the same sprites.
        /// </summary>
        Sprite sky, hills, village;           // built once

        /// <summary>
        /// Speaker prefix for Edda's lines: her name in amber rich-text colour, then spaces before
        /// the spoken words.
        /// </summary>
        const string Edda = "<color=#ffb347>Edda</color>    ";

        /// <summary>
        /// Scene writes curT before calling the frame and prevT after it; prevT starts at -1, so a
        /// cue at time 0 fires on the first frame.
        /// </summary>
        float prevT, curT;                    // elapsed time of the last frame and of this one

        /// <summary>
        /// Shortcuts to the root's lighting and UI, read from the root on each use.
        /// </summary>
        Lighting Light => root.Light;
        Ui Ui => root.Ui;

        // The lit windows of the village, in stage pixels.
        readonly List<Vector2> windows = new List<Vector2>();

        public Cutscene(GameRoot root) => this.root = root;

        // ---- the opening ----

        public IEnumerator Opening()
        {
            // Resets the skip flag and hides the game before anything is built.
            Begin();
            // The five opening shots in play order; each is a method group that builds its own
            // sprites when invoked.
            var scenes = new System.Func<IEnumerator>[]
            {
                Ember, Village, Swallowing, Hearth, Gate
            };
            foreach (var scene in scenes)
            {
                // Each shot gets an empty stage, so the previous shot's sprites are destroyed
                // first.
                NewStage();
                // A skip ends the whole opening, not just this scene.
                yield return scene();
                // Locked cutscenes ignore the skip flag here and inside Scene, so all five shots
                // play.
                if (root.SkipRequested && !root.CutsceneLocked) break;
            }
            // Runs whether the loop finished or broke, giving the screen back to the game.
            End();
        }

        // ---- the end of an act ----

        /// <summary>
        /// The end of an act: a quiet moment with the flame, then the Great Lantern
        /// lit again, then the closing card.
        /// </summary>
        public IEnumerator ActEnd(int act, int lights, int fromStage)
        {
            Begin();
            // The quiet shot and the start of the lantern shot show the world at the colour it had
            // before this act's restoration.
            WorldColor.Set(fromStage);
            NewStage();
            // act chooses Quiet's captions; lights fills in the count line.
            yield return Quiet(act, lights);
            // A skip during Quiet jumps past the lantern and the card straight to End.
            if (!(root.SkipRequested && !root.CutsceneLocked))
            {
                NewStage();
                // The target is the saved worldStage, so the blend runs from fromStage to whatever
                // stage the save now holds.
                yield return GreatLantern(act, fromStage, root.Save.worldStage);
            }
            // Set to the saved stage whether the lantern shot ran, finished or was skipped, so the
            // closing card never shows a half-blended colour.
            WorldColor.Set(root.Save.worldStage);
            if (!(root.SkipRequested && !root.CutsceneLocked))
            {
                NewStage();
                // A 6.5 s closing card over darkness; act 1 names the next act, and any other act
                // shows the thank-you line.
                yield return Scene(6.5f, t =>
                {
                    DarkOnly();
                    Sfx.SetLoops(0.3f, 0, 0);
                    // Cue(0.3f) is true only on the frame that crosses 0.3 s, so the sound plays
                    // once.
                    if (Cue(0.3f)) Sfx.Play(Sfx.Boon, 0.6f, 0.8f);
                    Ui.Title(act == 1 ? "ACT I COMPLETE" : "ACT II COMPLETE",
                        act == 1 ? "Act II · What the Forge Remembers" : "Thank you for playing the Lumaheart demo",
                        Px.Smooth(0.3f, 1.3f, t));
                });
            }
            End();
        }

        // ---- the short one before a dungeon room ----

        public IEnumerator ActIntro(int act)
        {
            Begin();
            // Intro shots use the current saved colour stage.
            WorldColor.Set(root.Save.worldStage);
            // Three shots per act: the way down, what waits below, and the title card.
            var scenes = act == 1
                ? new System.Func<IEnumerator>[] { CryptDescent, CryptCrown, () => ActCard("ACT I", "The Crypt") }
                : new System.Func<IEnumerator>[] { ForgeRoad, ForgeBreath, () => ActCard("ACT II", "What the Forge Remembers") };
            // Act 1 plays the crypt shots; any other value plays the forge shots.
            foreach (var scene in scenes)
            {
                NewStage();
                yield return scene();
                // Same skip rule as Opening: one skip ends every remaining shot.
                if (root.SkipRequested && !root.CutsceneLocked) break;
            }
            End();
        }

        /// <summary>
        /// Title card over darkness, with the title fading in between 0.2 s and 1 s.
        /// </summary>
        IEnumerator ActCard(string big, string small)
        {
            yield return Scene(4.2f, t =>
            {
                DarkOnly();
                Sfx.SetLoops(0.35f, 0.2f, 0);
                if (Cue(0.2f)) Sfx.Play(Sfx.Chime, 0.5f, 0.7f);
                Ui.Title(big, small, Px.Smooth(0.2f, 1.0f, t));
            });
        }

        /// <summary>
        /// The way down into the Crypt: a torch-lit hall with names carved in its walls,
        /// and the Keeper walking down it.
        /// </summary>
        IEnumerator CryptDescent()
        {
            // Fills the whole Game.W by Game.H grid with 32 px tiles centred at col*32+16,
            // row*32+16, so col 0 row 0 sits at (16, 16).
            int cols = Game.W, rows = Game.H;
            var torches = new List<Vector2>();
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    // Columns 7 to 12 are the floor of the hall; everything else is wall.
                    bool wall = col < 7 || col > 12;
                    // Torches sit on the two wall columns bordering the floor, on rows 1, 5, 9 and
                    // so on.
                    bool torch = wall && (col == 6 || col == 13) && row % 4 == 1;
                    Vector2 at = new Vector2(col * 32 + 16, row * 32 + 16);
                    // (col*5 + row*3) % 3 picks one of three floor variants in a fixed pattern;
                    // for example, col 8 row 0 gives 40 % 3 = 1.
                    WorldColor.Apply(Px.SprAt(stage, "Tile", torch ? Art.TorchWall : (wall ? Art.Wall : Art.Floor[(col * 5 + row * 3) % 3]), 0, at));
                    if (torch) torches.Add(at);
                    // Carvings only go on columns 5 and 14, one tile further out, and only where
                    // the hash exceeds 0.35; each gets three strokes 7 px apart.
                    if (wall && !torch && (col == 5 || col == 14) && Px.Hash(col, row, 4) > 0.35f)
                        for (int s = 0; s < 3; s++)
                        {
                            // A faint name carved into the wall.
                            var gl = Px.SprAt(stage, "Name", Px.White, 2, at + new Vector2(-8 + Px.Hash(col, row + s, 2) * 6, -8 + s * 7));
                            gl.color = new Color(0.85f, 0.8f, 0.9f, 0.35f);
                            // Scale in the file's /32 units: width 6 + hash*8, height 1.5, a thin
                            // horizontal stroke.
                            gl.transform.localScale = new Vector3((6 + Px.Hash(col, s, 3) * 8) / 32f, 1.5f / 32f, 1);
                        }
                }
            // The Keeper starts near the bottom of the hall at y 340.
            var keeper = WorldColor.Apply(Px.SprAt(stage, "Keeper", Art.Keeper, 100, new Vector2(320, 340)));

            yield return Scene(8f, t =>
            {
                Light.Strength = 0.96f;
                Sfx.SetLoops(0.45f, 0.4f, 0);
                if (Cue(0.3f)) Music.Play(Track.Crypt, 0.6f);
                // descend ramps across 0.2 to 7.5 s and moves the Keeper from y 340 up the screen
                // to y 40.
                float descend = Px.Smooth(0.2f, 7.5f, t);
                float y = Mathf.Lerp(340, 40, descend);
                // While descend is below 1, the Keeper bobs up to 2 px with |sin(10t)|; once the
                // walk is done, the bob stops.
                float wobble = descend < 1 ? Mathf.Abs(Mathf.Sin(t * 10)) * 2 : 0;
                Px.At(keeper, new Vector2(320, y - wobble));
                // The light list is rebuilt from scratch every frame, then rendered.
                Light.Clear();
                // Each torch flickers by ±2 of radius, phased by its y so neighbouring torches do
                // not pulse together.
                foreach (var p in torches) Light.Add(p.x, p.y, 80 + Mathf.Sin(t * 9 + p.y) * 2, 0);
                // The Keeper's own light sits at x 329, y+4, offset from the sprite centre, and
                // follows the walk.
                Light.Add(329, y + 4, 120 + Mathf.Sin(t * 11) * 3, 1);
                Light.Render();
                // The 0.2 s gap between the two windows leaves the caption blank for a moment.
                Caption(t, (0.5f, 3.9f, "Below the gate lies the Crypt, where Emberfall laid its Keepers to rest."),
                          (4.1f, 7.7f, "Their names are still carved in the walls."));
            });
        }

        /// <summary>
        /// The Hollow King in the dark below, only his eyes showing, with the Keeper
        /// standing at the foot of the hall.
        /// </summary>
        IEnumerator CryptCrown()
        {
            int cols = Game.W, rows = Game.H;
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    WorldColor.Apply(Px.SprAt(stage, "Tile", row < 2 ? Art.Wall : Art.Floor[(col * 5 + row * 3) % 3], 0, new Vector2(col * 32 + 16, row * 32 + 16)));
            // The King is drawn at 0.8 scale near the top, inside the dark.
            WorldColor.Apply(Px.SprAt(stage, "King", Art.King, 50, new Vector2(320, 110))).transform.localScale = Vector3.one * 0.8f;
            // Two points of light in the dark: the King's eyes. They fade in a little
            // after the glow around him starts.
            var eyes = new SpriteRenderer[]
            {
                Px.Spr(stage, "Eye", Px.White, 1001, Px.Hex("#ff6a3d")),
                Px.Spr(stage, "Eye", Px.White, 1001, Px.Hex("#ff6a3d")),
            };
            // Scale 3/32 makes each eye a tiny dot; the two are placed 8 px apart at y 105.
            foreach (var e in eyes) e.transform.localScale = Vector3.one * 3f / 32f;
            Px.At(eyes[0], new Vector2(316, 105));
            Px.At(eyes[1], new Vector2(324, 105));
            WorldColor.Apply(Px.SprAt(stage, "Keeper", Art.Keeper, 100, new Vector2(320, 330)));
            yield return Scene(8f, t =>
            {
                Light.Strength = 1.0f;
                Sfx.SetLoops(0.5f, 0.3f, 0);
                // The summon sound fires at 2.4 s, the same moment the eyes start to fade in.
                if (Cue(2.4f)) Sfx.Play(Sfx.KingSummon, 0.4f, 0.7f);
                Light.Clear();
                Light.Add(329, 334, 95 + Mathf.Sin(t * 11) * 3, 1f);
                // b ramps in from 1.8 s to 3 s, then pulses between 0.4 and 1 times that ramp,
                // since 0.7 + 0.3 sin ranges 0.4 to 1.
                float b = Px.Smooth(1.8f, 3f, t) * (0.7f + 0.3f * Mathf.Sin(t * 3));
                // The glow around the King is only added once b is positive, with radius up to 22.
                if (b > 0) Light.Add(320, 96, 22 * b, 0);
                Light.Render();
                // Eye alpha is recomputed each frame from t: 0 before 2.4 s and full by 3.2 s.
                foreach (var e in eyes) { var c = e.color; c.a = Px.Smooth(2.4f, 3.2f, t); e.color = c; }
                Caption(t, (0.5f, 3.6f, "Far below, something wears a crown."), (3.8f, 7.6f, "Every light it stole is down there, waiting to be carried home."));
            });
        }

        // The road to the old forge: roots through the walls, smoke drifting over the
        // road, and the Keeper walking down it.
        IEnumerator ForgeRoad()
        {
            int cols = Game.W, rows = Game.H;
            // The same hall the Crypt descent used.
            var puffs = new List<SpriteRenderer>();
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    // Same floor/wall split as the crypt hall: columns 7 to 12 are road.
                    bool wall = col < 7 || col > 12;
                    Vector2 at = new Vector2(col * 32 + 16, row * 32 + 16);
                    // The road from the village: clay flags against root-wall stone.
                    WorldColor.Apply(Px.SprAt(stage, "Tile", wall ? Art.Wall : Art.Floor[(col * 5 + row * 3) % 3], 0, at)).color =
                        wall ? new Color(0.96f, 0.86f, 0.78f) : new Color(0.93f, 0.83f, 0.74f);
                    // Roots grow only from wall tiles.
                    if (!wall) continue;
                    // Columns 6 and 13 border the road; where the hash passes 0.3, a tile gets two
                    // roots 14 px apart, nudged 10 px toward the road.
                    if ((col == 6 || col == 13) && Px.Hash(col, row, 5) > 0.3f)
                        for (int r = 0; r < 2; r++)
                        {
                            var rootSprite = WorldColor.Apply(Px.SprAt(stage, "Root", Px.White, 2, at + new Vector2(col == 6 ? 10 : -10, -10 + r * 14)));
                            rootSprite.color = Px.Hex("#5a3a22");
                            // Each root is 3 wide and 14 + hash*10 tall, in /32 units.
                            rootSprite.transform.localScale = new Vector3(3f / 32f, (14 + Px.Hash(col, row + r, 6) * 10) / 32f, 1);
                            // Tilt is (hash - 0.5) * 50 degrees, so a hash of 0.8 leans the root
                            // 15 degrees.
                            rootSprite.transform.localRotation = Quaternion.Euler(0, 0, (Px.Hash(row, r, 7) - 0.5f) * 50);
                        }
                }
            // Low violet smoke drifting over the road.
            for (int i = 0; i < 6; i++)
            {
                // Puff positions and sizes are set per frame in the scene lambda, not here.
                puffs.Add(Px.Spr(stage, "Smoke", Px.Disc, 120, new Color(0.28f, 0.2f, 0.4f, 0.35f)));
            }
            var keeper = WorldColor.Apply(Px.SprAt(stage, "Keeper", Art.Keeper, 100, new Vector2(320, 360)));
            yield return Scene(8f, t =>
            {
                Light.Strength = 0.96f;
                Sfx.SetLoops(0.45f, 0.35f, 0);
                if (Cue(0.3f)) Music.Play(Track.Crypt, 0.55f);
                // The horn sounds at 5.6 s, inside the second caption's window, which starts at
                // 4.1 s.
                if (Cue(5.6f)) Sfx.Play(Sfx.Bong, 0.35f, 0.45f);
                float descend = Px.Smooth(0.2f, 7.5f, t);
                // Same walk as the crypt descent, from y 360 to 60.
                float y = Mathf.Lerp(360, 60, descend);
                float wobble = descend < 1 ? Mathf.Abs(Mathf.Sin(t * 10)) * 2 : 0;
                Px.At(keeper, new Vector2(320, y - wobble));
                for (int i = 0; i < puffs.Count; i++)
                {
                    // Each puff's phase is offset 1.7 rad per index, so they drift out of step.
                    float ph = t * 0.5f + i * 1.7f;
                    // Puffs sit in three columns at x 250, 320 and 390 (i % 3) and in rows 55 px
                    // apart from y 60 to 335, swaying ±16 across and ±10 down.
                    Px.At(puffs[i], new Vector2(250 + (i % 3) * 70 + Mathf.Sin(ph) * 16, 60 + i * 55 + Mathf.Cos(ph * 0.7f) * 10));
                    // The scale factor breathes between 1 and 1.5.
                    puffs[i].transform.localScale = Vector3.one * (40 + Mathf.Sin(ph) * 8) / 32f;
                }
                Light.Clear();
                Light.Add(329, y + 4, 115 + Mathf.Sin(t * 11) * 3, 1);
                Light.Render();
                Caption(t, (0.5f, 3.9f, "Past the watchtower, the road sinks under the roots, toward the old forge."),
                          (4.1f, 7.7f, "Far ahead, the forge horn sounds once. No one is left to blow it."));
            });
        }

        // The forge itself: the bellows breathing, two vents in the floor, and Toren
        // fading in behind the bellows late in the shot.
        IEnumerator ForgeBreath()
        {
            int cols = Game.W, rows = Game.H;
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    Vector2 at = new Vector2(col * 32 + 16, row * 32 + 16);
                    WorldColor.Apply(Px.SprAt(stage, "Tile", row < 2 ? Art.Wall : Art.Floor[(col * 5 + row * 3) % 3], 0, at)).color =
                        row < 2 ? new Color(0.96f, 0.86f, 0.78f) : new Color(0.93f, 0.83f, 0.74f);
                    // Two vents halfway down the hall.
                    if (row != rows / 2) continue;
                    // The middle row (rows / 2) gets vents on columns 5 and 14, centred at x 176
                    // and 464.
                    if (col == 5 || col == 14)
                        Px.SprAt(stage, "Vent", Art.Vent, 1, at);
                }
            var bellows = WorldColor.Apply(Px.SprAt(stage, "Bellows", Art.IronBellows, 50, new Vector2(320, 130)));
            // Toren, hidden until late in the shot.
            var toren = WorldColor.Apply(Px.SprAt(stage, "Toren", Art.Toren, 49, new Vector2(320, 56)));
            // Toren starts fully transparent; the lambda fades him in.
            toren.color = new Color(1, 1, 1, 0);
            WorldColor.Apply(Px.SprAt(stage, "Keeper", Art.Keeper, 100, new Vector2(320, 340)));
            yield return Scene(8f, t =>
            {
                Light.Strength = 0.97f;
                Sfx.SetLoops(0.5f, 0.3f, 0);
                // breath swings from -1 to 1 about every 3.9 s (2π / 1.6).
                float breath = Mathf.Sin(t * 1.6f);
                // Two rumbles, at 1 s and 4.9 s, each firing once.
                if (Cue(1f) || Cue(4.9f)) Sfx.Play(Sfx.Rumble, 0.35f, 0.6f);
                // The bellows widen as they flatten: at breath 1 the scale is 1.4 by 1.24, at -1
                // it is 1.2 by 1.36.
                bellows.transform.localScale = new Vector3(1.3f + 0.1f * breath, 1.3f - 0.06f * breath, 1);
                // The bellows' alpha and their light both ramp over 0.5 to 2.5 s.
                bellows.color = new Color(1, 1, 1, Px.Smooth(0.5f, 2.5f, t));
                // Toren reaches at most 0.9 alpha, between 4 and 5.5 s.
                toren.color = new Color(1, 1, 1, Px.Smooth(4f, 5.5f, t) * 0.9f);
                Light.Clear();
                Light.Add(329, 344, 90 + Mathf.Sin(t * 11) * 3, 1);
                // Once fully in, the bellows light pulses with breath between radius 40 and 80.
                Light.Add(320, 170, (60 + 20 * breath) * Px.Smooth(0.5f, 2.5f, t), 0.7f);
                // The vents' glow.
                Light.Add(176, 208, 30, 0);
                // 176 and 464 are the centres of columns 5 and 14, matching the vent tiles.
                Light.Add(464, 208, 30, 0);
                // Toren's light joins after 4 s, growing on the same ramp as his fade.
                if (t > 4f) Light.Add(320, 60, 36 * Px.Smooth(4f, 5.5f, t), 0);
                Light.Render();
                Caption(t, (0.5f, 3.8f, "In the dark forge, something breathes in and out like great bellows."),
                          (4f, 7.6f, "Toren, the village smith, is chained to its furnace, feeding it shade-iron."));
            });
        }

        // ---- the opening's scenes ----

        // A single flame in the dark.
        IEnumerator Ember()
        {
            // The flame is an amber disc placed at the centre and stretched each frame.
            var flame = Px.Spr(stage, "Flame", Px.Disc, 200, Amber);
            Px.At(flame, new Vector2(320, 200));
            yield return Scene(5f, t =>
            {
                // Two sines at 13 and 7.3 rad/s, each halved, give a flicker between -1 and 1 that
                // does not repeat quickly.
                float flicker = Mathf.Sin(t * 13) * 0.5f + Mathf.Sin(t * 7.3f) * 0.5f;
                // The flame is 6 wide and 7 to 11 tall in /32 units.
                flame.transform.localScale = new Vector3(6f / 32f, (9 + flicker * 2) / 32f, 1);
                Sfx.SetLoops(0.25f, 0.45f, 0);
                Music.Play(Track.Menu, 0.55f);
                Light.Strength = 1f;
                Light.Clear();
                // The light's radius breathes with the flame, 38 to 46.
                Light.Add(320, 200, 42 + flicker * 4, 1);
                Light.Render();
                Caption(t, (0.8f, 4.7f, "Once, the sun rose over Emberfall."));
            });
        }

        // The village at sunset, every window lit, the camera drifting slowly across.
        IEnumerator Village()
        {
            // Both outputs are discarded: this shot never moves the sun or tints the sky.
            BuildVillage(out _, out _);
            // World colour is forced to full for the village at sunset, unlike the intro shots,
            // which use the save.
            WorldColor.Set(WorldColor.Full);
            yield return Scene(8f, t =>
            {
                // The camera pans from -0.5 to 0.5 across the 8 s shot and is centred at 4 s.
                root.CamOffset = new Vector2(Mathf.Lerp(-0.5f, 0.5f, t / 8f), 0);
                Sfx.SetLoops(0.45f, 0, 0);
                if (Cue(0.6f)) Sfx.Play(Sfx.Chime, 0.25f, 0.5f);
                // Strength 0 with an empty light list renders the lighting pass with nothing
                // added.
                Light.Strength = 0f;
                Light.Clear();
                Light.Render();
                Caption(t, (0.5f, 3.9f, "Every window held a light,"),
                          (4f, 7.7f, "and every light was someone."));
            });
        }

        // The ground cracks, the sun sinks, the Hollow King rises, and the lights of the
        // windows fly one by one into the pit.
        IEnumerator Swallowing()
        {
            // Rebuilds the village and keeps the sky and sun renderers so they can be darkened and
            // sunk; BuildVillage also fills windows if this shot runs first.
            BuildVillage(out var skyR, out var sun);
            // The crack sits at the pit the wisps fly into, (320, 334); the lambda grows its scale
            // to 3 by 2 between 1 and 2.4 s.
            var crack = WorldColor.Apply(Px.SprAt(stage, "Crack", Art.Crack, -9, new Vector2(320, 334)));
            // The King starts below at y 420 at double size, with order value -12, under the
            // village's -10, so he rises from behind it.
            var king = WorldColor.Apply(Px.SprAt(stage, "King", Art.King, -12, new Vector2(320, 420)));
            king.transform.localScale = Vector3.one * 2f;
            var eyes = new SpriteRenderer[]
            {
                Px.Spr(stage, "Eye", Px.White, 1001, Px.Hex("#ff6a3d")),
                Px.Spr(stage, "Eye", Px.White, 1001, Px.Hex("#ff6a3d")),
            };
            foreach (var e in eyes) e.transform.localScale = Vector3.one * 6f / 32f;
            // One dark cover and one wisp per lit window, in the same order as windows, so index i
            // matches across all three lists.
            var covers = new List<SpriteRenderer>();
            var wisps = new List<SpriteRenderer>();
            foreach (var w in windows)
            {
                // The 8 px cover matches a 4-texel window drawn at the village's 2x scale.
                var cover = Px.SprAt(stage, "Dark window", Px.White, -8, w);
                cover.color = Px.Hex("#241b2b");
                cover.transform.localScale = Vector3.one * 8f / 32f;
                // Covers and wisps start hidden; the lambda enables each one when its window's
                // turn comes.
                cover.enabled = false;
                covers.Add(cover);
                var wisp = Px.SprAt(stage, "Wisp", Art.Wisp, -5, w);
                wisp.enabled = false;
                wisps.Add(wisp);
            }
            Vector2 pit = new Vector2(320, 334);
            yield return Scene(13.6f, t =>
            {
                // dark ramps over 0.5 to 4 s and drives the loop volume, the sky tint and the
                // light strength.
                float dark = Px.Smooth(0.5f, 4f, t);
                Sfx.SetLoops(0.45f + 0.2f * dark, 0, 0);
                if (Cue(0.8f)) Music.Play(Track.None, 1f);
                if (Cue(1f)) Sfx.Play(Sfx.Rumble, 0.9f, 1f);
                if (Cue(2.4f)) Sfx.Play(Sfx.Rumble, 0.7f, 0.8f);
                if (Cue(4.3f)) Sfx.Play(Sfx.Roar, 0.9f, 0.8f);
                // One wisp sound per window, 0.2 s apart from 6 s, each pitched 0.04 higher than
                // the last.
                for (int i = 0; i < windows.Count; i++)
                    if (Cue(6 + i * 0.2f)) Sfx.Play(Sfx.Wisp, 0.18f, 0.75f + i * 0.04f);
                skyR.color = Color.Lerp(Color.white, new Color(0.28f, 0.2f, 0.38f), dark);
                // World colour drains from Full to 0 between 5 and 8.5 s.
                WorldColor.Set(Mathf.Lerp(WorldColor.Full, 0, Px.Smooth(5f, 8.5f, t)));
                Light.Strength = 0.9f * dark;
                // quake is a half sine over 1 to 5.5 s: 0 at both ends, with a peak of 1 at 3.25
                // s.
                float quake = t > 1 && t < 5.5f ? Mathf.Sin((t - 1) / 4.5f * Mathf.PI) : 0;
                // The camera jitters randomly inside a circle of radius 0.09 × quake each frame
                // and snaps to zero outside the quake.
                root.CamOffset = quake > 0 ? Random.insideUnitCircle * 0.09f * quake : Vector2.zero;
                // The sun sinks from y 250 to 430 over 1.5 to 4.5 s, behind the hills (-14 against
                // its -15).
                Px.At(sun, new Vector2(470, Mathf.Lerp(250, 430, Px.Smooth(1.5f, 4.5f, t))));
                crack.transform.localScale = new Vector3(Px.Smooth(1f, 2.4f, t) * 3, Px.Smooth(1f, 2.4f, t) * 2, 1);
                // The King rises from y 420 to 282 over 3.8 to 7 s, then bobs ±2; the eyes follow
                // 14 px above his centre, 20 px apart.
                float ky = Mathf.Lerp(420, 282, Px.Smooth(3.8f, 7f, t));
                Px.At(king, new Vector2(320, ky + Mathf.Sin(t * 2) * 2));
                Px.At(eyes[0], new Vector2(310, ky - 14));
                Px.At(eyes[1], new Vector2(330, ky - 14));
                Light.Clear();
                // His glow appears only after 4.2 s.
                if (t > 4.2f) Light.Add(320, ky, 60, 0);
                for (int i = 0; i < windows.Count; i++)
                {
                    // Window i's light leaves at 6 + 0.2i s; with the village's eleven windows,
                    // the last leaves at 8 s.
                    float start = 6 + i * 0.2f;
                    // u is the flight progress over 1.6 s, clamped to 0..1.
                    float u = Mathf.Clamp01((t - start) / 1.6f);
                    // The cover shows from the moment the window's light leaves, and it stays.
                    covers[i].enabled = t >= start;
                    wisps[i].enabled = t >= start && u < 1;
                    // Before its turn, each window adds a small glow of radius 18.
                    if (t < start)
                        Light.Add(windows[i].x, windows[i].y, 18, 0);
                    else if (u < 1)
                    {
                        Vector2 from = windows[i];
                        // The control point is 30% of the way toward x 320 and 110 px above the
                        // window, so each wisp arcs up before diving.
                        Vector2 mid = new Vector2(from.x + (320 - from.x) * 0.3f, from.y - 110);
                        // Squaring u makes the wisp start slowly and speed into the pit; at u 0.5
                        // the curve parameter is 0.25.
                        Vector2 p = Bezier(from, mid, pit, u * u);
                        Px.At(wisps[i], p);
                        Light.Add(p.x, p.y, 26, 0);
                    }
                }
                Light.Render();
                foreach (var e in eyes) { var c = e.color; c.a = Px.Smooth(4.6f, 5.6f, t); e.color = c; }
                // Four lines back to back, with a 0.2 s gap between each.
                Caption(t, (1.5f, 5.2f, "Then the Hollow King woke beneath the crypt,"),
                          (5.4f, 8f, "and swallowed the dawn."),
                          (8.2f, 10.8f, "He took every light in Emberfall."),
                          (11f, 13.2f, "And with the lights, he took our people: Mira, Toren, little Neri."));
            });
            // The last quake frame may leave an offset, and a skip can end the shot mid-quake, so
            // the offset is cleared after the shot either way.
            root.CamOffset = Vector2.zero;
        }

        // Edda at the hearth hands the last flame to the Keeper's lantern.
        IEnumerator Hearth()
        {
            // Zooms the camera in on the hearth; ResetCamera(true) at the end puts the cutscene
            // view back.
            root.ViewHalfHeight = 3.6f;
            root.ViewHalfWidth = 6.4f;
            root.CamCenter = new Vector2(320, 214);
            WorldColor.Set(root.Save.worldStage);
            // Only rows 2–11 and columns 3–16 are tiled; rows below 8 are wall.
            for (int row = 2; row < 12; row++)
                for (int col = 3; col < 17; col++)
                    WorldColor.Apply(Px.SprAt(stage, "Tile", row < 8 ? Art.Wall : Art.Floor[(col * 5 + row * 3) % 3], 0, new Vector2(col * 32 + 16, row * 32 + 16)));
            WorldColor.Apply(Px.SprAt(stage, "Hearth", Art.Hearth, 5, new Vector2(320, 216))).transform.localScale = Vector3.one * 2f;
            WorldColor.Apply(Px.SprAt(stage, "Edda", Art.Edda, 100, new Vector2(262, 262)));
            var keeper = WorldColor.Apply(Px.SprAt(stage, "Keeper", Art.Keeper, 101, new Vector2(520, 262)));
            // Flipped to face left, toward Edda and the hearth.
            keeper.flipX = true;
            var ember = Px.Spr(stage, "Ember", Px.Disc, 200, Px.Hex("#ffcf5a"));
            ember.transform.localScale = Vector3.one * 5f / 32f;
            // Hidden until its flight between 5.8 and 7.4 s.
            ember.enabled = false;
            yield return Scene(11f, t =>
            {
                Light.Strength = 0.96f;
                float walk = Px.Smooth(0.3f, 2.8f, t);
                // The Keeper walks left from x 520 to 372 over 0.3 to 2.8 s; the bob runs only
                // mid-walk.
                float x = Mathf.Lerp(520, 372, walk);
                float wobble = walk > 0 && walk < 1 ? Mathf.Abs(Mathf.Sin(t * 12)) * 2 : 0;
                Px.At(keeper, new Vector2(x, 262 - wobble));
                // The lantern is 9 px left of the Keeper and 4 px lower, so it ends at (363, 266),
                // long before the ember flies there.
                Vector2 lantern = new Vector2(x - 9, 266);
                float flicker = Mathf.Sin(t * 11) * 3 + Mathf.Sin(t * 5.7f) * 2;
                // fly drives both the ember's path and the fall of the second loop volume from
                // 0.35 to 0.1; that volume then gains 0.4 as the lantern lights, 7.3 to 8.4 s.
                float fly = Px.Smooth(5.8f, 7.4f, t);
                Sfx.SetLoops(0.3f, Mathf.Lerp(0.35f, 0.1f, fly) + 0.4f * Px.Smooth(7.3f, 8.4f, t), 0);
                // Music starts at 7.35 s together with the chime, as the lantern catches.
                if (Cue(7.35f)) Music.Play(Track.Menu, 0.55f);
                if (Cue(5.8f)) Sfx.Play(Sfx.Wisp, 0.3f, 0.8f);
                if (Cue(7.35f)) Sfx.Play(Sfx.Chime, 0.55f, 1f);
                Light.Clear();
                // The hearth fire shrinks from radius 105 to 22 as the ember leaves, 5.8 to 7.8 s,
                // on top of a ±5 flicker.
                Light.Add(320, 236, Mathf.Lerp(105, 22, Px.Smooth(5.8f, 7.8f, t)) + flicker, 0.8f);
                // The comparisons are strict, so the ember shows only inside the open interval
                // 5.8..7.4 s.
                ember.enabled = t > 5.8f && t < 7.4f;
                if (ember.enabled)
                {
                    // The ember arcs from the hearth at (320, 236) through (350, 170) to the
                    // lantern.
                    Vector2 p = Bezier(new Vector2(320, 236), new Vector2(350, 170), lantern, fly);
                    Px.At(ember, p);
                    Light.Add(p.x, p.y, 28, 0.8f);
                }
                float lit = Px.Smooth(7.3f, 8.4f, t);
                // The lantern light grows from radius 30 to 120, plus flicker.
                if (lit > 0) Light.Add(lantern.x, lantern.y, 30 + 90 * lit + flicker, 1);
                Light.Render();
                // Edda's lines carry her speaker prefix.
                Caption(t, (2.6f, 5.6f, Edda + "This was the last flame your mother sheltered. Hold it close."),
                          (7.8f, 10.8f, Edda + "Find the light they stole, child. Bring our people home."));
            });
            // Puts back the camera view changed at the top of this shot.
            root.ResetCamera(true);
        }

        // The Keeper walks up to the gate, the doors open, and the title comes up.
        IEnumerator Gate()
        {
            var doors = new List<SpriteRenderer>();
            var torches = new List<Vector2>();
            for (int row = 0; row < Game.H; row++)
                for (int col = 0; col < Game.W; col++)
                {
                    Vector2 at = new Vector2(col * 32 + 16, row * 32 + 16);
                    // Row 5 is the gate wall: torches at columns 6 and 13, and the two door tiles
                    // at 9 and 10.
                    bool torch = row == 5 && (col == 6 || col == 13);
                    bool door = row == 5 && (col == 9 || col == 10);
                    // Rows 0 to 5 are wall; everything below is floor.
                    Sprite sprite = row <= 5
                        ? (torch ? Art.TorchWall : door ? Art.DoorClosed : Art.Wall)
                        : Art.Floor[(col * 5 + row * 3) % 3];
                    var tile = WorldColor.Apply(Px.SprAt(stage, "Tile", sprite, 0, at));
                    // Door renderers are kept so their sprite can switch when the gate opens.
                    if (door) doors.Add(tile);
                    if (torch) torches.Add(at);
                }
            var keeper = WorldColor.Apply(Px.SprAt(stage, "Keeper", Art.Keeper, 100, new Vector2(320, 400)));
            yield return Scene(8.5f, t =>
            {
                Light.Strength = 0.95f;
                float walk = Px.Smooth(0.3f, 3.6f, t);
                // The Keeper walks up from y 400 to 214 over 0.3 to 3.6 s, stopping just below the
                // door row at y 176.
                float y = Mathf.Lerp(400, 214, walk);
                float wobble = walk > 0 && walk < 1 ? Mathf.Abs(Mathf.Sin(t * 12)) * 2 : 0;
                Px.At(keeper, new Vector2(320, y - wobble));
                // open turns true at 3.9 s and stays true; the door sprites are reassigned every
                // frame from it.
                bool open = t >= 3.9f;
                Sfx.SetLoops(0.45f, 0.4f, 0);
                if (Cue(3.9f)) Sfx.Play(Sfx.Door, 0.8f, 1f);
                if (Cue(4.3f)) Sfx.Play(Sfx.Chime, 0.5f, 0.75f);
                foreach (var d in doors) d.sprite = open ? Art.DoorOpen : Art.DoorClosed;
                Light.Clear();
                // Torch flicker is phased by x in this shot.
                foreach (var p in torches) Light.Add(p.x, p.y, 85 + Mathf.Sin(t * 9 + p.x) * 2, 0);
                Light.Add(329, y + 4, 150 + Mathf.Sin(t * 11) * 3, 1);
                // Light from the open doorway grows to radius 90 over 3.9 to 4.8 s.
                if (open) Light.Add(320, 176, 90 * Px.Smooth(3.9f, 4.8f, t), 0);
                Light.Render();
                // The title fades in from 4.3 to 5.3 s, after the door sound and the chime.
                Ui.Title("LUMAHEART", "Act I  ·  Stage 1  ·  The Last Lantern", Px.Smooth(4.3f, 5.3f, t));
            });
        }

        // ---- the end of an act's scenes ----

        // The Keeper lights the Great Lantern, and colour flows back into the world.
        IEnumerator GreatLantern(int act, int from, int to)
        {
            for (int row = 0; row < Game.H; row++)
                for (int col = 0; col < Game.W; col++)
                {
                    Vector2 at = new Vector2(col * 32 + 16, row * 32 + 16);
                    // Rows 0 to 2 are wall, with torches on row 2 at columns 4 and 15, whose
                    // centres (144, 80) and (496, 80) match the two fixed lights below.
                    Sprite sprite = row < 3
                        ? ((col == 4 || col == 15) && row == 2 ? Art.TorchWall : Art.Wall)
                        : Art.Floor[(col * 5 + row * 3) % 3];
                    var tile = WorldColor.Apply(Px.SprAt(stage, "Tile", sprite, 0, at));
                    // Act 2 tints every tile the same warm clay colours the forge shots use.
                    if (act == 2)
                        tile.color = row < 3 ? new Color(0.96f, 0.86f, 0.78f) : new Color(0.93f, 0.83f, 0.74f);
                }
            // Unlike the tiles and the Keeper, the lantern is not passed through WorldColor.Apply.
            var lantern = Px.SprAt(stage, "Great Lantern", Art.GreatLanternDark, 90, new Vector2(320, 150));
            lantern.transform.localScale = Vector3.one * 2f;
            var keeper = WorldColor.Apply(Px.SprAt(stage, "Keeper", Art.Keeper, 100, new Vector2(320, 360)));
            var ember = Px.Spr(stage, "Ember", Px.Disc, 200, Px.Hex("#ffcf5a"));
            ember.transform.localScale = Vector3.one * 6f / 32f;
            ember.enabled = false;
            // True when the target colour stage is higher than the starting one; it selects the
            // extra Boon sound and the middle caption.
            bool restores = to > from;
            // Acts other than 1 and 2 fall back to a generic name.
            string name = act == 1 ? "the Cinder Lantern" : act == 2 ? "the Forge Lantern" : "a Source Lantern";
            yield return Scene(11.5f, t =>
            {
                Light.Strength = 0.95f;
                float walk = Px.Smooth(0.3f, 2.6f, t);
                // The Keeper walks from y 360 to 250 over 0.3 to 2.6 s.
                float y = Mathf.Lerp(360, 250, walk);
                float wobble = walk > 0 && walk < 1 ? Mathf.Abs(Mathf.Sin(t * 12)) * 2 : 0;
                Px.At(keeper, new Vector2(320, y - wobble));
                Vector2 hand = new Vector2(329, y + 4);
                // The ember flies from the Keeper's hand at (329, y+4), through (370, 190), to the
                // lantern flame at (320, 160) between 3 and 3.9 s.
                float fly = Px.Smooth(3f, 3.9f, t);
                ember.enabled = t > 3f && t < 3.9f;
                if (ember.enabled) Px.At(ember, Bezier(hand, new Vector2(370, 190), new Vector2(320, 160), fly));
                // The lantern switches to its lit sprite at 3.9 s, the end of the flight.
                bool lit = t >= 3.9f;
                lantern.sprite = lit ? Art.GreatLanternLit : Art.GreatLanternDark;
                float bloom = Px.Smooth(3.9f, 5.6f, t);
                // Shrine and chime play together on the lighting frame.
                if (Cue(3.9f))
                {
                    Sfx.Play(Sfx.Shrine, 0.7f, 0.8f);
                    Sfx.Play(Sfx.Chime, 0.5f, 0.7f);
                }
                if (Cue(4.6f) && restores) Sfx.Play(Sfx.Boon, 0.5f, 0.7f);
                Sfx.SetLoops(0.35f, 0.3f + 0.3f * bloom, 0);
                // World colour blends from from to to over 4.3 to 7.4 s; when the two are equal,
                // it stays put.
                WorldColor.Set(Mathf.Lerp(from, to, Px.Smooth(4.3f, 7.4f, t)));
                Light.Clear();
                Light.Add(144, 80, 70 + Mathf.Sin(t * 9) * 2, 0);
                Light.Add(496, 80, 70 + Mathf.Sin(t * 9 + 2) * 2, 0);
                Light.Add(hand.x, hand.y, 120 + Mathf.Sin(t * 11) * 3, 1);
                if (ember.enabled)
                {
                    // Recomputes the point the sprite was placed at, so the light follows the
                    // ember.
                    Vector2 p = Bezier(hand, new Vector2(370, 190), new Vector2(320, 160), fly);
                    Light.Add(p.x, p.y, 30, 0.8f);
                }
                // The lantern light blooms from radius 40 to 340 over 3.9 to 5.6 s.
                if (lit) Light.Add(320, 160, 40 + 300 * bloom + Mathf.Sin(t * 7) * 4, 1);
                Light.Render();
                // The middle line depends on restores, and the last line on act.
                Caption(t, (0.5f, 3.6f, "Here hangs " + name + ", cold since the dawn was stolen."),
                          (4.2f, 7.8f, restores ? "It burns again, and warm colour flows back into the world." : "It burns again, and the colour that came back holds fast."),
                          (8f, 11.1f, act == 1 ? "<color=#6fa0ff>Mira</color>    Look. The fire has colour again."
                                      : act == 2 ? "Green climbs the vines again. Copper shines on the forge tools."
                                      : "Another Source Lantern burns."));
            });
        }

        // The flame alone again, and how many lights the lantern now holds.
        IEnumerator Quiet(int act, int lights)
        {
            var flame = Px.Spr(stage, "Flame", Px.Disc, 200, Amber);
            Px.At(flame, new Vector2(320, 200));
            yield return Scene(10.5f, t =>
            {
                float flicker = Mathf.Sin(t * 13) * 0.5f + Mathf.Sin(t * 7.3f) * 0.5f;
                flame.transform.localScale = new Vector3(6f / 32f, (9 + flicker * 2) / 32f, 1);
                Sfx.SetLoops(0.3f, 0.45f, 0);
                if (Cue(3.5f)) Sfx.Play(Sfx.Shrine, 0.5f, 1f);
                Light.Strength = 1f;
                Light.Clear();
                Light.Add(320, 200, 70 + flicker * 4, 1);
                Light.Render();
                // Act 1 gets the crypt lines; any other act gets the forge lines.
                if (act == 1)
                {
                    // lights is inserted as a number; for example, 7 gives "7 lights rest in your
                    // lantern."
                    Caption(t, (0.5f, 3.3f, "The Crypt falls quiet."),
                              (3.5f, 6.6f, lights + " lights rest in your lantern."),
                              (6.8f, 10.3f, "Far off, a second lantern pulses faintly, toward the old forge."));
                    // return leaves only this frame's lambda call, so the forge captions are
                    // skipped for act 1.
                    return;
                }
                Caption(t, (0.5f, 3.3f, "The forge falls still."),
                          (3.5f, 6.6f, lights + " lights rest in your lantern."),
                          (6.8f, 10.3f, "Toren knows the way home. The Forge Lantern waits behind the great furnace."));
            });
        }

        // ---- shared ----

        void Begin()
        {
            // Clearing the flag first keeps an earlier skip from ending this cutscene at once.
            root.SkipRequested = false;
            root.Game.Visible = false;
            Ui.HudVisible = false;
            // The skip hint shows only when the cutscene can be skipped.
            Ui.SkipHint = !root.CutsceneLocked;
            root.ResetCamera(true);
        }

        void End()
        {
            // Unity's overloaded bool test on the Transform is false when it is null or already
            // destroyed.
            if (stage) Object.Destroy(stage.gameObject);
            stage = null;
            // Blanks caption and title so nothing lingers over play.
            Ui.Caption("", 0);
            Ui.Title("", "", 0);
            Ui.SkipHint = false;
            // Returns the lighting to gameplay strength after the scenes set their own.
            Light.Strength = Lighting.PlayStrength;
            root.ResetCamera(false);
            root.Game.Visible = true;
            // Colour returns to the saved stage, whatever the last scene blended to.
            WorldColor.Set(root.Save.worldStage);
        }

        void NewStage()
        {
            // Destroys the previous shot's objects before building the next.
            if (stage) Object.Destroy(stage.gameObject);
            stage = new GameObject("Cutscene").transform;
            // Parented with worldPositionStays false, so its local transform is kept relative to
            // the root.
            stage.SetParent(root.transform, false);
            Light.ClearTrail();
            WorldColor.SetPool(false);
            Ui.Caption("", 0);
            Ui.Title("", "", 0);
            // Undoes any camera change made by the previous shot.
            root.ResetCamera(true);
        }

        /// <summary>
        /// A dark screen with no lights, used under title cards.
        /// </summary>
        void DarkOnly()
        {
            Light.Strength = 1f;
            Light.Clear();
            Light.Render();
        }

        /// <summary>
        /// Runs one scene: calls <paramref name="frame"/> with the elapsed time every frame,
        /// fading in at the start and out at the end, until the time is up or the player
        /// skips or presses on.
        /// </summary>
        IEnumerator Scene(float duration, System.Action<float> frame)
        {
            float t = 0;
            // -1 lets a cue at 0 s fire on the first frame.
            prevT = -1;
            // The real-time start and the frame statistics only feed the two log lines.
            float realStart = Time.realtimeSinceStartup;
            float maxDt = 0, sumDt = 0;
            int frames = 0;
            Debug.Log("[LB] Scene start (" + duration + " s), colour " + WorldColor.Current.ToString("0.00") + ", timeScale " + Time.timeScale);
            while (t < duration)
            {
                // When locked, neither a skip nor a next-press can end the scene early.
                if (!root.CutsceneLocked)
                {
                    // A skip leaves at once, without the end fade and the extra frame below.
                    if (root.SkipRequested) yield break;
                    // Presses are ignored for the first 0.4 s; a press after that ends this scene
                    // only and still runs the end steps below.
                    if (t > 0.4f && root.NextPressed()) break;
                }
                // curT must be set before the frame so Cue sees this frame's time, and prevT after
                // it so the next frame compares against this one.
                curT = t;
                frame(t);
                prevT = t;
                // Fade alpha is 1 at t 0 and 0.5 at 0.25 s, and it reaches 0 by 0.5 s; it climbs
                // back to 1 over the last 0.45 s, so in an 8 s scene it starts rising at 7.55 s.
                Ui.FadeAlpha = Mathf.Max(1 - t / 0.5f, (t - (duration - 0.45f)) / 0.45f);
                // Time advances by scaled delta time, so the time scale changes scene speed; the
                // loop stops once t reaches duration, so frame never sees that value and cues set
                // at or past it never fire.
                t += Time.deltaTime;
                frames++;
                sumDt += Time.deltaTime;
                maxDt = Mathf.Max(maxDt, Time.unscaledDeltaTime);
                yield return null;
            }
            // Alpha is held at 1 for one more frame before control returns.
            Ui.FadeAlpha = 1;
            Debug.Log("[LB] Scene end after " + (Time.realtimeSinceStartup - realStart).ToString("0.0") + " s real, " + frames + " frames, game " + sumDt.ToString("0.0") + " s, slowest frame " + maxDt.ToString("0.000") + " s, colour " + WorldColor.Current.ToString("0.00"));
            yield return null;
        }

        // Shows the caption whose time window holds t, faded in and out at its edges.
        void Caption(float t, params (float from, float to, string text)[] lines)
        {
            // Lines are checked in order, and the first whose window holds t wins; windows include
            // both ends.
            foreach (var line in lines)
            {
                if (t < line.from || t > line.to) continue;
                // Alpha is the smaller of a 0.4 s fade-in and a 0.4 s fade-out; for (0.5, 3.9), t
                // 0.7 falls in the fade-in and t 3.7 in the fade-out.
                Ui.Caption(line.text, Mathf.Min(Px.Smooth(line.from, line.from + 0.4f, t), 1 - Px.Smooth(line.to - 0.4f, line.to, t)));
                return;
            }
            // Outside every window, the caption is cleared.
            Ui.Caption("", 0);
        }

        // True on the one frame in which the scene's time passes the given moment.
        bool Cue(float at) => prevT < at && curT >= at;

        /// <summary>
        /// Quadratic Bezier from a to b pulled toward c: u 0 gives a, u 1 gives b, and u 0.5 gives
        /// a/4 + c/2 + b/4.
        /// </summary>
        static Vector2 Bezier(Vector2 a, Vector2 c, Vector2 b, float u) =>
            Vector2.Lerp(Vector2.Lerp(a, c, u), Vector2.Lerp(c, b, u), u);

        void BuildVillage(out SpriteRenderer skyR, out SpriteRenderer sun)
        {
            // The art is built only on the first call; sky stays set afterward.
            if (sky == null) MakeVillageArt();
            // Order values run from the sky at -20 through the halo at -16, the sun at -15, the
            // hills at -14 and the village at -10, up to the cover below the stage at -7.
            skyR = WorldColor.Apply(Px.Spr(stage, "Sky", sky, -20, Color.white));
            sun = Px.Spr(stage, "Sun", Px.Disc, -15, Px.Hex("#ffcf6a"));
            sun.transform.localScale = Vector3.one * 70f / 32f;
            Px.At(sun, new Vector2(470, 250));
            // The halo is a child of the sun, so it sinks with it, at 2.1 times the sun's size.
            Px.Spr(sun.transform, "Halo", Px.Disc, -16, new Color(1f, 0.8f, 0.45f, 0.25f)).transform.localScale = Vector3.one * 2.1f;
            WorldColor.Apply(Px.Spr(stage, "Hills", hills, -14, Color.white));
            WorldColor.Apply(Px.Spr(stage, "Village", village, -10, Color.white));
            // Covers everything below the stage in the camera's background colour.
            var below = Px.Spr(stage, "Below stage", Px.White, -7, root.Cam.backgroundColor);
            // Scaled 40 by 6 and placed at y 480, below the stage.
            below.transform.localScale = new Vector3(40, 6, 1);
            Px.At(below, new Vector2(320, 480));
        }

        void MakeVillageArt()
        {
            Color top = Px.Hex("#1f1730"), horizon = Px.Hex("#d9805a");
            sky = Px.Make(Px.Fill(320, 192, (x, y) =>
            {
                // Texture rows count up from the bottom, so y 0 is the horizon colour and y 192
                // the top colour; the 0.8 power moves the blend toward the top colour faster near
                // the bottom.
                Color c = Color.Lerp(horizon, top, Mathf.Pow(y / 192f, 0.8f));
                // A few stars high up.
                if (y > 110 && Px.Hash(x, y, 11) > 0.996f) c = Color.Lerp(c, Color.white, 0.6f);
                return c;
            }, FilterMode.Point), 16, new Vector2(0, 1));

            Color hill = Px.Hex("#3b2a44"), hill2 = Px.Hex("#2f2238");
            hills = Px.Make(Px.Fill(320, 192, (x, y) =>
            {
                // near is the front ridge height, about 35 to 57 texels; far is the back ridge,
                // about 47 to 77.
                float near = 46 + 7 * Mathf.Sin(x * 0.03f + 1) + 4 * Mathf.Sin(x * 0.11f);
                float far = 62 + 10 * Mathf.Sin(x * 0.021f) + 5 * Mathf.Sin(x * 0.07f + 2);
                // The near ridge is checked first, so it wins wherever it is taller than the far
                // one.
                if (y < near) return hill2;
                if (y < far) return hill;
                return Color.clear;
            }, FilterMode.Point), 16, new Vector2(0, 1));

            // Left edge, width, wall height, roof height.
            var houses = new (int x, int w, int h, int roof)[]
            {
                (8, 26, 24, 12), (40, 22, 30, 10), (70, 28, 22, 14), (102, 22, 28, 10),
                (198, 24, 26, 12), (228, 30, 22, 14), (264, 22, 32, 10), (292, 24, 24, 12),
            };
            // Pixel buffer in row-major order, index y * 320 + x, with y 0 at the bottom; unset
            // entries are transparent.
            var px = new Color[320 * 192];
            Color ground = Px.Hex("#2a2030"), groundDark = Px.Hex("#241b2b");
            Color wall = Px.Hex("#4a3a48"), wallEdge = Px.Hex("#3a2c3a"), roofColor = Px.Hex("#2e2232");
            Color lit = Px.Hex("#ffd36a"), doorColor = Px.Hex("#1c1520");
            // Rows 0 to 24 are the ground strip, speckled darker where the hash passes 0.8.
            for (int y = 0; y < 25; y++)
                for (int x = 0; x < 320; x++)
                    px[y * 320 + x] = Px.Hash(x, y, 5) > 0.8f ? groundDark : ground;
            // The window list is refilled along with the texture, so the two always match.
            windows.Clear();
            foreach (var (hx, hw, hh, roof) in houses)
            {
                // Walls stand on the ground at row 25 and rise hh rows, with a darker edge column
                // on each side.
                for (int y = 25; y < 25 + hh; y++)
                    for (int x = hx; x < hx + hw; x++)
                        px[y * 320 + x] = x == hx || x == hx + hw - 1 ? wallEdge : wall;
                for (int r = 0; r < roof; r++)
                {
                    // inset narrows the roof row by row: for hw 26 and roof 12, row 0 gives -2 (2
                    // texels of eaves on each side) and row 11 gives 11 * 15 / 12 - 2 = 11 in
                    // integer maths.
                    int inset = r * (hw / 2 + 2) / roof - 2;
                    // Negative insets widen a row past the walls, so the x range check keeps eaves
                    // inside the texture row.
                    for (int x = hx + inset; x < hx + hw - inset; x++)
                        if (x >= 0 && x < 320) px[(25 + hh + r) * 320 + x] = roofColor;
                }
                // A 4 by 8 door centred on the house, drawn over the wall.
                int door = hx + hw / 2 - 2;
                for (int y = 25; y < 33; y++)
                    for (int x = door; x < door + 4; x++)
                        px[y * 320 + x] = doorColor;
                // Windows sit 10 rows below the top of the wall.
                int wy = 25 + hh - 10;
                // Houses 26 or more wide get two windows, 4 in from each side; narrower ones get a
                // single window 3 in from the left.
                foreach (int wx in hw >= 26 ? new[] { hx + 4, hx + hw - 8 } : new[] { hx + 3 })
                {
                    for (int y = wy; y < wy + 4; y++)
                        for (int x = wx; x < wx + 4; x++)
                            px[y * 320 + x] = lit;
                    // Stage position of the window's centre: texel (wx+2, wy+2) doubled, with y
                    // flipped from the bottom-up texture to the top-down stage; the first house's
                    // left window at texel (14, 41) maps to (28, 302).
                    windows.Add(new Vector2((wx + 2) * 2, (192 - (wy + 2)) * 2));
                }
            }
            // Above the ground strip, texels that nothing drew are set to Color.clear.
            for (int i = 0; i < px.Length; i++)
                if (px[i].a == 0 && i >= 25 * 320) px[i] = Color.clear;
            // Point filtering and clamping keep the pixel art crisp at the edges.
            var tex = new Texture2D(320, 192, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            tex.SetPixels(px);
            tex.Apply(false);
            village = Px.Make(tex, 16, new Vector2(0, 1));
        }

        /// <summary>
        /// The flame colour shared by Ember and Quiet, the same hex as Edda's name tag.
        /// </summary>
        static readonly Color Amber = Px.Hex("#ffb347");
    }
}
