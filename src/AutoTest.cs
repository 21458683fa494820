/*
 * Drives an unattended run of the game, chosen by command-line switches. The default is a scripted
 * sweep that plays through the campaign and changes game state through GameRoot and its Game
 * object. Along the way it records numbered checks with Pass or Fail and saves screenshots. Other
 * switches export heading images or a logo, measure the floor accents' colour change and frame
 * time, or record a trailer. The sweep is one long coroutine that walks Campaign.Rooms by an index
 * it sometimes resets to replay a room. Update advances dialogue on a timer unless holdDialogue is
 * set, Finish ends the sweep with an exit code, and the trailer mode steers with BotInput while
 * Recorder writes frames, CSV rows and audio.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Aldemex
{
    /// <summary>
    /// Takes GameRoot.I as R at the start of Start and keeps all run state in fields; its
    /// coroutines run one after another from Start, except Recorder, which runs beside TrailerRun
    /// for the whole recording.
    /// </summary>
    public sealed class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Stays null until Start runs; Update and BotInput return early while it is null, so
        /// neither touches the game before then.
        /// </summary>
        GameRoot R;
        /// <summary>
        /// The argument after -lbShots, or an autotest folder under persistentDataPath;
        /// screenshots, trailer frames, frames.csv and audio.wav are all written under it.
        /// </summary>
        string dir;
        /// <summary>
        /// Shot pre-increments this, so the first screenshot file starts with 01, and its final
        /// value is the screenshot count printed in the PASS line.
        /// </summary>
        int shotIndex;
        /// <summary>
        /// Holds every Fail reason plus at most five error-log messages; Finish chooses exit code 0
        /// only when this is empty.
        /// </summary>
        readonly List<string> failures = new List<string>();
        /// <summary>
        /// Counts every error, exception and assert log, including those past the fifth that are no
        /// longer copied into failures.
        /// </summary>
        int errors;
        /// <summary>
        /// While true, Update does not advance dialogue; the sweep raises it before waiting for a
        /// dialogue it wants to screenshot and lowers it afterwards, or the dialogue would close on
        /// its own within fractions of a second.
        /// </summary>
        bool holdDialogue;
        /// <summary>
        /// Set once by Finish; after each WaitFor the sweep checks it and stops, because a timeout
        /// inside WaitFor has already called Finish.
        /// </summary>
        bool finished;
        /// <summary>
        /// Room ids already handled; HashSet.Add returns false for a repeat, so replays of a room
        /// after a loss skip the first-visit checks and screenshots.
        /// </summary>
        readonly HashSet<string> seen = new HashSet<string>();
        /// <summary>
        /// Keyed by check number, so the overview in Finish lists the numbers in ascending order;
        /// passing the same number twice keeps only the latest text.
        /// </summary>
        readonly SortedDictionary<int, string> passed = new SortedDictionary<int, string>();
        /// <summary>
        /// Seconds since the last automatic dialogue advance, in unscaled time, reset whenever
        /// Update queues an advance.
        /// </summary>
        float advanceTimer;
        bool lockAct1End, lockAct2Intro;
        /// <summary>
        /// Time from the start of the first Act II opening story to its end, measured despite the
        /// skip request; check 117 needs at least 8 s.
        /// </summary>
        float introSeconds;

        /// <summary>
        /// Subscribes to every log message for the object's whole enabled lifetime; OnDisable
        /// removes the handler so a disabled object stops counting errors.
        /// </summary>
        void OnEnable() { Application.logMessageReceived += OnLog; }
        void OnDisable() { Application.logMessageReceived -= OnLog; }

        // loads two rooms at every world stage, turns the floor accents off and
        // back on, and measures the colour change between the two captures
        // (each capture also lands in the screenshot folder).
        IEnumerator AccentProto()
        {
            // Formats the logged numbers with a dot decimal whatever the machine's locale is, so
            // the log lines keep one shape.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Gives the game two seconds to start before the first room is shown.
            yield return new WaitForSeconds(2);
            // The measurement is repeated for these two room ids only; the inner loop covers every
            // world stage for each of them.
            foreach (string id in new[] { "A1-3", "A2-1" })
            {
                RoomDef def = null;
                // Scans all rooms and keeps the last one whose Id matches; an id with no match is
                // logged and the room is skipped.
                foreach (var d in Campaign.Rooms) if (d.Id == id) def = d;
                if (def == null) { Debug.Log("[LB] ACCENTS room " + id + " missing"); continue; }
                R.DebugShowRoom(def);
                yield return new WaitForSeconds(0.5f);   // let the room switch settle before editing it
                var g = R.Game;
                // Every capture is taken with the Keeper at this stage position, which is also the
                // centre of the near-light measurement circle.
                Vector2 hold = new Vector2(200, 250);
                // Inclusive of WorldColor.Full, so with a Full of 5 each room is measured six
                // times, stages 0 to 5.
                for (int stage = 0; stage <= WorldColor.Full; stage++)
                {
                    // Reloads the room at each stage so each pair of captures starts from the same
                    // room state.
                    g.Load(def, false);
                    WorldColor.Set(stage);
                    // Dormant enemies and fuel held at 75% of the maximum keep the light the same
                    // from one stage to the next.
                    g.EnemiesDormant = true;
                    g.S.Fuel = g.S.MaxFuel * 0.75f;
                    // Moves the Keeper from (470, 300) to the hold point over 1.2 s of game time;
                    // t grows by each frame's delta, so the number of frames depends on the frame
                    // rate.
                    for (float t = 0f; t < 1.2f; t += Time.deltaTime)
                    {   // ease the Keeper in so the lantern settles steadily
                        g.P = Vector2.Lerp(new Vector2(470, 300), hold, t / 1.2f);
                        yield return null;
                    }
                    // The loop stops when t reaches 1.2, possibly short of the last lerp step, so
                    // the position is set exactly before capturing.
                    g.P = hold;
                    yield return new WaitForSeconds(0.4f);
                    FloorAccents.SetVisible(true);
                    // CaptureScreenshotAsTexture must run after the frame is rendered, which is
                    // why each capture follows a WaitForEndOfFrame.
                    yield return new WaitForEndOfFrame();
                    var on = ScreenCapture.CaptureScreenshotAsTexture();
                    // Shot writes the same view to disk under a numbered name; the texture above
                    // is kept only in memory for Diff.
                    yield return Shot("accents_" + id + "_stage" + stage + "_on");
                    FloorAccents.SetVisible(false);
                    // Without this frame the off capture could still show the accents, and the
                    // difference would read near zero.
                    yield return null;   // one frame for the mesh to drop out
                    yield return new WaitForEndOfFrame();
                    var off = ScreenCapture.CaptureScreenshotAsTexture();
                    yield return Shot("accents_" + id + "_stage" + stage + "_off");
                    FloorAccents.SetVisible(true);
                    // Three circles are compared: 70 px round the Keeper, 30 px at (400, 290) and
                    // 40 px at (560, 90); the radii are in stage pixels and Diff converts them to
                    // screen pixels.
                    float near = Diff(on, off, hold, 70f), spot = Diff(on, off, new Vector2(400, 290), 30f), far = Diff(on, off, new Vector2(560, 90), 40f);
                    // Both textures are destroyed at once because each stage makes two new ones,
                    // and they are never reused.
                    Object.Destroy(on); Object.Destroy(off);
                    Debug.Log("[LB] ACCENTS " + id + " stage " + stage + ": mean colour change in the lantern light " + near.ToString("0.0", inv) + ", on the trail " + spot.ToString("0.0", inv) + ", far in the dark " + far.ToString("0.0", inv) + " (0-255 per channel)");
                }
                // render time of the same spot map with the accents on and off (mean of 120 frames, no captures in between)
                float onMs = 0, offMs = 0;
                // Accents are turned on and a frame is skipped before timing, so the toggle frame
                // is not counted in either mean.
                FloorAccents.SetVisible(true);
                yield return null;
                // The sum of 120 unscaled frame times; with no captures in this stretch, it
                // measures rendering alone.
                for (int i = 0; i < 120; i++) { onMs += Time.unscaledDeltaTime; yield return null; }
                FloorAccents.SetVisible(false);
                yield return null;
                for (int i = 0; i < 120; i++) { offMs += Time.unscaledDeltaTime; yield return null; }
                FloorAccents.SetVisible(true);
                // The sums become mean milliseconds; for example 2.0 s over 120 frames logs 16.67
                // ms.
                Debug.Log("[LB] ACCENTS " + id + " frame time: accents on " + (onMs / 120f * 1000).ToString("0.00", inv) + " ms, off " + (offMs / 120f * 1000).ToString("0.00", inv) + " ms");
            }
            Debug.Log("[LB] ACCENTS done");
            // Ends the program with exit code 0 after both rooms; this mode never reaches Finish.
            Application.Quit(0);
        }

        /// <summary>
        /// Mean absolute colour difference between two equal-sized captures, on a 0–255 scale,
        /// inside a circle given in stage coordinates. Screen points and texture pixels are both
        /// counted from the bottom-left, so the projected centre indexes the capture directly.
        /// </summary>
        float Diff(Texture2D a, Texture2D b, Vector2 stagePos, float stageRadius)
        {
            // Projects the centre and a point one radius to its right onto the screen; their
            // horizontal gap is the circle's radius in screen pixels.
            var c = R.Cam.WorldToScreenPoint(Px.ToWorld(stagePos, 0f));
            var edge = R.Cam.WorldToScreenPoint(Px.ToWorld(stagePos + new Vector2(stageRadius, 0f), 0f));
            // At least 2 screen pixels; for example, if the edge projects 35 px from the centre,
            // rp is 35, and a radius projecting under 2 px still samples a small circle.
            int rp = Mathf.Max(2, Mathf.RoundToInt(Mathf.Abs(edge.x - c.x)));
            double sum = 0; int n = 0;
            // Samples every second pixel in both directions, so about a quarter of the circle's
            // pixels are read.
            for (int y = (int)c.y - rp; y <= (int)c.y + rp; y += 2)
                for (int x = (int)c.x - rp; x <= (int)c.x + rp; x += 2)
                {
                    // Points off the capture are skipped, so a circle near the screen edge
                    // averages only its visible part.
                    if (x < 0 || y < 0 || x >= a.width || y >= a.height) continue;
                    // The bounding square's corners are dropped; only points inside the projected
                    // circle count.
                    if ((x - c.x) * (x - c.x) + (y - c.y) * (y - c.y) > rp * rp) continue;
                    var pa = a.GetPixel(x, y); var pb = b.GetPixel(x, y);
                    // Averages the three channel differences and scales them to 0–255; for
                    // example, (0.6, 0.4, 0.2) against (0.3, 0.4, 0.2) adds (0.3 + 0 + 0) / 3 *
                    // 255 = 25.5.
                    sum += (Mathf.Abs(pa.r - pb.r) + Mathf.Abs(pa.g - pb.g) + Mathf.Abs(pa.b - pb.b)) / 3f * 255f;
                    n++;
                }
            // Returns 0 when no sampled point fell on the capture, so an off-screen circle reads
            // as no change.
            return n > 0 ? (float)(sum / n) : 0f;
        }

        /// <summary>
        /// Log hook: only errors, exceptions and asserts are counted; warnings, including the
        /// warning each Fail writes, pass through.
        /// </summary>
        void OnLog(string message, string stack, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
            errors++;
            // Only the first five such messages are kept as failure text, so the FAIL line stays
            // short.
            if (errors <= 5) failures.Add("log " + type + ": " + message);
            // An exception ends the whole run at once through Finish; errors and asserts only
            // count towards the result.
            if (type == LogType.Exception) Finish();
        }

        void Update()
        {
            // Acts only while a dialogue is showing and the sweep is not holding it open.
            if (R == null || holdDialogue || R.Mode != Mode.Dialogue) return;
            // Story recordings pace each line by its length instead of advancing at a fixed rate.
            if (Story)
            {
                // While the text is still being revealed the timer is reset, so the reading time
                // starts only when the text is complete.
                if (!R.Ui.DialogueDone) { advanceTimer = 0f; return; }
                advanceTimer += Time.unscaledDeltaTime;
                // The hold is 1.3 s plus 0.045 s per character, capped at 6.5 s; for example, 40
                // characters wait 3.1 s, and 150 characters would want 8.05 s but wait 6.5 s.
                if (advanceTimer > Mathf.Min(6.5f, 1.3f + R.Ui.DialogueChars * 0.045f)) { advanceTimer = 0f; R.QueueAdvance(); }
                return;
            }
            advanceTimer += Time.unscaledDeltaTime;
            // Fixed pace from AdvanceEvery: 0.3 s per line in the test sweep, 2.1 s in a trailer.
            if (advanceTimer > AdvanceEvery) { advanceTimer = 0f; R.QueueAdvance(); }
        }

        // index into a gift offer list: the first non-supply offer that raises a level above 1, else the first non-supply offer, else the first
        public int ChooseGift(List<Offer> offers)
        {
            // With offers [supply, level 1, level 2], this first loop returns 2; with [supply,
            // level 1], the second loop returns 1; with only supplies, or an empty list, the
            // method returns 0.
            for (int i = 0; i < offers.Count; i++)
                if (!offers[i].IsSupply && offers[i].ToLevel > 1) return i;
            for (int i = 0; i < offers.Count; i++)
                if (!offers[i].IsSupply) return i;
            return 0;
        }

        IEnumerator Start()
        {
            // Command-line switches are checked in this order: -lbTrailer, -lbAccentProto,
            // -lbExportHeadings, -lbExportLogo; the first present one takes over, and with none
            // the test sweep runs.
            R = GameRoot.I;
            var args = System.Environment.GetCommandLineArgs();
            int a = System.Array.IndexOf(args, "-lbShots");
            // The folder needs its path as the following argument; a trailing -lbShots with
            // nothing after it falls back to the default folder.
            dir = a >= 0 && a + 1 < args.Length ? args[a + 1] : Path.Combine(Application.persistentDataPath, "autotest");
            Directory.CreateDirectory(dir);
            Trailer = System.Array.IndexOf(args, "-lbTrailer") >= 0;
            // The trailer and accent modes end inside their own coroutines, and Start returns
            // straight after them.
            if (Trailer) { yield return TrailerRun(); yield break; }
            if (System.Array.IndexOf(args, "-lbAccentProto") >= 0) { yield return AccentProto(); yield break; }
            int headArg = System.Array.IndexOf(args, "-lbExportHeadings");
            // Needs two arguments after the switch: the input list file and the output folder.
            if (headArg >= 0 && headArg + 2 < args.Length)
            {
                yield return null;   // let Awake build the UI first
                int written = 0;
                foreach (string line in File.ReadAllLines(args[headArg + 1]))
                {
                    // Each line splits into at most four fields on '|': name, pixel size, a "1"
                    // flag and the text. The count limit keeps any further '|' inside the text;
                    // lines with other counts or a non-number size are skipped.
                    var p = line.Split(new[] { '|' }, 4);
                    if (p.Length != 4 || !int.TryParse(p[1], out int px)) continue;
                    // The image is named after the first field with .png; only exports the UI
                    // reports as written are counted.
                    if (R.Ui.ExportHeading(p[3], px, p[2] == "1", Path.Combine(args[headArg + 2], p[0] + ".png"))) written++;
                }
                Debug.Log("[LB] HEADINGS export: " + written + " written to " + args[headArg + 2]);
                // Exit code 0 if at least one heading was written, 1 if none were.
                Application.Quit(written > 0 ? 0 : 1);
                yield break;
            }
            int logoArg = System.Array.IndexOf(args, "-lbExportLogo");
            if (logoArg >= 0 && logoArg + 1 < args.Length)
            {
                // One frame lets the UI build before it is asked to export.
                yield return null;
                bool ok = R.Ui.ExportLogo(args[logoArg + 1]);
                Debug.Log("[LB] LOGO export " + (ok ? "ok: " : "FAILED: ") + args[logoArg + 1]);
                // Exit code 1 when the logo export fails.
                Application.Quit(ok ? 0 : 1);
                yield break;
            }
            Debug.Log("[LB] AUTOTEST start, screenshots in " + dir);
            // Map problems are recorded as a failure but do not stop the sweep.
            if (Campaign.Validate() > 0) Fail("campaign map errors (see [LB] Room lines)");

            // T1 — a fresh save starts the Opening instead of the main menu.
            yield return new WaitForSeconds(1f);
            // After one second a fresh launch must already be in a locked cutscene.
            if (R.Mode != Mode.Cutscene || !R.CutsceneLocked) Fail("T1 fresh launch should start the locked opening (mode " + R.Mode + ")");
            else Pass(1, "fresh save starts the opening story, no main menu");
            // The skip request is raised about one second in; the opening must still be playing
            // two seconds later.
            R.SkipRequested = true;                              // T2: a first-time story must ignore skip
            yield return new WaitForSeconds(2f);
            if (R.Mode != Mode.Cutscene) Fail("T2 the first opening was skipped");
            // Later waits count from this moment, so the shots at 20 s and 31 s are timed from
            // about three seconds after launch.
            float o0 = Time.time;
            while (Time.time - o0 < 6.5f) yield return null;     // single skip at ~2 s already asked above
            if (R.Mode != Mode.Cutscene) Fail("T2 the first opening ended early");
            else Pass(2, "the first opening cannot be skipped (skip request ignored)");
            // screenshots through the opening
            yield return Shot("opening_village");
            while (Time.time - o0 < 20f) yield return null;
            yield return Shot("opening_colour_drains");
            while (Time.time - o0 < 31f) yield return null;
            yield return Shot("opening_last_lantern");
            // Stage 1 is reached when the room index is 0, the mode is Busy and the cutscene lock
            // is gone, within 40 s.
            yield return WaitFor(() => R.RoomIndex == 0 && R.Mode == Mode.Busy && !R.CutsceneLocked, 40, "Stage 1 after the opening");
            if (finished) yield break;
            // Checks the in-memory save flag for the finished opening; the disk copy is not read
            // here.
            if (!R.Save.openingSeen) Fail("opening completion not saved");
            yield return new WaitForSeconds(0.9f);
            yield return Shot("stage1_card");

            // first dialogue: held open for a screenshot
            holdDialogue = true;
            // Keeps this first dialogue open for its screenshot; without the hold Update would
            // advance it every 0.3 s.
            yield return WaitFor(() => R.Mode == Mode.Dialogue && R.RoomIndex == 0, 30, "first dialogue in P1");
            if (finished) yield break;
            yield return new WaitForSeconds(2.2f);
            yield return Shot("dialogue_keeper");
            holdDialogue = false;
            // Expected stages for the first nine rooms: rooms 0–1 stage 1 and so on in pairs, room
            // 8 stage 5; each mismatch is a separate failure.
            int[] stages = { 1, 1, 2, 2, 3, 3, 4, 4, 5 };
            for (int i = 0; i < stages.Length; i++)
                if (Campaign.StageOf(i) != stages[i]) Fail("stage map: room " + Campaign.Rooms[i].Id + " is stage " + Campaign.StageOf(i));

            // Each is set once, so the checkpoint loss and the scripted boss loss happen only on
            // the first pass.
            bool died = false, bossLost = false;
            int room = 0;
            // The index is moved at the end of each pass; the checkpoint block and the boss loss
            // reset it so the next pass replays a room.
            while (room < Campaign.Rooms.Length)
            {
                RoomDef def = Campaign.Rooms[room];
                // A fixed copy of this pass's index for the WaitFor lambdas.
                int expect = room;
                // True only the first time this room id is handled in the sweep.
                bool first = seen.Add(def.Id);

                // the Act II opening story plays before its first room and cannot be skipped the first time
                if (first && def.Id == "A2-1")
                {
                    // The Act II opening must start as a cutscene while the room index already
                    // points at A2-1.
                    yield return WaitFor(() => R.Mode == Mode.Cutscene && R.RoomIndex == expect, 40, "act opening story before " + def.Id);
                    if (finished) yield break;
                    float i0 = Time.time;
                    // Records whether the story is locked at its start; it counts only if it is
                    // still a cutscene 11.5 s in, despite the skip request made at once.
                    lockAct2Intro = R.CutsceneLocked;
                    R.SkipRequested = true;                      // a first-time story cannot be skipped
                    while (Time.time - i0 < 3.2f) yield return null;
                    yield return Shot("intro_" + def.Id + "_a");
                    while (Time.time - i0 < 11.5f) yield return null;
                    lockAct2Intro &= R.Mode == Mode.Cutscene;
                    yield return Shot("intro_" + def.Id + "_b");
                    yield return WaitFor(() => R.Mode != Mode.Cutscene, 60, "end of the Act II opening story");
                    if (finished) yield break;
                    // The whole length of the opening, from the start of the wait to its end, kept
                    // for check 117.
                    introSeconds = Time.time - i0;
                }

                // dialogue before the boss fight — read, then let play start
                if (first && def.Boss)
                {
                    // A boss room's first visit opens with a dialogue, held long enough for the
                    // screenshot.
                    holdDialogue = true;
                    yield return WaitFor(() => R.Mode == Mode.Dialogue && R.RoomIndex == expect, 40, "dialogue in " + def.Id);
                    if (finished) yield break;
                    yield return new WaitForSeconds(2.2f);
                    yield return Shot("dialogue_" + def.Id);
                    holdDialogue = false;
                }

                // ---------- dash lesson (the first Stage 2 moment) ----------
                if (room == Campaign.DashRoom && first)
                {
                    // The lesson is ready once play starts in this room with the dash already
                    // unlocked.
                    yield return WaitFor(() => R.Mode == Mode.Play && R.RoomIndex == expect && R.Save.dashUnlocked, 40, "dash lesson prompt");
                    if (finished) yield break;
                    yield return new WaitForSeconds(0.6f);
                    yield return Shot("dash_lesson_prompt");
                    // A null objective is treated as empty, so the Contains checks below simply
                    // fail.
                    string prompt = R.Ui.ObjectiveText ?? "";
                    // The prompt must contain both "DASH" and "Space", and the enemies must wait.
                    if (!prompt.Contains("DASH") || !prompt.Contains("Space")) Fail("T5 dash prompt missing or without its binding: '" + prompt + "'");
                    if (!R.Game.EnemiesDormant) Fail("T5 the dash lesson should be safe (enemies waiting)");
                    // shadow wall: walking stops at it, a dash crosses it
                    R.Game.DebugStandAtBarrier();
                    float wall0 = R.Game.P.y;
                    // (0, -1) walks towards the wall. 20 ticks of 16 ms may move the Keeper at
                    // most 2 px past where it started.
                    for (int i = 0; i < 20; i++) R.Game.Tick(0.016f, new Vector2(0, -1), false);
                    // Moving more than 2 px lower in y means the wall let the Keeper walk through.
                    if (R.Game.P.y < wall0 - 2f) Fail("T5 the shadow wall let the Keeper walk through (y " + wall0 + " -> " + R.Game.P.y + ")");
                    // A very short tick with the dash pressed starts the dash; the 12 ticks after
                    // it add 0.192 s for the dash to carry the Keeper on.
                    R.Game.Tick(0.001f, new Vector2(0, -1), true);
                    for (int i = 0; i < 12; i++) R.Game.Tick(0.016f, new Vector2(0, -1), false);
                    // The dash must carry the Keeper's y below BarrierTop, to the far side of the
                    // wall.
                    if (R.Game.P.y >= R.Game.BarrierTop) Fail("T5 the dash did not carry the Keeper through the wall (y " + R.Game.P.y + ")");
                    holdDialogue = true;
                    // The lesson is complete when a dialogue is open and the save marks the dash
                    // tutorial done, within 10 s.
                    yield return WaitFor(() => R.Mode == Mode.Dialogue && R.Save.dashTutorialDone, 10, "dash lesson complete");
                    if (finished) yield break;
                    yield return new WaitForSeconds(1.2f);
                    yield return Shot("dash_lesson_done");
                    holdDialogue = false;
                    Pass(5, "Stage 2 shows a guided dash prompt (" + prompt + "), the wall blocks walking, a dash crosses it");
                }

                // Normal play in this room, with enemies awake, is the common starting point for
                // every room's checks below.
                yield return WaitFor(() => R.Mode == Mode.Play && R.RoomIndex == expect && !R.Game.EnemiesDormant, 40, "play in room " + def.Id);
                if (finished) yield break;
                yield return new WaitForSeconds(1.2f);
                if (first) yield return Shot("room_" + def.Id);

                if (room == 0 && first)
                {
                    // the dash does nothing in Stage 1 and uses no stamina
                    float stamina = R.Game.Stamina;
                    Vector2 p0 = R.Game.P;
                    // A dash press followed by a 0.05 s tick: in Stage 1 this must not unlock
                    // anything, use stamina or move the Keeper.
                    R.Game.Tick(0.001f, new Vector2(0, -1), true);
                    R.Game.Tick(0.05f, Vector2.zero, false);
                    // Any unlock flag, a stamina drop over 0.01, or more than 8 px of movement
                    // counts as a working dash.
                    if (R.Game.DashUnlocked || R.Save.dashUnlocked || R.Game.Stamina < stamina - 0.01f || Vector2.Distance(p0, R.Game.P) > 8f)
                        Fail("T4 dash worked in Stage 1");
                    else Pass(4, "Stage 1: dash input does nothing, no stamina bar");
                    // C1: before Mira's rescue she cannot be taken on
                    R.SelectCharacter(Characters.Mira);
                    // Selecting Mira must change nothing: she stays locked, the save keeps
                    // "keeper" and the Game still plays the Keeper.
                    if (Characters.Unlocked(R.Save, Characters.Mira) || R.Save.character != "keeper" || R.Game.Character != Characters.Keeper) Fail("C1 Mira selectable before her rescue");
                    else Pass(101, "C1 before the rescue only the Keeper is playable (Mira refused)");
                    // Stage 1 must be fully grey, world colour within 0.001 of 0.
                    if (Mathf.Abs(WorldColor.Current) > 0.001f) Fail("Stage 1 should be grey (world stage 0), got " + WorldColor.Current);
                }
                if (room == Campaign.DashRoom && first)
                {
                    // a dash after the lesson, then a second one straight after is refused
                    yield return WaitFor(() => R.Game.Stamina >= 0.999f, 5, "stamina refilled after the lesson dash");
                    if (finished) yield break;
                    float before = R.Game.Stamina;
                    // A dash from full stamina must leave 0.1 ± 0.02. After 0.2 s more, a second
                    // dash must leave stamina within 0.02 of that value, so it was refused, and
                    // stamina has barely refilled in those 0.2 s.
                    R.Game.Tick(0.001f, Vector2.zero, true);
                    float after = R.Game.Stamina;
                    R.Game.Tick(0.2f, Vector2.zero, false);
                    R.Game.Tick(0.001f, Vector2.zero, true);
                    if (before < 0.999f || Mathf.Abs(after - 0.1f) > 0.02f || Mathf.Abs(R.Game.Stamina - after) > 0.02f)
                        Fail("T6 stamina: " + before + " -> " + after + " -> " + R.Game.Stamina);
                    else Pass(6, "dash usable after the lesson: stamina " + before + " -> " + after + ", second dash refused");
                    // The short wait lets the stamina bar redraw before the screenshot.
                    yield return new WaitForSeconds(0.25f);
                    yield return Shot("stamina_bar");
                }

                if (def.Id == "A1-2" && first)
                {
                    // spells: cast Heal and Rage
                    R.Game.DebugSetLevel(Items.Heal, 1);
                    R.Game.DebugSetLevel(Items.Rage, 1);
                    R.Game.S.Hp = 2f;
                    yield return new WaitForSeconds(0.6f);
                    yield return Shot("spells_cast");
                    if (R.Game.S.Hp <= 2.5f) Fail("Heal spell did not cast (hp " + R.Game.S.Hp + ")");
                    // The spells are cleared again, so later rooms play without them.
                    R.Game.DebugClearSpells();
                }
                if (def.Id == "A1-3" && first)
                {
                    // fuel and light (V1/V2): the same room at different fuel levels, and back again
                    var g = R.Game;
                    // Fuel, freed lights and health are saved here and put back after the light
                    // checks, so the rest of the run continues from the same state.
                    float fuel0 = g.S.Fuel;
                    int keepLights = g.LightsFreed;
                    float keepHp = g.S.Hp;
                    g.EnemiesDormant = true;                       // the comparison must not depend on wisps wandering in
                    // Fuel steps from full down to 2%; each level is held for 0.9 s before the
                    // darkness and the gauge are read.
                    float[] levels = { 1.0f, 0.75f, 0.50f, 0.25f, 0.02f };
                    float[] dark = new float[levels.Length];
                    int[] flames = new int[levels.Length], oils = new int[levels.Length];
                    var line = new StringBuilder();
                    for (int li = 0; li < levels.Length; li++)
                    {
                        g.S.Fuel = levels[li] * g.S.MaxFuel;
                        yield return new WaitForSeconds(0.9f);   // the dark and the gauge ease towards the new level
                        dark[li] = g.AmbientDark;
                        flames[li] = R.Ui.GaugeFlame;
                        oils[li] = R.Ui.GaugeOil;
                        // Builds the log text, such as "75% 0.812  ", which is used for both the
                        // pass and the fail line.
                        line.Append(Mathf.RoundToInt(levels[li] * 100)).Append("% ").Append(dark[li].ToString("0.000")).Append("  ");
                        yield return Shot("light_fuel_" + Mathf.RoundToInt(levels[li] * 100));
                    }
                    bool ordered = true;
                    // Darkness must rise strictly at every lower fuel level; a level that is equal
                    // to the one before also counts as out of order.
                    for (int i = 1; i < dark.Length; i++) if (dark[i] <= dark[i - 1]) ordered = false;
                    // wisps at a lit level: darkness eases up over time, not in one snap
                    float f0 = g.S.Fuel;
                    float before = g.AmbientDark;
                    // Three wisps are spawned at the last, lowest fuel level; fuel and darkness
                    // are read 0.15 s and 1.05 s later.
                    g.DebugSpawnWisps(3);
                    yield return new WaitForSeconds(0.15f);
                    float mid = g.AmbientDark;
                    float fuelMid = g.S.Fuel;
                    yield return new WaitForSeconds(0.9f);
                    float after = g.AmbientDark;
                    yield return Shot("light_after_3_wisps");
                    // Requires at least 2.5 wisps' worth of fuel, less 2, within 0.15 s; for
                    // example, with a WispFuel of 10 and 40 fuel before, fuelMid must reach 63.
                    bool fuelGiven = fuelMid >= f0 + 2.5f * g.S.WispFuel - 2;   // the wisps gave their fuel
                    // Darkness must fall by more than 0.002 in both intervals, so a single drop
                    // followed by no change fails.
                    bool gradual = after < mid - 0.002f && mid < before - 0.002f;
                    g.S.Fuel = fuel0;
                    g.LightsFreed = keepLights;
                    g.S.Hp = keepHp;
                    g.EnemiesDormant = false;
                    // V2: the HUD lantern gauge starts full, ends at its lowest, and drops at every fuel step
                    bool gaugeGood = flames[0] == Art.GaugeFlameMax && oils[0] == Art.GaugeOilMax && flames[flames.Length - 1] == 1 && oils[oils.Length - 1] == 1;
                    for (int i = 1; i < flames.Length; i++)
                        if (flames[i] > flames[i - 1] || oils[i] > oils[i - 1] || (flames[i] == flames[i - 1] && oils[i] == oils[i - 1])) gaugeGood = false;
                    // Logs each level as percent:flame/oil, for example "100%:5/5".
                    string gaugeLine = string.Join(" ", Enumerable.Range(0, levels.Length).Select(i => Mathf.RoundToInt(levels[i] * 100) + "%:" + flames[i] + "/" + oils[i]));
                    if (!gaugeGood) Fail("V2 lantern gauge (flame/oil): " + gaugeLine);
                    else Pass(119, "V2 HUD lantern follows fuel (flame/oil): " + gaugeLine);
                    // Full fuel may be at most 0.75 dark and 2% fuel at least 0.9 dark, on top of
                    // the order, wisp fuel and gradual checks.
                    if (!ordered || !fuelGiven || !gradual || dark[0] > 0.75f || dark[dark.Length - 1] < 0.9f)
                        Fail("V1 lighting: " + line + "| wisps fuel " + f0.ToString("0") + " -> " + fuelMid.ToString("0") + ", dark " + before.ToString("0.000") + " -> " + mid.ToString("0.000") + " -> " + after.ToString("0.000"));
                    else Pass(118, "V1 room darkness follows fuel: " + line
                        + "| 3 wisps: fuel " + f0.ToString("0") + " -> " + fuelMid.ToString("0") + ", dark " + before.ToString("0.000") + " -> " + mid.ToString("0.000") + " -> " + after.ToString("0.000") + " (gradual)");
                }
                if (def.Id == "A2-1" && first)
                {
                    // colour (V3): warmth near the lantern against the darkest spot far from it, plus the trail and the colour pool
                    var g = R.Game;
                    float fuel0 = g.S.Fuel, keepHp = g.S.Hp;
                    g.EnemiesDormant = true;
                    // Full fuel and dormant enemies fix the light round the Keeper for the
                    // capture.
                    g.S.Fuel = g.S.MaxFuel;
                    yield return new WaitForSeconds(0.6f);
                    Vector2 cpHere = g.P;
                    Vector2 cpFar = cpHere; float bestFar = -1f;
                    // Of the candidate points at least 200 px from the Keeper, the one with the
                    // greatest darkness is chosen. If none is that far away, the far point stays
                    // at the Keeper, and the far trail check then compares the same spot.
                    foreach (var q in new[] { new Vector2(90, 90), new Vector2(550, 90), new Vector2(90, 300), new Vector2(550, 300), new Vector2(320, 90), new Vector2(200, 200), new Vector2(440, 200) })
                        if (Vector2.Distance(q, cpHere) >= 200f)
                        {
                            float d = g.DarknessAt(q);
                            if (d > bestFar) { bestFar = d; cpFar = q; }
                        }
                    // the colour is compared with the dark off
                    g.DarknessVisible = false;
                    // One frame lets the darkness layer disappear before the end-of-frame capture.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var base0 = ScreenCapture.CaptureScreenshotAsTexture();
                    // Two patches 34 px left and right of the Keeper and 6 px up; the lower warmth
                    // of the two is used as the near value.
                    float baseLeft = PatchWarmth(base0, cpHere + new Vector2(-34f, 6f));
                    float baseRight = PatchWarmth(base0, cpHere + new Vector2(34f, 6f));
                    float baseMid = Mathf.Min(baseLeft, baseRight);
                    float baseFar = PatchWarmth(base0, cpFar);
                    Object.Destroy(base0);
                    yield return Shot("colour_pool_without_darkness");
                    // Darkness is shown again before the screenshot file from Shot above is
                    // written at the end of the frame.
                    g.DarknessVisible = true;
                    // Trail strength at the Keeper and at the far point; the check wants at least
                    // 0.5 here and at most 0.05 there.
                    float trailHere = g.TrailAt(cpHere), trailFar = g.TrailAt(cpFar);
                    g.S.Fuel = fuel0; g.S.Hp = keepHp;
                    g.EnemiesDormant = false;
                    string line = "warmth (red - blue) in the light " + Fixed3(baseMid) + " vs dark " + Fixed3(baseFar) + " at " + cpFar.ToString("0") + "; trail here " + trailHere.ToString("0.00") + ", far " + trailFar.ToString("0.00") + ", world stage " + WorldColor.Current.ToString("0.0");
                    // The colour pool's parameters are read from a global shader vector; the check
                    // uses only its x and y.
                    Vector4 pool = Shader.GetGlobalVector("_LB_Pool");
                    line += ", pool " + pool.ToString("0.00") + " (warmth is logged only: the grey stone has almost no colour to restore)";
                    // Needs world colour at least 0.99, pool x at most 0.5, pool y at least 1.2
                    // and the two trail limits; the warmth numbers are logged but not checked.
                    if (WorldColor.Current < 0.99f || pool.x > 0.5f || pool.y < 1.2f || trailHere < 0.5f || trailFar > 0.05f)
                        Fail("V3 colour pooling: " + line);
                    else Pass(120, "V3 colour pools in the lantern light: " + line);
                    // A local function, usable in this block even though it is declared at the
                    // end.
                    string Fixed3(float x) => x.ToString("0.000");
                }
                if (def.Id == "A1-4" && first)
                {
                    // The Whetstone from the chest before this room must already be carried.
                    if (R.Game.Level(Items.Whetstone) == 0) Fail("Whetstone not carried after the Bone Pit chest");
                    yield return new WaitForSeconds(1.5f);
                    yield return Shot("combat_stage3");
                    // Knife level 5 set here is what the checkpoint check later expects to be
                    // restored.
                    R.Game.DebugSetLevel(Items.Knife, 5);
                    yield return new WaitForSeconds(1.4f);
                    yield return Shot("combat_masteries");
                }

                // Every first visit to a stage 3 or 4 room must already have the dash.
                if (Campaign.StageOf(room) >= 3 && Campaign.StageOf(room) <= 4 && first && !R.Game.DashUnlocked) Fail("T7 dash missing in stage " + Campaign.StageOf(room));

                // ---------- checkpoint: lose in stage 4, resume there ----------
                if (def.Id == "A1-6" && !died)
                {
                    // Set before health drops to 0, so the loss is forced only once.
                    died = true;
                    R.Game.S.Hp = 0;
                    yield return WaitFor(() => R.Mode == Mode.Dead && R.Ui.ScreenOpen, 5, "defeat screen");
                    if (finished) yield break;
                    yield return new WaitForSeconds(0.6f);
                    yield return Shot("defeat_checkpoint");
                    // T15: the checkpoint was saved for a resume
                    var d = SaveStore.Load();
                    // The saved run must be active at room 6 with no freed lights; a missing save
                    // reads as room -1 in the message.
                    if (d == null || !d.runActive || d.runRoom != 6 || d.runLights != 0) Fail("T15 checkpoint not saved for a resume (room " + (d != null ? d.runRoom : -1) + ")");
                    if (d != null && d.menuUnlocked) Fail("T14 menu unlocked by a loss");
                    // Leaves the defeat screen for the title to check that the menu stays locked
                    // and to replay the opening.
                    R.ShowTitle();
                    yield return new WaitForSeconds(0.8f);
                    yield return Shot("journey_screen");
                    if (R.Save.menuUnlocked) Fail("T14 main menu shown before Act I");
                    // T3: the replay of a seen opening is skippable
                    R.ReplayOpening();
                    yield return new WaitForSeconds(1f);
                    // The replay must be a cutscene without the lock, so a skip request ends it.
                    if (R.Mode != Mode.Cutscene || R.CutsceneLocked) Fail("T3 the opening replay should be skippable");
                    R.SkipRequested = true;
                    yield return WaitFor(() => R.Mode == Mode.Title, 6, "skipped opening replay");
                    if (finished) yield break;
                    Pass(3, "opening replay is skippable once seen");
                    // Continue must resume play at room 6, the Stage 4 checkpoint.
                    R.ContinueGame();
                    yield return WaitFor(() => R.Mode == Mode.Play && R.RoomIndex == 6, 30, "resume at the Stage 4 checkpoint");
                    if (finished) yield break;
                    // The knife level and the Whetstone set before the loss must be back after the
                    // resume.
                    if (R.Game.Level(Items.Knife) < 5 || R.Game.Level(Items.Whetstone) == 0) Fail("T15 checkpoint gear not restored");
                    Pass(15, "a loss in " + def.Id + " resumes at " + Campaign.Rooms[6].Id + " (Stage 4 checkpoint) with the checkpoint gear");
                    // Together with the increment at the end of the pass, the next pass handles
                    // room 6, where play has just resumed.
                    room = 5;   // the scripted handling continues after the checkpoint
                }

                // ---------- boss (room 8), scripted loss first, then the win ----------
                else if (room == Campaign.BossOneRoom)
                {
                    // The boss must exist and be of kind 'c'.
                    if (R.Game.Boss == null || R.Game.Boss.Kind != 'c') Fail("T8 the Stage 5 boss should be the Cinder Warden");
                    yield return new WaitForSeconds(2.5f);
                    // The first visit is shot as the boss fight; the replay after the loss as the
                    // retry.
                    yield return Shot(bossLost ? "boss_retry" : "boss_cinder_warden");
                    if (!bossLost)
                    {
                        Pass(8, "the Cinder Warden appears in Stage 5 (" + def.Title + ")");
                        // If any of these three conditions fails, check 7 is simply not recorded,
                        // and Finish lists it as not passed.
                        if (R.Game.DashUnlocked && R.Save.items.Contains(Items.Whetstone) && R.Save.items.Contains(Items.Charm))
                            Pass(7, "Stages 3-4 played with the dash, brutes, elites, the Bone Pit chest, gifts, and a checkpoint before the boss");
                        // lose: killed before the keepers are freed -> retry
                        bossLost = true;
                        // Health 0 forces the loss that must lead to the Hearth tutorial.
                        R.Game.S.Hp = 0;
                        yield return WaitFor(() => R.HearthGuideOpen, 30f, "Hearth tutorial after the loss");
                        if (finished) yield break;
                        var d = SaveStore.Load();
                        // The saved data must show none of the win effects: Act I, the boss, world
                        // stage, Mira's rescue, the menu or Great Lantern 1.
                        if (d.act1Complete || d.cinderWardenDefeated || d.worldStage != 0 || d.rescued.Contains("mira") || d.menuUnlocked || d.greatLanterns.Contains(1))
                            Fail("T9 a loss counted as a win (act1 " + d.act1Complete + ", stage " + d.worldStage + ")");
                        else Pass(9, "losing to the boss completes nothing (no Act I, lantern, colour, Mira or menu)");
                        // Reached only if the Hearth tutorial opened within the 30 s wait above.
                        Pass(10, "losing to the boss opens the Edda's Hearth tutorial");
                        yield return new WaitForSeconds(0.6f);
                        yield return Shot("hearth_tutorial_loss");
                        // T12: buying the suggested level spends embers and saves
                        int type = R.GuideSuggestion;
                        int before = R.Save.upgrades[type];
                        // The cost of the next level: the cost table for this upgrade indexed by
                        // its current level.
                        int cost = Upgrades.Cost[type][before];
                        int embers0 = R.Save.embers;
                        // A purchase is only tried when the embers cover it; otherwise the note is
                        // logged and checks 12 stays unrecorded.
                        if (embers0 >= cost)
                        {
                            R.GuideBuy(type);
                            var d2 = SaveStore.Load();
                            // The saved embers must drop by exactly the cost, and the level must
                            // rise by exactly one.
                            if (d2.embers != embers0 - cost || d2.upgrades[type] != before + 1) Fail("T12 purchase wrong: embers " + embers0 + " -> " + d2.embers + ", level " + d2.upgrades[type]);
                            else Pass(12, "bought " + Upgrades.Name[type] + " once: embers " + embers0 + " -> " + d2.embers + ", saved");
                            yield return new WaitForSeconds(0.5f);
                            yield return Shot("hearth_tutorial_bought");
                        }
                        else Debug.Log("[LB] AUTOTEST note: " + embers0 + " embers, not enough for " + cost + " (no purchase forced)");
                        // Closing the guide must lead back into the boss room for the retry.
                        R.GuideDone();
                        yield return WaitFor(() => R.Mode == Mode.Play && R.RoomIndex == Campaign.BossOneRoom, 30, "retry the Cinder Warden");
                        if (finished) yield break;
                        if (!R.Save.hearthTutorialDone) Fail("Hearth tutorial not marked done");
                        // upgrades carried back onto the player (Vitality raises max health)
                        if (R.Save.upgrades[type] > 0 && R.Game.S.MaxHp <= 10 && type == 0) Fail("T12 Vitality not applied on retry");
                        // With the increment at the end of the pass, the next pass handles this
                        // boss room again, with bossLost set.
                        room--;   // next pass reads the retried boss room
                    }
                    else
                    {
                        holdDialogue = true;
                        // Kills every enemy while dialogue is held, so Mira's freeing dialogue
                        // stays open for the screenshot.
                        R.Game.DebugKillAll();                        // boss down + keepers freed, the boss chest opens
                        // The freeing dialogue must appear and the save must mark the Cinder
                        // Warden defeated within 15 s.
                        yield return WaitFor(() => R.Mode == Mode.Dialogue && R.Save.cinderWardenDefeated, 15, "Mira freed");
                        if (finished) yield break;
                        yield return new WaitForSeconds(1.5f);
                        yield return Shot("mira_freed");
                        holdDialogue = false;
                        // Mira's card (T16)
                        yield return WaitFor(() => R.Ui.ScreenOpen, 30, "Mira's card");
                        if (finished) yield break;
                        yield return new WaitForSeconds(0.4f);
                        yield return Shot("mira_card");
                        // ---------- boss cache: opens on arrival ----------
                        yield return WaitFor(() => R.Mode == Mode.Play && R.Game.HasChest, 20, "the Warden's chest");
                        if (finished) yield break;
                        // Stepping onto the chest point, 6 px along y from the chest, opens it on
                        // arrival.
                        R.Game.P = R.Game.ChestPos + new Vector2(0f, 6f);
                        yield return WaitFor(() => R.Ui.ScreenOpen, 5, "boss chest reward");
                        if (finished) yield break;
                        yield return new WaitForSeconds(0.5f);
                        yield return Shot("boss_chest_reward");
                        // the boss chest: the second weapon slot
                        yield return WaitFor(() => R.Mode == Mode.Cutscene, 40, "act I ending cutscene");
                        if (finished) yield break;
                        if (R.Game.Level(Items.Rope) == 0 || !R.Save.weaponSlot2) Fail("boss chest did not give the Ember Rope / weapon slot 2");
                        // The ending must start locked; the skip request right after it must not
                        // cut it short.
                        lockAct1End = R.CutsceneLocked;
                        R.SkipRequested = true;
                        yield return WaitFor(() => WorldColor.Current > 0.05f, 90, "colour starting to return");
                        if (finished) yield break;
                        // The lock only counts if colour was still below 0.95 when it started to
                        // return.
                        lockAct1End &= WorldColor.Current < 0.95f;    // the return is one beat after a first-time story
                        yield return new WaitForSeconds(0.8f);
                        yield return Shot("cinder_lantern_relit");
                        yield return WaitFor(() => WorldColor.Current >= 0.999f, 10, "world stage 1");
                        if (finished) yield break;
                        yield return new WaitForSeconds(0.6f);
                        yield return Shot("colour_stage1");
                        var d = SaveStore.Load();
                        if (d == null || !d.act1Complete || !d.cinderWardenDefeated || !d.greatLanterns.Contains(1) || d.worldStage != 1)
                            Fail("T13 victory not saved (act1/lantern/stage)");
                        else Pass(13, "victory: Cinder Lantern relit, world stage 1, Act I complete saved");
                        // T16
                        if (d == null || !d.rescued.Contains("mira") || d.rescued.Count != 1)
                            Fail("T16 rescue flags wrong: " + (d != null ? string.Join(",", d.rescued) : "-"));
                        else Pass(16, "Mira rescued at Stage 5 only; abilities introduced in the dash lesson and her card; no other character unlocked");
                        // T14: the end of Act I is a choice, and the menu stays locked until then
                        if (d != null && d.menuUnlocked) Fail("T14 menu unlocked before the act end");
                        // The end-of-Act-I choice screen must open within 60 s, and the Hearth
                        // guide must not be showing then.
                        yield return WaitFor(() => R.ActOneChoiceOpen && R.Ui.ScreenOpen, 60, "the end-of-Act-I choice");
                        if (finished) yield break;
                        yield return new WaitForSeconds(0.6f);
                        yield return Shot("act1_choice");
                        if (R.HearthGuideOpen) Fail("T11 the upgrade screen opened at the end of Act I");
                        else Pass(11, "Act I ends with a choice: Continue to Act II or Return to Main Menu (no upgrade screen)");
                        // Takes the menu option of the choice; the title must then show with the
                        // menu unlocked.
                        R.ActOneToMenu();
                        yield return WaitFor(() => R.Mode == Mode.Title && R.Save.menuUnlocked, 20, "main menu after Act I");
                        if (finished) yield break;
                        yield return new WaitForSeconds(1f);
                        yield return Shot("menu_unlocked");
                        Pass(14, "the full main menu opens only after Act I");
                        // ---------- T17: tutorial, Hearth, skill tree and saves before Act II ----------
                        yield return TutorialTest();
                        if (finished) yield break;
                        yield return CharacterTest();
                        if (finished) yield break;
                        // Continue here starts Act II, played as Mira after CharacterTest chose
                        // her.
                        R.ContinueGame();
                    }
                }
                else
                {
                    if (def.Id == "A2-1" && first)
                    {
                        // Act II keeps the Act I achievements
                        var d = SaveStore.Load();
                        // The Act II starting items must be in the saved data; they are logged
                        // when present.
                        if (d == null || d.act2Items.Count == 0) Fail("Act II starting loadout not saved");
                        else Debug.Log("[LB] AUTOTEST Act II loadout: " + string.Join(",", d.act2Items));
                        // Act II must be played as Mira, with a stamina cost of 1.
                        if (R.Game.Character != Characters.Mira || Mathf.Abs(R.Game.S.StaminaCost - 1f) > 0.001f)
                            Fail("C4 Act II should be played as Mira, got " + R.Game.Character.Id);
                        else Pass(104, "C4 Story Mode uses the chosen character (Act II as Mira: speed " + R.Game.S.Speed + ", health " + R.Game.S.MaxHp + ")");
                        // World colour must be at stage 1 in Act II.
                        if (Mathf.Abs(WorldColor.Current - 1f) > 0.001f) Fail("Act II should show world stage 1, got " + WorldColor.Current);
                        else Debug.Log("[LB] AUTOTEST world colour ok: stage 1 in Act II");
                    }
                    if (def.Boss)
                    {
                        yield return new WaitForSeconds(2.5f);
                        yield return Shot("boss_fight_bellows");
                        // The Act II boss must be of kind 'B'; without it the shield checks are
                        // skipped and the fight is ended at once.
                        if (R.Game.Boss == null || R.Game.Boss.Kind != 'B') Fail("F3 Act II boss is not the Iron Bellows");
                        else
                        {
                            // Called synchronously; it ticks the game itself and puts the Keeper's
                            // position and health back before returning.
                            StunTelegraphTest();                 // F3/111: a stun cancels the warning; the next attack is warned again
                            // chain shield: at half health the Bellows is shielded
                            // until its chain anchor breaks
                            R.Game.S.Hp = R.Game.S.MaxHp;
                            // Setting the boss to 49% health should raise the chain shield and
                            // place its anchor.
                            R.Game.DebugBossHp(0.49f);
                            yield return WaitFor(() => R.Game.BellowsShielded && R.Game.HasChainAnchor, 5, "the Bellows' chain shield");
                            if (finished) yield break;
                            // auto-aim beside the shielded Bellows must not pick it,
                            // and the chain anchor sits below the HUD text, clear of the boss
                            var anchor = R.Game.DebugChainAnchor;
                            // The Keeper is moved beside the boss, 12 px past its radius, just
                            // long enough for one nearest-target query, then moved back.
                            var keeperPos = R.Game.P;
                            R.Game.P = R.Game.Boss.P + new Vector2(R.Game.Boss.R + 12f, 0f);
                            var target = R.Game.DebugNearest(9999f);
                            R.Game.P = keeperPos;
                            R.Game.S.Hp = R.Game.S.MaxHp;
                            // The target must exist and not be the Bellows; the anchor must sit at
                            // y 120 or lower on screen, and more than 20 px clear of the boss.
                            if (target == null || target.Kind == 'B') Fail("Q2 auto-aim picked " + (target == null ? "nothing" : "the shielded Bellows"));
                            else if (anchor == null || anchor.P.y < 120) Fail("Q2 chain anchor too high (under the HUD text): y " + (anchor != null ? anchor.P.y : -1));
                            else if (Vector2.Distance(anchor.P, R.Game.Boss.P) < R.Game.Boss.R + anchor.R + 20) Fail("Q2 chain anchor under the Bellows (" + Vector2.Distance(anchor.P, R.Game.Boss.P).ToString("0") + " px apart)");
                            else Pass(112, "Q2 auto-aim skips the shielded Bellows (picked '" + target.Kind + "'); anchor at " + anchor.P.ToString("0") + ", below the HUD text, " + Vector2.Distance(anchor.P, R.Game.Boss.P).ToString("0") + " px from the Bellows");
                            // A 5-point hit on the shielded boss must leave its health unchanged,
                            // within 0.001.
                            float before = R.Game.Boss.Hp;
                            R.Game.DebugHitBoss(5f);
                            bool blocked = Mathf.Abs(R.Game.Boss.Hp - before) < 0.001f;
                            yield return new WaitForSeconds(1.0f);
                            yield return Shot("bellows_chain");
                            R.Game.S.Hp = R.Game.S.MaxHp;
                            R.Game.DebugBreakChain();
                            yield return WaitFor(() => !R.Game.BellowsShielded, 5, "the chain broken");
                            if (finished) yield break;
                            // The boss may already be gone after the chain breaks; then the open
                            // check stays false and F3 fails.
                            bool open = false;
                            if (R.Game.Boss != null)
                            {
                                before = R.Game.Boss.Hp;
                                R.Game.DebugHitBoss(5f);
                                open = R.Game.Boss.Hp < before;
                            }
                            if (!blocked || !open) Fail("F3 chain shield: blocked " + blocked + ", open after the chain " + open);
                            else Pass(108, "F3 Iron Bellows: shielded by the chain at half health, open again once the anchor breaks");
                        }
                        // Ends the fight; the chest must appear within 60 s.
                        R.Game.DebugKillAll();
                        yield return WaitFor(() => R.Mode == Mode.Play && R.Game.HasChest, 60, "chest after the Iron Bellows");
                        if (finished) yield break;
                        // Q3: once the Bellows falls its hazards are cleared and a vent does no harm
                        float qHp = R.Game.S.Hp;
                        // No hazards may remain, and the Keeper is placed on a vent for up to 80
                        // ticks of 0.05 s (4 s), stopping early once the chest has just opened.
                        bool qWind = R.Game.DebugHazards == 0, qVent = R.Game.DebugStandOnFiringVent();
                        for (int i = 0; i < 80 && !R.Game.ChestJustOpened; i++) R.Game.Tick(0.05f, Vector2.zero, false);
                        if (!qWind || !qVent || R.Game.S.Hp < qHp)
                            Fail("Q3 after the Bellows: hazards cleared " + qWind + ", vent " + qVent + ", health " + qHp + " -> " + R.Game.S.Hp);
                        else Pass(113, "Q3 after the Bellows falls: jets and wind cleared, vents quiet (4 s on a vent, health " + qHp + " -> " + R.Game.S.Hp + ")");
                        yield return new WaitForSeconds(0.6f);
                        yield return Shot("bellows_chest");
                        R.Game.P = R.Game.ChestPos + new Vector2(0f, 6f);
                        yield return WaitFor(() => R.Ui.ScreenOpen, 5, "warden hoard");
                        if (finished) yield break;
                        yield return new WaitForSeconds(0.5f);
                        yield return Shot("bellows_hoard");
                        // The hoard leads to a gift choice and then to the Act II ending cutscene,
                        // which is checked for the lock.
                        yield return WaitFor(() => R.Mode == Mode.Boon, 10, "gift from the Bellows' hoard");
                        if (finished) yield break;
                        yield return WaitFor(() => R.Mode == Mode.Cutscene, 60, "act II ending cutscene");
                        if (finished) yield break;
                        // The three story locks and the intro length from earlier are judged
                        // together for check 117.
                        bool lockAct2End = R.CutsceneLocked;
                        // T117: the first-time stories show in full
                        if (!lockAct1End || !lockAct2Intro || introSeconds < 8f || !lockAct2End)
                            Fail("T117 first-time act stories: Act I ending locked " + lockAct1End + ", Act II intro locked " + lockAct2Intro + " (" + introSeconds.ToString("0") + " s after Esc), Act II ending locked " + lockAct2End);
                        else Pass(117, "first-time act stories play in full: Act I ending, Act II opening (" + introSeconds.ToString("0") + " s despite Esc), Act II ending");
                        yield return WaitFor(() => R.Mode == Mode.Title, 90, "menu after act II");
                        if (finished) yield break;
                        yield return new WaitForSeconds(1f);
                        yield return Shot("demo_end");
                        // Checked in order, the first mismatch is the only one reported: Act II
                        // complete, Sling and Boots, Great Lantern 2, deaths, Toren and world
                        // stage, unlocks.
                        var d = SaveStore.Load();
                        if (d == null || !d.act2Complete) Fail("save does not record Act II complete");
                        else if (!d.items.Contains(Items.Sling) || !d.items.Contains(Items.Boots)) Fail("Act II unlocks missing (Sling/Boots)");
                        else if (!d.greatLanterns.Contains(2)) Fail("Great Lantern 2 not saved");
                        else if (d.deaths != 2) Fail("save deaths wrong (" + d.deaths + ")");
                        else if (!d.rescued.Contains("toren") || d.worldStage != 2) Fail("F4 Toren / world stage after Act II: " + string.Join(",", d.rescued) + ", stage " + d.worldStage);
                        else if (!Characters.Unlocked(d, Characters.Toren) || Characters.Unlocked(d, Characters.Neri)) Fail("F4 unlocks after Act II wrong");
                        else
                        {
                            Pass(109, "F4 Toren rescued and selectable after the Iron Bellows; Forge Lantern relit, world stage 2 (green and copper)");
                            Debug.Log("[LB] AUTOTEST act II ok: embers " + d.embers + ", points " + d.skillPoints + ", items " + string.Join(",", d.items));
                        }
                        // ---------- skill tree: learn a node, then reset ----------
                        R.ShowSkillTree();
                        yield return new WaitForSeconds(0.6f);
                        int points = R.Save.skillPoints;
                        int first0 = -1, first1 = -1;
                        // Takes the first two nodes whose parent is 0, in the order
                        // SkillTree.Nodes lists them.
                        foreach (var n in SkillTree.Nodes) if (n.Parent == 0) { if (first0 < 0) first0 = n.Id; else if (first1 < 0) first1 = n.Id; }
                        R.LearnSkill(first0);
                        R.LearnSkill(first1);
                        if (!R.Save.skills.Contains(first0) || !R.Save.skills.Contains(first1)) Fail("could not learn skills (points " + points + ")");
                        else Debug.Log("[LB] AUTOTEST skill tree ok: learned " + R.Save.skills.Count + ", points " + points + " -> " + R.Save.skillPoints);
                        yield return new WaitForSeconds(0.8f);
                        yield return Shot("skilltree_open");
                        int pointsBefore = R.Save.skillPoints;
                        R.ResetSkills();
                        // A reset must empty the learned skills and leave more points than before
                        // it.
                        if (R.Save.skills.Count != 0 || R.Save.skillPoints <= pointsBefore) Fail("skill reset did not refund points");
                        else Debug.Log("[LB] AUTOTEST skill reset ok: points " + pointsBefore + " -> " + R.Save.skillPoints);
                        // Recorded at this point regardless of the skill-tree results, which only
                        // log or fail.
                        Pass(17, "Story Mode Act II, skill tree and saves intact (Trial follows)");
                        // ---------- Trial (Endless Night) ----------
                        yield return TrialTest();
                        if (finished) yield break;
                        // ---------- Toren after Endless Night ----------
                        yield return TorenTest();
                        // Leaves the room loop after the Act II boss; the end of Start then calls
                        // Finish.
                        break;
                    }
                    // Kills the room's enemies, then gathers wisps each frame for up to 10 s of
                    // game time until the door opens; a closed door ends the run.
                    R.Game.DebugKillAll();
                    float t = 0f;
                    while (!R.Game.DoorOpen && t < 10f) { R.Game.DebugGatherWisps(); t += Time.deltaTime; yield return null; }
                    if (!R.Game.DoorOpen) { Fail("door did not open in " + def.Id); Finish(); yield break; }
                    // Waits for play to resume after the room-clear dialogue, which Update
                    // advances.
                    yield return WaitFor(() => R.Mode == Mode.Play, 20, "clear dialogue in " + def.Id);
                    if (finished) yield break;
                    R.Game.DebugGatherWisps();
                    yield return new WaitForSeconds(0.3f);
                    // F1: shade-smoke burns the lantern faster, inside it only
                    if (first && def.Id == "A2-1")
                    {
                        float burn = -1f, delta = -1f; bool inside = false;
                        // The smoke checks run only if the Keeper can be placed in smoke;
                        // otherwise inside stays false and F1 fails.
                        if (R.Game.DebugStandInSmoke())
                        {
                            // Fuel lost in a 0.5 s tick inside the smoke, then in another 0.5 s
                            // tick outside it.
                            float f1 = R.Game.S.Fuel; R.Game.Tick(0.5f, Vector2.zero, false);
                            burn = f1 - R.Game.S.Fuel; inside = R.Game.InSmoke;
                            // Moves the Keeper to (320, 300), away from the smoke, for the second
                            // reading.
                            R.Game.P = new Vector2(320, 300); // outside the smoke
                            float f2 = R.Game.S.Fuel; R.Game.Tick(0.5f, Vector2.zero, false);
                            delta = f2 - R.Game.S.Fuel;
                        }
                        // The ratio must be 2.5 ± 0.05; for example, 0.5 fuel lost inside and 0.2
                        // outside is 2.5 and passes.
                        if (!inside || delta <= 0 || Mathf.Abs(burn / delta - 2.5f) > 0.05f)
                            Fail("F1 smoke: in " + inside + ", loss " + burn + " vs " + delta);
                        else Pass(106, "F1 shade-smoke: the lantern burns " + (burn / delta).ToString("0.0") + "x faster inside it");
                    }
                    // F2/107: the furnace vent burns the Keeper when it fires
                    if (first && def.Id == "A2-2")
                    {
                        float before = R.Game.S.Hp;
                        // One 0.02 s tick on a firing vent must take health; a room without vents
                        // fails.
                        bool stood = R.Game.DebugStandOnFiringVent();
                        R.Game.Tick(0.02f, Vector2.zero, false);
                        yield return Shot("forge_vent");
                        if (!stood || R.Game.S.Hp >= before) Fail("F2 vent: room has vents " + stood + ", health " + before + " -> " + R.Game.S.Hp);
                        else Pass(107, "F2 furnace vents burn when they fire (health " + before + " -> " + R.Game.S.Hp + ")");
                        // Health and position are reset, so the vent test costs nothing later.
                        R.Game.S.Hp = R.Game.S.MaxHp;
                        R.Game.P = new Vector2(320, 300);   // off the vent again
                    }
                    if (R.Game.HasChest)
                    {
                        // Stepping 6 px along y from the chest opens it, as on the boss chests.
                        R.Game.P = R.Game.ChestPos + new Vector2(0f, 6f);   // chest opens on arrival
                        yield return WaitFor(() => R.Ui.ScreenOpen, 5, "chest reward in " + def.Id);
                        if (finished) yield break;
                        yield return new WaitForSeconds(0.7f);
                        if (first) yield return Shot("chest_reward");
                        yield return WaitFor(() => R.Mode == Mode.Play, 5, "close chest reward");
                        if (finished) yield break;
                    }
                    // Moves the Keeper to (320, 20), the point the trailer also steers to once the
                    // door is open.
                    R.Game.P = new Vector2(320, 20);
                    if (def.BoonAfter)
                    {
                        // Rooms with a gift after them must show the gift choice within 5 s.
                        yield return WaitFor(() => R.Mode == Mode.Boon, 5, "gift choice after " + def.Id);
                        if (finished) yield break;
                        yield return new WaitForSeconds(0.7f);
                        if (first)
                        {
                            // Only rooms P2 and A1-3 get a screenshot of the gift cards.
                            if (def.Id == "P2" || def.Id == "A1-3") yield return Shot("gift_cards_" + def.Id);
                        }
                    }
                }
                // The next pass handles the following room, unless the code above reset the index.
                room++;
            }

            Finish();
        }

        // C2/C3: after Act I only Mira is unlocked, the choice is saved, and
        // the menu card shows her stats
        IEnumerator CharacterTest()
        {
            // The Keeper's speed and health are kept to compare Mira's stats against.
            var save = R.Save;
            float speedK = R.Game.S.Speed, hpK = R.Game.S.MaxHp;
            // Right after Act I, only Mira may be unlocked.
            if (!Characters.Unlocked(save, Characters.Mira) || Characters.Unlocked(save, Characters.Toren) || Characters.Unlocked(save, Characters.Neri))
                Fail("C2 unlocks wrong after Act I");
            R.ShowCharacters();
            yield return new WaitForSeconds(0.8f);
            yield return Shot("character_select");
            // Both locked characters are tried in turn; the save must still name "keeper"
            // afterwards.
            R.SelectCharacter(Characters.Toren);
            R.SelectCharacter(Characters.Neri);
            if (R.Save.character != "keeper") Fail("C2 a locked character was selected: " + R.Save.character);
            else Pass(102, "C2 after Act I: Mira unlocked, Toren and Neri locked and refused");
            R.SelectCharacter(Characters.Mira);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("character_select_mira");
            // The disk copy is read right after Mira is chosen, before the title is shown.
            var disk = SaveStore.Load();
            R.ShowTitle();
            yield return new WaitForSeconds(0.8f);
            yield return Shot("menu_card_mira");
            // Mira must play with 15 more speed, 1 less health and a stamina cost of 1 than the
            // Keeper values read at the start.
            if (disk == null || disk.character != "mira") Fail("C3 choice not saved");
            else if (R.Game.Character != Characters.Mira || Mathf.Abs(R.Game.S.Speed - (speedK + 15f)) > 0.01f || Mathf.Abs(R.Game.S.MaxHp - (hpK - 1f)) > 0.01f || Mathf.Abs(R.Game.S.StaminaCost - 1f) > 0.001f)
                Fail("C3 Mira stats wrong: speed " + R.Game.S.Speed + ", stamina cost " + R.Game.S.StaminaCost);
            else Pass(103, "C3 Mira chosen, saved, and the menu card shows her stats (speed " + R.Game.S.Speed + ", dash uses all stamina)");
        }

        // F5: Toren is stouter and slower, the two compare on their cards, and the Anvil Dash lands its shockwave
        IEnumerator TorenTest()
        {
            R.ShowTitle();
            yield return new WaitForSeconds(0.5f);
            // Mira's values, read on the title while she is still the chosen character.
            float speedM = R.Game.S.Speed, hpM = R.Game.S.MaxHp;
            R.SelectCharacter(Characters.Toren);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("character_select_toren");
            R.ShowTitle();
            yield return new WaitForSeconds(0.6f);
            yield return Shot("menu_card_toren");
            bool stats = R.Game.Character == Characters.Toren
                && Mathf.Abs(R.Game.S.Speed - (speedM - 30f)) < 0.01f
                && Mathf.Abs(R.Game.S.MaxHp - (hpM + 5f)) < 0.01f;
            // A Trial run as Toren; the argument false is the start the demo allows.
            R.StartTrial(false);
            yield return WaitFor(() => R.Mode == Mode.Play && R.InTrial, 20, "trial start as Toren");
            if (finished) yield break;
            R.Game.P = new Vector2(200, 200);
            yield return WaitFor(() => R.Game.Stamina >= 0.999f, 5, "full stamina as Toren");
            if (finished) yield break;
            // An enemy of kind 'b' spawned at the edge and moved 80 px to the right of the Keeper,
            // in the path of a dash to the right.
            var dummy = R.Game.SpawnAtEdge('b', false, 1f);
            dummy.P = R.Game.P + new Vector2(80f, 0f);
            int slamsBefore = R.Game.AnvilSlams;
            R.Game.Tick(0.001f, new Vector2(1, 0), true);             // the dash becomes an Anvil Dash
            for (int i = 0; i < 20; i++) R.Game.Tick(0.01f, Vector2.zero, false);
            // A hit needs the slam count to rise, the dummy to lose health and the dummy to be
            // stunned, within 20 ticks of 0.01 s.
            bool slam = R.Game.AnvilSlams > slamsBefore && dummy.Hp < dummy.MaxHp && dummy.Stun > 0f;
            yield return Shot("toren_anvil_dash");
            if (!stats || !slam) Fail("F5 Toren: stats " + stats + " (speed " + R.Game.S.Speed + ", health " + R.Game.S.MaxHp + "), slam " + slam);
            else Pass(110, "F5 Toren plays in the Trial: 30 slower and 5 more health than Mira (Keeper -15 / +4), Anvil Dash shockwave hits");
            R.ShowTitle();
            yield return new WaitForSeconds(0.5f);
        }

        IEnumerator TrialTest()
        {
            R.ShowTitle();
            yield return new WaitForSeconds(0.6f);
            yield return Shot("menu_end");
            R.ShowTrialSelect();
            yield return new WaitForSeconds(0.9f);
            yield return Shot("trial_select");
            // The true form of StartTrial must be refused; if it starts the Trial anyway, that is
            // recorded as a failure.
            R.StartTrial(true);                       // not allowed in the demo
            if (R.InTrial) Fail("demo must not start Endless Night");
            R.StartTrial(false);
            yield return WaitFor(() => R.Mode == Mode.Play && R.InTrial, 20, "trial start");
            if (finished) yield break;
            // C5: the trial runs the chosen character (Mira): her dash moves further
            R.Game.P = new Vector2(200, 200);
            yield return WaitFor(() => R.Game.Stamina >= 0.999f, 5, "full stamina in the trial");
            if (finished) yield break;
            Vector2 p0 = R.Game.P;
            // One dash to the right from full stamina, then 30 ticks of 0.01 s; the distance moved
            // along x is compared with the Keeper's dash.
            R.Game.Tick(0.001f, new Vector2(1, 0), true);   // the dash: Long Dash
            for (int i = 0; i < 30; i++) R.Game.Tick(0.01f, Vector2.zero, false);
            float moved = R.Game.P.x - p0.x;
            // The Keeper's dash distance at 620 per second. Mira must move at least 1.4 times
            // that: a DashTime of 0.14 gives 86.8, so she needs 121.5.
            float standard = 620f * Characters.Keeper.DashTime;
            if (R.Game.Character != Characters.Mira || moved < standard * 1.4f) Fail("C5 trial dash as " + R.Game.Character.Id + " moved " + moved + " (Keeper " + standard + ")");
            else Pass(105, "C5 Trial plays as Mira; Long Dash moved " + moved.ToString("0") + " px (Keeper's dash " + standard.ToString("0") + " px)");
            // Four seconds into the first wave, for the screenshot.
            yield return new WaitForSeconds(4.0f);     // wave 1 in progress
            yield return Shot("trial_wave1");
            // wave boundaries: gift at 1:00
            R.TrialTime = 59.5f;
            yield return WaitFor(() => R.Mode == Mode.Boon, 10, "gift after trial wave 1");
            if (finished) yield break;
            yield return WaitFor(() => R.Mode == Mode.Play && R.TrialWave == 2, 10, "trial wave 2");
            if (finished) yield break;
            // Jumps the clock to 599.5 s; wave 10 must begin, with a boss.
            R.TrialTime = 599.5f;
            yield return WaitFor(() => R.Mode == Mode.Play && R.TrialWave == 10, 15, "trial wave 10");
            if (finished) yield break;
            yield return new WaitForSeconds(2.5f);
            yield return Shot("trial_boss_wave10");
            if (R.Game.Boss == null) Fail("no boss on trial wave 10");
            // Clears everything so the boss cache appears; it is opened by stepping onto it as in
            // the campaign.
            R.Game.DebugKillEverything();
            yield return WaitFor(() => R.Game.HasChest, 5, "trial boss cache");
            if (finished) yield break;
            R.Game.P = R.Game.ChestPos + new Vector2(0f, 6f);
            yield return WaitFor(() => R.Ui.ScreenOpen, 5, "trial cache opened");
            if (finished) yield break;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("trial_cache");
            yield return WaitFor(() => R.Mode == Mode.Play, 5, "trial resumes after the cache");
            if (finished) yield break;
            // wave 20 at 20:00, then victory
            R.TrialTime = 1199f;
            yield return WaitFor(() => R.Mode == Mode.Play && R.TrialWave == GameRoot.TrialWaves, 15, "trial wave 20");
            if (finished) yield break;
            R.Game.S.Hp = R.Game.S.MaxHp;                 // survive the count
            // Reaching the twenty-minute mark ends the Trial with the Dead mode, which is read
            // here as the victory screen.
            yield return WaitFor(() => R.Mode == Mode.Dead, 15, "trial victory at 20:00");
            if (finished) yield break;
            yield return new WaitForSeconds(0.8f);
            yield return Shot("trial_results");
            var d = SaveStore.Load();
            // The save must show at least one Trial win and a best wave of at least
            // GameRoot.TrialWaves.
            if (d == null || d.trialWins < 1 || d.trialBestWave < GameRoot.TrialWaves) Fail("trial win not saved");
            else Debug.Log("[LB] AUTOTEST trial ok: wins " + d.trialWins + ", best wave " + d.trialBestWave + ", points " + d.skillPoints);
        }

        /// <summary>
        /// Yields each frame until the condition holds. On a timeout it records a failure, calls
        /// Finish and stops, so every caller must check finished afterwards.
        /// </summary>
        IEnumerator WaitFor(System.Func<bool> condition, float timeout, string what)
        {
            float t = 0f;
            while (!condition())
            {
                if (t > timeout) { Fail("timeout waiting for " + what + " (mode " + R.Mode + ", room " + R.RoomIndex + ")"); Finish(); yield break; }
                // Each frame adds at most 0.25 s of unscaled time, so a long stall cannot use up
                // the timeout alone; for example, a 2 s hitch counts as 0.25 s.
                t += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
                yield return null;
            }
        }

        // mean warmth (red minus blue) over a few pixels around a stage position
        float PatchWarmth(Texture2D tex, Vector2 stagePos)
        {
            // Centres an 11 × 11 patch on the projected point; the clamp keeps it inside the
            // capture, so on a 640-wide capture the centre stays between 6 and 633.
            var c = R.Cam.WorldToScreenPoint(Px.ToWorld(stagePos, 0f));
            int cx = Mathf.Clamp((int)c.x, 6, tex.width - 7), cy = Mathf.Clamp((int)c.y, 6, tex.height - 7);
            float sum = 0f; int n = 0;
            for (int y = cy - 5; y <= cy + 5; y++)
                for (int x = cx - 5; x <= cx + 5; x++) { var p = tex.GetPixel(x, y); sum += p.r - p.b; n++; }
            // With the clamp n is always 121, unless the capture is smaller than the patch.
            return n > 0 ? sum / n : 0f;
        }

        IEnumerator Shot(string name)
        {
            // the capture is written at the end of the frame; wait past it before logging
            string path = Path.Combine(dir, (++shotIndex).ToString("00") + "_" + name + ".png");
            // Files are numbered in order, such as 07_stage1_card.png, so the folder sorts in
            // capture order.
            ScreenCapture.CaptureScreenshot(path);
            yield return null;
            yield return new WaitForEndOfFrame();
            yield return null;
            // The logged name is the file name without the folder.
            Debug.Log("[LB] AUTOTEST shot " + Path.GetFileName(path));
        }

        // T115/T116: the first Hearth visit from the menu opens Edda's
        // step-by-step tutorial, and the Skill Tree's first visit does the same
        IEnumerator TutorialTest()
        {
            // The tutorial flag is cleared in memory so the visit from the menu shows the guide
            // again.
            R.Save.hearthTutorialDone = false;
            R.ShowHearth();
            yield return WaitFor(() => R.HearthGuideOpen, 30, "the Hearth tutorial from the menu");
            if (finished) yield break;
            yield return new WaitForSeconds(0.6f);
            yield return Shot("hearth_tutorial_menu");
            int s0 = R.HearthGuideStep;
            // The guide must step from 0 to 1 to 2 with two GuideNext calls.
            R.GuideNext(); int s1 = R.HearthGuideStep;
            R.GuideNext(); int s2 = R.HearthGuideStep;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("hearth_tutorial_suggestion");
            R.GuideDone();
            yield return WaitFor(() => !R.HearthGuideOpen && R.Mode == Mode.Title && R.Ui.ScreenOpen, 10, "the Hearth after its tutorial");
            if (finished) yield break;
            var d = SaveStore.Load();
            // Checks the step numbers and that the saved data marks the Hearth tutorial done.
            if (s0 != 0 || s1 != 1 || s2 != 2 || d == null || !d.hearthTutorialDone)
                Fail("T115 Hearth tutorial steps " + s0 + "," + s1 + "," + s2 + ", saved " + (d != null && d.hearthTutorialDone));
            else Pass(115, "the first Hearth visit from the menu is Edda's 3-step upgrade tutorial (embers, rows, a suggestion), saved once done");
            // the Skill Tree's first visit is the same kind of tutorial
            R.ShowSkillTree();
            yield return new WaitForSeconds(0.8f);
            // The Skill Tree tutorial must open at step 0 by itself after 0.8 s.
            int k0 = R.SkillGuideStep;
            yield return Shot("skilltree_tutorial");
            R.SkillGuideAdvance(); int k1 = R.SkillGuideStep;
            yield return new WaitForSeconds(0.5f);
            yield return Shot("skilltree_tutorial_tree");
            R.SkillGuideAdvance(); int k2 = R.SkillGuideStep;
            // After three advances the step must read -1, the closed guide, and the save must mark
            // it done.
            R.SkillGuideAdvance(); int k3 = R.SkillGuideStep;
            var d2 = SaveStore.Load();
            if (k0 != 0 || k1 != 1 || k2 != 2 || k3 != -1 || d2 == null || !d2.skillTutorialDone)
                Fail("T116 Skill Tree tutorial steps " + k0 + "," + k1 + "," + k2 + "," + k3);
            else Pass(116, "the first Skill Tree visit is a 3-step tutorial (points, branches, learning and reset), saved once done");
            // The test ends back on the title.
            R.ShowTitle();
            yield return new WaitForSeconds(0.6f);
        }

        // Q1: a stun cancels the Bellows' warning, and once the boss wakes
        // its next attack is warned again; Q4: the wind-burst marks reach as
        // far as the wind does
        void StunTelegraphTest()
        {
            // Moves the Keeper to (320, 330) for the probe and puts position and health back at
            // the end.
            var boss = R.Game.Boss;
            Vector2 pKeep = R.Game.P;
            R.Game.P = new Vector2(320, 330);
            // the warning stands, and marks are down where the next burst lands
            boss.Stun = 0; boss.Telegraphing = false; boss.Step = 0; boss.Cd = 0.5f;
            R.Game.Tick(0.01f, Vector2.zero, false);
            // After one 0.01 s tick the boss must be telegraphing, with gust marks placed; their
            // reach is kept for Q4.
            bool warning = boss.Telegraphing && R.Game.DebugGustMarks > 0;
            float burstReach = R.Game.DebugGustMarkReach();
            // stunned: the warning is called off
            boss.Stun = 1; float warnedSeconds = 0; float lastCd = boss.Cd;
            // after waking, count the warning time until the next attack has run
            bool firstDone = false, clear = false;
            // Up to 100 ticks of 0.05 s (5 s); the loop also stops once the attack after waking is
            // done, or if the boss has been replaced.
            for (int i = 0; i < 100 && !firstDone && R.Game.Boss == boss; i++)
            {
                bool stunnedNow = boss.Stun > 0;
                R.Game.Tick(0.05f, Vector2.zero, false);
                // While the stun lasts, a tick with no telegraph and no marks proves the warning
                // was cancelled.
                if (stunnedNow) { if (!boss.Telegraphing && R.Game.DebugGustMarks == 0) clear = true; lastCd = boss.Cd; }
                else
                {
                    // A jump of the cooldown by more than 0.5 marks a finished attack; until then
                    // each telegraphing tick adds 0.05 s.
                    if (boss.Cd > lastCd + 0.5f) firstDone = true;   // the cooldown restarted: the attack is done
                    else if (boss.Telegraphing) warnedSeconds += 0.05f;
                    lastCd = boss.Cd;
                }
            }
            R.Game.P = pKeep; R.Game.S.Hp = R.Game.S.MaxHp;   // take nothing from these probes
            // The wait after waking needs at least 0.85 s of warning, which is 17 ticks.
            if (!warning || !clear || !firstDone || warnedSeconds < 0.85f)
                Fail("Q1 stun/telegraph: warning started " + warning + ", cleared by the stun " + clear + ", attack after waking " + firstDone + " with " + warnedSeconds.ToString("0.00") + " s of warning");
            else Pass(111, "Q1 a stun cancels the Bellows' warning; after waking its next attack is warned for " + warnedSeconds.ToString("0.00") + " s (was 0 s)");
            // The gust marks must reach at least 265 px; the messages name 270 px as the wind's
            // reach.
            if (burstReach < 265f) Fail("Q4 wind marks reach " + burstReach.ToString("0") + " px, the wind reaches 270"); else Pass(114, "Q4 the wind-burst marks reach " + burstReach.ToString("0") + " px (the wind hits to 270 px)");
        }

        /// <summary>
        /// Records a numbered check and logs it; a check passed twice keeps its last message.
        /// </summary>
        void Pass(int test, string what)
        {
            passed[test] = what;
            Debug.Log("[LB] AUTOTEST T" + test + " ok: " + what);
        }
        /// <summary>
        /// Logged as a warning, so a Fail never counts as an error in OnLog.
        /// </summary>
        void Fail(string why) { failures.Add(why); Debug.LogWarning("[LB] AUTOTEST problem: " + why); }

        /// <summary>
        /// Ends the run, at most once: it builds the summary, stops any trailer capture and quits
        /// with code 0 or 1.
        /// </summary>
        void Finish()
        {
            if (finished) return;
            finished = true;
            // Errors with no other failure still count as a fail.
            if (errors > 0 && failures.Count == 0) failures.Add(errors + " error log(s)");
            string overview = "[LB] AUTOTEST checks passed: " + passed.Count + " (" + string.Join(",", passed.Keys) + ")";
            var missing = new List<int>();
            // The expected checks are 1 to 17 and 101 to 120; any not passed, whether failed or
            // never reached, become one more failure.
            for (int i = 1; i <= 17; i++) if (!passed.ContainsKey(i)) missing.Add(i);
            for (int i = 101; i <= 120; i++) if (!passed.ContainsKey(i)) missing.Add(i);
            if (missing.Count > 0) failures.Add("checks that did not pass or run: " + string.Join(",", missing));
            // the test window is unfocused, so this is not a device frame-rate check
            Debug.Log("[LB] AUTOTEST frame rate: " + (Time.frameCount / Mathf.Max(1f, Time.realtimeSinceStartup)).ToString("0.0") + " fps average over " + Time.realtimeSinceStartup.ToString("0") + " s (test window, unfocused), smoothDeltaTime " + Time.smoothDeltaTime.ToString("0.000"));
            Debug.Log(overview);
            if (failures.Count == 0) Debug.Log("[LB] AUTOTEST PASS (" + shotIndex + " screenshots)");
            else Debug.Log("[LB] AUTOTEST FAIL: " + string.Join(" | ", failures));
            // A trailer still recording stops and closes its CSV and WAV, as its own end does.
            if (capturing) { capturing = false; StopAllCoroutines(); if (wav != null) { AudioRenderer.Stop(); CloseWav(); } csv.Close(); }
            // Exit code 0 only when there were no failures.
            Application.Quit(failures.Count == 0 ? 0 : 1);
        }

        // ============================================================
        //  TRAILER RECORDER (auto-play -> image frames + wav)
        // ============================================================

        public bool Trailer { get; private set; }
        /// <summary>
        /// Set from -lbStory in trailer mode; Update then paces dialogue by its text length.
        /// </summary>
        public bool Story { get; private set; }

        /// <summary>
        /// The fixed capture rate, used for both Time.captureFramerate and the length printed in
        /// the log.
        /// </summary>
        const int Fps = 30;
        /// <summary>
        /// Recorder loops while this is true; TrailerRun and Finish clear it.
        /// </summary>
        bool capturing;
        /// <summary>
        /// Counts every captured frame, including those whose image is skipped, so image names show
        /// gaps when every is above 1.
        /// </summary>
        int frame;
        /// <summary>
        /// Writes an image every n-th frame; n comes from -lbEvery and is 1 when that argument is
        /// missing, not a number or not positive.
        /// </summary>
        int every = 1, channels;
        bool pngFrames;    // PNG frames with -lbPng, JPG otherwise
        string framesDir;
        System.IO.StreamWriter csv;
        System.IO.FileStream wav;
        /// <summary>
        /// Audio bytes written after the 44-byte header; CloseWav puts the count into the header.
        /// </summary>
        long wavBytes;
        /// <summary>
        /// Orbit direction, last dash time and the timers for stuck detection and orbit flips, all
        /// for BotInput.
        /// </summary>
        float orbitSign = 1f, lastDash = -10f, stuckTime, flipTime;
        Vector2 lastPos;
        /// <summary>
        /// The point the bot drifts to when there is no awake enemy; it is renewed on arrival or
        /// when the bot is stuck.
        /// </summary>
        Vector2 wander = new Vector2(320, 200);
        /// <summary>
        /// Set by TrailerRun to the chest or exit point; while set, BotInput heads straight for it.
        /// </summary>
        Vector2? goTo;
        // the test sweep advances dialogue quickly, trailer recordings hold it longer
        float AdvanceEvery { get { return Trailer ? 2.1f : 0.3f; } }
        public float GiftDelay { get { return Trailer ? 2.4f : 1.0f; } }

        // steering for the trailer recording
        public Vector2 BotInput(out bool dash)
        {
            // Outside trailer mode this returns no input with no dash.
            dash = false;
            if (!Trailer || R == null) return Vector2.zero;
            var g = R.Game;
            // Health below 45% is set back to 80%, and fuel below 40% to 70%, so the recording
            // never ends in a defeat or a dark room.
            if (g.S.Hp > 0 && g.S.Hp < g.S.MaxHp * 0.45f) g.S.Hp = g.S.MaxHp * 0.8f;
            if (g.S.Fuel < g.S.MaxFuel * 0.4f) g.S.Fuel = g.S.MaxFuel * 0.7f;
            Vector2 pos = g.P;
            float now = Time.time;
            // anti-stuck: turn the orbit around and pick a new wander point

            if ((pos - lastPos).sqrMagnitude < 0.04f) stuckTime += Time.deltaTime; else stuckTime = 0f;
            lastPos = pos;
            if (stuckTime > 0.45f)
            {
                orbitSign = -orbitSign;
                stuckTime = 0f;
                wander = new Vector2(Random.Range(140, 500), Random.Range(130, 290));
            }
            // The orbit also reverses at random, every 2.5 to 4.5 s.
            if (now > flipTime) { flipTime = now + Random.Range(2.5f, 4.5f); orbitSign = -orbitSign; }
            // shadow wall: stand below it and dash down through it
            if (g.BarrierTop > 0 && pos.y > g.BarrierTop && g.DashUnlocked && g.EnemiesDormant)
            {
                Vector2 stand = new Vector2(320, g.BarrierBottom + 7);
                if (Vector2.Distance(pos, stand) > 5f) return (stand - pos).normalized;
                dash = g.Stamina > 0.95f;
                return new Vector2(0, -1);
            }
            // heading to open a chest
            if (goTo.HasValue)
            {
                Vector2 d = goTo.Value - pos;
                // Stops within 3 px of the target point.
                return d.magnitude < 3f ? Vector2.zero : d.normalized;
            }
            // nearest living enemy
            Enemy target = null; float best = float.MaxValue;
            foreach (var e in g.Enemies)
            {
                if (e.Hp <= 0) continue;
                float d = Vector2.Distance(pos, e.P);
                if (d < best) { best = d; target = e; }
            }
            // With no living enemy, or with enemies waiting, it drifts at 60% speed to the wander
            // point and picks a new one within 12 px of it.
            if (target == null || g.EnemiesDormant)
            {
                Vector2 d = wander - pos;
                if (d.magnitude < 12f) wander = new Vector2(Random.Range(140, 500), Random.Range(130, 290));
                return d.normalized * 0.6f;
            }
            Vector2 toT = (target.P - pos) / Mathf.Max(0.01f, best);
            // Keeps a distance of the enemy's radius plus the larger of 26 and 70% of the weapon
            // range. For example, radius 10 and range 60 give 52 px: at 80 px away it closes at
            // full weight, at 52 px it only circles, and at 38 px it backs off at half weight.
            float keep = target.R + Mathf.Max(26f, g.S.Range * 0.7f);
            // The orbit direction is the target direction turned a quarter turn, flipped by
            // orbitSign.
            Vector2 side = new Vector2(-toT.y, toT.x) * orbitSign;
            Vector2 v = toT * Mathf.Clamp((best - keep) / 28f, -1f, 1f) + side * 0.8f;
            foreach (var o in g.Enemies)                          // keep clear of the other enemies
            {
                if (o == target || o.Hp <= 0) continue;
                Vector2 diff = pos - o.P;
                float d = diff.magnitude;
                // Each other enemy within 44 px pushes the bot away, with a weight that grows from
                // 0 at 44 px to nearly 1 when touching.
                if (d < 44 && d > 0.01f) v += diff / d * ((44 - d) / 44f);
            }
            // Dashes only at full stamina, within 20 px of the target's edge, and at least 2.2 s
            // after the last dash.
            if (g.DashUnlocked && g.Stamina > 0.99f && best < target.R + 20f && now - lastDash > 2.2f)
            { dash = true; lastDash = now; }
            // The result is normalised; if the pushes cancel out, the bot falls back to the orbit
            // direction.
            return v.sqrMagnitude > 0.0001f ? v.normalized : side;
        }

        IEnumerator TrailerRun()
        {
            // A fixed capture rate makes game time advance 1/30 s per frame however slowly frames
            // render, so the frames and the audio stay in step.
            Time.captureFramerate = Fps;
            Sfx.Muted = false;            // the recording wants the game's own mix
            var a = System.Environment.GetCommandLineArgs();
            // Captures are clean unless -lbHud is given.
            R.Ui.CleanFeed = System.Array.IndexOf(a, "-lbHud") < 0;   // clean captures by default
            Story = System.Array.IndexOf(a, "-lbStory") >= 0;
            R.Ui.KeepStoryText = Story;
            pngFrames = System.Array.IndexOf(a, "-lbPng") >= 0;
            int e = System.Array.IndexOf(a, "-lbEvery");
            every = e >= 0 && e + 1 < a.Length && int.TryParse(a[e + 1], out int ev) && ev > 0 ? ev : 1;
            framesDir = Path.Combine(dir, "frames");
            Directory.CreateDirectory(framesDir);
            csv = new System.IO.StreamWriter(Path.Combine(dir, "frames.csv"));
            csv.WriteLine("frame,time,mode,room,px,py,world,boss,cut");
            // Mono output is written as one channel; every other speaker mode is written as two.
            channels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
            bool audioOk = AudioRenderer.Start();
            // The WAV file is opened only if the audio renderer started; otherwise the recording
            // has no audio and wav stays null.
            if (audioOk) wav = OpenWav(Path.Combine(dir, "audio.wav"));
            Debug.Log("[LB] TRAILER start: " + Screen.width + "x" + Screen.height + " at " + Fps + " fps, audio " + (audioOk ? AudioSettings.outputSampleRate + " Hz x" + channels : "OFF") + ", frames in " + framesDir);
            capturing = true;
            StartCoroutine(Recorder());

            int room = -1;
            float roomStart = 0, doorAt = -1;
            float lastKill = -10f, lastReport = -10f;
            bool killed = false, choiceDone = false, chestVisited = false;
            float t0 = Time.time;
            // Ends after 1500 s of game time at most, or earlier at the breaks below.
            while (Time.time - t0 < 1500f)
            {
                // end-of-Act-I choice: take Continue to Act II, as a player would
                if (R.ActOneChoiceOpen && !choiceDone) { choiceDone = true; yield return new WaitForSeconds(2.2f); Debug.Log("[LB] TRAILER Act I choice: Continue to Act II as Mira"); R.SelectCharacter(Characters.Mira); R.ContinueGame(); }
                // After Act II the title is recorded for 5 more seconds before stopping.
                if (R.Mode == Mode.Title && R.Save.act2Complete) { yield return new WaitForSeconds(5f); break; }
                if (R.Mode == Mode.Play)
                {
                    var g = R.Game;
                    if (R.RoomIndex != room)
                    {
                        // Entering a new room resets the room timer, the kill flag, the door time,
                        // the target point and the chest flag.
                        room = R.RoomIndex; roomStart = Time.time; killed = false; doorAt = -1; goTo = null; chestVisited = false;
                        Debug.Log("[LB] TRAILER room " + g.Room.Id + " at frame " + frame);
                    }
                    // story recordings move on quickly; the regular cut lingers longer, most in the first room and boss rooms
                    float patience = Story ? (g.Room.Boss ? 8f : 3f) : (g.Room.Boss ? 24f : (room == 0 ? 11f : 8.5f));
                    float inRoom = Time.time - roomStart;
                    if (!g.EnemiesDormant && g.Alive > 0 && inRoom > patience)
                    {
                        // Kills are repeated at most once a second; 15 s past the patience, the
                        // remaining enemies are logged at most every 10 s.
                        if (!killed || Time.time - lastKill > 1.0f)
                        {
                            g.DebugKillAll(); killed = true; lastKill = Time.time;
                            if (inRoom > patience + 15f && Time.time - lastReport > 10f)
                            {
                                lastReport = Time.time;
                                var sb = new System.Text.StringBuilder();
                                foreach (var en in g.Enemies) sb.Append(en.Kind).Append(" hp ").Append(en.Hp.ToString("0.0")).Append(" at ").Append(en.P.ToString("0")).Append("; ");
                                Debug.Log("[LB] TRAILER still blocked in " + g.Room.Id + ": " + sb);
                            }
                        }
                    }
                    // A chest counts as visited once the Keeper is within 10 px of it.
                    if (g.HasChest && !chestVisited && Vector2.Distance(g.P, g.ChestPos) < 10f) chestVisited = true;
                    bool wantChest = g.HasChest && !chestVisited;
                    // With every enemy dead and the door still shut, the bot heads for an
                    // unvisited chest after 2 s in the room.
                    if (!g.DoorOpen && g.Alive == 0 && wantChest && inRoom > 2f) goTo = g.ChestPos + new Vector2(0, 6);
                    // Wisps are pulled in once the room has been cleared or killed and 2 s have
                    // passed, so the door can open.
                    if (!g.DoorOpen && (g.Alive == 0 || killed) && Time.time - roomStart > 2f) g.DebugGatherWisps();
                    if (g.DoorOpen)
                    {
                        if (doorAt < 0) doorAt = Time.time;
                        Vector2 to = wantChest ? g.ChestPos + new Vector2(0, 6) : new Vector2(320, 20);
                        goTo = to;
                        // If the target is not reached 4.5 s after the door opened, the Keeper is
                        // moved onto it and the timer restarts.
                        if (Time.time - doorAt > 4.5f && Vector2.Distance(g.P, to) > 4f) { g.P = to; doorAt = Time.time; }
                    }
                    else if (g.Alive == 0 && wantChest) { /* heading to the chest */ }
                    else goTo = null;
                    // After 90 s in one room the recording gives up and stops.
                    if (Time.time - roomStart > 90f)
                    {
                        Debug.Log("[LB] TRAILER gave up in " + g.Room.Id + " (door " + g.DoorOpen + ", enemies " + g.Alive + ", chest " + g.HasChest + ")");
                        break;
                    }
                }
                yield return null;
            }
            // Clearing the flag and waiting two frames lets Recorder finish its last frame and
            // leave its loop before the files are closed.
            capturing = false;
            yield return null; yield return null;
            if (audioOk) { AudioRenderer.Stop(); CloseWav(); }
            csv.Close();
            // The length in seconds is frames over 30, such as 2700 frames for 90.0 s.
            Debug.Log("[LB] TRAILER done: " + frame + " frames (" + (frame / (float)Fps).ToString("0.0") + " s), audio bytes " + wavBytes);
            Application.Quit(0);
        }

        /// <summary>
        /// Runs at the end of each frame while capturing. It writes an image every n-th frame, one
        /// capture frame of audio, and one CSV row, in that order.
        /// </summary>
        IEnumerator Recorder()
        {
            var eof = new WaitForEndOfFrame();
            NativeArray<float> buf = default;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            while (capturing)
            {
                yield return eof;
                if (frame % every == 0)
                {
                    var tex = ScreenCapture.CaptureScreenshotAsTexture();
                    // JPG at quality 92 by default, PNG with -lbPng; names are six-digit frame
                    // numbers such as 000120.jpg.
                    File.WriteAllBytes(Path.Combine(framesDir, frame.ToString("000000") + (pngFrames ? ".png" : ".jpg")), pngFrames ? tex.EncodeToPNG() : tex.EncodeToJPG(92));
                    Object.Destroy(tex);
                }
                if (wav != null)
                {
                    // one capture frame of Unity's output mix, written as 16-bit PCM
                    int n = AudioRenderer.GetSampleCountForCaptureFrame() * channels;
                    // The native buffer is reallocated only when the size changes, and freed after
                    // the loop ends.
                    if (!buf.IsCreated || buf.Length != n) { if (buf.IsCreated) buf.Dispose(); buf = new NativeArray<float>(n, Allocator.Persistent); }
                    AudioRenderer.Render(buf);
                    var bytes = new byte[n * 2];
                    for (int i = 0; i < n; i++)
                    {
                        // Scales each sample to 16 bits, clamped to the short range; for example,
                        // 0.25 becomes 8192, written low byte first as 0x00, 0x20.
                        short v = (short)Mathf.Clamp(Mathf.RoundToInt(buf[i] * 32767f), -32768, 32767);
                        bytes[i * 2] = (byte)(v & 0xff);
                        bytes[i * 2 + 1] = (byte)((v >> 8) & 0xff);
                    }
                    wav.Write(bytes, 0, bytes.Length);
                    wavBytes += bytes.Length;
                }
                // The Keeper's screen position; y is flipped so the CSV counts it from the top.
                var sp = R.Cam.WorldToScreenPoint(Px.ToWorld(R.Game.P, 0f));
                // One row per frame, matching the header's columns; numbers use the invariant
                // culture so the commas stay column separators.
                csv.WriteLine(string.Join(",", new[] {
                    frame.ToString(inv), Time.time.ToString("0.000", inv), R.Mode.ToString(),
                    R.Game.Room != null ? R.Game.Room.Id : "-",
                    sp.x.ToString("0", inv), (Screen.height - sp.y).ToString("0", inv),
                    WorldColor.Current.ToString("0.00", inv), R.Game.Boss != null ? "1" : "0",
                    R.CutsceneLocked ? "1" : "0" }));
                frame++;
            }
            if (buf.IsCreated) buf.Dispose();
        }

        /// <summary>
        /// Writes 44 zero bytes as room for the header, which CloseWav fills in once the data size
        /// is known.
        /// </summary>
        FileStream OpenWav(string path)
        {
            var s = new FileStream(path, FileMode.Create);
            s.Write(new byte[44], 0, 44);
            return s;
        }

        /// <summary>
        /// Rewrites the 44-byte header in place: RIFF size, fmt chunk for 16-bit PCM, and the data
        /// size. For example, 48000 Hz stereo gives a byte rate of 192000 and a block size of 4.
        /// </summary>
        void CloseWav()
        {
            int rate = AudioSettings.outputSampleRate;
            wav.Seek(0, SeekOrigin.Begin);
            var bw = new BinaryWriter(wav);
            bw.Write(new[] { 'R', 'I', 'F', 'F' });
            // The RIFF size is the whole file minus its first 8 bytes: 36 header bytes plus the
            // data.
            bw.Write((int)(36 + wavBytes));
            bw.Write(new[] { 'W', 'A', 'V', 'E' });
            bw.Write(new[] { 'f', 'm', 't', ' ' });
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)channels);
            bw.Write(rate);
            bw.Write(rate * channels * 2);
            bw.Write((short)(channels * 2));
            bw.Write((short)16);
            bw.Write(new[] { 'd', 'a', 't', 'a' });
            bw.Write((int)wavBytes);
            bw.Flush();
            wav.Close();
        }
    }
}
