/*
 * Builds the game's dialogue bubble and its full-screen menus: the main menu, character select and
 * generic message screens. ShowDialogue restyles one persistent dialogue box in place, using an
 * empty speaker name to switch to narration styling. Each screen builder starts with OpenScreen,
 * which reuses one shared panel and clears the previous screen's widgets. It then lays out its
 * rows from the top down with a running y offset. It ends by selecting a default button so
 * keyboard or gamepad navigation has a starting point. MenuButton is the common base that
 * SubOption and ProgressPanel decorate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace Aldemex
{
    public sealed partial class Ui
    {
        /// <summary>
        /// speaker must be non-null, because its Length is read; an empty name selects narration
        /// styling, which hides the name tab, tail and shine, shrinks the portrait and italicizes
        /// the body. The open time is stamped only when the box goes from hidden to shown, so later
        /// lines of the same exchange keep the first timestamp.
        /// </summary>
        public void ShowDialogue(string speaker, string text, bool done)
        {
            if (!dialog.gameObject.activeSelf) { dialog.gameObject.SetActive(true); dlgOpenTime = Time.unscaledTime; }
            bool nar = speaker.Length == 0;
            // A speaker missing from SpeakerColor falls back to a fixed pale color, which also
            // tints the name and portrait glow below.
            Color c = SpeakerColor.TryGetValue(speaker, out string hex) ? Px.Hex(hex) : new Color(0.85f, 0.82f, 0.92f);
            dlgTab.SetActive(!nar);
            dlgBubbleBg.color = nar ? NarrationFill : BubbleFill;
            dlgFrameOutline.effectColor = nar ? new Color(Amber.r, Amber.g, Amber.b, 0.55f) : BubbleEdge;
            dlgTail.gameObject.SetActive(!nar);
            dlgShine.enabled = !nar;
            dlgName.text = speaker.ToUpperInvariant();
            // The name is drawn in the speaker color pulled 42% toward black, so it stays readable
            // on the light bubble fill.
            dlgName.color = Color.Lerp(c, Color.black, 0.42f);
            // The match is exact and case-sensitive. Any other name, including the empty narration
            // name, gets Art.Wisp.
            dlgPortrait.sprite = speaker == "Keeper" ? Art.Keeper : speaker == "Edda" ? Art.Edda : speaker == "Hollow King" ? Art.King : speaker == "Tide Warden" ? Art.Warden :
                speaker == "Mira" ? Art.Mira : speaker == "Cinder Warden" ? Art.CinderWarden : speaker == "Toren" ? Art.Toren : Art.Wisp;
            // Narration uses a 60×60 portrait instead of 108×108.
            dlgPortrait.rectTransform.sizeDelta = new Vector2(nar ? 60 : 108, nar ? 60 : 108);
            dlgPortraitGlow.color = nar ? new Color(1f, 0.82f, 0.4f, 0.3f) : new Color(c.r, c.g, c.b, 0.32f);
            dlgPortraitOutline.effectColor = nar ? new Color(Amber.r, Amber.g, Amber.b, 0.55f) : BubbleEdge;
            // Without the name tab the body moves up from -38 to -18 to fill the freed space.
            dlgBody.rectTransform.anchoredPosition = new Vector2(20, nar ? -18f : -38f);
            dlgBody.fontStyle = nar ? FontStyle.Italic : FontStyle.Normal;
            dlgBody.color = nar ? new Color(0.88f, 0.85f, 0.94f) : BubbleInk;
            dlgBody.text = text;
            // The next chip is visible only once the line is marked done.
            dlgNextChip.gameObject.SetActive(done);
            // The full text length and done flag are stored even when the line is not done yet.
            DialogueChars = text.Length;
            DialogueDone = done;
        }
        /// <summary>
        /// Only deactivates the box. dlgOpenTime is left alone and restamped on the next
        /// ShowDialogue that reopens it.
        /// </summary>
        public void HideDialogue() { dialog.gameObject.SetActive(false); }
        /// <summary>
        /// Reflects the shared menu panel only, not the dialogue box.
        /// </summary>
        public bool ScreenOpen => panel.activeSelf;

        /// <summary>
        /// dim becomes the backdrop alpha: 0 leaves the game visible (main menu) and 0.9 nearly
        /// hides it (character select). Any toast is cleared first so it does not linger over the
        /// new screen.
        /// </summary>
        RectTransform OpenScreen(float dim)
        {
            panel.SetActive(true);
            panelDim.color = new Color(0.03f, 0.02f, 0.06f, dim);
            ClearToast();
            // Object.Destroy is deferred to the end of the frame, so this loop can walk the
            // children it removes. The old widgets briefly coexist with the new ones built this
            // frame.
            foreach (Transform ch in content) Object.Destroy(ch.gameObject);
            // Clearing the selection drops any reference to a button being destroyed. Callers then
            // select a new default.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            return content;
        }
        /// <summary>
        /// Also clears the selection so navigation input does not keep targeting a button on the
        /// hidden panel.
        /// </summary>
        public void HidePanel()
        {
            panel.SetActive(false);
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        // The Keeper's dossier, pinned to the main menu's corner.
        void KeeperCard(Transform root, MainMenuModel m)
        {
            // The card grows with the gear list: rows = ceil(count / 6), at least 1, so null or
            // empty gear still reserves one row. For example, 7 items give 2 rows and a height of
            // 182 + 92 + 12 = 286.
            const int perRow = 6;
            int rows = Mathf.Max(1, Mathf.CeilToInt((m.Gear?.Count ?? 0) / (float)perRow));
            float height = 182 + rows * 46 + 12;
            var card = Box(root, TR, new Vector2(-24, -24), new Vector2(316, height), new Color(0.05f, 0.035f, 0.085f, 0.9f), new Color(Gold.r, Gold.g, Gold.b, 0.5f));
            // A null Character shows the Keeper. The Keeper shows its name in gold alone; any
            // other character appends its role and uses its accent color.
            var who = m.Character ?? Characters.Keeper;
            Label(card, who.Name.ToUpperInvariant() + (who == Characters.Keeper ? "" : "  ·  " + who.Role.ToUpperInvariant()), 17, who == Characters.Keeper ? Gold : who.Accent, TextAnchor.MiddleLeft, FontStyle.Bold, TL, new Vector2(18, -12), new Vector2(164, 24));
            // The Characters button exists only when a callback is supplied. Its label is allowed
            // to overflow and is inset 6 by 2 so the word is not wrapped in the 112-wide button.
            if (m.ChangeCharacter != null) { var label = MakeButton(card, "Characters", 13, m.ChangeCharacter, TL, new Vector2(186, -11), new Vector2(112, 26)).GetComponentInChildren<Text>(); label.horizontalOverflow = HorizontalWrapMode.Overflow; label.rectTransform.offsetMin = new Vector2(6, 2); label.rectTransform.offsetMax = new Vector2(-6, -2); }
            Img(Rect(card, "Rule", TL, TL, new Vector2(18, -42), new Vector2(298, -41)), new Color(Gold.r, Gold.g, Gold.b, 0.3f));
            // m.Keeper is assumed non-null here, since MainMenu calls this only in that case. The
            // Lantern cell shows 100 / Burn, with Burn clamped to at least 0.01 to avoid dividing
            // by zero; Burn 1.25 shows 80%.
            var ks = m.Keeper;
            (Sprite icon, string label, string value)[] cells = {
                (Art.StatIcon[0], "Health", Mathf.RoundToInt(ks.MaxHp).ToString()),
                (Art.StatIcon[1], "Lantern", Mathf.RoundToInt(100f / Mathf.Max(0.01f, ks.Burn)) + "%"),
                (Art.StatIcon[2], "Damage", (ks.Dmg * ks.DmgMult).ToString("0.0#")),
                (Art.StatIcon[3], "Speed", Mathf.RoundToInt(ks.Speed).ToString()),
                (Art.StatIcon[4], "Reach", Mathf.RoundToInt(ks.Range).ToString()),
                (Art.StatIcon[5], "Wisp fuel", "+" + Mathf.RoundToInt(ks.WispFuel)),
            };
            // Six cells fill a two-column grid: k % 2 picks a column 148 apart and k / 2 a row 26
            // apart. For example, k = 5 lands at x 166, y -106.
            for (int k = 0; k < cells.Length; k++)
            {
                float x = 18 + (k % 2) * 148f, y = -54 - (k / 2) * 26f;
                Icon(card, cells[k].icon, TL, new Vector2(x, y), new Vector2(18, 18));
                Label(card, cells[k].label, 13, Ink, TextAnchor.MiddleLeft, FontStyle.Normal, TL, new Vector2(x + 26, y), new Vector2(74, 18));
                Label(card, cells[k].value, 13, Px.Hex("#ffd36a"), TextAnchor.MiddleRight, FontStyle.Bold, TL, new Vector2(x + 140 - 44, y), new Vector2(40, 18));
            }
            Label(card, who.DashLine, 12, Muted, TextAnchor.MiddleLeft, FontStyle.Italic, TL, new Vector2(18, -136), new Vector2(280, 16));
            Label(card, (m.GearLine ?? "Gear").ToUpperInvariant(), 11, Muted, TextAnchor.MiddleLeft, FontStyle.Bold, TL, new Vector2(18, -164), new Vector2(280, 14));
            // Slots run six per row at a 46 pitch from y -182, matching the row count used for the
            // card height.
            if (m.Gear != null)
                for (int k = 0; k < m.Gear.Count; k++)
                    Slot(m.Gear[k], true, new Vector2(18 + (k % perRow) * 46f, -182 - (k / perRow) * 46f), 40, card);
        }

        // The game's front door: play menu on the left, progression below.
        public void MainMenu(MainMenuModel m)
        {
            // Dim 0 leaves the scene behind the menu fully visible.
            var content = OpenScreen(0);
            var side = Rect(content, "Side", BL, TL, Vector2.zero, new Vector2(480f, 0));
            Img(side, new Color(0.05f, 0.035f, 0.085f, 0.92f));
            Img(Rect(side, "Edge", new Vector2(1, 0), new Vector2(1, 1), new Vector2(-2f, 0), Vector2.zero), new Color(Gold.r, Gold.g, Gold.b, 0.35f));
            // pw is (404 - 2 × 12) / 3, so three progression panels and two gaps exactly span the
            // 404-wide button column.
            const float bw = 404f, pw = 126.666664f, gap = 12f;
            // The side stack centers on whatever its trial drawer makes it.
            const float menuH = 136 + 16 + 46;
            // The stack height is 312 + drawer + 26 + 18 + 10 + 198. Closed, it is 564, giving y =
            // -(720 - 564) / 2 = -78. Open, the drawer adds 94, giving y = -31. The top margin
            // never falls below 24.
            float y = -Mathf.Max(24f, (720f - (312f + (m.TrialOpen ? 94 : 0) + 26 + 18 + 10 + menuH)) / 2f);
            Logo(side, new Vector2(38, y), bw); y -= LogoHeight;
            Chip(side, "DEMO", Px.Hex("#8fd8ff"), TL, new Vector2(362, y), 80); y -= 26f;
            y -= 18f;
            var story = MenuButton(side, new Vector2(38, y), new Vector2(bw, 76), new Color(0.16f, 0.11f, 0.2f), m.Story, Gold, 1f, 3f);
            // The extra outline is kept in storyGlow, layered on the border outline MenuButton
            // already added.
            storyGlow = story.gameObject.AddComponent<Outline>();
            storyGlow.effectColor = new Color(Gold.r, Gold.g, Gold.b, 0.3f); storyGlow.effectDistance = new Vector2(6, -6);
            Shadow(Label(story.transform, "STORY MODE", 30, Gold, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -10), new Vector2(bw - 32, 38)));
            Label(story.transform, m.StoryLine, 14, new Color(1f, 0.9f, 0.7f, 0.75f), TextAnchor.MiddleCenter, FontStyle.Normal, Top, new Vector2(0, -48), new Vector2(bw - 32, 20));
            y -= 76 + 14;
            // The trial modes collapse under one drawer.
            var trial = MenuButton(side, new Vector2(38, y), new Vector2(bw, 54), MenuPanel, m.ToggleTrial, Gold, 0.5f, 2f);
            Icon(trial.transform, Art.Infinity, new Vector2(0, .5f), new Vector2(18, 0), new Vector2(36, 22));
            Label(trial.transform, "TRIAL OF THE LANTERN", 19, Ink, TextAnchor.MiddleLeft, FontStyle.Bold, new Vector2(0, .5f), new Vector2(68, 0), new Vector2(bw - 124, 30));
            Label(trial.transform, m.TrialOpen ? "▼" : "►", 14, Gold, TextAnchor.MiddleCenter, FontStyle.Bold, new Vector2(1, .5f), new Vector2(-18, 0), new Vector2(20, 20));
            y -= 54;
            Button firstSub = null;
            if (m.TrialOpen)
            {
                // When open, the drawer consumes 8 + 46 + 40 = 94, which must match the 94
                // reserved in the centering formula above.
                y -= 8;
                // A null Trial20 callback marks the row locked and shows "Locked" instead of the
                // best time.
                firstSub = SubOption(side, new Vector2(64, y), 378, "20 Min Survival", m.Trial20 == null ? "Locked" : m.TrialBest, m.Trial20, m.Trial20 == null);
                // A locked first option cannot take focus, so focus falls back to the story
                // button.
                if (m.Trial20 == null) firstSub = null;
                y -= 46;
                SubOption(side, new Vector2(64, y), 378, "Endless Mode", m.Endless == null ? "Locked" : m.EndlessBest, m.Endless, m.Endless == null);
                y -= 40;
            }
            y -= 26;
            // The heading sits between two gold rules, at 38–174 and 306–442, leaving a gap for
            // the centered text.
            Label(side, "PROGRESSION", 13, Gold, TextAnchor.MiddleCenter, FontStyle.Bold, TL, new Vector2(38, y), new Vector2(bw, 18));
            Img(Rect(side, "Rule", TL, TL, new Vector2(38, y - 9), new Vector2(174, y - 8)), new Color(Gold.r, Gold.g, Gold.b, 0.35f));
            Img(Rect(side, "Rule", TL, TL, new Vector2(306, y - 9), new Vector2(442, y - 8)), new Color(Gold.r, Gold.g, Gold.b, 0.35f));
            y -= 28;
            var hearthPane = ProgressPanel(side, new Vector2(38, y), pw, Art.AnvilFrames[0], "Edda's Hearth", m.HearthBadge, false, m.Hearth, 0.10f, m.HearthNew);
            // The hearth panel's icon image is registered in animated together with the anvil
            // frames and a four-value array.
            animated.Add((hearthPane, Art.AnvilFrames, new[] { 0.42f, 0.07f, 0.16f, 0.30f }));
            // The NEW chip is suppressed while the tree is locked.
            ProgressPanel(side, new Vector2(38 + pw + gap, y), pw, Art.TreeIcon, "Skill Tree", m.TreeBadge, m.TreeLocked, m.Tree, 0.14f, m.TreeNew && !m.TreeLocked);
            // Increasing delays of 0.10, 0.14 and 0.18 are written to each panel's UiFx.Delay.
            ProgressPanel(side, new Vector2(38 + 2 * (pw + gap), y), pw, Art.JournalIcon, "Keeper's Journal", m.JournalBadge, false, m.Journal, 0.18f, false);
            y -= 136 + 16;
            // Two half buttons share the column: (404 - 12) / 2 = 196 each.
            float hw = (bw - gap) / 2f;
            var settings = MenuButton(side, new Vector2(38, y), new Vector2(hw, 46), MenuPanel, m.Settings, Gold, 0.4f, 2f); IconLabel(settings.transform, Art.Gear, "Settings");
            var quit = MenuButton(side, new Vector2(38 + hw + gap, y), new Vector2(hw, 46), MenuPanel, m.Quit, Gold, 0.4f, 2f); IconLabel(quit.transform, Art.Power, "Quit");
            // The card is parented to content, not to the side column, so it is placed against the
            // screen's top-right corner.
            if (m.Keeper != null) KeeperCard(content, m);
            Select((firstSub ?? story).gameObject);
        }

        Sprite MenuHearthIcon() => Art.MenuHearth;

        /// <summary>
        /// Builds the shared button shell. All state colors are derived from bg. A null onClick
        /// adds no listener, but the button still reacts visually. The click sound plays before the
        /// callback runs.
        /// </summary>
        Button MenuButton(Transform parent, Vector2 pos, Vector2 size, Color bg, System.Action onClick, Color border, float borderAlpha, float borderWidth)
        {
            var go = new GameObject("MenuButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, TL, pos, size);
            // The base image is white because the Button's color tint multiplies the graphic's
            // color. The state colors set below are therefore the colors seen.
            go.GetComponent<Image>().color = Color.white;
            var b = go.GetComponent<Button>();
            var c = b.colors;
            c.normalColor = bg;
            c.highlightedColor = Color.Lerp(bg, MenuPanelHover, 0.8f) + new Color(0.03f, 0.02f, 0.03f, 0f);
            c.selectedColor = Color.Lerp(bg, MenuPanelSelected, 0.85f) + new Color(0.04f, 0.03f, 0.02f, 0f);
            c.pressedColor = Color.Lerp(bg, Gold, 0.25f);
            c.disabledColor = new Color(0.08f, 0.06f, 0.1f, 1);
            c.fadeDuration = 0.08f;
            b.colors = c;
            if (onClick != null) b.onClick.AddListener(() => { Sfx.Play(Sfx.Click, 0.7f, 0.8f); onClick(); });
            var o = go.AddComponent<Outline>();
            o.effectColor = new Color(border.r, border.g, border.b, borderAlpha);
            o.effectDistance = new Vector2(borderWidth, -borderWidth);
            go.AddComponent<UiFx>().SelectedScale = 1.02f;
            return b;
        }

        // Sub-option row: a far-left bar ties it to the drawer above it.
        Button SubOption(Transform parent, Vector2 pos, float width, string label, string badge, System.Action onClick, bool locked)
        {
            // Locked rows get a fainter border (0.15 alpha), are made non-interactable, and use
            // muted text and bar colors plus a lock icon.
            var b = MenuButton(parent, pos, new Vector2(width, 40), new Color(0.09f, 0.07f, 0.12f), onClick, Gold, locked ? 0.15f : 0.35f, 1f);
            b.interactable = !locked;
            Img(Rect(b.transform, "Bar", new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 5), new Vector2(3, -5)), locked ? Line : Gold);
            Label(b.transform, label, 17, locked ? Muted : Ink, TextAnchor.MiddleLeft, FontStyle.Bold, new Vector2(0, .5f), new Vector2(18, 0), new Vector2(200, 26));
            if (locked) Icon(b.transform, Art.Lock, new Vector2(1, .5f), new Vector2(-78, 0), new Vector2(18, 18)).color = new Color(1, 1, 1, .7f);
            Label(b.transform, badge, 13, locked ? Muted : Px.Hex("#ffd36a"), TextAnchor.MiddleRight, FontStyle.Bold, new Vector2(1, .5f), new Vector2(-14, 0), new Vector2(160, 20));
            return b;
        }

        // A progression hub: icon, name and badge.
        Image ProgressPanel(Transform parent, Vector2 pos, float width, Sprite icon, string label, string badge, bool locked, System.Action onClick, float delay, bool isNew = false)
        {
            // Returns the icon Image rather than the button, so MainMenu can register the hearth
            // icon in animated. Locking only dims the visuals and adds a lock badge; the click
            // callback is still attached.
            var b = MenuButton(parent, pos, new Vector2(width, 136), MenuPanel, onClick, Gold, 0.45f, 2f);
            if (isNew) Chip(b.transform, "NEW", Gold, TR, new Vector2(-6, -6), 40);
            b.GetComponent<UiFx>().Delay = delay;
            Icon(b.transform, Px.Disc, Top, new Vector2(0, -10), new Vector2(64, 64)).color = new Color(Gold.r, Gold.g, Gold.b, locked ? 0.05f : 0.1f);
            var img = Icon(b.transform, icon, Top, new Vector2(0, -16), new Vector2(50, 50));
            if (locked)
            {
                img.color = new Color(1f, 1f, 1f, 0.35f);
                Icon(b.transform, Px.Disc, Top, new Vector2(0, -27), new Vector2(34, 34)).color = new Color(0.05f, 0.035f, 0.085f, 0.9f);
                Icon(b.transform, Art.Lock, Top, new Vector2(0, -32), new Vector2(24, 24));
            }
            // Overflow is allowed so long names such as "Keeper's Journal" are not wrapped in the
            // roughly 127-wide panel.
            Label(b.transform, label, 14, locked ? Muted : Ink, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -80), new Vector2(width - 4, 22)).horizontalOverflow = HorizontalWrapMode.Overflow;
            Label(b.transform, badge, 12, locked ? Muted : Px.Hex("#ffd36a"), TextAnchor.MiddleCenter, FontStyle.Bold, new Vector2(0.5f, 0), new Vector2(0, 10), new Vector2(width - 16, 16));
            return img;
        }

        // A menu button's own content: its icon, then its words, as one centered pair.
        void IconLabel(Transform button, Sprite icon, string label)
        {
            // Text width is estimated at 9.6 px per character, with no measuring. The pair spans a
            // 22 px icon, a 12 px gap and the text, centered as a whole. For "Quit", w = 38.4 and
            // total = 72.4, so the icon centers at -25.2 and the label at 17.4.
            float w = label.Length * 9.6f;
            float total = 22 + 12 + w;
            Icon(button, icon, Center, new Vector2(-total / 2 + 11, 0), new Vector2(22, 22));
            Label(button, label, 18, Ink, TextAnchor.MiddleLeft, FontStyle.Bold, Center, new Vector2(-total / 2 + 34 + w / 2, 0), new Vector2(w + 10, 26));
        }

        public void CharacterSelect(List<CharacterCard> cards, System.Action back)
        {
            var content = OpenScreen(0.9f);
            Shadow(Label(content, "CHARACTERS", 44, Amber, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -36), new Vector2(900, 56)));
            Label(content, "Everyone you rescue fights in their own way. The story is still told through the Keeper.", 16, Muted, TextAnchor.MiddleCenter, FontStyle.Italic, Top, new Vector2(0, -93), new Vector2(1000, 24));
            const float cw = 272f, gap = 20f, top0 = -14f, ch = 452f;
            // The row of cards is centered on the screen. With 3 cards the row is 856 wide and
            // startX = -292, giving card centers at -292, 0 and 292. An empty list builds no
            // cards, only the Back button.
            float startX = -(cards.Count * cw + (cards.Count - 1) * gap) / 2f + cw / 2f;
            Button firstSelected = null;
            for (int i = 0; i < cards.Count; i++)
            {
                CharacterCard card = cards[i];
                CharacterDef def = card.Def;
                // The border shows the card's state: full accent when selected, accent at 0.45
                // alpha when unlocked, and the Line color when locked.
                Color lit = card.Selected ? def.Accent : (card.Unlocked ? new Color(def.Accent.r, def.Accent.g, def.Accent.b, 0.45f) : Line);
                var box = Box(content, Center, new Vector2(startX + i * (cw + gap), top0),
                    new Vector2(cw, ch), card.Unlocked ? CardDark : new Color(0.06f, 0.05f, 0.08f, 0.95f), lit);
                if (card.Selected) box.GetComponent<Outline>().effectDistance = new Vector2(3, -3);
                Icon(box, Px.Disc, Top, new Vector2(0, -16), new Vector2(118, 118)).color = new Color(def.Accent.r, def.Accent.g, def.Accent.b, card.Unlocked ? 0.16f : 0.05f);
                // Sprite is a delegate invoked here. A character without one shows the Keeper art.
                var art = Icon(box, def.Sprite != null ? def.Sprite() : Art.Keeper, Top, new Vector2(0, -26), new Vector2(96, 96));
                if (!card.Unlocked)
                {
                    // Locked art is tinted to a near-black silhouette under a lock icon.
                    art.color = new Color(0.02f, 0.015f, 0.03f, 0.95f);
                    Icon(box, Art.Lock, Top, new Vector2(0, -58), new Vector2(30, 30));
                }
                Label(box, def.Name, 24, card.Unlocked ? def.Accent : Muted, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -140), new Vector2(cw - 20, 30));
                Label(box, def.Role.ToUpperInvariant(), 13, Muted, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -170), new Vector2(cw - 20, 18));
                Label(box, def.Specialty, 14, card.Unlocked ? Ink : Muted, TextAnchor.UpperCenter, FontStyle.Italic, Top, new Vector2(0, -194), new Vector2(cw - 28, 22));
                Img(Rect(box, "Rule", TL, TL, new Vector2(24, -222), new Vector2(cw - 24, -221)), new Color(def.Accent.r, def.Accent.g, def.Accent.b, 0.3f));
                Label(box, "PASSIVE", 11, Gold, TextAnchor.MiddleLeft, FontStyle.Bold, TL, new Vector2(20, -232), new Vector2(cw - 40, 14));
                Label(box, def.Passive, 14, card.Unlocked ? Ink : Muted, TextAnchor.UpperLeft, FontStyle.Normal, TL, new Vector2(20, -250), new Vector2(cw - 40, 54));
                Label(box, "ACTIVE", 11, Gold, TextAnchor.MiddleLeft, FontStyle.Bold, TL, new Vector2(20, -310), new Vector2(cw - 40, 14));
                Label(box, def.Active, 14, card.Unlocked ? Ink : Muted, TextAnchor.UpperLeft, FontStyle.Normal, TL, new Vector2(20, -328), new Vector2(cw - 40, 54));
                if (card.Unlocked)
                {
                    // The selected character's button reads "Playing". The last argument grows by
                    // 0.05 per card.
                    var b = MakeButton(box, card.Selected ? "Playing" : ("Play as " + (def == Characters.Keeper ? "the Keeper" : def.Name)), 17, card.Pick, new Vector2(.5f, 0), new Vector2(0, 18), new Vector2(cw - 40, 44), 0.05f * i);
                    if (card.Selected)
                    {
                        // ??= keeps the first selected card's button as the focus target.
                        firstSelected ??= b;
                        b.GetComponentInChildren<Text>().color = def.Accent;
                    }
                }
                else Label(box, def.RescueHint, 14, Muted, TextAnchor.MiddleCenter, FontStyle.Italic, new Vector2(.5f, 0), new Vector2(0, 22), new Vector2(cw - 32, 40));
            }
            var backBtn = MakeButton(content, "Back", 22, back, new Vector2(.5f, 0), new Vector2(0, 26), new Vector2(320, 50), 0.2f);
            Select((firstSelected ?? backBtn).gameObject);
        }

        public void Message(string heading, string body, Sprite icon, float dim, params (string label, System.Action onClick)[] items)
        {
            var content = OpenScreen(dim);
            // An icon pushes the whole layout down: the top reference is 60 with an icon and 110
            // without, and the icon sits centered at y 190.
            float top = icon != null ? 60f : 110f;
            if (icon != null)
            {
                Icon(content, Px.Disc, Center, new Vector2(0, 190), new Vector2(150, 150)).color = new Color(1f, 0.75f, .35f, 0.25f);
                Icon(content, icon, Center, new Vector2(0, 190), new Vector2(96, 96));
            }
            Shadow(Label(content, heading, 46, Ink, TextAnchor.MiddleCenter, FontStyle.Bold, Center, new Vector2(0f, top + (icon != null ? 28f : 40)), new Vector2(1100, 64)));
            // The body height is estimated by wrapping each newline-separated line at 66
            // characters, with at least one row per line so blank lines still count. For example,
            // lines of 70 and 10 characters give 3 rows, or 75 px.
            int rows = 0; foreach (string l in body.Split('\n')) rows += Mathf.Max(1, Mathf.CeilToInt(l.Length / 66f));
            float textH = rows * 25f;
            // With an icon, a body taller than 110 px raises the top by the excess, capped at 60.
            // For example, 6 rows (150 px) raise it by 40.
            if (icon != null && textH > 110f) top += Mathf.Min(60f, textH - 110f); // big text block: menu slides up to make room
            Label(content, body, 21, new Color(Ink.r, Ink.g, Ink.b, .85f), TextAnchor.UpperCenter, FontStyle.Normal, Center, new Vector2(0, top - 72 - textH / 2), new Vector2(820, textH));
            // Buttons start 35 below the body, which is treated as at least 110 tall, and are
            // spaced 60 apart.
            float itemsY = top - 72 - Mathf.Max(110f, textH) - 35;
            for (int i = 0; i < items.Length; i++)
            {
                var b = MakeButton(content, items[i].label, 22, items[i].onClick, Center, new Vector2(0, itemsY - i * 60), new Vector2(320, 50), 0.1f + i * 0.05f);
                // The first item takes focus. With no items nothing is selected, since OpenScreen
                // cleared the selection.
                if (i == 0) Select(b.gameObject);
            }
        }
    }
}
