/*
 * Boots one persistent root object after the first scene loads, builds the camera and the
 * presentation objects, and runs a mode-driven state machine over title menus, story rooms,
 * dialogue, cutscenes, gift picks and the timed trial. Each frame, Update reads input according to
 * Mode, ticks Game in Play, and hands its one-shot event flags to PollGameEvents. PollGameEvents
 * starts coroutines that hold Mode at Busy, Dialogue, Boon or Cutscene while they run and usually
 * return it to Play. All persistent progress lives in the single SaveData instance save; flows
 * change it and then call SaveStore.Write. The trial reuses the room machinery with RoomIndex set
 * to -1, and the trial flag switches slots, death and leaving to trial rules. When an AutoTest
 * component is attached, keyboard checks are bypassed and it supplies movement, dash and gift
 * choices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Aldemex
{
    /// <summary>
    /// In Update, the mode decides which input is read, whether the room simulates and draws with
    /// time, whether the HUD shows, and which audio plays. Busy has no input case, so coroutines
    /// use it to block the player during transitions while the HUD stays visible.
    /// </summary>
    public enum Mode { Title, Play, Dialogue, Cutscene, Boon, Busy, Dead, Pause }

    // Owns the camera, the presentation layers, and the state machine
    public sealed class GameRoot : MonoBehaviour
    {
        /// <summary>
        /// Built in Awake; LateUpdate rewrites its orthographic size and position every frame from
        /// the framing fields below.
        /// </summary>
        public Camera Cam;
        public Lighting Light;
        public Game Game;
        public Ui Ui;
        public Cutscene Cut;
        public AutoTest Auto;
        public Mode Mode;
        /// <summary>
        /// Raised by the Back key during a cutscene that is not locked; every flow that awaits a
        /// cutscene clears it afterwards so a stale request cannot skip the next one.
        /// </summary>
        public bool SkipRequested;
        /// <summary>
        /// When true, Back opens the cutscene pause menu instead of requesting a skip; first
        /// viewings of the opening, act intros and act endings set it.
        /// </summary>
        public bool CutsceneLocked;
        /// <summary>
        /// Records that the cutscene pause set Time.timeScale to zero, so the next Back press
        /// resumes instead of pausing again.
        /// </summary>
        bool cutscenePaused;
        /// <summary>
        /// Chooses the key name that DashKey reports; Update switches it to match the device that
        /// produced the latest press.
        /// </summary>
        bool usingPad;
        /// <summary>
        /// True only while the dash tutorial waits for the player to pass the shadow wall; Update
        /// calls UpdateDashLesson only while it is set and Die clears it.
        /// </summary>
        bool dashLesson;
        /// <summary>
        /// Replaced in Awake by the loaded save and in NewGame by a fresh one; every progress read
        /// and write in this class goes through this instance.
        /// </summary>
        SaveData save = new SaveData();

        /// <summary>
        /// Set in Awake; Boot checks it so that a second root object is never created.
        /// </summary>
        public static GameRoot I { get; private set; }
        /// <summary>
        /// Index into Campaign.Rooms for the current room, or -1 for the whole trial so campaign
        /// lookups never see a trial room.
        /// </summary>
        public int RoomIndex { get; private set; }
        public string DashKey => usingPad ? "A" : "Space or Shift";
        public SaveData Save => save;
        /// <summary>
        /// Seconds until the next ambient drip; it starts at 3 and is rerolled between 3 and 9
        /// after each drip.
        /// </summary>
        float dripTimer = 3f;

        /// <summary>
        /// Runs once after the first scene loads and creates the root object; Awake on the new
        /// component does all the setup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (I != null) return;
            new GameObject("Aldemex").AddComponent<GameRoot>();
        }

        /// <summary>
        /// Order matters here: the singleton and persistence come first, art and campaign data are
        /// loaded and checked before anything uses them, then the camera and the audio, lighting,
        /// game, UI and cutscene objects are built under this transform.
        /// </summary>
        void Awake()
        {
            I = this;
            DontDestroyOnLoad(gameObject);
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 1;
            Art.Load();
            Campaign.Validate();

            var camGo = new GameObject("Camera", typeof(Camera));
            camGo.transform.SetParent(transform, false);
            Cam = camGo.GetComponent<Camera>();
            Cam.orthographic = true;
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.backgroundColor = Px.Hex("#0a0812");
            Cam.nearClipPlane = 0.1f;
            Cam.farClipPlane = 100f;
            camGo.AddComponent<AudioListener>();

            Sfx.Init(transform);
            Light = new Lighting(transform);
            // Game takes the Lighting instance, so Light must be built before it.
            Game = new Game(transform, Light);
            Ui = new Ui(transform);
            Cut = new Cutscene(this);
            // Sets the room framing before the first frame so LateUpdate has a view size to use.
            ResetCamera(false);

            // Unattended capture mode: drives the demo with synthetic input and sound off
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-lbAutotest") >= 0)
            {
                // Keeps running while the window is unfocused so unattended capture continues; the
                // AutoTest component switches NextPressed, BackPressed, movement, dash and gift
                // picks to synthetic input.
                Application.runInBackground = true;
                Sfx.Muted = true;
                Auto = gameObject.AddComponent<AutoTest>();
            }

            // With no readable save, a fresh one starts with 3 skill points and the same version
            // stamps that NewGame writes.
            save = SaveStore.Load() ?? new SaveData { treeVersion = 1, expansionVersion = 1, pointsVersion = 2, skillPoints = 3 };
            WorldColor.Set(save.worldStage);
            // There are three possible starts. With no save file, a new game begins. If the save
            // exists but the opening was never seen, a knife-only attempt is prepared and the
            // locked opening plays into the first room. Otherwise the title screen shows.
            if (!SaveStore.Exists) NewGame();
            else if (!save.openingSeen) { StartAttempt(new List<int> { Items.Knife }, new List<int> { 1 }, 0); StartCoroutine(NewGameFlow()); }
            else ShowTitle();
        }

        /// <summary>
        /// A queued advance is used up first, so each QueueAdvance counts as exactly one press.
        /// Under AutoTest only the queue counts. Otherwise Space, Return, keypad Enter, left click
        /// or pad button 0 pressed this frame advances.
        /// </summary>
        public bool NextPressed()
        {
            if (advanceQueued) { advanceQueued = false; return true; }
            if (Auto != null) return false;
            return Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.JoystickButton0);
        }

        /// <summary>
        /// Sets a one-shot flag that the next NextPressed call consumes, so other code can step
        /// dialogue and messages the same way a press would.
        /// </summary>
        public void QueueAdvance() => advanceQueued = true;

        /// <summary>
        /// Escape or pad button 7 pressed this frame; always false under AutoTest, so synthetic
        /// runs can never pause or skip.
        /// </summary>
        bool BackPressed()
        {
            return Auto == null && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton7));
        }


        /// <summary>
        /// Per frame: refresh the window title, track the input device, handle input and simulation
        /// for the current mode, then draw the room, push HUD values, and update audio.
        /// </summary>
        void Update()
        {
            // Reapplies the window title every 120 frames, starting at frame 1.
            if (Time.frameCount % 120 == 1) Brand.ApplyWindowTitle();
            // Caps the step at 0.05 s, so a long hitch advances the simulation by at most 50 ms in
            // one frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (Auto == null)
            {
                bool pad = false;
                // Any pad button from 0 to 9 pressed this frame marks the pad as active, and any
                // other key press switches back to keyboard, so DashKey always names the last
                // device used.
                for (var kc = KeyCode.JoystickButton0; kc <= KeyCode.JoystickButton9; kc++) if (Input.GetKeyDown(kc)) pad = true;
                if (pad) usingPad = true; else if (Input.anyKeyDown) usingPad = false;
            }

            switch (Mode)
            {
                case Mode.Cutscene:
                    // During a cutscene, Back toggles the pause menu when the scene is locked, and
                    // otherwise asks for a skip.
                    if (BackPressed())
                    {
                        if (CutsceneLocked) ToggleCutscenePause();
                        else SkipRequested = true;
                    }
                    break;
                case Mode.Play:
                    // Back opens the pause menu and skips this frame's tick, so nothing moves
                    // under the menu.
                    if (BackPressed()) { Pause(); break; }
                    // During hit stop the simulation freezes and only the hit-stop timer drains by
                    // dt.
                    if (Game.HitStop > 0f) Game.HitStop -= dt;
                    else
                    {
                        bool botDash = false;
                        // Movement comes from AutoTest when it is present; otherwise from the raw
                        // axes with the vertical axis negated. Raw axes give unsmoothed values,
                        // -1, 0 or 1 for keys.
                        Vector2 move = Auto != null ? Auto.BotInput(out botDash)
                            : new Vector2(Input.GetAxisRaw("Horizontal"), -Input.GetAxisRaw("Vertical"));
                        // Dash fires only on the frame a dash key goes down, so holding the key
                        // does not repeat it.
                        bool dash = Auto != null ? botDash
                            : Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift) || Input.GetKeyDown(KeyCode.JoystickButton0);
                        // Events raised by this tick are consumed at once by PollGameEvents, which
                        // may start a coroutine and change Mode.
                        Game.Tick(dt, move, dash);
                        PollGameEvents();
                        // Game counts arena boss kills; AwardTrialBoss clears that count and
                        // decides whether the kills pay out.
                        if (Game.ArenaBossKills > 0) AwardTrialBoss();
                        // The Mode checks skip the lesson and trial updates on a frame where
                        // PollGameEvents has already moved into another mode, such as Dead or
                        // Busy.
                        if (dashLesson && Mode == Mode.Play) UpdateDashLesson();
                        if (trial && Mode == Mode.Play) UpdateTrial(dt);
                    }
                    break;
                case Mode.Pause:
                    if (BackPressed()) Resume();
                    break;
            }

            // Only Play and Title advance the room drawing with time. The other modes redraw it
            // frozen with zero dt, and cutscenes do not draw it at all.
            bool inRoom = Mode == Mode.Play || Mode == Mode.Title;
            if (Mode != Mode.Cutscene) Game.Draw(inRoom ? dt : 0f);

            bool hudVisible = Mode == Mode.Play || Mode == Mode.Dialogue || Mode == Mode.Boon || Mode == Mode.Pause || Mode == Mode.Busy;
            if (hudVisible)
            {
                Ui.SetHud(Game.S, Game.LightsFreed, Game.Boss, Game.FuelHit);
                Ui.SetStamina(Game.Stamina, Game.S.StaminaCost, Game.StaminaRefused);
            }
            // The vignette takes the health fraction and also shows in Dead mode, when the HUD
            // itself is hidden.
            Ui.SetVignette(Game.HurtPulse, Game.S.Hp / Game.S.MaxHp, hudVisible || Mode == Mode.Dead);
            // Gets the uncapped deltaTime, not the clamped dt used for the simulation.
            Ui.Update(Time.deltaTime);
            // Passes the HUD flag as the in-room flag, so Dialogue, Boon, Pause and Busy keep the
            // room ambience and music.
            UpdateAudio(hudVisible);
        }

        /// <summary>
        /// Runs after every Update, so the camera uses this frame's centre, offset and shake.
        /// </summary>
        void LateUpdate()
        {
            // Hold a fixed world view regardless of aspect
            float aspect = Cam.aspect > 0f ? Cam.aspect : 16f / 9f;
            // Takes the larger half height needed to fit both ViewHalfHeight and ViewHalfWidth.
            // For the play view at 16:9, 10.6 / 1.78 is about 5.96, which is below 6.9, so 6.9
            // wins. On a 4:3 window 10.6 / 1.33 is about 7.95, which wins, so more of the room
            // shows vertically.
            Cam.orthographicSize = Mathf.Max(ViewHalfHeight, ViewHalfWidth / aspect);
            // CamCenter is in the game's pixel space and is converted to world units with
            // Px.ToWorld.
            Vector3 cam = Px.ToWorld(CamCenter, 0f);
            // Shake is a random offset inside a circle whose radius is Game.Shake times 0.16;
            // cutscenes never shake.
            Vector2 shake = Mode == Mode.Cutscene ? Vector2.zero
                : UnityEngine.Random.insideUnitCircle * Game.Shake * 0.16f;
            Cam.transform.position = new Vector3(cam.x + CamOffset.x + shake.x, cam.y + CamOffset.y + shake.y, -10f);
        }

        /// <summary>
        /// Camera framing in the game's pixel coordinates; flows overwrite these fields, and
        /// ResetCamera restores the defaults for rooms or cutscenes.
        /// </summary>
        public Vector2 CamCenter;
        public float ViewHalfHeight;
        public float ViewHalfWidth;
        public Vector2 CamOffset;
        /// <summary>
        /// Campfire position for the title backdrop, in the same pixel space as CamCenter.
        /// </summary>
        static readonly Vector2 MenuFire = new Vector2(400f, 236f);
        bool advanceQueued;
        /// <summary>
        /// Whether the trial options are expanded on the main menu; the menu toggles it, and
        /// ShowTrialSelect forces it open.
        /// </summary>
        bool trialMenuOpen;

        /// <summary>
        /// Cutscenes get a slightly tighter view centred lower in pixel space than rooms; both
        /// variants clear the offset.
        /// </summary>
        public void ResetCamera(bool cutscene)
        {
            CamOffset = Vector2.zero;
            if (cutscene) { CamCenter = new Vector2(320f, 192f); ViewHalfHeight = 6.15f; ViewHalfWidth = 10.1f; }
            else { CamCenter = new Vector2(320f, 165f); ViewHalfHeight = 6.9f; ViewHalfWidth = 10.6f; }
        }

        /// <summary>
        /// The M key toggles mute in every mode, including cutscenes, because the check comes
        /// before the early return.
        /// </summary>
        void UpdateAudio(bool inRoom)
        {
            if (Input.GetKeyDown(KeyCode.M) && Auto == null)
            {
                Sfx.Muted = !Sfx.Muted;
                Ui.Toast(Sfx.Muted ? "Sound off (M)" : "Sound on (M)");
            }

            // Music ticks with unscaled time, so it keeps running while the cutscene pause holds
            // Time.timeScale at zero.
            Music.Tick(Time.unscaledDeltaTime);

            // In cutscenes the method stops here, so loops, music selection and the drip timer are
            // left untouched.
            if (Mode == Mode.Cutscene) return;
            // Fuel is divided by 100, so a fuel of 100 gives 1.
            float fuel01 = Game.S.Fuel / 100f;
            if (Mode == Mode.Title) { Sfx.SetLoops(0.3f, 0.7f, 0f); Music.Play(Track.Menu, 0.9f); }
            else if (Mode == Mode.Dead) { Sfx.SetLoops(0.15f, 0f, 0f); Music.Play(Track.None, 1f); }
            else if (inRoom)
            {
                // The third loop rises as fuel falls below 20 percent. At fuel01 0.1 it is (1 -
                // 0.5) * 0.8 + 0.2 = 0.6, at 0 it is 1, and at 0.2 or above it is off. The second
                // loop scales from 0.08 at empty to 0.5 at full.
                Sfx.SetLoops(0.5f, 0.08f + 0.42f * fuel01, fuel01 < 0.2f ? (1f - fuel01 / 0.2f) * 0.8f + 0.2f : 0f);
                Music.Play(Game.Room != null && Game.Room.Boss ? Track.Boss : Track.Crypt, Game.Room != null && Game.Room.Boss ? 1f : 0.8f);
            }
            // The drip timer runs in every mode except cutscenes, but a drip only sounds on the
            // title or in HUD modes, never on the death screen.
            dripTimer -= Time.deltaTime;
            if (dripTimer <= 0f)
            {
                dripTimer = UnityEngine.Random.Range(3f, 9f);
                if (Mode == Mode.Title || inRoom) Sfx.Play(Sfx.Drip, UnityEngine.Random.Range(0.12f, 0.3f), Sfx.Vary(0.2f));
            }
        }

        /// <summary>
        /// Shows a room for inspection: it stops all flows, hides the UI, loads the room with
        /// dormant enemies and enters Play. No save, entry dialogue or checkpoint logic runs.
        /// </summary>
        public void DebugShowRoom(RoomDef def)
        {
            StopAllCoroutines();
            Ui.HidePanel();
            Ui.HudVisible = false;
            ResetCamera(false);
            Game.Visible = true;
            Game.Load(def, false);
            Game.EnemiesDormant = true;
            Mode = Mode.Play;
        }

        /// <summary>
        /// Toasts for spells and notices go out first. After that, at most one flow-starting event
        /// is handled per call, in this priority: death, boss fleeing, boss defeat, chest, room
        /// clear, exit. Any later flags wait for a later Play frame.
        /// </summary>
        void PollGameEvents()
        {
            if (Game.SpellCast >= 0)
            {
                Ui.Toast(Items.Get(Game.SpellCast).Name + "!");
                // Setting it to -1 marks the spell event as handled so the toast shows once.
                Game.SpellCast = -1;
            }
            if (Game.Notice != null)
            {
                // Low fuel is a warning, rendered in its ember warning colour
                if (Game.Notice.EndsWith("lantern fuel")) Ui.Toast(Game.Notice, Ui.Ember); else Ui.Toast(Game.Notice);
                Game.Notice = null;
            }
            // Death is checked before any reward, so a fatal hit on the same frame as a clear ends
            // the attempt. The flag is not reset here; the Dead or trial-over mode stops further
            // ticks.
            if (Game.IsDead) { Die(); return; }
            if (Game.BossLow) { StartCoroutine(BossFlees()); return; }
            if (Game.BossDefeated)
            {
                Game.BossDefeated = false;
                StartCoroutine(Campaign.ActOf(RoomIndex) == 1 ? CinderWardenDefeated() : BellowsDefeated());
                return;
            }
            if (Game.ChestJustOpened) { Game.ChestJustOpened = false; StartCoroutine(ChestReward()); return; }
            if (Game.JustCleared)
            {
                Game.JustCleared = false;
                // The room is recorded as cleared before its clear dialogue starts, so leaving
                // during that dialogue still keeps the clear.
                MarkCleared(Game.Room.Id);
                // A room with no clear lines stays in Play with no dialogue.
                if (Game.Room.Clear.Length > 0) StartCoroutine(RunDialogue(Game.Room.Clear));
                return;
            }
            if (Game.ReachedExit) { Game.ReachedExit = false; StartCoroutine(ExitRoom()); }
        }

        // Weapon slots open with the act: the knife always, the rope from the Cinder Warden
        int WeaponSlotsOpen => trial ? Items.MaxWeaponSlots : Items.WeaponSlots(Campaign.ActOf(RoomIndex), save.weaponSlot2);
        // Spell slots open with the act
        int SpellSlotsOpen => trial ? 0 : Items.SpellSlots(Campaign.ActOf(RoomIndex));

        /// <summary>
        /// Counts only items in Game.Carried; spells are held in Game.Spells and are counted from
        /// that list wherever spells matter.
        /// </summary>
        int CountKind(ItemKind k)
        {
            int n = 0;
            foreach (var h in Game.Carried) if (h.Def.Kind == k) n++;
            return n;
        }

        /// <summary>
        /// Open slots minus used ones. The result can go below zero if more is carried than is
        /// open, and every caller treats zero or less as full. In the trial, spell slots are 0, so
        /// spells are never offered as new items there.
        /// </summary>
        int FreeSlots(ItemKind k)
        {
            if (k == ItemKind.Weapon) return WeaponSlotsOpen - CountKind(ItemKind.Weapon);
            if (k == ItemKind.Spell) return SpellSlotsOpen - Game.Spells.Count;
            // Tools have a fixed two slots, matching the ToolSlots passed to SetSlots.
            return Items.ToolSlots - CountKind(ItemKind.Tool);
        }

        /// <summary>
        /// Weapons go to the weapon row and every other carried item to the tool row; spells come
        /// from Game.Spells as a separate row.
        /// </summary>
        void RefreshSlots()
        {
            var weapons = new List<Held>();
            var tools = new List<Held>();
            foreach (var h in Game.Carried) (h.Def.Kind == ItemKind.Weapon ? weapons : tools).Add(h);
            Ui.SetSlots(weapons, WeaponSlotsOpen, tools, Items.ToolSlots, Game.Spells, SpellSlotsOpen);
        }

        // ----- flow --------------------------------------------------------


        public void ShowTitle()
        {
            StopAllCoroutines();
            ActOneChoiceOpen = false;
            CutsceneLocked = false;
            Mode = Mode.Title;
            trial = false;
            ResetCamera(false);
            // The title frames the room 20 pixels left of the normal play centre.
            CamCenter = new Vector2(300f, 192f);
            ShowBackdrop();
            if (!save.menuUnlocked) { BuildJourney(); return; }
            BuildMenu();
            UnityEngine.Debug.Log("[LB] Main menu");
        }

        /// <summary>
        /// Loads the first room as a live backdrop with the campfire and clears every overlay, fade
        /// and caption. The Hearth tutorial and the demo ending use it too.
        /// </summary>
        void ShowBackdrop()
        {
            ResetCamera(false);
            CamCenter = new Vector2(300f, 192f);
            Game.Visible = true;
            WorldColor.Set(save.worldStage);
            Game.Load(Campaign.Rooms[0], true);
            Game.ShowCampfire(MenuFire);
            Ui.HudVisible = false;
            Ui.HideDialogue();
            Ui.FadeAlpha = 0f;
            Ui.Caption("", 0f);
            Ui.Title("", "", 0f);
            Ui.Objective(null);
        }

        void BuildJourney()
        {
            int point = save.runActive ? save.runRoom : (save.prologueDone ? Campaign.ActOneStart : 0);
            RoomDef d = Campaign.Rooms[point];
            var actions = new List<(string, Action)> { ("Continue", ContinueGame) };
            if (save.hearthTutorialDone) actions.Add(("Edda's Hearth", () => ShowHearth()));
            if (save.openingSeen) actions.Add(("Replay the opening", ReplayOpening));
            actions.Add(("Settings", () => ShowSettings(ShowTitle)));
            actions.Add(("Quit", Quit));
            Ui.Message("LUMAHEART", d.Chapter + "\nCheckpoint: " + d.Title
                + (save.embers > 0 ? "\n" + save.embers + " embers" : ""), null, 0.55f, actions.ToArray());
            UnityEngine.Debug.Log("[LB] Journey screen (menu opens after Act I), checkpoint " + d.Id);
        }

        /// <summary>
        /// Builds one card per character. Locked cards get a null Pick, and the selection mark
        /// compares references with the active character, so only the exact active definition is
        /// marked.
        /// </summary>
        public void ShowCharacters()
        {
            Ui.HidePanel();
            var current = Characters.Active(save);
            var cards = new List<Ui.CharacterCard>();
            foreach (var c in Characters.All)
            {
                bool unlocked = Characters.Unlocked(save, c);
                var pick = c;
                cards.Add(new Ui.CharacterCard
                {
                    Def = c,
                    Unlocked = unlocked,
                    Selected = ReferenceEquals(c, current),
                    Pick = unlocked ? () => SelectCharacter(pick) : (Action)null
                });
            }
            Ui.CharacterSelect(cards, ShowTitle);
            UnityEngine.Debug.Log("[LB] Character select: " + Characters.UnlockedCount(save) + " unlocked, active " + current.Id);
        }

        // One active explorer at a time, saved to disk, and every run or trial uses her abilities
        public void SelectCharacter(CharacterDef c)
        {
            // Locked characters are ignored. The save is written only when the choice actually
            // changes, and the list is rebuilt either way to move the selection mark.
            if (!Characters.Unlocked(save, c)) return;
            if (save.character != c.Id)
            {
                save.character = c.Id;
                SaveStore.Write(save);
            }
            UnityEngine.Debug.Log("[LB] Character selected: " + c.Id);
            ShowCharacters();
        }

        public void ReplayOpening()
        {
            Ui.HidePanel();
            StopAllCoroutines();
            StartCoroutine(ReplayOpeningFlow());
        }

        /// <summary>
        /// A replay is never locked, so Back skips it; the flow always ends on the title.
        /// </summary>
        IEnumerator ReplayOpeningFlow()
        {
            Mode = Mode.Cutscene;
            CutsceneLocked = false;
            yield return Cut.Opening();
            SkipRequested = false;
            ShowTitle();
        }

        // Esc during a locked cutscene pauses it
        void ToggleCutscenePause()
        {
            // A second press resumes. Setting timeScale to zero stops scaled time everywhere until
            // ResumeCutscene sets it back to 1.
            if (cutscenePaused) { ResumeCutscene(); return; }
            cutscenePaused = true;
            Time.timeScale = 0f;
            CutscenePauseMenu();
        }

        /// <summary>
        /// Settings returns to this menu, so the pause screen comes back with time still frozen.
        /// </summary>
        void CutscenePauseMenu()
        {
            Ui.Message("Paused", "The story waits for you.", null, 0.75f,
                ("Resume", ResumeCutscene),
                ("Settings", () => ShowSettings(CutscenePauseMenu)),
                ("Quit game", Quit));
        }

        void ResumeCutscene()
        {
            cutscenePaused = false;
            Time.timeScale = 1f;
            Ui.HidePanel();
        }

        /// <summary>
        /// Each rebuild calls Game.StartAttempt with the loadout the next journey would begin with:
        /// the saved run, the Act II carry-over, or a lone level-1 knife. It then reads
        /// Game.Carried and Game.Spells back to show as gear.
        /// </summary>
        void BuildMenu()
        {
            bool hasGame = SaveStore.Exists;
            bool treeOpen = SkillTree.Open(save);
            const string dot = " · ";
            string actStatus;
            // Assigns the active character to Game and keeps a copy for the character card in one
            // step.
            CharacterDef activeExplorer = Game.Character = Characters.Active(save);
            if (save.runActive)
            {
                Game.StartAttempt(save.upgrades, save.skills, save.spellUps, save.runItems, save.runLevels);
                actStatus = "Carried on this journey";
            }
            else if (save.act1Complete && save.act2Items.Count > 0)
            {
                Game.StartAttempt(save.upgrades, save.skills, save.spellUps, save.act2Items, save.act2Levels);
                actStatus = "Act II starts with";
            }
            else
            {
                Game.StartAttempt(save.upgrades, save.skills, save.spellUps, new List<int> { Items.Knife }, new List<int> { 1 });
                actStatus = "Your journey starts with";
            }
            // What the next journey starts with
            var gear = new List<Held>(Game.Carried);
            gear.AddRange(Game.Spells);
            Ui.MainMenu(new Ui.MainMenuModel
            {
                Keeper = Game.S,
                Character = activeExplorer,
                ChangeCharacter = ShowCharacters,
                Gear = gear,
                GearLine = actStatus,
                StoryLine = !hasGame ? "Begin the journey" : ContinueLabel().Replace("  " + dot.Trim() + "  ", dot),
                Story = StoryMode,
                ToggleTrial = () => { trialMenuOpen = !trialMenuOpen; BuildMenu(); },
                TrialOpen = trialMenuOpen,
                Trial20 = TrialUnlocked ? () => StartTrial(false) : (Action)null,
                Endless = EndlessUnlocked ? () => StartTrial(true) : (Action)null,
                TrialBest = save.trialBestTime > 0f ? "Best " + Clock(save.trialBestTime) + dot + "wave " + save.trialBestWave : "20 waves",
                EndlessBest = save.endlessBestTime > 0f ? "Best " + Clock(save.endlessBestTime) : "No limit",
                HearthBadge = save.embers + " embers",
                TreeBadge = treeOpen ? save.skillPoints + " points" : "",
                TreeLocked = !treeOpen,
                HearthNew = !save.hearthTutorialDone,
                TreeNew = !save.skillTutorialDone,
                JournalBadge = save.items.Count + " / " + Items.Count + " found",
                Hearth = () => ShowHearth(),
                Tree = ShowSkillTree,
                Journal = ShowJournal,
                Settings = () => ShowSettings(ShowTitle),
                Quit = Quit
            });
        }

        /// <summary>
        /// With no save file this starts a new game at once; otherwise it offers continue, a
        /// confirmed new game, or back.
        /// </summary>
        void StoryMode()
        {
            if (!SaveStore.Exists) { NewGame(); return; }
            Ui.Message("Story Mode", MenuInfo(), null, 0.85f,
                (ContinueLabel(), ContinueGame),
                ("New Game", AskNewGame),
                ("Back", ShowTitle));
        }

        string ContinueLabel()
        {
            string dot = "  ·  ";
            if (save.runActive) return "Continue" + dot + Campaign.Rooms[save.runRoom].Title;
            if (save.act2Complete) return "Replay Act II";
            if (save.act1Complete) return "Continue" + dot + "Act II";
            if (!save.prologueDone) return "Continue" + dot + "Prologue";
            return "Continue" + dot + "Act I";
        }

        /// <summary>
        /// Without a save the text shows the controls; with one it shows the current act, the trial
        /// best when a wave has been reached, and the item count.
        /// </summary>
        string MenuInfo()
        {
            string tag = "DEMO: the Prologue, Act I and Act II, and the 20-minute Trial.\n";
            if (!SaveStore.Exists) return tag + "WASD move  ·  Space dash  ·  your weapons attack on their own";
            string act = save.act2Complete ? "Demo complete. Wishlist Lumaheart on Steam to follow the full release."
                : save.act1Complete ? "Act II · What the Forge Remembers" : save.prologueDone ? "Act I · The Crypt" : "Prologue · The Crypt Gate";
            if (save.trialBestWave > 0) act += "\nTrial best: wave " + save.trialBestWave + "  ·  " + Clock(save.trialBestTime);
            return tag + act + "\nItems unlocked: " + save.items.Count + " of " + Items.Count;
        }

        /// <summary>
        /// Formats seconds as minutes and zero-padded seconds, with WaveSeconds (60) as the minute
        /// length; for example, 754.9 gives 12:34.
        /// </summary>
        static string Clock(float seconds)
            => Mathf.FloorToInt(seconds / WaveSeconds) + ":" + Mathf.FloorToInt(seconds % WaveSeconds).ToString("00");

        /// <summary>
        /// The back action decides which screen the settings return to, so each caller passes its
        /// own menu.
        /// </summary>
        public void ShowSettings(Action back)
        {
            Ui.Settings(back);
            UnityEngine.Debug.Log("[LB] Settings screen");
        }

        // -------------------------------------------------------------------
        // Hearth: embers buy permanent upgrades

        public void ShowHearth()
        {
            if (!save.hearthTutorialDone && save.menuUnlocked) { StartCoroutine(HearthTutorial(false)); return; }
            ShowHearth(0, -1);
        }

        /// <summary>
        /// Tab 0 lists upgrades and tab 1 spell upgrades; each purchase redraws the tab it came
        /// from with the bought row in focus.
        /// </summary>
        public void ShowHearth(int tab, int focus)
        {
            Ui.Hearth(save, tab, BuyUpgrade, BuySpellUpgrade, t => ShowHearth(t, -1), ShowTitle, focus, null);
            UnityEngine.Debug.Log("[LB] Hearth screen, tab " + tab);
        }

        /// <summary>
        /// The current level also indexes the cost table, so at level 2 the price is Cost[2] and
        /// success moves to level 3. A refused purchase returns silently and does not redraw the
        /// screen.
        /// </summary>
        public void BuySpellUpgrade(int i)
        {
            int lvl = save.spellUps[i];
            if (!SpellUpgrades.Open(save) || lvl >= SpellUpgrades.Max || save.embers < SpellUpgrades.Cost[lvl]) return;
            save.embers -= SpellUpgrades.Cost[lvl];
            save.spellUps[i] = lvl + 1;
            SaveStore.Write(save);
            Sfx.Play(Sfx.Buy, 0.7f, 1f);
            ShowHearth(1, i);
        }

        public void ShowJournal()
        {
            Ui.Journal(save, ShowTitle);
            UnityEngine.Debug.Log("[LB] Journal screen");
        }

        public void ShowSkillTree() { ShowSkillTree(-1); }

        /// <summary>
        /// While SkillTree.Open is false only a locked notice shows; otherwise the tree shows with
        /// the tutorial overlay if the tutorial is still due.
        /// </summary>
        void ShowSkillTree(int focus)
        {
            if (!SkillTree.Open(save))
            {
                Ui.Message("Skill Tree",
                    "The skill tree opens after you complete Act I.\nDrive back the Hollow King's echo in the Hollow Throne.\n\nYou have " + save.skillPoints + " skill points waiting.",
                    Art.Lock, 0.88f, ("Back", ShowTitle));
                return;
            }
            Ui.SkillTree(save, ConfirmLearn, ConfirmReset, ShowTitle, focus, SkillGuideFor(focus));
            UnityEngine.Debug.Log("[LB] Skill tree screen" + (skillGuideStep >= 0 ? " (tutorial step " + (skillGuideStep + 1) + ")" : ""));
        }

        // ----- first-time skill tree tutorial (step 0 knowledge, 1 structure, 2 interaction) --
        int skillGuideStep = -1;
        const int SkillGuideSteps = 3;
        /// <summary>
        /// Lets outside code read the tutorial step; -1 means no tutorial is running.
        /// </summary>
        public int SkillGuideStep => skillGuideStep;

        /// <summary>
        /// Returns null once the tutorial is done, and starts it at step 0 the first time the tree
        /// appears. Each card's Next advances the step and redraws with the same focus. Step 2, and
        /// any later value, use the last card.
        /// </summary>
        Ui.SkillGuide SkillGuideFor(int focus)
        {
            if (save.skillTutorialDone) { skillGuideStep = -1; return null; }
            if (skillGuideStep < 0) skillGuideStep = 0;
            string step = (skillGuideStep + 1) + " / " + SkillGuideSteps;
            Action next = () => SkillGuideAdvance(focus);
            switch (skillGuideStep)
            {
                case 0:
                    return new Ui.SkillGuide { Highlight = 0, Step = step, Next = next,
                        Text = "Skill points come only from beating bosses, 3 for each. You have " + save.skillPoints + " to spend."};
                case 1:
                    return new Ui.SkillGuide { Highlight = 1, Step = step, Next = next,
                        Text = "Your tree grows from the lantern at its centre. Each skill you learn opens the skills linked to it, out along five branches."};
                default:
                    return new Ui.SkillGuide { Highlight = 2, Step = step, Next = next, ButtonLabel = "Got it",
                        Text = "Choose a skill to read it on the right, then choose it again to learn it. Reset skills gives every point back."};
            }
        }

        public void SkillGuideAdvance() { SkillGuideAdvance(-1); }

        /// <summary>
        /// Ignored when no tutorial is running. After the third step it marks the tutorial done and
        /// saves, and the redraw then gets null from SkillGuideFor.
        /// </summary>
        void SkillGuideAdvance(int focus)
        {
            if (skillGuideStep < 0) return;
            skillGuideStep++;
            if (skillGuideStep >= SkillGuideSteps)
            {
                skillGuideStep = -1;
                save.skillTutorialDone = true;
                SaveStore.Write(save);
                UnityEngine.Debug.Log("[LB] Skill tree tutorial done");
            }
            ShowSkillTree(focus);
        }

        // Each new five-wave boss tier in the trial gives three skill points once
        void AwardTrialBoss()
        {
            // The kill counter is cleared before any other check, so kills outside the trial never
            // pay out later.
            Game.ArenaBossKills = 0;
            // Rounds the current wave down to a multiple of five, with 5 as the minimum: wave 7
            // gives 5, wave 10 gives 10, wave 14 gives 10. Only a tier above the saved best pays,
            // so each tier pays once across all trials.
            int tier = Mathf.Max(5, trialWave / 5 * 5);
            if (!trial || tier <= save.trialBossBest) return;
            save.trialBossBest = tier;
            // trialPoints feeds the end-of-trial summary; the save gets the same 3 points at once.
            trialPoints += 3;
            save.skillPoints += 3;
            SaveStore.Write(save);
            Ui.Toast("Boss defeated  ·  +3 skill points");
            Sfx.Play(Sfx.Chime, 0.4f, 1.4f);
        }

        // Two-step purchase: inspect the node first, then choose to learn
        void ConfirmLearn(int id)
        {
            // A node that cannot be learned yet just redraws the tree focused on it; this is the
            // inspect step of the two-step purchase.
            SkillNode n = SkillTree.Get(id);
            if (!SkillTree.CanLearn(save, id)) { ShowSkillTree(id); return; }
            // Uses the singular word only for a cost of exactly 1.
            string cost = n.Cost + (n.Cost == 1 ? " skill point" : " skill points");
            bool afford = save.skillPoints >= n.Cost;
            if (!afford)
            {
                Ui.Message("Not enough skill points", n.Name + " costs " + cost + ". You have " + save.skillPoints + ".",
                    SkillTree.Icon(n), 0.9f, ("Back", () => ShowSkillTree(id)));
                return;
            }
            Ui.Message("Learn " + n.Name + "?", n.Desc + "\n\nCost: " + cost + ". You have " + save.skillPoints + ".",
                SkillTree.Icon(n), 0.9f,
                ("Learn", () => LearnSkill(id)),
                ("Cancel", () => ShowSkillTree(id)));
        }

        /// <summary>
        /// Totals the points spent before checking for an empty list; with nothing learned it only
        /// shows a notice.
        /// </summary>
        void ConfirmReset()
        {
            int spent = 0;
            foreach (int id in save.skills) spent += SkillTree.Get(id).Cost;
            if (save.skills.Count == 0)
            {
                Ui.Message("Nothing to reset", "You have not learned any skills yet.",
                    Art.TreeIcon, 0.9f, ("Back", () => ShowSkillTree(-1)));
                return;
            }
            Ui.Message("Reset all skills?", "All " + save.skills.Count + " learned skills are forgotten, and " + spent + " skill points come back to spend again.",
                Art.TreeIcon, 0.9f, ("Reset", ResetSkills), ("Cancel", () => ShowSkillTree(-1)));
        }

        // Every learned skill is forgotten and its points come back
        public void ResetSkills()
        {
            // The refund is the sum of each learned node's cost, which is what LearnSkill
            // subtracted for each of them.
            int points = 0;
            foreach (int id in save.skills) points += SkillTree.Get(id).Cost;
            save.skills.Clear();
            save.skillPoints += points;
            SaveStore.Write(save);
            Sfx.Play(Sfx.Chime, 0.5f, 0.7f);
            UnityEngine.Debug.Log("[LB] Skills reset: +" + points + " points (" + save.skillPoints + ")");
            ShowSkillTree(-1);
            Ui.Toast("Skills reset  ·  " + points + " points returned");
        }

        /// <summary>
        /// Repeats the open, learnable and affordable checks because it is public and can be called
        /// without going through ConfirmLearn.
        /// </summary>
        public void LearnSkill(int id)
        {
            SkillNode n = SkillTree.Get(id);
            if (!SkillTree.Open(save) || !SkillTree.CanLearn(save, id) || save.skillPoints < n.Cost) return;
            save.skillPoints -= n.Cost;
            save.skills.Add(id);
            SaveStore.Write(save);
            // Keystone nodes play the chime instead of the buy sound.
            Sfx.Play(n.Kind == NodeKind.Keystone ? Sfx.Chime : Sfx.Buy, 0.6f, 1.1f);
            UnityEngine.Debug.Log("[LB] Learned skill " + n.Name + " (" + save.skills.Count + " learned, " + save.skillPoints + " points left)");
            ShowSkillTree(id);
        }

        /// <summary>
        /// Duplicate ids are ignored, and the save is written only when a new id is added.
        /// </summary>
        void MarkCleared(string roomId)
        {
            if (save.cleared.Contains(roomId)) return;
            save.cleared.Add(roomId);
            SaveStore.Write(save);
        }

        public void BuyUpgrade(int i)
        {
            if (TryBuyUpgrade(i)) ShowHearth(0, i);
        }

        /// <summary>
        /// Cost is indexed by upgrade, then by current level. It returns false at max level or when
        /// embers fall short, leaving the save untouched; the Hearth tutorial relies on the return
        /// value to know that a purchase happened.
        /// </summary>
        public bool TryBuyUpgrade(int i)
        {
            int lvl = save.upgrades[i];
            if (lvl >= Upgrades.Max(i) || save.embers < Upgrades.Cost[i][lvl]) return false;
            save.embers -= Upgrades.Cost[i][lvl];
            save.upgrades[i] = lvl + 1;
            SaveStore.Write(save);
            Sfx.Play(Sfx.Buy, 0.7f, 1f);
            UnityEngine.Debug.Log("[LB] Bought " + Upgrades.Name[i] + " level " + save.upgrades[i]);
            return true;
        }

        /// <summary>
        /// With no save file there is nothing to erase, so it starts at once without asking.
        /// </summary>
        void AskNewGame()
        {
            if (!SaveStore.Exists) { NewGame(); return; }
            Ui.Message("Start a new game?", "This erases your saved story, embers, upgrades and unlocked items.", null, 0.88f,
                ("Erase and start", NewGame), ("Cancel", ShowTitle));
        }

        /// <summary>
        /// Only openingSeen is kept from the old save, so a player who has already seen the opening
        /// can skip it. Embers, upgrades, unlocks and story progress are all reset and written
        /// immediately.
        /// </summary>
        public void NewGame()
        {
            Ui.HidePanel();
            bool intro = save != null && save.openingSeen;
            save = new SaveData { treeVersion = 1, expansionVersion = 1, pointsVersion = 2, skillPoints = 3, onboardingVersion = 1, forgeVersion = 1, openingSeen = intro };
            SaveStore.Write(save);
            StartAttempt(new List<int> { Items.Knife }, new List<int> { 1 }, 0);
            StartCoroutine(NewGameFlow());
        }

        // A fresh attempt with the saved upgrades and skills and the given loadout
        void StartAttempt(List<int> ids, List<int> levels, int lights)
        {
            Game.Character = Characters.Active(save);
            Game.StartAttempt(save.upgrades, save.skills, save.spellUps, ids, levels);
            Game.LightsFreed = lights;
            Game.Kills = 0;
        }

        /// <summary>
        /// The opening is locked only on first viewing. Afterwards the flow marks it seen, records
        /// intro 1 in the same list that act intros use, saves, and enters room 0.
        /// </summary>
        IEnumerator NewGameFlow()
        {
            Mode = Mode.Cutscene;
            CutsceneLocked = !save.openingSeen;
            UnityEngine.Debug.Log("[LB] Opening cutscene" + (CutsceneLocked ? " (first viewing: cannot be skipped)" : ""));
            yield return Cut.Opening();
            CutsceneLocked = false;
            SkipRequested = false;
            save.openingSeen = true;
            if (!save.intros.Contains(1)) save.intros.Add(1);
            SaveStore.Write(save);
            yield return EnterRoom(0);
        }

        public void ContinueGame()
        {
            ActOneChoiceOpen = false;
            Ui.HidePanel();
            StopAllCoroutines();
            int index = 0;
            if (save.runActive)
            {
                index = save.runRoom;
                StartAttempt(new List<int>(save.runItems), new List<int>(save.runLevels), save.runLights);
            }
            else if (save.act1Complete && save.act2Items.Count > 0)
            {
                index = Campaign.ActTwoStart;
                StartAttempt(new List<int>(save.act2Items), new List<int>(save.act2Levels), 0);
            }
            else
            {
                index = save.act1Complete ? Campaign.ActTwoStart : (save.prologueDone ? Campaign.ActOneStart : 0);
                StartAttempt(new List<int> { Items.Knife }, new List<int> { 1 }, 0);
            }
            UnityEngine.Debug.Log("[LB] Continue at " + Campaign.Rooms[index].Id + (save.runActive ? " (saved attempt)" : " (new attempt)"));
            StartCoroutine(StartFlow(index));
        }

        /// <summary>
        /// Starts fully black so the fade-in inside EnterRoom begins from black.
        /// </summary>
        IEnumerator StartFlow(int room)
        {
            Ui.FadeAlpha = 1f;
            yield return EnterRoom(room);
        }

        void Quit()
        {
            UnityEngine.Debug.Log("[LB] Quit");
            Application.Quit();
        }

        /// <summary>
        /// Reached only from Play, where Game.Room is set. The dash hint appears only after dash is
        /// unlocked, and Settings returns to this pause menu.
        /// </summary>
        void Pause()
        {
            Mode = Mode.Pause;
            Ui.Message("Paused", Game.Room.Title + "\n\nWASD / arrows move  ·  "
                + (Game.DashUnlocked ? DashKey + " dash (uses stamina)  ·  " : "") + "weapons attack on their own  ·  M sound  ·  Esc resume", null, 0.7f,
                ("Resume", Resume),
                ("Settings", () => ShowSettings(Pause)),
                (save.menuUnlocked || trial ? "Return to menu" : "Leave (resume at the checkpoint)", ConfirmLeave));
        }

        /// <summary>
        /// In the trial, leaving ends it as a loss that still banks lights and records. In the
        /// story, leaving goes to the title without touching the run data, so the attempt resumes
        /// from its last saved checkpoint.
        /// </summary>
        void ConfirmLeave()
        {
            if (trial)
            {
                Ui.Message("End the trial?", "The lights you carried become embers. Your time counts toward your records.", null, 0.8f,
                    ("End trial", () => StartCoroutine(TrialOver(false))), ("Keep playing", Pause));
                return;
            }
            Ui.Message(save.menuUnlocked ? "Return to the menu?"
                : "Leave for now?",
                "Your attempt is saved at the last checkpoint you reached. Progress since then is lost.", null, 0.8f,
                (save.menuUnlocked ? "Return to menu" : "Leave", ShowTitle),
                ("Keep playing", Pause));
        }

        /// <summary>
        /// Closing the panel and returning to Play lets the next Update tick the game again.
        /// </summary>
        void Resume()
        {
            Ui.HidePanel();
            Mode = Mode.Play;
        }

        // ----- room lifecycle ----------------------------------------------

        IEnumerator EnterRoom(int index)
        {
            // Busy covers the whole setup. The slot count is read before RoomIndex changes, so a
            // slot opened by the new act can be announced below.
            Mode = Mode.Busy;
            WorldColor.Set(save.worldStage);
            int slotsBefore = WeaponSlotsOpen;
            RoomIndex = index;
            RoomDef def = Campaign.Rooms[index];

            // Each act from Act II on opens with its own story the first time
            int act = Campaign.ActOf(index);
            // The act intro plays only on the exact first room of Act II or later, only when it
            // has not been seen, and locked for that first viewing.
            if (act >= 2 && index == Campaign.ActStart(act) && !save.intros.Contains(act))
            {
                Mode = Mode.Cutscene;
                CutsceneLocked = true;
                UnityEngine.Debug.Log("[LB] Act " + act + " opening story (first viewing: cannot be skipped)");
                yield return Cut.ActIntro(act);
                CutsceneLocked = false;
                SkipRequested = false;
                save.intros.Add(act);
                SaveStore.Write(save);
                Mode = Mode.Busy;
            }

            ResetCamera(false);
            Game.Visible = true;
            Game.Load(def, false);
            // Dash availability comes from the save, so a player who finished the lesson keeps
            // dash in every room.
            Game.DashUnlocked = save.dashUnlocked;
            Ui.HudVisible = true;
            Ui.StaminaVisible = save.dashUnlocked;
            Ui.HidePanel();
            Ui.SetLocation(def.Chapter, def.Title);
            RefreshSlots();

            if (index >= Campaign.ActOneStart && !save.prologueDone) save.prologueDone = true;
            // Records each enemy kind present in the room as seen.
            foreach (Enemy e in Game.Enemies) if (!save.seen.Contains((int)e.Kind)) save.seen.Add((int)e.Kind);

            // A room can unlock one item for good the first time it is entered.
            if (def.UnlockItem >= 0 && !save.items.Contains(def.UnlockItem))
            {
                save.items.Add(def.UnlockItem);
                SaveStore.Write(save);
                UnityEngine.Debug.Log("[LB] Story unlock: " + Items.Get(def.UnlockItem).Name);
            }

            // A shrine refills fuel and health and saves a checkpoint; in room 0 it does so
            // without the toast or sound. A stage start saves a checkpoint without refilling
            // anything.
            if (def.Shrine)
            {
                Game.S.Fuel = Game.S.MaxFuel; Game.S.Hp = Game.S.MaxHp;
                SaveAttempt(index);
                if (index > 0)
                {
                    Ui.Toast("Shrine  ·  health and lantern restored  ·  progress saved");
                    Sfx.Play(Sfx.Shrine, 0.6f, 1f);
                }
            }
            else if (def.StageStart) SaveAttempt(index);

            // Announces a weapon slot only when the new act opened more slots than before, and
            // never in room 0.
            if (WeaponSlotsOpen > slotsBefore && index > 0)
            {
                Ui.Toast("Weapon slot " + WeaponSlotsOpen + " unlocked");
                Sfx.Play(Sfx.Chime, 0.5f, 1.1f);
            }
            UnityEngine.Debug.Log("[LB] Enter room " + def.Id + " (" + def.Title + "), weapon slots "
                + CountKind(ItemKind.Weapon) + "/" + WeaponSlotsOpen + ": " + Carrying());
            // Draws once before the fade so the first visible frame already shows the new room.
            Game.Draw(0f);
            yield return Fade(1f, 0f, 0.45f);

            // Stage 0 never shows a card.
            if (def.StageStart && def.Stage > 0) yield return StageCard(def.Stage);

            // Dash lesson in the third room, the first time only
            if (index == Campaign.DashRoom && !save.dashTutorialDone) { yield return DashLessonStart(); yield break; }

            // Back at a boss a second time: a short hint replaces the full introduction
            string[] intro = def.Enter;
            // A second visit to a boss room is detected by a stored intro marker; one short hint
            // line then replaces the full entry dialogue.
            if (index == Campaign.BossOneRoom && save.intros.Contains(1008)) intro = new[] { "Mira|You came back! When its brazier flares, get out of the ring. Dash!" };
            else if (index == Campaign.BossTwoRoom && save.intros.Contains(1015)) intro = new[] { "Toren|Keeper, you came back! Watch its breath: wind or fire comes next!" };
            // An empty intro enters Play at once; otherwise RunDialogue ends in Play.
            if (intro.Length > 0) yield return RunDialogue(intro);
            else Mode = Mode.Play;
            // Boss rooms record 1000 plus their index once their introduction has played, which
            // keeps these markers clear of the small act numbers in the same list.
            if (def.Boss && !save.intros.Contains(1000 + index)) { save.intros.Add(1000 + index); SaveStore.Write(save); }
            if (!string.IsNullOrEmpty(def.Objective)) Ui.Objective(def.Objective);
        }

        /// <summary>
        /// Shows the stage title for 2.4 s. Alpha is the lower of a rise from 0 to 0.4 s and a fall
        /// from 1.9 to 2.4 s, and the title is cleared at the end.
        /// </summary>
        IEnumerator StageCard(int stage)
        {
            Mode = Mode.Busy;
            Sfx.Play(Sfx.Chime, 0.35f, 0.8f);
            for (float t = 0f; t < 2.4f; t += Time.deltaTime)
            {
                Ui.Title("STAGE " + stage, Campaign.StageNames[stage],
                    Mathf.Min(Px.Smooth(0f, 0.4f, t), 1f - Px.Smooth(1.9f, 2.4f, t)));
                yield return null;
            }
            Ui.Title("", "", 0f);
        }

        /// <summary>
        /// Keeps enemies dormant through the lesson and unlocks dash for good before the prompt
        /// appears. After the dialogue the mode is Play, so the player can move while
        /// UpdateDashLesson watches for the crossing.
        /// </summary>
        IEnumerator DashLessonStart()
        {
            Game.EnemiesDormant = true;
            yield return RunDialogue(new[]
            {
                "|A wall of shadow fills the hall. It will not let you walk through.",
                "Keeper|The lantern tugs at my hand... like it wants to leap."
            });
            save.dashUnlocked = true;
            SaveStore.Write(save);
            Game.DashUnlocked = true;
            Ui.StaminaVisible = true;
            dashLesson = true;
            Ui.Objective("DASH  ·  Press " + DashKey + " to burst through the shadow wall", 0f, true);
            Sfx.Play(Sfx.Chime, 0.5f, 1.2f);
            UnityEngine.Debug.Log("[LB] Dash lesson: dash unlocked, waiting for the player to dash through the wall");
        }

        /// <summary>
        /// Resets the objective only when its text differs, for example after a device switch
        /// changed DashKey.
        /// </summary>
        void UpdateDashLesson()
        {
            string obj = "DASH  ·  Press " + DashKey + " to burst through the shadow wall";
            if (Ui.ObjectiveText != obj) Ui.Objective(obj, 0f, true);
            // Cleared once past the shadow wall
            if (Game.BarrierTop >= 0f && Game.P.y < Game.BarrierTop - 2f)
            {
                // The flag is cleared before the coroutine starts, so the completion cannot fire
                // twice.
                dashLesson = false;
                StartCoroutine(DashLessonDone());
            }
        }

        /// <summary>
        /// Enemies wake only after the closing dialogue, and then the room's own objective returns.
        /// </summary>
        IEnumerator DashLessonDone()
        {
            Ui.Objective(null);
            save.dashTutorialDone = true;
            SaveStore.Write(save);
            Sfx.Play(Sfx.Boon, 0.5f, 1.1f);
            UnityEngine.Debug.Log("[LB] Dash lesson complete");
            yield return RunDialogue(new[]
            {
                "Keeper|Through! The light carried me.",
                "|A dash spends most of your stamina, the blue bar. It refills in a moment, so choose your time.",
                "|Every lantern-bearer has gifts of their own. The friends you bring home will fight, and dash, in their own way."
            });
            Game.EnemiesDormant = false;
            Ui.Objective(Campaign.Rooms[Campaign.DashRoom].Objective);
        }

        /// <summary>
        /// Builds a log line of carried items and spells with their levels, such as "Knife 2, Rope
        /// 1".
        /// </summary>
        string Carrying()
        {
            var parts = new List<string>();
            foreach (Held h in Game.Carried)
            {
                parts.Add(h.Def.Name + " " + h.Level);
            }
            foreach (Held h in Game.Spells)
            {
                parts.Add(h.Def.Name + " " + h.Level);
            }
            return string.Join(", ", parts);
        }

        // The carried loadout and freed lights, saved at this checkpoint room
        void SaveAttempt(int shrineRoom)
        {
            // Carried items, then spells, go into one id list with a parallel level list, so index
            // i in both lists belongs to the same item; ContinueGame passes both back to
            // StartAttempt.
            save.runActive = true;
            save.runRoom = shrineRoom;
            save.runItems = new List<int>();
            save.runLevels = new List<int>();
            foreach (Held h in Game.Carried) { save.runItems.Add(h.Id); save.runLevels.Add(h.Level); }
            foreach (Held h in Game.Spells) { save.runItems.Add(h.Id); save.runLevels.Add(h.Level); }
            save.runLights = Game.LightsFreed;
            SaveStore.Write(save);
        }

        /// <summary>
        /// Runs an optional gift first, then adds 25 fuel capped at max, fades to black, and enters
        /// the next room. Past the last room it returns to the title.
        /// </summary>
        IEnumerator ExitRoom()
        {
            Mode = Mode.Busy;
            if (Campaign.Rooms[RoomIndex].BoonAfter) yield return PickGift();
            Game.S.Fuel = Mathf.Min(Game.S.MaxFuel, Game.S.Fuel + 25f);
            yield return Fade(0f, 1f, 0.35f);
            if (RoomIndex + 1 < Campaign.Rooms.Length)
                yield return EnterRoom(RoomIndex + 1);
            else
                ShowTitle();
        }

        // "Who|text" lines spoken one at a time: advance by click/Space/Enter
        public IEnumerator RunDialogue(string[] lines, Mode endMode = Mode.Play)
        {
            // Waits one frame first, so the press that started this flow is not read as an
            // advance.
            Mode = Mode.Dialogue;
            yield return null;
            foreach (string raw in lines)
            {
                // Text before the first '|' is the speaker. A line with no '|' is all narration
                // with an empty speaker, as is a line starting with '|'.
                int bar = raw.IndexOf('|');
                string who = bar >= 0 ? raw.Substring(0, bar) : "";
                string text = bar >= 0 ? raw.Substring(bar + 1) : raw;
                float shown = 0f;
                int lastBlip = 0;
                // The blip pitch depends on the speaker: lower for the king, higher for narration,
                // slightly lower for the Hearth keeper.
                float voice = who == "Hollow King" ? 0.55f : who.Length == 0 ? 1.25f : who == "Edda" ? 0.85f : 1f;
                // Reveals 48 characters per second, and a press reveals the rest of the line at
                // once.
                while (shown < text.Length)
                {
                    if (NextPressed()) shown = text.Length;
                    else shown += Time.deltaTime * 48f;
                    int n = Mathf.Min(text.Length, (int)shown);
                    // A blip sounds after at least three more characters, and never on a space. At
                    // 60 fps about 0.8 characters appear per frame, so a blip sounds roughly every
                    // four frames.
                    if (n < text.Length && n - lastBlip >= 3 && text[n] != ' ')
                    {
                        lastBlip = n;
                        Sfx.Play(Sfx.Blip, 0.5f, voice * Sfx.Vary(0.04f));
                    }
                    Ui.ShowDialogue(who, text.Substring(0, n), n >= text.Length);
                    yield return null;
                }
                while (!NextPressed()) yield return null;
                yield return null;
            }
            Ui.HideDialogue();
            // Ends in the requested mode; flows that continue with more steps pass Busy.
            Mode = endMode;
        }

        /// <summary>
        /// Builds a weighted pool and draws up to three distinct offers without replacement, then
        /// fills any shortfall with supplies.
        /// </summary>
        public List<Offer> BuildOffers()
        {
            var pool = new List<(Offer offer, float weight)>();
            // Levelling what you carry
            foreach (Held h in Game.Carried)
                if (h.Level < h.Def.Max) pool.Add((new Offer { Id = h.Id, ToLevel = h.Level + 1 }, h.Level + 1 == h.Def.Max ? 2.5f : 3f));
            foreach (Held h in Game.Spells)
                if (h.Level < h.Def.Max) pool.Add((new Offer { Id = h.Id, ToLevel = h.Level + 1 }, 2.5f));
            // New discoveries only with a free slot
            foreach (int id in save.items)
            {
                ItemDef d = Items.Get(id);
                // Items already held and kinds with no free slot are never offered as new.
                if (Game.Level(id) > 0 || FreeSlots(d.Kind) <= 0) continue;
                pool.Add((new Offer { Id = id, ToLevel = 1 }, 2f));
            }
            var picks = new List<Offer>();
            while (picks.Count < 3 && pool.Count > 0)
            {
                float total = 0f;
                foreach (var p in pool) total += p.weight;
                // A roulette pick. With weights 3, 2.5 and 2 the total is 7.5; a roll of 4 passes
                // the first entry (4 - 3 = 1) and lands on the second (1 - 2.5 < 0).
                float roll = UnityEngine.Random.value * total;
                // Defaults to the last entry in case float rounding leaves the roll just above
                // zero.
                int chosen = pool.Count - 1;
                for (int i = 0; i < pool.Count; i++)
                {
                    roll -= pool[i].weight;
                    if (roll <= 0f) { chosen = i; break; }
                }
                picks.Add(pool[chosen].offer);
                pool.RemoveAt(chosen);
            }
            // Supplies fill any empty gift slots
            int[] filler = { Supplies.Mend, Supplies.Oil, Supplies.Lights };
            int f = 0;
            while (picks.Count < 3) picks.Add(new Offer { Id = filler[f++], ToLevel = 1 });
            return picks;
        }

        /// <summary>
        /// Shows the cards and waits for a card callback or the number keys. Under AutoTest it
        /// picks after GiftDelay. It returns in Busy, so each caller sets the next mode.
        /// </summary>
        IEnumerator PickGift()
        {
            Mode = Mode.Boon;
            List<Offer> offers = BuildOffers();
            int chosen = -1;
            Ui.GiftCards(offers, Game.Level, FreeSlots, i => chosen = i);
            Sfx.Play(Sfx.Wisp, 0.4f, 0.8f);
            float waited = 0f;
            while (chosen < 0)
            {
                for (int k = 0; k < offers.Count; k++)
                    if (Auto == null && (Input.GetKeyDown(KeyCode.Alpha1 + k) || Input.GetKeyDown(KeyCode.Keypad1 + k))) chosen = k;
                waited += Time.deltaTime;
                if (Auto != null && waited > Auto.GiftDelay) chosen = Auto.ChooseGift(offers);
                yield return null;
            }
            Ui.HidePanel();
            ApplyOffer(offers[chosen]);
            Mode = Mode.Busy;
        }

        /// <summary>
        /// Mend adds 4 health and Oil adds 40 fuel, both capped at max; any other supply adds 10
        /// lights. Supplies return before the item path runs.
        /// </summary>
        void ApplyOffer(Offer o)
        {
            if (o.IsSupply)
            {
                if (o.Id == Supplies.Mend) Game.S.Hp = Mathf.Min(Game.S.MaxHp, Game.S.Hp + 4f);
                else if (o.Id == Supplies.Oil) Game.S.Fuel = Mathf.Min(Game.S.MaxFuel, Game.S.Fuel + 40f);
                else Game.LightsFreed += 10;
                Sfx.Play(Sfx.Boon, 0.5f, 0.9f);
                Ui.Toast(Supplies.Name[Supplies.Index(o.Id)] + "  ·  " + Supplies.Text[Supplies.Index(o.Id)]);
                UnityEngine.Debug.Log("[LB] Gift chosen: supply " + Supplies.Name[Supplies.Index(o.Id)]);
                return;
            }
            ItemDef d = Items.Get(o.Id);
            // Gain returns the new level. Level 1 announces a new item, reaching Max announces
            // mastery, and otherwise Tags[level - 1] is shown, so level 3 shows Tags[2].
            int level = Game.Gain(o.Id);
            RefreshSlots();
            bool mastered = level == d.Max;
            Sfx.Play(mastered ? Sfx.Chime : Sfx.Boon, 0.6f, mastered ? 0.9f : 1f);
            Ui.Toast(level == 1 ? "New: " + d.Name : mastered ? "MASTERY: " + d.Mastery
                : d.Name + " level " + level + "  ·  " + d.Tags[level - 1].ToLowerInvariant());
            UnityEngine.Debug.Log("[LB] Gift chosen: " + d.Name + " level " + level);
        }

        // Chest contents: a supply cache, a boss hoard, a new item, a level, or lights
        IEnumerator ChestReward()
        {
            Mode = Mode.Busy;
            // A negative ChestItem means no item: d stays null and the chest falls through to the
            // lights reward.
            int id = Game.ChestItem;
            bool bossChest = Game.Room.Boss;
            bool closed = false;
            // Waits half a second before showing anything.
            yield return new WaitForSeconds(0.5f);
            Ui.ClearToast();
            ItemDef d = id >= 0 ? Items.Get(id) : null;
            // The trial cache gives 15 lights plus full health and fuel, then returns to Play
            // without a gift.
            if (id == Game.BossCache)
            {
                Game.LightsFreed += 15;
                Game.S.Hp = Game.S.MaxHp;
                Game.S.Fuel = Game.S.MaxFuel;
                UnityEngine.Debug.Log("[LB] Trial boss cache");
                Ui.Message("Supply cache", "+15 lights. Health and lantern restored.", Art.Wisp, 0.82f, ("Continue", () => closed = true));
                float tc = 0f;
                // Under AutoTest the message closes itself after one second.
                while (!closed) { tc += Time.deltaTime; if (Auto != null && tc > 1f) closed = true; yield return null; }
                Ui.HidePanel();
                Mode = Mode.Play;
                yield break;
            }
            // A hoard gives 25 lights and then a gift pick, and sets bossChestTaken so a waiting
            // defeat flow can go on.
            if (id == Game.BossHoard)
            {
                Game.LightsFreed += 25;
                UnityEngine.Debug.Log("[LB] Boss hoard: +25 lights and a gift");
                Ui.Message("The boss's hoard", "+25 lights. A freed light rises from the chest and offers you a gift.",
                    Art.Wisp, 0.82f, ("Choose a gift", () => closed = true));
                float th = 0f;
                while (!closed) { th += Time.deltaTime; if (Auto != null && th > 1f) closed = true; yield return null; }
                Ui.HidePanel();
                yield return PickGift();
                Mode = Mode.Play;
                bossChestTaken = true;
                yield break;
            }
            if (bossChest && id == Items.Rope && !save.weaponSlot2)
            {
                // The Cinder Warden's chest: the ember rope opens the second weapon slot for good
                save.weaponSlot2 = true;
                // The rope also joins the unlocked items, and it is gained for this attempt only
                // if it is not already carried.
                if (!save.items.Contains(id)) save.items.Add(id);
                SaveStore.Write(save);
                if (Game.Level(id) == 0) Game.Gain(id);
                RefreshSlots();
                UnityEngine.Debug.Log("[LB] Boss chest: Ember Rope, weapon slot 2 open");
                Ui.Message("Ember Rope  ·  a second weapon slot", d.Levels[0] + ".\n\nYou can carry two weapons now. Your knife keeps stabbing up close while the rope lashes farther out.",
                    d.Icon, 0.82f, ("Take it", () => closed = true));
            }
            else if (d != null && !save.items.Contains(id))
            {
                save.items.Add(id);
                SaveStore.Write(save);
                string reward;
                // A newly found item is always unlocked for good, but it is carried now only when
                // its kind has a free slot.
                if (FreeSlots(d.Kind) > 0)
                {
                    Game.Gain(id);
                    RefreshSlots();
                    reward = d.Levels[0] + (d.Kind == ItemKind.Weapon ? ".\n\nIt fills a free weapon slot and attacks on its own." : ".\n\nIt fills a free tool slot.") + " Level it up with gifts.";
                }
                else
                {
                    // Full slots keep their carried loadout: ownership unlocks the item as a gift
                    reward = d.Levels[0] + ".\n\nYour slots are full, so it waits in your Journal. It can be offered as a gift when a slot is free.";
                }
                UnityEngine.Debug.Log("[LB] Chest: unlocked " + d.Name + (Game.Level(id) > 0 ? " (carried)" : " (slots full)"));
                Ui.Message("New " + d.Kind.ToString().ToLowerInvariant() + ":  " + d.Name, reward, d.Icon, 0.82f, ("Take it", () => closed = true));
            }
            else if (d != null && Game.Level(id) == 0 && FreeSlots(d.Kind) > 0)
            {
                // The item is already unlocked but not carried, and a slot is free, so it is
                // carried for this attempt only.
                Game.Gain(id);
                RefreshSlots();
                UnityEngine.Debug.Log("[LB] Chest: " + d.Name + " for this attempt");
                Ui.Message(d.Name, d.Levels[0] + ".\n\nIt fills a free item slot for this attempt.", d.Icon, 0.82f, ("Take it", () => closed = true));
            }
            else if (d != null && Game.Level(id) > 0 && Game.Level(id) < d.Max)
            {
                // Levels up an item already carried; a "MASTERY  " prefix is removed from the
                // level text.
                int level = Game.Gain(id);
                RefreshSlots();
                UnityEngine.Debug.Log("[LB] Chest: " + d.Name + " to level " + level);
                Ui.Message(d.Name + "  ·  level " + level, d.Levels[level - 1].Replace("MASTERY  ", ""),
                    d.Icon, 0.82f, ("Continue", () => closed = true));
            }
            else
            {
                // Any other case, such as a maxed item or one with no free slot, pays 15 lights
                // instead.
                Game.LightsFreed += 15;
                UnityEngine.Debug.Log("[LB] Chest: 15 lights");
                Ui.Message("Lights in the chest", "Fifteen trapped lights rush into your lantern.", Art.Wisp, 0.82f, ("Continue", () => closed = true));
            }
            float t = 0f;
            // Under AutoTest the message closes after 1.2 s. Closing returns to Play and sets
            // bossChestTaken for any waiting defeat flow.
            while (!closed) { t += Time.deltaTime; if (Auto != null && t > 1.2f) closed = true; yield return null; }
            Ui.HidePanel();
            Mode = Mode.Play;
            bossChestTaken = true;
        }

        void Die()
        {
            // In the trial, death ends the trial through TrialOver instead.
            if (trial) { StartCoroutine(TrialOver(false)); return; }
            Mode = Mode.Dead;
            Ui.Objective(null);
            dashLesson = false; // no more lessons in this attempt

            // Carried lights become embers one to one, and the death count goes up, in both
            // branches below.
            int gained = Game.LightsFreed;
            int act = Campaign.ActOf(RoomIndex);
            save.embers += gained;
            save.deaths++;

            // The onboarding acts restart from their own checkpoint, no menu to return to
            if (!save.menuUnlocked && act <= 1)
            {
                save.runLights = 0; // embers already counted above; never count them twice
                // An attempt that never reached a checkpoint gets a knife-only fallback at the
                // act's checkpoint, so ContinueGame always has a room to resume.
                if (!save.runActive) SaveCheckpointFallback();
                SaveStore.Write(save);
                Sfx.Play(Sfx.Death, 0.7f, 1f);
                UnityEngine.Debug.Log("[LB] Died in room " + Game.Room.Id + " (onboarding), +" + gained
                    + " embers, checkpoint " + Campaign.Rooms[save.runRoom].Id);
                // Losing in the first boss room before the Hearth has been taught runs the
                // tutorial, which ends by continuing the attempt.
                if (RoomIndex == Campaign.BossOneRoom && !save.hearthTutorialDone) StartCoroutine(HearthTutorial(true));
                else ShowDefeat(gained);
                return;
            }

            // After onboarding, a death ends the run, so the next continue starts the act over.
            save.runActive = false;
            SaveStore.Write(save);
            Sfx.Play(Sfx.Death, 0.7f, 1f);
            UnityEngine.Debug.Log("[LB] Died in room " + Game.Room.Id + ", +" + gained + " embers (total " + save.embers + ")");

            // Only acts 2 and 1 have their own restart line; any other act gets the prologue line.
            string where = act == 2 ? "Act II starts again from the Rootbound Tunnel, with the gear you carried out of Act I."
                : act == 1 ? "Act I starts again from the Hall of Names."
                : "The Prologue starts again.";
            Ui.Message("Your light goes out",
                "The dark carries you home to Emberfall.\nYou brought back " + gained + " lights:  +" + gained + " embers  (" + save.embers + " total).\n\nSpend them at Edda's Hearth" + (SkillTree.Open(save) ? ", learn skills on the Skill Tree" : "") + ", then try again. " + where,
                null, 0.86f,
                ("Return to Emberfall", ReturnToMenu));
        }

        /// <summary>
        /// Sets up the fallback checkpoint only in memory; Die writes the save right after.
        /// </summary>
        void SaveCheckpointFallback()
        {
            save.runActive = true;
            save.runRoom = Campaign.CheckpointFor(RoomIndex);
            save.runItems = new List<int> { Items.Knife };
            save.runLevels = new List<int> { 1 };
            save.runLights = 0;
        }

        /// <summary>
        /// Settings returns to this same screen with the same gained count, because the closure
        /// captures it.
        /// </summary>
        void ShowDefeat(int gained)
        {
            RoomDef at = Campaign.Rooms[save.runRoom];
            var actions = new List<(string, Action)> { ("Try again", ContinueGame) };
            if (save.hearthTutorialDone) actions.Add(("Edda's Hearth", () => ShowHearth()));
            actions.Add(("Settings", () => ShowSettings(() => ShowDefeat(gained))));
            actions.Add(("Quit game", Quit));
            Ui.Message("Your light goes out",
                "The lights you carried become embers:  +" + gained + "  (" + save.embers + " total).\n" + (save.hearthTutorialDone
                    ? "Spend them at Edda's Hearth before you try again."
                    : "Edda will show you what they are for.")
                + "\n\nYou start again at " + at.Title + "  (Stage " + at.Stage + ").",
                null, 0.86f, actions.ToArray());
        }

        // -------------------------------------------------------------------
        // First Edda guide at the Hearth: stays up until the player chooses to continue

        public bool HearthGuideOpen => hearthGuideOpen;
        /// <summary>
        /// True while the tutorial coroutine waits; the final Done button or GuideDone clears it.
        /// </summary>
        bool hearthGuideOpen;
        /// <summary>
        /// Once a purchase is made, the guide jumps to its last step with a text that acknowledges
        /// the purchase.
        /// </summary>
        bool hearthGuideBought;
        /// <summary>
        /// After a loss, the final button returns to the boss fight instead of the Hearth.
        /// </summary>
        bool hearthGuideAfterLoss;
        int hearthGuideStep;
        const int HearthGuideSteps = 3;

        IEnumerator HearthTutorial(bool afterLoss)
        {
            Mode = Mode.Busy;
            hearthGuideAfterLoss = afterLoss;
            hearthGuideBought = false;
            hearthGuideStep = 0;
            ShowBackdrop();
            yield return RunDialogue(afterLoss
                ? new[] {"Edda|There you are. The dark carried you home, and the lights you held came with you.", "Edda|Here they become embers. At my hearth, embers become strength that stays, even when your lantern goes out."}
                : new[] {"Edda|You brought Mira home. And the fire... it has colour again.", "Edda|Sit by the hearth a moment. The lights you carried can make you stronger, and that strength stays."},
                Mode.Busy);
            Mode = Mode.Busy;
            hearthGuideOpen = true;
            ShowHearthGuide();
            UnityEngine.Debug.Log("[LB] Hearth tutorial (" + (afterLoss ? "after a loss" : "after the Act I victory")
                + "), embers " + save.embers);
            while (hearthGuideOpen) yield return null;
            save.hearthTutorialDone = true;
            SaveStore.Write(save);
            UnityEngine.Debug.Log("[LB] Hearth tutorial done");
            if (afterLoss) ContinueGame();
            else { Mode = Mode.Title; ShowHearth(0, -1); }
        }

        /// <summary>
        /// Picks the cheapest next level among upgrades that are not maxed, and the strict
        /// comparison keeps the lower index on ties. With costs 20, 15 and 15 it returns 1; if
        /// every upgrade is maxed it returns 0.
        /// </summary>
        int SuggestedUpgrade()
        {
            int best = 0, cost = int.MaxValue;
            for (int i = 0; i < Upgrades.Count; i++)
            {
                int lvl = save.upgrades[i];
                if (lvl >= Upgrades.Max(i)) continue;
                if (Upgrades.Cost[i][lvl] < cost) { best = i; cost = Upgrades.Cost[i][lvl]; }
            }
            return best;
        }

        void ShowHearthGuide()
        {
            int suggested = SuggestedUpgrade();
            int suggestedLevel = save.upgrades[suggested];
            // The suggested cost is 0 when the suggested upgrade is already maxed.
            int suggestedCost = suggestedLevel < Upgrades.Max(suggested) ? Upgrades.Cost[suggested][suggestedLevel] : 0;
            if (hearthGuideBought) hearthGuideStep = 2;
            string step = (hearthGuideStep + 1) + " / " + HearthGuideSteps;

            if (hearthGuideStep == 0)
            {
                // The guided screens pass null for spell purchase, tab switch and back, so buying
                // an upgrade is the only action besides the guide buttons.
                Ui.Hearth(save, 0, HearthGuideBuy, null, null, null, -1,
                    new Ui.HearthGuide {
                        Text = "Every light you carry home becomes an ember. You have " + save.embers + (save.embers == 1 ? " ember" : " embers") + ": the count is up there, top right.",
                        HighlightBank = true, Step = step, DoneLabel = "Next", Done = NextHearthStep });
                return;
            }
            if (hearthGuideStep == 1)
            {
                Ui.Hearth(save, 0, HearthGuideBuy, null, null, null, -1,
                    new Ui.HearthGuide {
                        Text = "Each row is a strength that stays with you, even when your lantern goes out. The pips show its level, and each level costs a little more.",
                        Step = step, DoneLabel = "Next", Done = NextHearthStep });
                return;
            }

            string text = hearthGuideBought
                ? "Well spent. That strength is yours for good: every attempt starts with it now. Buy more if you like, or go on when you are ready."
                : save.embers >= suggestedCost
                    ? "Embers buy permanent upgrades. You have " + save.embers + ". Try " + Upgrades.Name[suggested] + " for " + suggestedCost + ": it stays with you through every attempt."
                    : "Embers buy permanent upgrades. " + Upgrades.Name[suggested] + " costs " + suggestedCost + " and you have "
                        + save.embers + ". Carry more lights home and come back: nothing here is ever lost.";
            // The suggested row is highlighted only before a purchase, and the Done button closes
            // the guide, which lets the waiting coroutine finish.
            Ui.Hearth(save, 0, HearthGuideBuy, null, null, null, -1,
                new Ui.HearthGuide {
                    Text = text,
                    Step = step, Highlight = hearthGuideBought ? -1 : suggested, DoneLabel = hearthGuideAfterLoss ? "Return to the Cinder Warden" : "Continue", Done = () => hearthGuideOpen = false });
        }

        /// <summary>
        /// Clamps at the last step, so extra Next calls redraw step 3.
        /// </summary>
        void NextHearthStep()
        {
            hearthGuideStep = Mathf.Min(hearthGuideStep + 1, HearthGuideSteps - 1);
            ShowHearthGuide();
        }

        /// <summary>
        /// A failed purchase leaves the guide unchanged.
        /// </summary>
        void HearthGuideBuy(int i)
        {
            if (TryBuyUpgrade(i)) { hearthGuideBought = true; ShowHearthGuide(); }
        }

        public int HearthGuideStep => hearthGuideStep;

        // Demo and capture drivers: the same next/buy controls the player has
        public void GuideNext() { if (hearthGuideOpen) NextHearthStep(); }
        /// <summary>
        /// Lets outside code read which upgrade the guide would suggest.
        /// </summary>
        public int GuideSuggestion => SuggestedUpgrade();
        /// <summary>
        /// Works like HearthGuideBuy but does nothing when the guide is closed.
        /// </summary>
        public void GuideBuy(int i) { if (hearthGuideOpen && TryBuyUpgrade(i)) { hearthGuideBought = true; ShowHearthGuide(); } }
        public void GuideDone() { hearthGuideOpen = false; }

        /// <summary>
        /// Set by ChestReward when a chest message closes; each defeat flow waits on it while Play
        /// lets the player walk to the chest.
        /// </summary>
        bool bossChestTaken;

        IEnumerator CinderWardenDefeated()
        {
            Mode = Mode.Busy;
            Ui.Objective(null);
            UnityEngine.Debug.Log("[LB] The Cinder Warden is defeated");
            Game.DissolveEnemies(true);
            save.cinderWardenDefeated = true;
            if (!save.rescued.Contains("mira")) save.rescued.Add("mira");
            SaveStore.Write(save);
            Game.FreePrisoner();
            yield return new WaitForSeconds(0.8f);
            yield return RunDialogue(Campaign.MiraFreed, Mode.Busy);
            Mode = Mode.Busy;
            bool ok = false;
            Ui.Message("Mira is free", "Scout:  faster, with a longer dash.\n\nEveryone you bring home has their own gifts. Choose Mira from Characters on the main menu.",
                Art.Mira, 0.82f, ("Continue", () => ok = true));
            float tw = 0f;
            // Under AutoTest the notice closes after 1.2 s.
            while (!ok) { tw += Time.deltaTime; if (Auto != null && tw > 1.2f) ok = true; yield return null; }
            Ui.HidePanel();
            Game.SpawnChest(Game.LastBossDeath, Items.Rope);
            Game.S.Fuel = Game.S.MaxFuel;
            Ui.Objective("Open the Warden's chest");
            bossChestTaken = false;
            Mode = Mode.Play;
            while (!bossChestTaken) yield return null;
            Mode = Mode.Busy;
            Ui.Objective(null);
            yield return new WaitForSeconds(0.4f);
            Mode = Mode.Cutscene;
            CutsceneLocked = !save.greatLanterns.Contains(1);

            int lights = Game.LightsFreed;
            save.embers += lights;
            Game.LightsFreed = 0;
            save.act1Complete = true;
            // stageBefore is read before RelightGreatLantern can raise worldStage, so the cutscene
            // gets the old stage.
            int stageBefore = save.worldStage;
            // firstEnd is computed before the lantern is added; the lock is set from it again just
            // before the cutscene plays.
            bool firstEnd = !save.greatLanterns.Contains(1);
            RelightGreatLantern(1);
            int points = 3;
            save.bossWins++; save.skillPoints += points;
            if (!save.cleared.Contains(Game.Room.Id)) save.cleared.Add(Game.Room.Id);
            if (!save.items.Contains(Items.Whetstone)) save.items.Add(Items.Whetstone);

            save.runActive = false;
            save.act2Items = new List<int>();
            save.act2Levels = new List<int>();
            // Only Game.Carried is stored for Act II; spells are not part of the carry-over.
            foreach (var h in Game.Carried) { save.act2Items.Add(h.Id); save.act2Levels.Add(h.Level); }
            SaveStore.Write(save);

            Music.Play(Track.Menu, 0.7f);
            yield return Fade(0f, 1f, 0.6f);
            CutsceneLocked = firstEnd;
            yield return Cut.ActEnd(1, lights, stageBefore);
            CutsceneLocked = false;
            SkipRequested = false;
            UnityEngine.Debug.Log("[LB] Act I complete, +" + lights + " embers, +" + points + " points, Mira rescued");
            save.menuUnlocked = true;
            SaveStore.Write(save);
            UnityEngine.Debug.Log("[LB] Main menu unlocked");
            ShowActOneChoice(lights, points);
        }

        /// <summary>
        /// Adds a reminder toast when 15 or more embers are waiting.
        /// </summary>
        public void ReturnToMenu()
        {
            ShowTitle();
            if (save.embers >= 15) Ui.Toast("You have " + save.embers + " embers to spend");
        }

        // The Hollow King's echo sinks away and leaves a chest behind
        IEnumerator BossFlees()
        {
            Mode = Mode.Busy;
            // The flag is cleared first so PollGameEvents cannot start this flow twice.
            Game.BossLow = false;
            UnityEngine.Debug.Log("[LB] The Hollow King's echo flees");
            // Falls back to a fixed arena point when the boss is already gone.
            Vector2 bossPos = Game.Boss != null ? Game.Boss.P : new Vector2(320f, 150f);
            Game.DissolveEnemies(false);
            Sfx.Play(Sfx.Roar, 0.8f, 0.85f);
            yield return RunDialogue(Campaign.BossFlee);
            Mode = Mode.Busy;
            Sfx.Play(Sfx.Rumble, 0.8f, 1f);
            // Sinks the boss over 1.6 s while the shake decays linearly from 0.3 to 0.
            for (float t = 0f; t < 1.6f; t += Time.deltaTime)
            {
                Game.SinkBoss(t / 1.6f);
                Game.Shake = 0.3f * (1f - t / 1.6f);
                yield return null;
            }
            Game.DissolveEnemies(true);
            yield return RunDialogue(Campaign.AfterFlee);
            Game.SpawnChest(bossPos, Items.Rope);
            Game.S.Fuel = Game.S.MaxFuel;
            Ui.Toast("A chest rises where the echo sank");
            bossChestTaken = false;
            Mode = Mode.Play;
            while (!bossChestTaken) yield return null;
            Mode = Mode.Busy;
            yield return new WaitForSeconds(0.4f);
            Mode = Mode.Cutscene;

            int lights = Game.LightsFreed;
            save.embers += lights;
            Game.LightsFreed = 0;
            save.act1Complete = true;
            int stageBefore = save.worldStage;
            RelightGreatLantern(1);
            int points = 3;
            save.bossWins++; save.skillPoints += points;
            if (!save.cleared.Contains(Game.Room.Id)) save.cleared.Add(Game.Room.Id);
            if (!save.items.Contains(Items.Whetstone)) save.items.Add(Items.Whetstone);
            save.runActive = false;
            SaveStore.Write(save);

            Music.Play(Track.Menu, 0.7f);
            yield return Fade(0f, 1f, 0.6f);
            yield return Cut.ActEnd(1, lights, stageBefore);
            SkipRequested = false;
            UnityEngine.Debug.Log("[LB] Act I complete, +" + lights + " embers");
            save.act2Items = new List<int>();
            save.act2Levels = new List<int>();
            foreach (var h in Game.Carried) { save.act2Items.Add(h.Id); save.act2Levels.Add(h.Level); }
            SaveStore.Write(save);
            ShowActOneChoice(lights, points);
        }

        // After Act I the player chooses between Act II and the main menu
        void ShowActOneChoice(int lights, int points)
        {
            // ShowTitle runs first because it stops flows and clears ActOneChoiceOpen; the choice
            // message then shows over the title.
            ShowTitle();
            Ui.Message("Act I Complete",
                "The Cinder Lantern burns again, and colour returns to Emberfall.\n+" + lights + " embers  ·  +" + points + " skill points  ·  Whetstone unlocked\n\nGo on to the old forge now, or return to the main menu: Edda's Hearth and the Skill Tree are open there.",
                Art.GreatLanternLit, 0.88f, ("Continue to Act II", ContinueGame), ("Return to Main Menu", ActOneToMenu));
            ActOneChoiceOpen = true;
            UnityEngine.Debug.Log("[LB] Act I choice: Act II or main menu");
        }

        public bool ActOneChoiceOpen { get; private set; }

        public void ActOneToMenu()
        {
            ShowTitle();
            Ui.Toast("Edda's Hearth and the Skill Tree are open  ·  Story Mode continues with Act II");
        }

        /// <summary>
        /// Adds the act once, and raises worldStage to at least the stage for the current lantern
        /// count, never lowering it.
        /// </summary>
        void RelightGreatLantern(int act)
        {
            if (!save.greatLanterns.Contains(act)) save.greatLanterns.Add(act);
            save.worldStage = Mathf.Max(save.worldStage, SaveStore.StageFor(save.greatLanterns.Count));
            UnityEngine.Debug.Log("[LB] Great Lantern " + act + " relit, world stage " + save.worldStage);
        }

        /// <summary>
        /// Act II boss ending. It frees the prisoner, spawns a hoard chest that leads to a gift,
        /// banks lights, marks Act II complete, relights the second lantern and grants 3 points. It
        /// then plays the ending, shows the backdrop with the closing dialogue, and ends on the
        /// demo end screen.
        /// </summary>
        IEnumerator BellowsDefeated()
        {
            Mode = Mode.Busy;
            Ui.Objective(null);
            UnityEngine.Debug.Log("[LB] The Iron Bellows is defeated");
            Game.DissolveEnemies(true);
            if (!save.rescued.Contains("toren")) save.rescued.Add("toren");
            SaveStore.Write(save);
            Game.FreePrisoner();
            yield return new WaitForSeconds(0.8f);
            yield return RunDialogue(Campaign.TorenFreed, Mode.Busy);
            Mode = Mode.Busy;
            bool ok = false;
            Ui.Message("Toren is free", "Blacksmith:  slower and sturdier. The knife strikes up to three foes, and the Anvil Dash lands with a shockwave.\n\nChoose Toren from Characters on the main menu.",
                Art.Toren, 0.82f, ("Continue", () => ok = true));
            float tw = 0f;
            while (!ok) { tw += Time.deltaTime; if (Auto != null && tw > 1.2f) ok = true; yield return null; }
            Ui.HidePanel();
            // The hoard id sends ChestReward down its lights-then-gift branch.
            Game.SpawnChest(Game.LastBossDeath, Game.BossHoard);
            Game.S.Fuel = Game.S.MaxFuel;
            Ui.Objective("Open the chest the Bellows left");
            bossChestTaken = false;
            Mode = Mode.Play;
            while (!bossChestTaken) yield return null;
            Mode = Mode.Busy;
            Ui.Objective(null);
            yield return new WaitForSeconds(0.4f);
            Mode = Mode.Cutscene;
            CutsceneLocked = !save.greatLanterns.Contains(2);

            int lights = Game.LightsFreed;
            save.embers += lights;
            save.act2Complete = true;
            int stageBefore = save.worldStage;
            bool firstEnd = !save.greatLanterns.Contains(2);
            RelightGreatLantern(2);
            int points = 3;
            save.bossWins++; save.skillPoints += points;
            if (!save.cleared.Contains(Game.Room.Id)) save.cleared.Add(Game.Room.Id);
            save.runActive = false;
            SaveStore.Write(save);

            Music.Play(Track.Menu, 0.7f);
            yield return Fade(0f, 1f, 0.6f);
            CutsceneLocked = firstEnd;
            yield return Cut.ActEnd(2, lights, stageBefore);
            CutsceneLocked = false;
            SkipRequested = false;
            UnityEngine.Debug.Log("[LB] Act II complete, +" + lights + " embers, +" + points + " points, Toren rescued");
            ShowBackdrop();
            // Clears the fade left by the ending so the closing dialogue is visible over the
            // backdrop.
            Ui.FadeAlpha = 0f;
            yield return RunDialogue(Campaign.ForgeHome, Mode.Busy);
            ShowDemoEnd(lights, points);
        }

        /// <summary>
        /// ShowTitle runs first so the end message sits over a reset title; the trial button
        /// reopens the title with the trial options expanded.
        /// </summary>
        public void ShowDemoEnd(int lights, int points)
        {
            ShowTitle();
            string text = "You have reached the end of the Lumaheart demo: the Prologue, Act I and Act II.\n+" + lights + " embers  ·  +" + points
                + " skill points.\n\nThe full game goes on into the Drowned Song and beyond, with Endless Night, more weapons and spells.\nWishlist Lumaheart on Steam to follow the full release.";
            Ui.Message("Thank you for playing", text, Art.Hearth, 0.9f,
                ("Back to Emberfall", ShowTitle),
                ("Trial of the Lantern", ShowTrialSelect));
            UnityEngine.Debug.Log("[LB] Demo end screen");
        }

        // ----- Endless Night (and the 20-minute trial) ----------------------

        public bool InTrial => trial;
        public int TrialWave => trialWave;
        /// <summary>
        /// Settable from outside. UpdateTrial derives the wave from whatever value it holds, so
        /// jumping ahead several waves still gives only one gift, for the new wave.
        /// </summary>
        public float TrialTime { get => trialTime; set => trialTime = value; }

        /// <summary>
        /// Opens the title with the trial options already expanded.
        /// </summary>
        public void ShowTrialSelect()
        {
            trialMenuOpen = true;
            ShowTitle();
            UnityEngine.Debug.Log("[LB] Trial options open");
        }

        public const int TrialWaves = 20;
        /// <summary>
        /// One wave per minute; Clock also uses it as the minute length.
        /// </summary>
        const float WaveSeconds = 60f;
        bool TrialUnlocked => save.act1Complete;
        bool EndlessUnlocked => false;
        /// <summary>
        /// Set from StartTrial until the end of TrialOver; it switches slots, death, leaving and
        /// the pause label to trial rules.
        /// </summary>
        bool trial;
        bool endless;
        float trialTime;
        /// <summary>
        /// Seconds until the next regular spawn; it starts at 1.5 so the first enemy arrives
        /// shortly after play begins.
        /// </summary>
        float spawnTimer;
        /// <summary>
        /// 0 before the first wave begins; UpdateTrial raises it as the clock crosses each minute.
        /// </summary>
        int trialWave;
        /// <summary>
        /// Boss tier points earned in this trial, shown in the summary.
        /// </summary>
        int trialPoints;

        public void StartTrial(bool endlessMode)
        {
            // Refuses a mode that is not unlocked without changing any state.
            if (endlessMode ? !EndlessUnlocked : !TrialUnlocked) return;
            Ui.HidePanel();
            StopAllCoroutines();
            trial = true;
            endless = endlessMode;
            trialTime = 0f;
            trialWave = 0;
            trialPoints = 0;
            Game.DashUnlocked = true;
            Ui.StaminaVisible = true;
            WorldColor.Set(save.worldStage);
            Game.ArenaBossKills = 0;
            spawnTimer = 1.5f;
            RoomIndex = -1; // ambient: never the campaign's current room while the run is on

            // The trial starts with a lone knife, but saved upgrades, skills and spell upgrades
            // still apply through StartAttempt.
            StartAttempt(new List<int> { Items.Knife }, new List<int> { 1 }, 0);
            UnityEngine.Debug.Log("[LB] Trial start (" + (endless ? "endless" : "20 minutes") + ")");
            StartCoroutine(TrialFlow());
        }

        /// <summary>
        /// Loads the arena, fades in and shows one line of narration. RunDialogue ends in Play, and
        /// the first UpdateTrial call then starts wave 1 without a gift.
        /// </summary>
        IEnumerator TrialFlow()
        {
            Mode = Mode.Busy;
            ResetCamera(false);
            Game.Visible = true;
            Game.Load(Campaign.Arena, false);
            Ui.HudVisible = true;
            Ui.SetLocation(endless ? "Endless Night" : "Trial of the Lantern", "Wave 1");
            RefreshSlots();
            Game.Draw(0f);
            Ui.FadeAlpha = 1f;
            yield return Fade(1f, 0f, 0.45f);
            yield return RunDialogue(new[] { endless
                ? "|Endless Night: the waves never stop. How long can your light last?"
                : "|Trial of the Lantern: survive 20 minutes. Every minute brings a harder wave, and a freed light's gift." });
        }

        // Enemy toughness climbs every wave; past 20 the waves keep climbing forever
        static float TrialHp(int w) => 1f + 0.07f * (w - 1) + (w > TrialWaves ? 0.12f * (w - TrialWaves) : 0f);

        /// <summary>
        /// Ticks the trial clock. In the timed trial, reaching 20 waves times 60 s, which is 1200
        /// s, ends it as a win.
        /// </summary>
        void UpdateTrial(float dt)
        {
            trialTime += dt;
            if (!endless && trialTime >= TrialWaves * WaveSeconds)
            {
                StartCoroutine(TrialOver(true));
                return;
            }
            // The wave is floor(time / 60) + 1, so 59 s is wave 1 and 60 s is wave 2.
            int wave = Mathf.FloorToInt(trialTime / WaveSeconds) + 1;
            if (wave > trialWave)
            {
                // The first wave begins at once. Each later wave waits on a gift pick, and
                // TrialGift begins the wave after the pick; no spawn happens on that frame.
                bool gift = trialWave > 0;
                trialWave = wave;
                if (gift) { StartCoroutine(TrialGift(wave)); return; }
                BeginWave(wave);
            }
            spawnTimer -= dt;
            // The live enemy cap is 10 plus 2 per wave, at most 45: wave 17 allows 44 and wave 18
            // reaches the cap.
            int cap = Mathf.Min(45, 10 + wave * 2);
            // While at the cap the timer keeps running below zero, so a spawn happens as soon as
            // the count drops.
            if (spawnTimer <= 0f && Game.Alive < cap)
            {
                // The interval falls 0.085 s per wave from 2 s, with a floor of 0.35 s. Wave 10
                // gives 2 - 0.765 = 1.235 s, wave 20 gives 0.385 s, and wave 21 hits the floor.
                spawnTimer = Mathf.Max(0.35f, 2f - 0.085f * (wave - 1));
                SpawnTrialEnemy(wave);
                // From wave 8 there is a 40 percent chance of a second spawn at the same moment.
                if (wave >= 8 && UnityEngine.Random.value < 0.4f) SpawnTrialEnemy(wave);
            }
            Ui.SetLocation(endless ? "Endless Night" : "Trial of the Lantern",
                "Wave " + wave + (endless ? "" : " / " + TrialWaves) + "   ·   " + Clock(trialTime));
        }

        /// <summary>
        /// The simulation and the trial clock pause during the pick, because UpdateTrial runs only
        /// in Play; afterwards the player gets 20 fuel, capped at max.
        /// </summary>
        IEnumerator TrialGift(int nextWave)
        {
            Mode = Mode.Busy;
            UnityEngine.Debug.Log("[LB] Trial wave " + (nextWave - 1) + " survived at " + Clock(trialTime));
            yield return PickGift();
            Game.S.Fuel = Mathf.Min(Game.S.MaxFuel, Game.S.Fuel + 20f);
            BeginWave(nextWave);
            Mode = Mode.Play;
        }

        // A big foe every fifth wave, its HP scaled up
        void BeginWave(int w)
        {
            bool bigFoe = w % 5 == 0;
            Ui.Toast(bigFoe ? "Wave " + w + "  ·  something big is coming" : "Wave " + w);
            Sfx.Play(bigFoe ? Sfx.Roar : Sfx.Chime, bigFoe ? 0.6f : 0.4f, bigFoe ? 0.7f : 0.9f);
            if (!bigFoe) return;
            // For example, TrialHp(10) = 1 + 0.07 * 9 = 1.63, and TrialHp(25) = 1 + 1.68 + 0.12 *
            // 5 = 3.28.
            float hpMul = TrialHp(w);
            // Wave 5 sends two elite 'b', 10 one 'k', 15 one 'W', and 20 both. Later multiples of
            // five alternate: 25 gives 5, which is odd, so 'W'; 30 gives 6, so 'k'.
            if (w == 5) { Game.SpawnAtEdge('b', true, hpMul); Game.SpawnAtEdge('b', true, hpMul); }
            else if (w == 10) Game.SpawnAtEdge('k', false, hpMul);
            else if (w == 15) Game.SpawnAtEdge('W', false, hpMul);
            else if (w == TrialWaves) { Game.SpawnAtEdge('k', false, hpMul); Game.SpawnAtEdge('W', false, hpMul); }
            else Game.SpawnAtEdge(w / 5 % 2 == 0 ? 'k' : 'W', false, hpMul);
        }

        /// <summary>
        /// A weighted table that grows with the wave. At wave 5 the weights are s 5, p 2, d 3, l 2
        /// and b 1, because integer division gives 5 / 6 = 0, for a total of 13. At wave 12, b
        /// weighs 3.
        /// </summary>
        void SpawnTrialEnemy(int w)
        {
            // new foes mix in as the waves climb
            var table = new List<(char kind, float weight)> { ('s', 5f) };
            if (w >= 2) table.Add(('p', 2f));
            if (w >= 3) table.Add(('d', 3f));
            if (w >= 4) table.Add(('l', 2f));
            if (w >= 5) table.Add(('b', 1f + w / 6));
            float total = 0f;
            foreach (var e in table) total += e.weight;
            float roll = UnityEngine.Random.value * total;
            char kind = 's';
            foreach (var e in table) { roll -= e.weight; if (roll <= 0f) { kind = e.kind; break; } }
            // The elite chance is zero or negative up to wave 2, so no elites appear there. After
            // that it grows 3% per wave, e.g. 24% at wave 10, and holds at 35% from wave 14.
            bool elite = UnityEngine.Random.value < Mathf.Min(0.35f, 0.03f * (w - 2));
            Game.SpawnAtEdge(kind, elite, TrialHp(w));
        }

        /// <summary>
        /// Banks the carried lights, raises the best wave for either mode but the best time only
        /// for the mode played, and counts a win when won. The trial flag is cleared only after the
        /// summary is shown.
        /// </summary>
        IEnumerator TrialOver(bool won)
        {
            Mode = Mode.Dead;
            Ui.HidePanel();
            int gained = Game.LightsFreed;
            int wave = trialWave;
            int kills = Game.Kills;
            float survived = trialTime;
            save.embers += gained;
            int points = trialPoints;
            save.trialBestWave = Mathf.Max(save.trialBestWave, wave);
            if (endless) save.endlessBestTime = Mathf.Max(save.endlessBestTime, survived);
            else save.trialBestTime = Mathf.Max(save.trialBestTime, survived);
            if (won) save.trialWins++;
            SaveStore.Write(save);
            Sfx.Play(won ? Sfx.Chime : Sfx.Death, 0.7f, won ? 0.8f : 1f);
            UnityEngine.Debug.Log("[LB] Trial " + (won ? "WON" : "over") + ": " + Clock(survived)
                + ", wave " + wave + ", " + kills + " kills, +" + gained + " embers, +" + points + " points");
            string nl = "\n";
            float best = endless ? save.endlessBestTime : save.trialBestTime;
            Ui.ClearToast();
            Ui.Message(won ? "The light holds" : "Your light goes out",
                (won ? "You kept the lantern burning for 20 minutes." + nl : "")
                + "Survived " + Clock(survived) + "  ·  wave " + wave + "  ·  " + kills + " enemies" + nl
                + "+" + gained + " embers" + (points > 0 ? "  ·  +" + points + " skill points" : "") + nl + nl
                + "Best " + (endless ? "Endless Night" : "Trial") + ": " + Clock(best) + "  ·  highest wave " + save.trialBestWave,
                won ? Art.SkillPoint : null, 0.86f,
                ("Try again", () => StartTrial(endless)),
                ("Return to Emberfall", ReturnToMenu));
            trial = false;
            yield break;
        }


        /// <summary>
        /// Lerps the UI fade over the duration using scaled time, then sets the exact end value,
        /// because the loop stops short of t = duration. A zero duration sets the end value at
        /// once.
        /// </summary>
        IEnumerator Fade(float from, float to, float duration)
        {
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                Ui.FadeAlpha = Mathf.Lerp(from, to, t / duration);
                yield return null;
            }
            Ui.FadeAlpha = to;
        }
    }
}
