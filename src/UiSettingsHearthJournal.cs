/*
 * Builds three full-screen menus: audio and display settings, the hearth shop for permanent
 * upgrades, and the journal of items and enemies. Each public method opens a screen with
 * OpenScreen, places widgets at fixed offsets from the top, and wires them to callbacks the caller
 * passes in. Each method ends by selecting one widget so that keyboard or gamepad focus has a
 * starting point. Hearth and Journal draw from a SaveData snapshot, and a purchase or tab change
 * only runs the caller's callback. In the journal one detail box is shared by all tiles, and
 * ItemDetail or EnemyDetail clears it and redraws it through DetailHeader.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Aldemex
{
    // The settings screen, the hearth shop and the keeper's journal.
    public sealed partial class Ui
    {
        /// <summary>
        /// The back callback is passed straight to the Back button.
        /// </summary>
        public void Settings(System.Action back)
        {
            var panel = OpenScreen(0.88f);
            Label(panel, "Settings", 46, Ink, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -70), new Vector2(800, 64));

            (string name, System.Func<float> get, System.Action<float> set)[] rows =
            {
                ("Music", () => Sfx.MusicVol, v => { Sfx.MusicVol = v; }),
                ("Sound effects", () => Sfx.SfxVol, v => { Sfx.SfxVol = v; }),
                ("Lantern fire", () => Sfx.FireVol, v => { Sfx.FireVol = v; }),
                ("Ambience", () => Sfx.AmbienceVol, v => { Sfx.AmbienceVol = v; }),
            };

            // Remembers the first slider built so focus can start on it; with four rows it is
            // always set before Select runs.
            Selectable first = null;
            for (int i = 0; i < rows.Length; i++)
            {
                // Copying the row into a local declared inside the loop gives each slider's
                // closure its own row rather than a shared loop variable.
                var row = rows[i];
                const float top = -170;
                // Rows step down by 74 from -170: row 0 sits at -170 and row 3 at -392.
                float y = top - i * 74;
                var bar = Box(panel, Top, new Vector2(0, y), new Vector2(760, 60), CardDark, Line);
                Label(bar, row.name, 22, Ink, TextAnchor.MiddleLeft, FontStyle.Bold, new Vector2(0, 0.5f), new Vector2(24, 0), new Vector2(240, 40));
                var value = Label(bar, Pct(row.get()), 20, Amber, TextAnchor.MiddleRight, FontStyle.Bold, new Vector2(1, 0.5f), new Vector2(-20, 0), new Vector2(80, 40));
                // Each slider change writes the volume, refreshes the percentage label and saves
                // the settings right away, so there is no separate apply step.
                var slider = MakeSlider(bar, row.get(), v =>
                {
                    row.set(v);
                    value.text = Pct(v);
                    Sfx.SaveSettings();
                }, new Vector2(270, 0), new Vector2(370, 30));
                if (first == null) { first = slider; }
            }

            // Sits one row step below the last volume row: -170 - 4 * 74 = -466.
            var fs = MakeButton(panel, FullscreenLabel(Screen.fullScreen), 20, null, Top,
                new Vector2(0, -170 - rows.Length * 74), new Vector2(760, 54), 0.1f);
            fs.onClick.AddListener(() =>
            {
                // The new state is worked out from the current one, and the label is set from that
                // value instead of being read back from Screen.
                bool now = !Screen.fullScreen;
                Screen.fullScreenMode = now ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
                fs.GetComponentInChildren<Text>().text = FullscreenLabel(now);
                Sfx.Play(Sfx.Click, 0.7f, 0.8f);
            });

            // Placed 62 below the fullscreen button, at -528; the Back button follows 48 lower, at
            // -576.
            Label(panel, "M mutes all sound at any time.", 16, Muted, TextAnchor.MiddleCenter, FontStyle.Italic,
                Top, new Vector2(0, -170 - rows.Length * 74 - 62), new Vector2(760, 26));

            MakeButton(panel, "Back", 22, back, Top, new Vector2(0, -170 - rows.Length * 74 - 110), new Vector2(320, 50), 0.15f);
            Select(first.gameObject);
        }

        /// <summary>
        /// Turns a 0–1 volume into a whole percentage, for example 0.5 becomes "50%".
        /// </summary>
        private static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";
        private static string FullscreenLabel(bool full) => "Display:  " + (full ? "Fullscreen" : "Window") + "   (click to switch)";

        /// <summary>
        /// Draws the shop for the given tab (0 for stats, any other value for spells) and hands
        /// purchases and tab switches to the callbacks. A focus id picks which buyable row gets
        /// selection. A non-null guide replaces the tab buttons with Edda's banner and the Back
        /// button with the guide's done button, and forces the stats tab.
        /// </summary>
        public void Hearth(SaveData s, int tab, System.Action<int> buyStat, System.Action<int> buySpell, System.Action<int> showTab, System.Action back, int focus = -1, HearthGuide guide = null)
        {
            var panel = OpenScreen(0.90f);
            Label(panel, "Edda's Hearth", 44, Amber, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -16), new Vector2(800, 54));

            var bank = EmberBank(panel, s.embers);
            // EmberBank returns the bank box so its outline can be turned gold when the guide
            // points at the player's embers.
            if (guide != null && guide.HighlightBank)
            {
                var outline = bank.GetComponent<Outline>();
                outline.effectColor = Gold;
                outline.effectDistance = new Vector2(4, -4);
            }

            // These stay null in guided mode, so the focus fallback at the end must not reach them
            // then.
            Button statsBtn = null, spellsBtn = null;
            if (guide == null)
            {
                statsBtn = MakeButton(panel, "Stats", 20, () => showTab(0), Top, new Vector2(-110, -84), new Vector2(200, 40), 0);
                spellsBtn = MakeButton(panel, "Spells", 20, () => showTab(1), Top, new Vector2(110, -84), new Vector2(200, 40), 0.03f);
                var active = tab == 0 ? statsBtn : spellsBtn;
                active.GetComponentInChildren<Text>().color = Amber;
                active.GetComponent<Outline>().effectColor = Amber;
            }
            else
            {
                tab = 0;   // a guided walk always opens the blessings
                var banner = Box(panel, Top, new Vector2(0, -92), new Vector2(920, 84), new Color(0.06f, 0.04f, 0.09f, 0.97f), new Color(Amber.r, Amber.g, Amber.b, 0.8f));
                Icon(Box(banner, new Vector2(0, 0.5f), new Vector2(12, 0), new Vector2(62, 62), CardDark, Amber), Art.Edda, Center, Vector2.zero, new Vector2(48, 48));
                Label(banner, "EDDA", 13, Amber, TextAnchor.UpperLeft, FontStyle.Bold, TL, new Vector2(92, -9), new Vector2(200, 18));
                // The step label is skipped when the guide has no step text.
                if (!string.IsNullOrEmpty(guide.Step)) { Label(banner, guide.Step, 12, Muted, TextAnchor.UpperRight, FontStyle.Bold, TR, new Vector2(-14, -9), new Vector2(200, 18)); }
                Label(banner, guide.Text, 16, Ink, TextAnchor.UpperLeft, FontStyle.Normal, TL, new Vector2(92, -28), new Vector2(810, 52));
            }

            // The first blessing that can still be bought. With the Edda guide on, this is where
            // the player's eye is pointed.
            Button firstBtn = null, suggestedBtn = null;

            if (tab == 0)
            {
                if (guide == null)
                {
                    Label(panel, "Spend the lights you carried home. These upgrades are permanent.", 17, Muted, TextAnchor.MiddleCenter, FontStyle.Italic,
                        Top, new Vector2(0, -140), new Vector2(900, 24));
                }
                // Rows move down 20 when the guide banner is shown, because the banner reaches
                // lower than the hint line it replaces.
                float rowTop = guide != null ? -192 : -172;
                for (int i = 0; i < Upgrades.Count; i++)
                {
                    // id is copied per iteration so each buy closure reports its own index.
                    int id = i;
                    int lv = s.upgrades[i];
                    bool maxed = lv >= Upgrades.Max(i);
                    // The cost is read at the current level, so level 2 pays Cost[i][2]; a maxed
                    // row uses 0 so the table is not indexed past its end.
                    int cost = maxed ? 0 : Upgrades.Cost[i][lv];
                    var buy = UpgradeRow(panel, i, Upgrades.Icon(i), Upgrades.Name[i], Upgrades.Per[i] + " per level", lv, Upgrades.Max(i), cost, !maxed && s.embers >= cost, true, () => buyStat(id), rowTop);
                    if (guide != null && guide.Highlight == i)
                    {
                        // Frame it, not just the badge behind it: on a long reading that badge is
                        // easy to lose above the fold, and a lesson nobody can see is not taught.
                        var outline = buy.transform.parent.GetComponent<Outline>();
                        outline.effectColor = Gold;
                        outline.effectDistance = new Vector2(3, -3);
                        Chip(buy.transform.parent, "SUGGESTED", Gold, new Vector2(1, 0.5f), new Vector2(-212, 0), 88);
                        // A highlighted row only becomes the focus target if it can be bought
                        // right now.
                        if (buy.interactable) { suggestedBtn = buy; }
                    }
                    if (buy.interactable && firstBtn == null) { firstBtn = buy; }
                    // Both the guide highlight and the focus id write suggestedBtn, so whichever
                    // matching row comes later in the loop wins.
                    if (id == focus && buy.interactable) { suggestedBtn = buy; }
                }
            }
            else
            {
                // When spells are locked the rows are still drawn, but with open false they show
                // LOCKED and cannot be pressed.
                bool open = SpellUpgrades.Open(s);
                Label(panel, open ? "Strengthen each spell. These upgrades are permanent." : SpellUpgrades.LockedText, 17, open ? Muted : Px.Hex("#b58cf0"), TextAnchor.MiddleCenter, FontStyle.Italic,
                    Top, new Vector2(0, -140), new Vector2(900, 24));
                for (int i = 0; i < SpellUpgrades.Spell.Length; i++)
                {
                    int id = i;
                    int lv = s.spellUps[i];
                    bool maxed = lv >= SpellUpgrades.Max;
                    int cost = maxed ? 0 : SpellUpgrades.Cost[lv];
                    // No row top is passed, so spell rows use UpgradeRow's default of -172.
                    var buy = UpgradeRow(panel, i, SpellUpgrades.Icon(i), SpellUpgrades.Name[i], SpellUpgrades.Per[i] + " per level  (" + Items.Get(SpellUpgrades.Spell[i]).Name + ")", lv, SpellUpgrades.Max, cost, open && !maxed && s.embers >= cost, open, () => buySpell(id));
                    if (buy.interactable && firstBtn == null) { firstBtn = buy; }
                    if (id == focus && buy.interactable) { suggestedBtn = buy; }
                }
            }

            Button doneBtn = null;
            if (guide != null)
            {
                doneBtn = MakeButton(panel, guide.DoneLabel, 20, guide.Done, new Vector2(0.5f, 0), new Vector2(0, 24), new Vector2(360, 48), 0.3f);
            }
            else
            {
                MakeButton(panel, "Back", 22, back, new Vector2(0, 0), new Vector2(48, 24), new Vector2(240, 48), 0.3f);
            }
            // Focus order is: the suggested row, then the first affordable row, then the done
            // button in guided mode or the active tab button otherwise.
            Select((suggestedBtn ?? firstBtn ?? (guide != null ? doneBtn : (tab == 0 ? statsBtn : spellsBtn))).gameObject);
        }

        /// <summary>A blessing row: icon, name, level pips, and the buy button. When it cannot be
        /// bought it still reads as what it is (the cost, or MAX) rather than going blindly flat.</summary>
        private Button UpgradeRow(Transform root, int i, Sprite icon, string name, string per, int lv, int max, int cost, bool afford, bool open, System.Action buy, float top = -172)
        {
            // Rows step 72 apart, so row 2 with the default top sits at -172 - 144 = -316.
            float y = top - i * 72;
            var row = Box(root, Top, new Vector2(0, y), new Vector2(920, 62), open ? CardDark : new Color(0.07f, 0.06f, 0.09f, 1f), Line);
            var img = Icon(row, icon, new Vector2(0, 0.5f), new Vector2(38, 0), new Vector2(44, 44));
            if (!open) { img.color = new Color(0.40f, 0.36f, 0.48f, 1f); }
            Label(row, name, 22, open ? Ink : Muted, TextAnchor.UpperLeft, FontStyle.Bold, TL, new Vector2(84, -8), new Vector2(360, 28));
            Label(row, per, 15, Muted, TextAnchor.UpperLeft, FontStyle.Normal, TL, new Vector2(84, -36), new Vector2(400, 22));

            Pips(row, max, lv, -1, Amber, new Vector2(0, 0.5f), new Vector2(500, 0), 18);

            bool maxed = lv >= max;
            // The caption is LOCKED if closed, MAX if at the cap, else the price; the entry delay
            // grows by 0.04 per row to stagger the animation.
            var btn = MakeButton(row, !open ? "LOCKED" : (maxed ? "MAX" : "Buy  ·  " + cost), 19, buy, new Vector2(1, 0.5f), new Vector2(-14, 0), new Vector2(190, 44), 0.05f + i * 0.04f);
            btn.interactable = afford;
            // A maxed row on an open tab keeps amber text, while short-on-embers and locked rows
            // fade to 35% white.
            if (!afford)
            {
                // Say why, instead of just going blank: max-level and short-on-embers both show here.
                btn.GetComponentInChildren<Text>().color = maxed && open ? Amber : new Color(1, 1, 1, 0.35f);
            }
            return btn;
        }

        private RectTransform EmberBank(Transform root, int embers)
        {
            var box = Box(root, TR, new Vector2(-40, -30), new Vector2(210, 56), CardDark, Amber);
            Icon(box, Art.Wisp, new Vector2(0, 0.5f), new Vector2(14, 0), new Vector2(32, 32));
            Label(box, embers + " embers", 22, Px.Hex("#ffd36a"), TextAnchor.MiddleLeft, FontStyle.Bold, new Vector2(0, 0.5f), new Vector2(58, 0), new Vector2(146, 40));
            return box;
        }

        /// <summary>
        /// Lays out three item rows and a bestiary row as tile grids on the left, with a shared
        /// detail box on the right that a tile fills when it is clicked or selected.
        /// </summary>
        public void Journal(SaveData s, System.Action back)
        {
            var panel = OpenScreen(0.92f);
            Label(panel, "Keeper's Journal", 44, Amber, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0, -16), new Vector2(800, 54));
            Label(panel, "Each act of the story unlocks its own gifts. Unlocked items can be offered by freed lights while you have a free slot.", 16, Muted, TextAnchor.MiddleCenter, FontStyle.Italic,
                Top, new Vector2(0, -80), new Vector2(1100, 24));

            var detail = Box(panel, TR, new Vector2(-40, -122), new Vector2(560, 520), CardDark, Line);

            (string label, ItemKind kind, Color color)[] kinds = { ("WEAPONS", ItemKind.Weapon, KindColor(ItemKind.Weapon)), ("TOOLS", ItemKind.Tool, KindColor(ItemKind.Tool)), ("SPELLS", ItemKind.Spell, KindColor(ItemKind.Spell)) };

            GameObject firstTile = null;
            // k runs 0–3: the first three rows are item kinds and the fourth is the bestiary, with
            // headers at -122, -254, -386 and -518.
            for (int k = 0; k < 4; k++)
            {
                float headY = -122 - k * 132;
                Label(panel, k < 3 ? kinds[k].label : "BESTIARY", 13, k < 3 ? kinds[k].color : Px.Hex("#ff6a8a"), TextAnchor.UpperLeft, FontStyle.Bold, TL, new Vector2(48, headY), new Vector2(400, 18));
                int n = 0;
                if (k < 3)
                {
                    // A fresh copy is sorted for each kind so Items.All keeps its own order; the
                    // knife gets sort key -1, putting it ahead of every other id of 0 or more.
                    var list = new System.Collections.Generic.List<ItemDef>(Items.All);
                    // The Keeper's Knife sits at the front of the weapons row.
                    list.Sort((p, q) => (p.Id == Items.Knife ? -1 : p.Id).CompareTo(q.Id == Items.Knife ? -1 : q.Id));
                    foreach (var def in list)
                    {
                        if (def.Kind != kinds[k].kind) { continue; }
                        bool got = s.items.Contains(def.Id);
                        // Unfound items show their act as a numeral, for example Act 2 gives "ACT
                        // II"; Act 0 reads START, and the clamp caps anything above 6 at VI.
                        string tag = got ? "FOUND" : (def.Act == 0 ? "START" : "ACT " + new[] { "", "I", "II", "III", "IV", "V", "VI" }[Mathf.Clamp(def.Act, 0, 6)]);
                        // Tiles step 110 across; the stagger value 0.03 * (k * 5 + n) gives the
                        // third weapon tile 0.06, and the bestiary continues from 15.
                        var tile = Tile(panel, new Vector2(48 + n * 110, headY - 20), def.Icon, got, got ? KindColor(def.Kind) : Line, tag, got ? KindColor(def.Kind) : new Color(1, 1, 1, 0.4f), () => ItemDetail(detail, def, s), 0.03f * (k * 5 + n));
                        // The first tile drawn in any row becomes the starting focus.
                        if (firstTile == null) { firstTile = tile; }
                        n++;
                    }
                }
                else
                {
                    foreach (var e in Bestiary)
                    {
                        bool met = s.seen.Contains(e.ch);
                        // Any character other than s, p or b falls through to the King sprite.
                        var spr = e.ch == 's' ? Art.Shade : e.ch == 'p' ? Art.Spitter : e.ch == 'b' ? Art.Brute : Art.King;
                        Tile(panel, new Vector2(48 + n * 110, headY - 20), spr, met, met ? Px.Hex("#ff6a8a") : Line,
                            met ? "MET" : "???", met ? Px.Hex("#ff6a8a") : new Color(1, 1, 1, 0.4f), () => EnemyDetail(detail, e, spr, met), 0.03f * (15 + n));
                        n++;
                    }
                }
            }

            MakeButton(panel, "Back", 22, back, new Vector2(0, 0), new Vector2(48, 16), new Vector2(220, 44), 0.3f);

            Select(firstTile);
            // The detail pane opens on the Keeper's Knife, whatever tile holds focus.
            ItemDetail(detail, Items.Get(Items.Knife), s);
        }

        /// <summary>One icon tile in the journal grid.</summary>
        private GameObject Tile(Transform root, Vector2 pos, Sprite icon, bool known, Color border, string tag, Color tagColor, System.Action show, float delay)
        {
            // Builds a 98×98 button with a tinted frame, an icon and a caption tag, and calls show
            // both on click and on selection.
            var go = new GameObject("Tile", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(root, false);
            Place((RectTransform)go.transform, TL, pos, new Vector2(98, 98));
            go.GetComponent<Image>().color = CardDark;
            var b = go.GetComponent<Button>();
            // Button.colors is a struct, so it is copied, edited and assigned back; changing the
            // copy alone would do nothing.
            var tint = b.colors;
            tint.normalColor = new Color(0.85f, 0.85f, 0.85f);
            tint.highlightedColor = Color.white;
            tint.selectedColor = Color.white;
            b.colors = tint;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = border;
            outline.effectDistance = new Vector2(2, -2);
            var iconImage = Icon(go.transform, icon, Center, new Vector2(0, 11), new Vector2(56, 56));
            // Unknown entries keep the icon shape but draw it almost black, as a silhouette.
            iconImage.color = known ? Color.white : new Color(0.16f, 0.13f, 0.20f, 1f);
            Label(go.transform, tag, 11, tagColor, TextAnchor.MiddleCenter, FontStyle.Bold, new Vector2(0.5f, 0), new Vector2(0, 9), new Vector2(86, 16));

            // UiFx gets show as its selection callback, so moving focus onto a tile redraws the
            // detail pane without a click.
            var fx = go.AddComponent<UiFx>();
            fx.Delay = delay;
            fx.SelectedScale = 1.07f;
            fx.Selected = show;
            b.onClick.AddListener(() => show());
            return go;
        }

        private void ItemDetail(RectTransform panelRt, ItemDef def, SaveData s)
        {
            // Clears the previous item or enemy first; Unity's Object.Destroy takes effect at the
            // end of the frame, so the old children linger until then.
            foreach (Transform child in panelRt) { Object.Destroy(child.gameObject); }
            bool known = s.items.Contains(def.Id);
            Color c = KindColor(def.Kind);
            // The pane border takes the kind's colour once the item is found and stays neutral
            // otherwise.
            panelRt.GetComponent<Outline>().effectColor = known ? c : Line;

            DetailHeader(panelRt, def.Icon, known, c, def.Name, def.Kind.ToString().ToUpperInvariant() + "  ·  " + def.Max + " LEVELS",
                known ? "Found: " + def.Where : "Not found yet:  " + def.Where);

            // One row per level, 52 apart from -154; the last level is drawn as the gold mastery
            // row.
            for (int lv = 0; lv < def.Max; lv++)
            {
                bool mastery = lv == def.Max - 1;
                // The "MASTERY  " prefix is stripped because the mastery row already shows an M
                // badge in gold.
                string desc = def.Levels[lv].Replace("MASTERY  ", "");
                var row = Box(panelRt, TL, new Vector2(20, -154 - lv * 52), new Vector2(520, 46), mastery ? new Color(0.25f, 0.2f, 0.08f, 0.9f) : Card, mastery ? Gold : Line);
                Label(row, mastery ? "M" : "Lv " + (lv + 1), 15, mastery ? Gold : c, TextAnchor.MiddleCenter, FontStyle.Bold, new Vector2(0, 0.5f), new Vector2(6, 0), new Vector2(44, 30));
                Label(row, desc, 16, mastery ? Gold : Ink, TextAnchor.MiddleLeft, mastery ? FontStyle.Bold : FontStyle.Normal, new Vector2(0, 0.5f), new Vector2(56, 0), new Vector2(456, 44));
            }
        }

        /// <summary>
        /// Shares the pane with ItemDetail; an enemy not yet met shows only "???", the ENEMY chip
        /// and "Not met yet."
        /// </summary>
        private void EnemyDetail(RectTransform panelRt, (char ch, string name, string stats, string desc) e, Sprite spr, bool met)
        {
            foreach (Transform child in panelRt) { Object.Destroy(child.gameObject); }
            Color c = Px.Hex("#ff6a8a");
            panelRt.GetComponent<Outline>().effectColor = met ? c : Line;

            DetailHeader(panelRt, spr, met, c, met ? e.name : "???", "ENEMY", met ? e.stats : "Not met yet.");
            if (met)
            {
                Label(panelRt, e.desc, 18, Ink, TextAnchor.UpperLeft, FontStyle.Normal, TL, new Vector2(24, -160), new Vector2(510, 200));
            }
        }

        private void DetailHeader(RectTransform panelRt, Sprite icon, bool known, Color c, string name, string chip, string sub)
        {
            // A coloured disc behind the icon is stronger when known (alpha 0.18) than when not
            // (0.06).
            Icon(panelRt, Px.Disc, TL, new Vector2(20, -20), new Vector2(110, 110)).color = new Color(c.r, c.g, c.b, known ? 0.18f : 0.06f);
            Icon(panelRt, icon, TL, new Vector2(30, -30), new Vector2(90, 90)).color = known ? Color.white : new Color(0.30f, 0.26f, 0.36f, 1);
            // The title fills the pane width minus 170, which is 390 in the journal's 560-wide
            // box, and best-fit shrinks long names from 28 down to 16.
            var title = Label(panelRt, name, 28, Ink, TextAnchor.MiddleLeft, FontStyle.Bold, TL, new Vector2(146, -22), new Vector2(panelRt.sizeDelta.x - 170, 36));
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 16;
            title.resizeTextMaxSize = 28;
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            Chip(panelRt, chip, c, TL, new Vector2(146, -66), 200);
            // The subtitle turns yellow when the entry is still unknown, so the where-to-find hint
            // stands out.
            Label(panelRt, sub, 15, known ? Muted : Px.Hex("#ffd36a"), TextAnchor.UpperLeft, FontStyle.Italic, TL, new Vector2(146, -98), new Vector2(400, 44));
        }
    }
}
