/*
 * Builds the game's whole screen-space interface in code and keeps a reference to every widget:
 * the HUD vitals and slots, the location plaque, the objective ribbon, the boss bar, the dialogue
 * bubble, the inventory panel, titles, captions, the toast and a full-screen fade. The constructor
 * creates everything once. After that, callers push state through setters such as SetHud,
 * SetSlots, Objective and Toast, and Update(dt), called each frame, animates what those setters
 * leave running. Several values pass between the two sides: hpTarget and hpLagFrac link SetVitals
 * to UpdateVitals, and objectiveTime and toastTime are countdowns. CleanFeed is applied at the end
 * of Update, so it overrides anything set earlier in the frame. RenderText and WritePng draw text
 * off-screen and save sprites as PNG files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Aldemex;

namespace Aldemex
{
    // Built in code, so the whole interface can be read in one place.
    public sealed partial class Ui
    {
        readonly Font font;
        readonly Font display;       // Cinzel Decorative: plaques, money, and what you read LARGE
        readonly Font displayBlack;  // the heavier cut, for the titles
        readonly Font titleFont;     // the hand-lettered one, for the logo

        // Layout, built once: the HUD is live infrastructure, the rest are named zones.
        readonly RectTransform canvas;
        /// <summary>
        /// bossBar and slotRoot are children of hud, so hiding the HUD hides them too. panel is a
        /// full-screen sibling, and Toast and Update read its active state to tell play from menus.
        /// </summary>
        readonly GameObject hud, bossBar, panel;
        readonly RectTransform bossFill, content, slotRoot, dialog;
        /// <summary>
        /// These three are not readonly because BuildPlaque assigns them, and C# allows readonly
        /// fields to be assigned only inside the constructor itself.
        /// </summary>
        Text chapter, room, lights;
        readonly Text caption, title, subtitle, skipHint, toast, bossName;
        readonly Image panelDim;
        /// <summary>
        /// One alpha for the whole bubble: Update fades it in on open, and CleanFeed sets it to
        /// zero.
        /// </summary>
        readonly CanvasGroup dlgGroup;
        readonly Image dlgTail, dlgShine;
        readonly Outline dlgTailOutline;
        /// <summary>
        /// Update bobs this chip by up to 2 units while the dialogue is shown.
        /// </summary>
        readonly RectTransform dlgNextChip;
        readonly Image dlgPortrait, dlgPortraitGlow, dlgBubbleBg;
        readonly Outline dlgFrameOutline, dlgPortraitOutline;
        readonly GameObject dlgTab;
        readonly Text dlgName, dlgBody, dlgNext;
        Text objective;
        RectTransform objectiveBox;
        Image objectiveBg, objectiveBar;
        // Hides everything but the picture, for clean capture.
        public bool CleanFeed;
        /// <summary>
        /// Only read together with CleanFeed: when set, the caption and dialogue survive the clean
        /// feed.
        /// </summary>
        public bool KeepStoryText;
        /// <summary>
        /// objectiveTime counts down in Update and is positive infinity for a sticky objective.
        /// objectiveWidth is kept so PlaceObjective can recentre the box every frame without
        /// recomputing it from the text.
        /// </summary>
        float objectiveTime, objectiveWidth = 400f;
        RectTransform staminaFill;
        Image staminaTick;
        Outline storyGlow;  // the Story Mode button's gold glow
        ScrollRect treeScroll; RectTransform treeContent;  // the skill tree's scrolling view
        Vector2 treeTarget; bool treeAnimating;  // one animator, wanted only while something is still moving
        float treeZoom = 1f;
        int treeShown = -1;
        /// <summary>
        /// Fill rects that SetFill sizes by fraction. hpLag sits under hpFill as the damage shadow.
        /// </summary>
        RectTransform hpFill, fuelFill, hpLag;
        RectTransform vitalsPanel, hpTicks; GameObject staminaRow;
        Text hpValue, fuelValue; Image heartIcon, lanternIcon;
        float hpLagHold;// the damage shadow's hold timer
        bool lowHp, lowFuel;// edges for the nudge sound, so it sounds once not sixty times
        const float GaugeW = 166f;// one width the two bars share
        RectTransform plaque, plaqueRule, plaqueDiamond;
        Image lightsIcon;
        const float LogoHeight = 124f;
        Sprite logoArt; bool logoTried;
        // Slot frame tint by item kind.
        public static Color KindColor(ItemKind k) =>
            k == ItemKind.Tool ? Px.Hex("#6fa8ff") : k == ItemKind.Weapon ? Amber : Px.Hex("#b58cf0") /*the gifts read violet*/;
        /// <summary>
        /// hpTarget is the latest health fraction from SetVitals. hpLagFrac is where the shadow is
        /// now, and UpdateVitals moves it toward hpTarget. Both start at 1, full.
        /// </summary>
        float hpTarget = 1f, hpLagFrac = 1f;
        // The hearts count is kept so a change only redraws what changed.
        int hpTickMax = -1;
        /// <summary>
        /// Starts empty, and SetLightsCarried never produces empty text, so its first call always
        /// writes and fits the plaque.
        /// </summary>
        string plaqueLights = "";
        /// <summary>
        /// Starting at -10 makes Update's open fraction (now + 10) / 0.22 clamp to 1, so a bubble
        /// shown before any open time is set appears fully open.
        /// </summary>
        float dlgOpenTime = -10f;
        readonly Dictionary<string, Sprite> headingCache = new Dictionary<string, Sprite>();
        readonly Dictionary<string, float> headingOffset = new Dictionary<string, float>();

        /// <summary>
        /// Children are created in draw order, and later siblings render above earlier ones. The
        /// vignette is first, so it sits behind everything, and the fade is created last, so it
        /// covers everything including titles.
        /// </summary>
        public Ui(Transform parent)
        {
            var builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // The builtin font is the fallback when a bundled font is missing.
            font = Resources.Load<Font>("Fonts/PixelifySans") ?? builtin;
            // Each display face falls back to the face loaded just before it: a missing Black cut
            // becomes the Bold one, a missing Bold becomes the body font, and so on down to the
            // builtin font.
            display = Resources.Load<Font>("Fonts/CinzelDecorative-Bold") ?? font;
            displayBlack = Resources.Load<Font>("Fonts/CinzelDecorative-Black") ?? display;
            titleFont = Resources.Load<Font>("Fonts/Almendra-Bold") ?? displayBlack;                 // the logo's hand, and only there

            // The GraphicRaycaster is what lets buttons on this canvas receive clicks.
            var go = new GameObject("UI", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(parent, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sortingOrder draws this overlay above other overlay canvases with a lower
            // order.
            canvas.sortingOrder = 10;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout numbers throughout are in 1280×720 units. At 1920×1080 both axes scale by
            // 1.5, so the 0.5 blend of width and height also gives 1.5.
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.matchWidthOrHeight = 0.5f;
            // The local named canvas hides the field, which is why the field is reached through
            // this.
            this.canvas = (RectTransform)go.transform;
            // The scene's EventSystem, and only when there isn't one already.
            if (UnityEngine.Object.FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                // Without an EventSystem and an input module, no UI element receives pointer or
                // key input.
                var es = new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem),
                    typeof(UnityEngine.EventSystems.StandaloneInputModule));
                es.transform.SetParent(parent, false);
            }

            // Starts clear, and SetVignette drives its alpha. raycastTarget is off so this
            // full-screen image does not swallow clicks meant for buttons.
            vignette = Img(Stretch(this.canvas, "Vignette"), Color.clear);
            vignette.sprite = Art.Vignette;
            vignette.raycastTarget = false;

            // HUD: vitals (hearts + lantern) · plaque built below.
            hud = Rect(this.canvas, "HUD", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -96), Vector2.zero).gameObject;
            // Must follow the hud assignment, because BuildVitals parents its panel to hud.
            BuildVitals();

            // Objective -- centred at the top, with a box behind it and an accent bar to the left.
            objectiveBox = Rect(this.canvas, "Objective", new Vector2(.5f, 1f), new Vector2(.5f, 1f),
                new Vector2(-330, -146), new Vector2(330, -110));
            objectiveBg = Img(objectiveBox, new Color(0.035f, 0.025f, 0.07f, 0.82f));
            objectiveBar = Img(Rect(objectiveBox, "Bar", new Vector2(0, 0), new Vector2(0, 1), Vector2.zero, new Vector2(4, 0)), Amber);
            objective = Label(objectiveBox, "", 16, Ink, TextAnchor.MiddleCenter, FontStyle.Bold,
                new Vector2(.5f, .5f), Vector2.zero, new Vector2(640, 30));
            // Stays hidden until Objective is given non-empty text.
            objectiveBox.gameObject.SetActive(false);
            // Slots panel, top-left.
            slotRoot = Rect(hud.transform, "Slots", TL, TL, Vector2.zero, Vector2.zero);
            // The vitals panel sits at x 16 and is 266 wide, so it ends at 282. Starting the slots
            // at 292 leaves a 10-unit gap.
            Place(slotRoot, TL, new Vector2(292, -10), new Vector2(400, 80));

            // Location plaque.
            BuildPlaque();

            // The offsets are negative from the strip's bottom edge, so the bar hangs below the
            // 96-unit HUD strip, reaching about 150 units from the top of the screen.
            bossBar = Rect(hud.transform, "Boss", new Vector2(.5f, 0), new Vector2(.5f, 0),
                new Vector2(-220, -54), new Vector2(220, -6)).gameObject;
            // A placeholder only: SetHud rewrites the name and colour from the boss's kind.
            bossName = Label(bossBar.transform, "THE HOLLOW KING", 17, Px.Hex("#cfa8ff"), TextAnchor.UpperCenter,
                FontStyle.Normal, TL, new Vector2(0, 0), new Vector2(440, 22));
            bossName.font = display; Shadow(bossName); // plaque family
            bossFill = Bar(bossBar.transform, new Vector2(0, -26), 440, Px.Hex("#9b5fd0"));
            // Shown by SetHud whenever it is given a boss.
            bossBar.SetActive(false);

            // Dialogue -- the bubble: a panel, a tail toward the portrait, a name tab inside its top-left.
            dialog = Rect(this.canvas, "Dialogue", new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(-450, 14), new Vector2(450, 158));
            dlgGroup = dialog.gameObject.AddComponent<CanvasGroup>();
            // Portrait sits at the panel's left edge.
            var portrait = Box(dialog, new Vector2(0, .5f), new Vector2(0, 0), new Vector2(136, 136),
                Px.Hex("#121820"), BubbleEdge);
            // Box attaches an Outline to the portrait frame, and it is kept here so the frame's
            // edge can be restyled later.
            portrait.GetComponent<Outline>().effectDistance = new Vector2(3, -3);
            dlgPortraitOutline = portrait.GetComponent<Outline>();
            // A second line, inset.
            var bevel = Stretch(portrait, "Bevel");
            bevel.offsetMin = new Vector2(5, 5); bevel.offsetMax = new Vector2(-5, -5);
            Img(bevel, Px.Hex("#0b1016")).gameObject.AddComponent<Outline>().effectColor = Px.Hex("#5d5548");
            dlgPortraitGlow = Icon(portrait, Px.Disc, Center, new Vector2(0, -6), new Vector2(118, 118));
            dlgPortrait = Icon(portrait, null, Center, new Vector2(0, -4), new Vector2(108, 108));
            // Tail: a small diamond that overlaps both portrait and panel edge.
            var tail = Rect(dialog, "Tail", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(150, 8), new Vector2(172, 30));
            tail.localRotation = Quaternion.Euler(0, 0, 45);
            dlgTail = Img(tail, BubbleFill);
            dlgTailOutline = tail.gameObject.AddComponent<Outline>(); dlgTailOutline.effectColor = BubbleEdge; dlgTailOutline.effectDistance = new Vector2(2, -2);
            // The panel.
            var bubble = Rect(dialog, "Bubble", new Vector2(0, 0), new Vector2(1, 1), new Vector2(160, 6), Vector2.zero);
            dlgBubbleBg = Img(bubble, BubbleFill);
            dlgFrameOutline = bubble.gameObject.AddComponent<Outline>(); dlgFrameOutline.effectColor = BubbleEdge; dlgFrameOutline.effectDistance = new Vector2(2, -2);
            // A thin strip along the bubble's top edge that acts as a highlight.
            dlgShine = Img(Rect(bubble, "Shine", new Vector2(0, 1), new Vector2(1, 1), new Vector2(3, -5), new Vector2(-3, -3)),
                new Color(1, 1, 1, .55f));
            dlgTab = Rect(bubble, "Name", TL, TL, Vector2.zero, Vector2.zero).gameObject;
            Place(dlgTab.GetComponent<RectTransform>(), TL, new Vector2(20, -10), new Vector2(420, 26));
            dlgName = Label(dlgTab.transform, "", 20, BubbleInk, TextAnchor.MiddleLeft, FontStyle.Bold,
                TL, Vector2.zero, new Vector2(420, 26));
            // Four lines at 20pt fit 96px with a small leading.
            dlgBody = Label(bubble, "", 20, BubbleInk, TextAnchor.UpperLeft, FontStyle.Normal,
                TL, new Vector2(20, -38), new Vector2(600, 96));
            dlgBody.lineSpacing = 1.08f;
            // NEXT chip, bottom-right of the panel.
            dlgNextChip = Rect(bubble, "Next", BR, BR, Vector2.zero, Vector2.zero);
            Place(dlgNextChip, BR, new Vector2(-12, 10), new Vector2(98, 30));
            Img(dlgNextChip, Px.Hex("#2f5f9a")).gameObject.AddComponent<Outline>().effectColor = Px.Hex("#132b4a");
            Img(Rect(dlgNextChip, "Shine", new Vector2(0, 1), new Vector2(1, 1), new Vector2(2, -9), new Vector2(-2, -2)),
                new Color(1, 1, 1, .18f));
            dlgNext = Label(dlgNextChip, "NEXT", 15, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold,
                Center, Vector2.zero, new Vector2(98, 30));
            // Hidden until a dialogue opens.
            dialog.gameObject.SetActive(false);

            // Inventory panel.
            panel = Stretch(this.canvas, "Panel").gameObject;
            panelDim = Img(Stretch(panel.transform, "Dim"), new Color(.03f, .02f, .06f, .82f));
            content = Stretch(panel.transform, "Content");
            panel.SetActive(false);

            // Sits near the bottom of the screen. Caption sets its text and fades it through the
            // Ink tint's alpha.
            caption = Label(this.canvas, "", 28, Ink, TextAnchor.MiddleCenter, FontStyle.Normal, new Vector2(.5f, 0), new Vector2(0, 70), new Vector2(1160, 80));
            Shadow(caption);
            // The title uses the heavier display cut, while the subtitle keeps the body font.
            title = Label(this.canvas, "", 88, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold, Center, new Vector2(0, 60), new Vector2(1280, 120));
            title.font = displayBlack;
            subtitle = Label(this.canvas, "", 26, Ink, TextAnchor.MiddleCenter, FontStyle.Normal, Center, new Vector2(0, -20), new Vector2(1280, 40));
            Shadow(subtitle);
            // The hint starts disabled; the reference stays so it can be shown again.
            skipHint = Label(this.canvas, "SPACE  next      ESC  skip", 13, new Color(1, 1, 1, .45f),
                TextAnchor.LowerRight, FontStyle.Bold, BR, new Vector2(-20, 12), new Vector2(400, 20));
            skipHint.enabled = false;

            // Toast re-anchors this label on every call, so this placement holds only until the
            // first toast.
            toast = Label(this.canvas, "", 18, Px.Hex("#8fd8ff"), TextAnchor.MiddleCenter, FontStyle.Bold, new Vector2(.5f, 1f), new Vector2(0, -178), new Vector2(1200, 30));
            Shadow(toast);

            fade = Img(Stretch(this.canvas, "Fade"), Color.black);
            fade.raycastTarget = false;
            // The fade starts fully transparent, so nothing is hidden until a caller raises
            // FadeAlpha.
            FadeAlpha = 0;
        }

        /// <summary>
        /// A write-only switch. Hiding the HUD also hides its slots, plaque and boss bar, and makes
        /// Update hide the objective.
        /// </summary>
        public bool HudVisible { set => hud.SetActive(value); }

        /// <summary>
        /// One alpha fades both lines together: the title in white and the subtitle in the Ink
        /// tint.
        /// </summary>
        public void Title(string big, string small, float alpha)
        {
            title.text = big;
            subtitle.text = small;
            title.color = new Color(1, 1, 1, alpha);
            subtitle.color = new Color(Ink.r, Ink.g, Ink.b, alpha);
        }

        public void Caption(string text, float alpha)
        {
            caption.text = text;
            caption.color = new Color(Ink.r, Ink.g, Ink.b, alpha);
        }

        /// <summary>
        /// CleanFeed wins, so the hint stays off during a clean capture whatever the caller asks.
        /// </summary>
        public bool SkipHint { set => skipHint.enabled = value && !CleanFeed; }

        public float FadeAlpha { set => fade.color = new Color(0, 0, 0, value); }

        Image vignette, fade;

        float toastTime;

        /// <summary>
        /// Each entry is an image, its frame sprites and each frame's hold time in seconds. Update
        /// steps through them, and entries whose Image has been destroyed are dropped.
        /// </summary>
        readonly List<(Image img, Sprite[] frames, float[] hold)> animated = new List<(Image, Sprite[], float[])>();

        // The objective ribbon slides down whenever the boss bar is on, so the two never overlap.
        void PlaceObjective()
        {
            // The boss bar spans about 102 to 150 units below the top, which overlaps the ribbon's
            // 110 to 146. The 56-unit drop moves the ribbon to 166 to 202, clear below the bar.
            float drop = bossBar.activeSelf ? -56f : 0f;
            objectiveBox.offsetMin = new Vector2(-objectiveWidth / 2f, -146f + drop);
            objectiveBox.offsetMax = new Vector2(objectiveWidth / 2f, -110f + drop);
        }

        public bool StaminaVisible
        {
            set
            {
                // The stamina row sits 58 to 80 below the panel top, so the panel grows from 58 to
                // 80 to reveal it.
                staminaRow.SetActive(value);
                vitalsPanel.sizeDelta = new Vector2(266, value ? 80 : 58);
            }
        }

        // Shows an objective for a while; zero or less keeps it up until replaced. Empty text hides it.
        public void Objective(string text, float seconds = 6f, bool prompt = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                objectiveBox.gameObject.SetActive(false);
                objectiveTime = 0f;
                return;
            }
            objective.text = text;
            objectiveBar.color = prompt ? Px.Hex("#bfe8ff") : Amber;
            // The width is estimated from the character count, about 9.2 per character plus 60 of
            // padding. A 30-character line gives 336, and a 10-character line gives 152, which is
            // raised to the 260 minimum.
            float width = Mathf.Clamp(text.Length * 9.2f + 60f, 260f, 900f);
            objectiveWidth = width;
            PlaceObjective();
            objective.rectTransform.sizeDelta = new Vector2(width - 24, 30);
            // With infinity the countdown in Update never reaches zero, so the ribbon stays until
            // it is replaced or hidden.
            objectiveTime = seconds <= 0f ? float.PositiveInfinity : seconds;
            objectiveBox.gameObject.SetActive(true);
        }

        /// <summary>
        /// Null, not the stale text, once the ribbon is hidden.
        /// </summary>
        public string ObjectiveText => objectiveBox.gameObject.activeSelf ? objective.text : null;

        public void SetStamina(float stamina, float cost, bool refused)
        {
            SetFill(staminaFill, stamina);
            // Three colours: refused, ready, or low. The 0.001 tolerance keeps a stamina that
            // float rounding leaves just under the cost, such as 0.3499995 against 0.35, reading
            // as ready.
            staminaFill.GetComponent<Image>().color = refused ? StaminaRefused
                : stamina >= cost - 0.001f ? StaminaReady : StaminaLow;
            var tick = staminaTick.rectTransform;
            // The tick marks the cost as a fraction of the bar. Clamping keeps a cost above 1 at
            // the bar's right end.
            tick.anchorMin = new Vector2(Mathf.Clamp01(cost), 0);
            tick.anchorMax = new Vector2(Mathf.Clamp01(cost), 1);
        }

        /// <summary>
        /// Called with the current state. Any boss shows the bar, and null hides it.
        /// </summary>
        public void SetHud(Stats s, int lightsFreed, Enemy boss, float fuelHit = 0f)
        {
            SetVitals(s, fuelHit);
            SetLightsCarried(lightsFreed);
            bossBar.SetActive(boss != null);
            if (boss == null) return;
            SetFill(bossFill, boss.Hp / boss.MaxHp);
            // The kind character picks the name, text colour and fill colour together. Any
            // character other than W, c or B falls through to the Hollow King set.
            char kind = boss.Kind;
            bossName.text = kind == 'W' ? "THE TIDE WARDEN"
                : kind == 'c' ? "THE CINDER WARDEN"
                : kind == 'B' ? "THE IRON BELLOWS"
                : "THE HOLLOW KING";
            bossName.color = kind == 'W' ? Px.Hex("#8fd8ff")
                : kind == 'c' ? Px.Hex("#ffb347")
                : kind == 'B' ? Px.Hex("#e0a060")
                : Px.Hex("#cfa8ff");
            bossFill.GetComponent<Image>().color = kind == 'W' ? Px.Hex("#4a9ac8")
                : kind == 'c' ? Px.Hex("#e0602a")
                : kind == 'B' ? Px.Hex("#c98a4a")
                : Px.Hex("#9b5fd0");
        }

        // Hearts and lantern: a health bar with its damage shadow and a tick per heart, the fuel
        // bar, and the stamina row under them.
        void BuildVitals()
        {
            // The panel is created at 58 high with the stamina row hidden. StaminaVisible resizes
            // it.
            vitalsPanel = Box(hud.transform, TL, new Vector2(16, -10), new Vector2(266, 58), PlateFill, PlateEdge);
            heartIcon = Icon(vitalsPanel, Art.HudHeart, TL, new Vector2(10, -5), new Vector2(26, 24));
            // The damage shadow is the bar's own fill; the health fill lies over it, so the shadow
            // shows only where health was just lost.
            hpLag = Bar(vitalsPanel, new Vector2(44, -10), (int)GaugeW, Px.Hex("#ffd0a0"));
            // hpLag is the fill inside a bar track, and the health fill is stretched over that
            // same track. Because it is created later it draws on top, and the ticks, created
            // after it, draw over both.
            hpFill = Stretch(hpLag.parent, "Health");
            Img(hpFill, Px.Hex("#e0443c"));
            hpTicks = Stretch(hpLag.parent, "Ticks");
            hpValue = Label(vitalsPanel, "", 14, Ink, TextAnchor.MiddleRight, FontStyle.Bold, TL, new Vector2(214, -7), new Vector2(44, 20));
            // Starts at full flame and oil on frame 0. UpdateVitals replaces the sprite every
            // frame.
            lanternIcon = Icon(vitalsPanel, Art.LanternGauge(GaugeFlame, GaugeOil, 0), TL, new Vector2(12, -30), new Vector2(22, 28));
            fuelFill = Bar(vitalsPanel, new Vector2(44, -37), (int)GaugeW, Amber);
            fuelValue = Label(vitalsPanel, "", 14, Ink, TextAnchor.MiddleRight, FontStyle.Bold, TL, new Vector2(214, -34), new Vector2(44, 20));
            var row = Rect(vitalsPanel, "Stamina", TL, new Vector2(1, 1), new Vector2(0, -80), new Vector2(0, -58));
            staminaRow = row.gameObject;
            Label(row, "DASH", 10, Muted, TextAnchor.MiddleLeft, FontStyle.Bold, TL, new Vector2(8, -3), new Vector2(36, 16));
            staminaFill = Bar(row, new Vector2(44, -3), (int)GaugeW, StaminaReady);
            // A thin vertical mark anchored inside the stamina track. SetStamina moves its
            // horizontal anchors to the cost.
            staminaTick = Img(Rect(staminaFill.parent, "Tick", BL, TL, new Vector2(-1, -2), new Vector2(1, 2)), Ink);
            // Starts hidden, which also shrinks the panel to 58.
            StaminaVisible = false;
        }

        void SetVitals(Stats s, float fuelHit)
        {
            // Both fractions are clamped, so overheal or overfill never draws past the bar.
            float hp = Mathf.Clamp01(s.Hp / s.MaxHp), fuel = Mathf.Clamp01(s.Fuel / s.MaxFuel);
            // A fresh loss holds the shadow a moment before it drains.
            if (hp < hpTarget) hpLagHold = .45f;
            hpTarget = hp;
            SetFill(hpFill, hp);
            // Current health rounds up, so 2.3 of 5 reads "3/5" and any health above zero never
            // shows 0.
            hpValue.text = Mathf.CeilToInt(s.Hp) + "/" + Mathf.RoundToInt(s.MaxHp);
            // One division per heart boundary: a max of 5 gives four ticks at 0.2, 0.4, 0.6 and
            // 0.8. They are rebuilt only when the rounded max changes.
            int hearts = Mathf.RoundToInt(s.MaxHp);
            if (hearts != hpTickMax)
            {
                hpTickMax = hearts;
                // Destroy takes effect at the end of the frame, so the old ticks vanish then while
                // the new ones are already in place.
                foreach (Transform t in hpTicks) UnityEngine.Object.Destroy(t.gameObject);
                for (int i = 1; i < hearts; i++)
                {
                    float x = i / (float)hearts;
                    Img(Rect(hpTicks, "Tick", new Vector2(x, 0), new Vector2(x, 1), Vector2.zero, new Vector2(1, 0)), new Color(0, 0, 0, .45f));
                }
            }
            SetFill(fuelFill, fuel);
            // Rounds up the same way: fuel of 0.004 reads 1%, never 0%, while any is left.
            fuelValue.text = Mathf.CeilToInt(fuel * 100f) + "%";
            // Flame and oil step down with the fuel: full shows 5 and 7, any fuel at all at least
            // 1 and 1.
            GaugeFlame = Mathf.CeilToInt(fuel * Art.GaugeFlameMax);
            GaugeOil = Mathf.CeilToInt(fuel * Art.GaugeOilMax);
            // The blip plays only on the call where health drops under 30% or fuel under 25%. The
            // stored flags stop it repeating while the value stays low.
            bool low = hp < .3f, lowF = fuel < .25f;
            if ((low && !lowHp) || (lowF && !lowFuel)) Sfx.Play(Sfx.Blip, .5f, .7f);
            lowHp = low; lowFuel = lowF;
            hpValue.color = low ? StaminaRefused : Ink;
            fuelValue.color = lowF ? StaminaRefused : Ink;
            // A hit that costs fuel flashes the bar white.
            fuelFill.GetComponent<Image>().color = Color.Lerp(lowF ? StaminaRefused : Amber, Color.white, fuelHit);
        }

        /// <summary>
        /// Runs from Update on unscaled time, so the gauges keep animating while the game's time
        /// scale is zero.
        /// </summary>
        void UpdateVitals()
        {
            float dt = Time.unscaledDeltaTime;
            hpLagHold -= dt;
            // Healing lifts the shadow at once; a loss drains it after the hold.
            if (hpLagFrac < hpTarget || hpLagHold <= 0f) hpLagFrac = Mathf.Max(hpTarget, hpLagFrac - dt * .8f);
            SetFill(hpLag, hpLagFrac);
            // Below 30% health the heart pulses between scale 1 and 1.15, with |sin(6t)| repeating
            // about every 0.52 s.
            heartIcon.rectTransform.localScale = Vector3.one * (lowHp ? 1f + .15f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 6f)) : 1f);
            // The third argument is a frame counter that advances five times a second for the
            // lantern's animation.
            lanternIcon.sprite = Art.LanternGauge(GaugeFlame, GaugeOil, Mathf.FloorToInt(Time.unscaledTime * 5f));
        }

        /// <summary>
        /// Everything is destroyed and rebuilt on each call. Weapons start at x 0 (44-wide slots,
        /// 50 apart), tools at 212 (38 wide, 44 apart), and spells at 312 (34 wide, 40 apart). An
        /// index past a list's count is an empty slot, and an index below the open count is
        /// unlocked.
        /// </summary>
        public void SetSlots(IList<Held> weapons, int weaponOpen, IList<Held> tools, int toolOpen, IList<Held> spells, int spellOpen)
        {
            foreach (Transform child in slotRoot) UnityEngine.Object.Destroy(child.gameObject);
            float x = 0f;
            Label(slotRoot, "WEAPONS", 10, Muted, TextAnchor.UpperLeft, FontStyle.Bold, TL, new Vector2(x, 0), new Vector2(120, 14));
            for (int i = 0; i < Items.MaxWeaponSlots; i++)
                Slot(i < weapons.Count ? weapons[i] : null, i < weaponOpen, new Vector2(x + i * 50, -14), 44f);
            x += 212f;
            Label(slotRoot, "TOOLS", 10, Muted, TextAnchor.UpperLeft, FontStyle.Bold, TL, new Vector2(x, 0), new Vector2(90, 14));
            for (int i = 0; i < Items.ToolSlots; i++)
                Slot(i < tools.Count ? tools[i] : null, i < toolOpen, new Vector2(x + i * 44, -14), 38f);
            x += 100f;
            Label(slotRoot, "SPELLS", 10, Muted, TextAnchor.UpperLeft, FontStyle.Bold, TL, new Vector2(x, 0), new Vector2(90, 14));
            for (int i = 0; i < Items.MaxSpellSlots; i++)
                Slot(i < spells.Count ? spells[i] : null, i < spellOpen, new Vector2(x + i * 40, -14), 34f);
        }

        void Slot(Held h, bool open, Vector2 pos, float size, Transform parent = null)
        {
            // The edge colour says what the slot holds: the plain line colour when empty, gold at
            // max level, and otherwise the item kind's colour.
            Color edge = h == null ? Line : h.Level >= h.Def.Max ? Gold : KindColor(h.Def.Kind);
            var box = Box(parent ?? slotRoot, TL, pos, new Vector2(size, size),
                open ? CardDark : new Color(.06f, .05f, .08f, .9f), edge);
            if (h != null)
            {
                Icon(box, h.Def.Icon, Center, new Vector2(-2, 2), new Vector2(size * .7f, size * .7f));
                bool maxed = h.Level >= h.Def.Max;
                // Maxed items show "M" in gold instead of a number, and slots 40 wide or smaller
                // use the smaller size.
                Shadow(Label(box, maxed ? "M" : h.Level.ToString(), size > 40f ? 13 : 11, maxed ? Gold : Ink,
                    TextAnchor.LowerRight, FontStyle.Bold, BR, new Vector2(-6, 4), new Vector2(18, 16)));
                return;
            }
            // A locked slot shows a dimmed lock. An open empty slot stays blank.
            if (!open)
                Icon(box, Art.Lock, Center, Vector2.zero, new Vector2(size * .55f, size * .55f)).color = new Color(1, 1, 1, .35f);
        }

        // The gift between rooms: one card per offer. A click answers pick with the card's index;
        // the keys 1 to 3 are read by the caller.
        public void GiftCards(List<Offer> offers, Func<int, int> level, Func<ItemKind, int> freeSlots, Action<int> pick)
        {
            var content = OpenScreen(0.82f);
            Shadow(Label(content, "A freed light offers a gift", 44, Gold, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -50), new Vector2(1000, 56)));
            Label(content, "Choose one: click a card, or press 1, 2 or 3.", 17, Muted, TextAnchor.MiddleCenter, FontStyle.Italic, Top, new Vector2(0, -112), new Vector2(900, 24));
            for (int i = 0; i < offers.Count; i++)
            {
                // A copy of i, so each card's click lambda keeps its own index rather than the
                // loop variable's final value.
                int k = i;
                Offer o = offers[i];
                ItemDef d = o.IsSupply ? null : Items.Get(o.Id);
                // Supplies use an index into the Supplies and Art tables, and item offers use
                // their ItemDef. Whichever one is unused stays null or 0.
                int s = o.IsSupply ? Supplies.Index(o.Id) : 0;
                Color c = d == null ? SupplyColor : o.ToLevel == d.Max ? Gold : KindColor(d.Kind);
                // Cards sit 330 apart around the centre; the button's own label is the key, at the foot.
                var b = MakeButton(content, (i + 1).ToString(), 20, () => pick(k), Center, new Vector2((i - (offers.Count - 1) / 2f) * 330f, -40), new Vector2(300, 420), 0.1f + i * 0.05f);
                b.GetComponent<Outline>().effectColor = c;
                // Pushes the button's own label, the key number, into the bottom 40 of the
                // 420-tall card.
                b.GetComponentInChildren<Text>().rectTransform.offsetMax = new Vector2(0, -380);
                var card = (RectTransform)b.transform;
                Icon(card, Px.Disc, Top, new Vector2(0, -20), new Vector2(110, 110)).color = new Color(c.r, c.g, c.b, .18f);
                Icon(card, d == null ? Art.SupplyIcon[s] : d.Icon, Top, new Vector2(0, -30), new Vector2(90, 90));
                Label(card, d == null ? Supplies.Name[s] : d.Name, 24, Ink, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -136), new Vector2(280, 32));
                Chip(card, d == null ? "SUPPLY" : d.Kind.ToString().ToUpperInvariant(), c, Top, new Vector2(0, -174), 120f);
                // Supplies have no step line. A first level reads "New", the top level names the
                // mastery, and anything between shows its level number.
                string step = d == null ? "" : o.ToLevel == 1 ? "New" : o.ToLevel == d.Max ? "Mastery: " + d.Mastery : "Level " + o.ToLevel;
                Label(card, step, 18, c, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -206), new Vector2(280, 24));
                // The level line the gift goes to; the mastery's prefix is already said above.
                Label(card, d == null ? Supplies.Text[s] : d.Levels[o.ToLevel - 1].Replace("MASTERY  ", ""), 17, Ink, TextAnchor.UpperCenter, FontStyle.Normal, Top, new Vector2(0, -240), new Vector2(264, 90));
                // The first card is selected when the screen opens.
                if (i == 0) Select(b.gameObject);
                if (d == null) continue;
                // Pips: the levels held, with the one this gift brings ringed in gold.
                Pips(card, d.Max, level(o.Id), o.ToLevel - 1, c, Top, new Vector2(-(d.Max - 1) * 10f, -336), 14);
                // Only a brand-new item needs a slot, so only level 1 shows how many are open.
                if (o.ToLevel == 1)
                    Label(card, "Takes a free slot  ·  " + freeSlots(d.Kind) + " open", 13, Muted, TextAnchor.MiddleCenter, FontStyle.Italic, Top, new Vector2(0, -358), new Vector2(280, 18));
            }
        }

        public void SetLocation(string chapterName, string roomName)
        {
            // Spaces are widened around each separator dot after upper-casing the chapter name.
            chapter.text = chapterName.ToUpperInvariant().Replace(" · ", "  ·  ");
            room.text = roomName;
            FitPlaque();
        }

        // The location plaque, top right: the chapter over a rule with a diamond, the room's
        // name, and the lights carried.
        void BuildPlaque()
        {
            plaque = Box(hud.transform, TR, new Vector2(-16, -10), new Vector2(300, 78), PlateFill, PlateEdge);
            chapter = Label(plaque, "", 12, Amber, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -6), new Vector2(280, 16));
            chapter.font = display;
            plaqueRule = Rect(plaque, "Rule", Top, Top, new Vector2(-60, -27), new Vector2(60, -26));
            Img(plaqueRule, new Color(Gold.r, Gold.g, Gold.b, .5f));
            plaqueDiamond = Rect(plaque, "Diamond", Top, Top, new Vector2(-3, -30), new Vector2(3, -24));
            plaqueDiamond.localRotation = Quaternion.Euler(0, 0, 45);
            Img(plaqueDiamond, Gold);
            room = Label(plaque, "", 20, Ink, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -30), new Vector2(280, 26));
            room.font = display; Shadow(room);
            lightsIcon = Icon(plaque, Art.Wisp, Top, new Vector2(0, -57), new Vector2(16, 16));
            lights = Label(plaque, "", 13, Px.Hex("#ffd36a"), TextAnchor.MiddleLeft, FontStyle.Bold, Top, new Vector2(0, -56), new Vector2(140, 18));
        }

        // Sizes the plaque to its longest line, estimated from the character counts as the
        // objective is, within 220..560.
        void FitPlaque()
        {
            // Chapter characters are counted at 8.2 and room characters at 12. A 20-character
            // chapter gives 164 and a 15-character room gives 180, so the width is 180 + 40 = 220.
            float w = Mathf.Clamp(Mathf.Max(chapter.text.Length * 8.2f, room.text.Length * 12f) + 40f, 220f, 560f);
            plaque.sizeDelta = new Vector2(w, plaque.sizeDelta.y);
            chapter.rectTransform.sizeDelta = new Vector2(w - 20, 16);
            room.rectTransform.sizeDelta = new Vector2(w - 20, 26);
            // The rule under the chapter spans the middle 60% of the plaque, following its width.
            plaqueRule.offsetMin = new Vector2(-w * .3f, -27);
            plaqueRule.offsetMax = new Vector2(w * .3f, -26);
            // The icon and the count are centred as one pair, 22 for the icon and ~8 a character.
            float run = 22f + plaqueLights.Length * 8f;
            lightsIcon.rectTransform.anchoredPosition = new Vector2(-run / 2f + 8f, -57);
            // The label is 140 wide, so the 70 here offsets it by half its width, placing its text
            // just after the 22-unit icon.
            lights.rectTransform.anchoredPosition = new Vector2(-run / 2f + 22f + 70f, -56);
        }

        void SetLightsCarried(int lightsFreed)
        {
            // "1 light" is singular, and every other count, 0 included, is plural.
            string text = lightsFreed == 1 ? "1 light" : lightsFreed + " lights";
            // Rebuilt only when the count changes, since this runs every frame.
            if (text == plaqueLights) return;
            plaqueLights = lights.text = text;
            FitPlaque();
        }

        // Red edge: a flash when hurt, and a pulse while health is under 30%.
        public void SetVignette(float hurt, float healthFrac, bool active)
        {
            // Under 30% health the pulse oscillates and grows as health falls. At 15% the scale is
            // 0.5, so the alpha swings between 0.1 and 0.35. The flash is hurt × 0.7, and
            // whichever is larger wins.
            float pulse = active && healthFrac < .3f
                ? (.45f + .25f * Mathf.Sin(Time.unscaledTime * 6f)) * (1f - healthFrac / .3f)
                : 0f;
            vignette.color = new Color(1, 1, 1, active ? Mathf.Clamp01(Mathf.Max(hurt * .7f, pulse)) : 0f);
        }

        /// <summary>
        /// With the timer at zero, Update sets the toast's alpha to 0 on its next run.
        /// </summary>
        public void ClearToast() => toastTime = 0f;

        public void Toast(string text, Color colour)
        {
            Toast(text);
            // Replaces only the colour that the plain overload set, keeping the current alpha so
            // Update's fade is undisturbed.
            toast.color = new Color(colour.r, colour.g, colour.b, toast.color.a);
        }

        public void Toast(string text)
        {
            toast.color = new Color(ToastBlue.r, ToastBlue.g, ToastBlue.b, toast.color.a);
            toast.text = text;
            // Update's alpha is the clamped timer, so the toast shows fully for 1.6 s and fades
            // over its last second.
            toastTime = 2.6f;
            // In play it hangs from the top, under the objective; elsewhere it sits at the bottom.
            bool inPlay = hud.activeSelf && !panel.activeSelf;
            var rt = toast.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = inPlay ? new Vector2(.5f, 1f) : new Vector2(.5f, 0f);
            // Drops lower when both the objective and the boss bar are up, since the ribbon has
            // moved down too.
            float y = objectiveBox.gameObject.activeSelf && bossBar.activeSelf ? -216f : -178f;
            // Outside play it rests at the bottom edge, shifted 260 right when the HUD is hidden.
            rt.anchoredPosition = inPlay ? new Vector2(0, y) : new Vector2(hud.activeSelf ? 0 : 260, 8);
        }

        public int DialogueChars { get; private set; }
        public bool DialogueDone { get; private set; }

        /// <summary>
        /// dt drives the countdowns, while frame cycling, pulses and the dialogue slide run on
        /// unscaled time.
        /// </summary>
        public void Update(float dt)
        {
            // Frame-by-frame icons, each frame held for its own time.
            for (int i = animated.Count - 1; i >= 0; i--)
            {
                var (img, frames, hold) = animated[i];
                if (img == null) { animated.RemoveAt(i); continue; }
                float total = 0f;
                foreach (float h in hold) total += h;
                // The position within one full cycle. With holds of 0.2 and 0.1 the cycle is 0.3,
                // and t = 0.25 passes frame 0 and lands on frame 1.
                float t = Time.unscaledTime % total;
                int frame = 0;
                while (frame < hold.Length - 1 && t >= hold[frame]) { t -= hold[frame]; frame++; }
                img.sprite = frames[frame];
            }

            // The tree glides toward its target until it arrives or the player grabs it.
            if (treeScroll != null && treeAnimating)
            {
                // A held mouse button cancels the glide so it never fights a drag.
                if (Input.GetMouseButton(0)) treeAnimating = false;
                else
                {
                    // Moving 1 - e^(-9·dt) of the remaining distance each frame is independent of
                    // frame rate. At 60 fps that is about 14% per frame.
                    treeScroll.normalizedPosition = Vector2.Lerp(treeScroll.normalizedPosition, treeTarget,
                        1f - Mathf.Exp(-Time.unscaledDeltaTime * 9f));
                    // Stops once within about 0.001 of the target, in squared distance.
                    if ((treeScroll.normalizedPosition - treeTarget).sqrMagnitude < 1e-6f) treeAnimating = false;
                }
            }

            if (storyGlow != null && storyGlow.isActiveAndEnabled)
                storyGlow.effectColor = new Color(Gold.r, Gold.g, Gold.b, .2f + .18f * Mathf.Sin(Time.unscaledTime * 2.4f));

            UpdateVitals();
            // May go negative. The alpha clamp below treats that as hidden.
            toastTime -= dt;

            if (objectiveBox.gameObject.activeSelf)
            {
                objectiveTime -= dt;
                // The ribbon is re-placed every frame, so it follows the boss bar as that bar
                // turns on and off.
                PlaceObjective();
                // Fades over the last 0.6 s. An infinite time keeps a at 1.
                float a = Mathf.Clamp01(objectiveTime / .6f);
                objectiveBg.color = new Color(.035f, .025f, .07f, .82f * a);
                var bar = objectiveBar.color;
                objectiveBar.color = new Color(bar.r, bar.g, bar.b, a);
                objective.color = new Color(Ink.r, Ink.g, Ink.b, a);
                if (objectiveTime <= 0f) objectiveBox.gameObject.SetActive(false);
                // Menus or a hidden HUD close the ribbon outright. It does not return until
                // Objective is called again.
                if (!hud.activeSelf || panel.activeSelf) objectiveBox.gameObject.SetActive(false);
            }

            var tc = toast.color;
            toast.color = new Color(tc.r, tc.g, tc.b, Mathf.Clamp01(toastTime));

            if (dialog.gameObject.activeSelf)
            {
                // Opens over 0.22 s from dlgOpenTime, rising 16 units into its resting height of
                // 86.
                float open = Mathf.Clamp01((Time.unscaledTime - dlgOpenTime) / .22f);
                dlgGroup.alpha = open;
                dialog.anchoredPosition = new Vector2(0, 86f - 16f * (1f - Mathf.SmoothStep(0f, 1f, open)));
                dlgNextChip.anchoredPosition = new Vector2(-12, 10f + Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f)) * 2f);
            }

            // Applied last, so these widgets stay off even when earlier code in the frame turned
            // them on.
            if (CleanFeed)
            {
                hud.SetActive(false);
                bossBar.SetActive(false);
                objectiveBox.gameObject.SetActive(false);
                toast.enabled = skipHint.enabled = false;
                if (!KeepStoryText)
                {
                    caption.enabled = false;
                    dlgGroup.alpha = 0f;
                }
            }
        }

        // Play-state gauges.
        public int GaugeFlame { get; private set; } = Art.GaugeFlameMax;
        /// <summary>
        /// Both gauges start full and read the Art maxima until the first SetVitals.
        /// </summary>
        public int GaugeOil { get; private set; } = Art.GaugeOilMax;

        // The heading's and the logo's textures as PNG files; false when nothing was drawn to write.
        public bool ExportHeading(string text, int px, bool rule, string pngPath) => WritePng(HeadingSprite(text, px, rule, out _), pngPath);

        /// <summary>
        /// Writes the logo sprite's texture, or returns false when LogoSprite gives no sprite.
        /// </summary>
        public bool ExportLogo(string pngPath) => WritePng(LogoSprite(), pngPath);

        static bool WritePng(Sprite sprite, string pngPath)
        {
            if (sprite == null) return false;
            // File.WriteAllBytes replaces any existing file at the path and throws if the write
            // fails.
            File.WriteAllBytes(pngPath, sprite.texture.EncodeToPNG());
            return true;
        }

        // The text's coverage, w×h from the bottom row up: a Text on its own camera, drawn into a
        // texture that is read back.
        Color32[] RenderText(string text, Font font, int px, int w, int h)
        {
            // A colour-only target with no depth buffer, because text needs no depth.
            var target = new RenderTexture(w, h, 0);
            var cam = new GameObject("TextCamera").AddComponent<Camera>();
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // A clear background leaves every pixel transparent except where the white text is
            // drawn, so alpha carries the coverage.
            cam.backgroundColor = Color.clear;
            cam.targetTexture = target;
            var canvas = new GameObject("TextCanvas", typeof(Canvas)).GetComponent<Canvas>();
            // A camera-space canvas sizes itself to its camera's target, so the w×h label fills
            // the w×h texture.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            var t = Label(canvas.transform, text, px, Color.white, TextAnchor.MiddleCenter, FontStyle.Normal, Center, Vector2.zero, new Vector2(w, h));
            t.font = font;
            // Overflow keeps a wide word on one line instead of wrapping it inside w.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Builds the label's mesh now, so the Render call in this same frame draws it.
            Canvas.ForceUpdateCanvases();
            cam.Render();
            // ReadPixels copies from whichever render texture is active, so the target is made
            // active only for the read and the previous one is put back afterwards.
            var was = RenderTexture.active;
            RenderTexture.active = target;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = was;
            cam.targetTexture = null;
            // Destroy is deferred to the end of the frame, but the pixels are already read back,
            // so the temporary camera, canvas and target are no longer needed.
            UnityEngine.Object.Destroy(cam.gameObject);
            UnityEngine.Object.Destroy(canvas.gameObject);
            UnityEngine.Object.Destroy(target);
            var alpha = tex.GetPixels32();
            // GetPixels32 returns a copy, so the texture can go once the array is taken.
            UnityEngine.Object.Destroy(tex);
            return alpha;
        }
    }
}
