/*
 * Builds the game's uGUI screens in code: shared colours, helpers that create and place
 * RectTransforms, images, labels, boxes, bars, pips, buttons and sliders, and two routines that
 * turn rendered text into pixel-art sprites. Every helper creates a child GameObject under the
 * given parent and lays it out through Rect and Place, so larger widgets such as Chip, Bar and
 * MakeButton are built from smaller ones. HeadingSprite keeps finished sprites and their vertical
 * offsets in headingCache and headingOffset under the same key, and LogoSprite keeps one result in
 * logoArt behind the logoTried flag. Each button gets a UiFx component that fades and scales it in
 * on unscaled time and grows it while it holds focus. UiGradient is a mesh effect that recolours a
 * graphic's vertices with a vertical ramp, optionally split into two bands.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Aldemex
{
    // UI kit. HeadingSprite draws a heading once into a point-filtered texture for the
    // pixel-art read: near-flat ink in four bands, a lit top edge and a dark foot, a
    // two-step drop shadow and, optionally, a gold rule under the text. Sprites are
    // cached per text, size and rule.
    public sealed partial class Ui
    {
        // Rich-text tags are stripped before rasterising. Baseline nudge: glyph-ink centre
        // minus texture centre, returned as glyphOffset.
        public Sprite HeadingSprite(string text, int fontSize, bool rule, out float glyphOffset)
        {
            glyphOffset = 0f;
            // The cache key below is built from this stripped, lowercased and trimmed string, so
            // "<b>Menu</b> " and "menu" share one sprite. An empty result returns null and caches
            // nothing.
            string plain = Tags.Replace(text, "").ToLowerInvariant().Trim();
            if (plain.Length == 0) return null;
            // Pixel size is 64% of the font size, with a floor of 12. For example, 40 gives
            // round(25.6) = 26 and 10 gives 12. Font sizes that round to the same P, such as 40
            // and 41, share one cache entry.
            int P = Mathf.Max(12, Mathf.RoundToInt(fontSize * 0.64f));
            string key = plain + "|" + P + "|" + rule;
            // A cached null from a blank render has no offset entry, so TryGetValue leaves
            // glyphOffset at 0 on that path.
            if (headingCache.TryGetValue(key, out var cached))
            {
                headingOffset.TryGetValue(key, out glyphOffset);
                return cached;
            }

            // The canvas allows one P-wide cell per character plus 60 pixels of slack, and twice P
            // plus 20 rows in height. For "menu" at P = 26 that is 164 x 72.
            int W = P * plain.Length + 60, H = P * 2 + 20;
            var alpha32 = RenderText(plain, displayBlack, P, W, H);
            var inkMask = new bool[W * H];
            // A hard alpha threshold of 110 turns the render into a binary mask, so letter edges
            // come out as solid pixels rather than antialiased ones.
            for (int i = 0; i < inkMask.Length; i++) inkMask[i] = alpha32[i].a > 110;
            // The ink bounding box starts inverted so that a mask with no ink leaves gx1 at -1.
            // Texture rows count upward, so gy0 is the lowest ink row and gy1 the highest.
            int gx0 = W, gx1 = -1, gy0 = H, gy1 = -1;
            for (int yy = 0; yy < H; yy++)
                for (int xx = 0; xx < W; xx++)
                    if (inkMask[yy * W + xx]) { gx0 = Mathf.Min(gx0, xx); gx1 = Mathf.Max(gx1, xx); gy0 = Mathf.Min(gy0, yy); gy1 = Mathf.Max(gy1, yy); }
            // A null is cached here so later calls skip the render. No offset is stored for it.
            if (gx1 < 0) { headingCache[key] = null; return null; }   // nothing to draw; stay null
            int gh = gy1 - gy0 + 1, cx = (gx0 + gx1) / 2;
            // These are margins around the ink box. Without a rule there is 1 column on each side
            // and 3 rows below, which leaves room for the two-row shadow. With a rule there are 8
            // of each. ry is the rule's row, 5 rows below the lowest ink.
            int dx = rule ? 8 : 1, dy = rule ? 8 : 3, ry = gy0 - 5;
            // The crop keeps exactly one empty row above the ink and dy rows below it. With a
            // rule, y0 = gy0 - 8, so the ornament's shadow at ry - 3 = gy0 - 8 lands on the crop's
            // bottom row.
            int x0 = gx0 - dx, y0 = gy0 - dy, ow = gx1 - gx0 + 1 + dx * 2, oh = gy1 + 2 - y0;
            var o = new Color32[ow * oh];
            // M reads the full-canvas ink mask. Put writes into the crop and silently drops any
            // pixel outside it. Empty is true only for an in-crop pixel that is still transparent,
            // which is the default for a new Color32 array.
            bool M(int x, int y) => x >= 0 && y >= 0 && x < W && y < H && inkMask[y * W + x];
            void Put(int x, int y, Color32 c) { if (x >= x0 && y >= y0 && x < x0 + ow && y < y0 + oh) o[(y - y0) * ow + x - x0] = c; }
            bool Empty(int x, int y) => x >= x0 && y >= y0 && x < x0 + ow && y < y0 + oh && o[(y - y0) * ow + x - x0].a == 0;
            for (int y = gy0; y <= gy1; y++)
                for (int x = gx0; x <= gx1; x++)
                    if (M(x, y))
                    {
                        // vf is the row's height within the ink box, from 0 at the bottom row to 1
                        // at the top. For a 20-row box, rows 15, 10, 6 and 5 above gy0 give .79,
                        // .53, .32 and .26, which select B1, B2, B3 and B4.
                        float vf = (float)(y - gy0) / Mathf.Max(1, gh - 1);
                        // The edge tests run before the bands. A pixel with no ink above it is the
                        // lit top and one with no ink below it is the dark foot, so a one-row
                        // stroke is always drawn in HdTop.
                        Put(x, y, !M(x, y + 1) ? HdTop : !M(x, y - 1) ? HdFoot
                            : vf > .74f ? HdB1 : vf > .50f ? HdB2 : vf > .27f ? HdB3 : HdB4);
                    }
            // This pass runs after the ink pass, so Empty skips every inked pixel. An empty pixel
            // one row under ink gets HdDrop; one that is empty two rows under ink gets HdDropDeep.
            // Gaps inside letters, such as counters, are shaded the same way.
            for (int yy = y0; yy < y0 + oh; yy++)
                for (int xx = x0; xx < x0 + ow; xx++)
                    if (Empty(xx, yy) && (M(xx, yy + 1) || M(xx, yy + 2)))
                        Put(xx, yy, M(xx, yy + 1) ? HdDrop : HdDropDeep);
            if (rule)  // gold bar: baked dead-centre on the text's CENTRE (half-width), under
            {
                // The rule is inset by 4% of the ink width at each end. For example, a 201-pixel
                // span is pulled in 8 pixels on each side.
                int ax0 = gx0 + Mathf.RoundToInt((gx1 - gx0) * .04f), ax1 = gx1 - Mathf.RoundToInt((gx1 - gx0) * .04f);
                for (int x = ax0; x <= ax1; x++)
                    if (Mathf.Abs(x - cx) > 4) { Put(x, ry, Mathf.Abs(x - cx) < 14 ? HdB1 : HdRule); Put(x, ry - 1, HdDropDeep); }
                // Each end gets a short vertical cap, one pixel above and one below the bar. The
                // lower cap pixel overwrites the bar's shadow there, and the cap's own shadow sits
                // one row further down.
                foreach (int ux in new[] { ax0, ax1 }) { Put(ux, ry + 1, HdRule); Put(ux, ry - 1, HdRule); Put(ux, ry - 2, HdDropDeep); }
                // Two detached dots sit beyond each end, 3 and 6 pixels out. The outer dot is
                // drawn at alpha 150.
                foreach (int s in new[] { -1, 1 }) { int ux = s < 0 ? ax0 : ax1; Put(ux + s * 3, ry, HdRuleDim); Put(ux + s * 6, ry, new Color32(HdRuleDim.r, HdRuleDim.g, HdRuleDim.b, 150)); }
                Put(cx, ry, HdTop);
                // The ornament is a cross centred on cx. Its arms run 3 pixels left, right and up
                // and 2 pixels down, with the innermost ring in HdB1 and the rest in HdRule.
                for (int i = 1; i <= 3; i++) { var c = i == 1 ? HdB1 : HdRule; Put(cx + i, ry, c); Put(cx - i, ry, c); Put(cx, ry + i, c); if (i <= 2) Put(cx, ry - i, c); }
                Put(cx - 1, ry - 3, HdDropDeep); Put(cx, ry - 3, HdDropDeep); Put(cx + 1, ry - 3, HdDropDeep);
            }

            var tex = new Texture2D(ow, oh, TextureFormat.RGBA32, false);
            // Point filtering keeps each texel a hard square when the sprite is scaled up, which
            // preserves the pixel-art look. Clamp stops edge texels from wrapping.
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(o); tex.Apply();
            // cy is the vertical centre of the ink in crop rows and pivY is the texture's centre.
            // Without a rule, with gy0 = 20 and gy1 = 39, y0 = 17 and oh = 24, so cy = 12.5, pivY
            // = 11.5 and the offset is 1. A positive offset means the ink sits above the sprite's
            // centred pivot.
            float cy = (gy0 + gy1) / 2f - y0, pivY = (oh - 1) / 2f;
            var sprite = Sprite.Create(tex, new Rect(0, 0, ow, oh), new Vector2(.5f, .5f), 100f);
            headingCache[key] = sprite;
            // The sprite and its offset are stored under the same key, which lets a later cache
            // hit return both.
            glyphOffset = headingOffset[key] = cy - pivY;
            return sprite;
        }

        // Shared palette.
        public static readonly Color Amber = Px.Hex("#ffb347");
        static readonly Color Card = Px.Hex("#241d33");
        static readonly Color CardDark = Px.Hex("#17121f");
        static readonly Color Line = Px.Hex("#3c3150");
        static readonly Color Ink = Px.Hex("#ece6f4");
        /// <summary>
        /// Muted is Ink-like text at 62% alpha, used for secondary lines.
        /// </summary>
        static readonly Color Muted = new Color(.93f, .90f, .96f, .62f);
        static readonly Color Gold = Px.Hex("#ffd447");
        static readonly Color DarkInk = Px.Hex("#1a1422");
        static readonly Color SupplyColor = Px.Hex("#5fae86");
        // One shared speech-bubble style.
        static readonly Color BubbleFill = Px.Hex("#ebe4d6");
        static readonly Color BubbleEdge = Px.Hex("#d9d0bf");
        static readonly Color BubbleInk = Px.Hex("#272030");
        // Narration panel fill.
        static readonly Color NarrationFill = new Color(.07f, .05f, .10f, .94f);
        /// <summary>
        /// These are corner and edge anchors for Place. Since the anchor also becomes the pivot, TL
        /// measures pos from the parent's top-left corner.
        /// </summary>
        static readonly Vector2 TL = new Vector2(0, 1), TR = new Vector2(1, 1), BL = new Vector2(0, 0), BR = new Vector2(1, 0);
        static readonly Vector2 Center = new Vector2(.5f, .5f), Top = new Vector2(.5f, 1f);
        static readonly Color StaminaReady = Px.Hex("#bfe8ff"), StaminaLow = Px.Hex("#5f7d99"), StaminaRefused = Px.Hex("#ff5a4a");
        static readonly Color ToastBlue = Px.Hex("#8fd8ff");
        public static readonly Color Ember = Px.Hex("#ffb347");

        // Name colour per speaker.
        static readonly Dictionary<string, string> SpeakerColor = new Dictionary<string, string>
        {
            ["Keeper"] = "#6fa8ff", ["Edda"] = "#ffb347", ["Hollow King"] = "#b58cf0",
            ["Tide Warden"] = "#8fd8ff", ["Toren"] = "#c98a4a", ["Mira"] = "#6fa0ff",
            ["Cinder Warden"] = "#ff8a2a",
        };

        // Main menu button chrome.
        static readonly Color MenuPanel = Px.Hex("#221830");
        static readonly Color MenuPanelHover = Px.Hex("#2f2244");
        static readonly Color MenuPanelSelected = Px.Hex("#3a2a52");

        /// <summary>
        /// MainMenuModel is a plain value bundle handed to the menu builder. It holds the callbacks
        /// for each menu action, the text shown on badges and lines, and flags for locked or new
        /// entries.
        /// </summary>
        public struct MainMenuModel
        {
            public string StoryLine;
            public Action Story;
            public Action ToggleTrial;
            public Action Trial20, Endless;
            /// <summary>
            /// TrialOpen, TreeLocked, HearthNew and TreeNew are display flags only; the struct
            /// holds no logic that acts on them.
            /// </summary>
            public bool TrialOpen;
            public string TrialBest, EndlessBest;
            public string HearthBadge;
            public string TreeBadge;
            public string JournalBadge;
            public bool TreeLocked;
            public bool HearthNew;
            public bool TreeNew;
            public Action Hearth;
            public Action Tree;
            public Action Journal;
            public Action Settings;
            public Action Quit;
            public Stats Keeper;
            public CharacterDef Character;
            public Action ChangeCharacter;
            public List<Held> Gear;
            public string GearLine;
        }

        // Bestiary entries: map glyph, name, stats line and description.
        static readonly (char ch, string name, string stats, string desc)[] Bestiary =
        {
            ('s', "Shade", "Health 3  ·  fast  ·  touch: 1 damage",
                "The shadow of a villager, hollowed out by the Hollow King. It drifts toward any light it can see, and wails when it finds you."),
            ('p', "Spitter", "Health 4  ·  keeps its distance  ·  orb: 1 damage",
                "It hangs back and spits slow green orbs. Watch it swell and glow: that is the moment before it fires."),
            ('b', "Brute", "Health 12  ·  slow  ·  touch: 2 damage",
                "Heavy and stubborn; knockback barely moves it. You will hear its steps long before you see its eyes."),
            ('k', "The Hollow King", "Health 80  ·  charges, summons shades  ·  touch: 2 damage",
                "Once a Keeper of Emberfall, he let his own flame die and has hungered for light ever since. He crouches before he charges."),
        };

        // Dark translucent fill, gold edge: the HUD plates (vitals, location).
        static readonly Color PlateFill = new Color(.045f, .03f, .075f, .86f);
        static readonly Color PlateEdge = new Color(1f, .83f, .28f, .42f);

        // Lantern ramp, and the 15x20 lantern icon with its palette.
        static readonly Color32 LgTopEdge = Px.Hex("#fffbe6"),
            LgFill1 = Px.Hex("#fff3cf"), LgFill2 = Px.Hex("#ffe6a0"), LgFill3 = Px.Hex("#ffd062"),
            LgFill4 = Px.Hex("#f5a83a"), LgFill5 = Px.Hex("#dc8424"), LgFootEdge = Px.Hex("#8a4614"),
            LgRim = Px.Hex("#2a160c"), LgGlow = Px.Hex("#ffc65a"),
            LgOrn = Px.Hex("#f2c050"), LgOrnDark = Px.Hex("#b8761e"),
            LgBlue = Px.Hex("#8fc0ff"), LgBlueDeep = Px.Hex("#4a6ac8"),
            LgViolet = Px.Hex("#c49af0"), LgVioletDeep = Px.Hex("#6a48a8");
        /// <summary>
        /// The icon map has 20 rows of 15 characters each. Every character except '.' is a key into
        /// LanternPal, and '.' has no entry there.
        /// </summary>
        static readonly string[] LanternMap =
        {
            ".......k.......", "......kuk......", "......k.k......", "......kuk......",
            ".....kuYuk.....", "....kuuYuuk....", "...kuuuuuuuk...", ".kkHHuuuuuHHkk.",
            ".kuayyyyyyyauk.", ".kuyyWWyWWyyuk.", ".kuyWWWWWWWyuk.", ".kuaWWWWWWWauk.",
            ".kuaaWWWWWaauk.", ".kuaaaWWWaaauk.", ".kuaaaaWaaaauk.", ".kuaaaaaaaaauk.",
            ".kkHHuuuuuHHkk.", "...kuuuuuuuk...", "....kuuuuuk....", ".....kkkkk.....",
        };
        /// <summary>
        /// LanternPal maps each glyph used in LanternMap to its pixel colour.
        /// </summary>
        static readonly Dictionary<char, Color32> LanternPal = new Dictionary<char, Color32>
        {
            ['k'] = Px.Hex("#1a1422"), ['u'] = Px.Hex("#c8922a"), ['H'] = Px.Hex("#7a4a1c"),
            ['Y'] = Px.Hex("#fff2b0"), ['y'] = Px.Hex("#ffe27a"), ['a'] = Px.Hex("#ffb347"), ['W'] = Px.Hex("#fffbe6")
        };

        // HeadingSprite's four-band parchment ramp.
        static readonly Color32 HdTop = Px.Hex("#fff7e3");   // top edge
        static readonly Color32 HdB1 = Px.Hex("#ffe9bb");    // upper
        static readonly Color32 HdB2 = Px.Hex("#fad18e");    // upper-mid
        static readonly Color32 HdB3 = Px.Hex("#f3b06c");    // lower-mid
        static readonly Color32 HdB4 = Px.Hex("#e8935c");    // lower
        static readonly Color32 HdFoot = Px.Hex("#c8703f");   // foot edge
        static readonly Color32 HdDrop = Px.Hex("#46316e");   // hard two-step shadow
        static readonly Color32 HdDropDeep = Px.Hex("#2c1f4a"); // its second step
        // Gold rule.
        static readonly Color32 HdRule = Px.Hex("#e9b65c");
        /// <summary>
        /// HdRuleDim colours the detached dots beyond each end of the heading rule.
        /// </summary>
        static readonly Color32 HdRuleDim = Px.Hex("#a8783c");
        // Rich-text tags, stripped before rasterising.
        static readonly Regex Tags = new Regex("<.*?>");

        /// <summary>
        /// CharacterCard is a plain data holder; Pick is the callback run when the card is chosen.
        /// </summary>
        public sealed class CharacterCard { public CharacterDef Def; public bool Unlocked, Selected; public Action Pick; }

        public sealed class HearthGuide { public string Text; public Action Done; public bool HighlightBank; public string Step;
            /// <summary>
            /// Highlight defaults to -1 and the confirm button reads "Continue" unless a caller
            /// sets otherwise.
            /// </summary>
            public int Highlight = -1; public string DoneLabel = "Continue"; }

        // Coaching panel for the skill tree. `Highlight` 0, 1 or 2 frames the point box, the tree
        // view or the detail card; -1 frames nothing.
        public sealed class SkillGuide { public string Text, Step; public Action Next;
            public string ButtonLabel = "Next"; public int Highlight = -1; }

        // Building blocks. Every position and size is in the 1280x720 reference space; an anchor
        // is also the pivot, so pos measures from that corner or edge of the parent.

        RectTransform Rect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            // The GameObject is created with a RectTransform up front, so the cast of its
            // transform succeeds.
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // Passing false to SetParent keeps the local layout values, so the anchors and offsets
            // set next are relative to the parent.
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin; rt.offsetMax = offsetMax;
            return rt;
        }

        /// <summary>
        /// Stretch fills the parent exactly, with anchors at 0..1 and zero offsets.
        /// </summary>
        RectTransform Stretch(Transform parent, string name) => Rect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

        void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = pos;
            // With equal anchors, sizeDelta is the absolute width and height.
            rt.sizeDelta = size;
        }

        Image Img(RectTransform target, Color color)
        {
            var img = target.gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        Image Icon(Transform parent, Sprite sprite, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var rt = Rect(parent, "Icon", anchor, anchor, Vector2.zero, Vector2.zero);
            Place(rt, anchor, pos, size);
            var img = Img(rt, Color.white);
            img.sprite = sprite;
            return img;
        }

        // Large text (headings, 40 and up) is set in the display face.
        Text Label(Transform parent, string text, int fontSize, Color color, TextAnchor align, FontStyle style, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var rt = Rect(parent, "Label", anchor, anchor, Vector2.zero, Vector2.zero);
            Place(rt, anchor, pos, size);
            var t = rt.gameObject.AddComponent<Text>();
            // Fonts switch at size 40: 40 and above use the display face, smaller sizes use the
            // body font.
            t.font = fontSize >= 40 ? display : font;
            t.fontSize = fontSize;
            t.fontStyle = style;
            t.alignment = align;
            t.color = color;
            t.text = text;
            return t;
        }

        void Shadow(Text t)
        {
            var s = t.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            s.effectColor = new Color(0, 0, 0, .6f);
            // The shadow is 60% black, offset 2 pixels right and 2 pixels down.
            s.effectDistance = new Vector2(2, -2);
        }

        RectTransform Box(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color fill, Color border)
        {
            var rt = Rect(parent, "Box", anchor, anchor, Vector2.zero, Vector2.zero);
            Place(rt, anchor, pos, size);
            Img(rt, fill);
            var o = rt.gameObject.AddComponent<Outline>();
            o.effectColor = border;
            // The Outline draws the border colour offset by 2 pixels, which gives each box a
            // visible edge.
            o.effectDistance = new Vector2(2, -2);
            return rt;
        }

        // A small tag: tinted fill, edge and text in one colour.
        void Chip(Transform parent, string text, Color color, Vector2 anchor, Vector2 pos, float width)
        {
            // The tag is 22 pixels tall, with a fill at 16% alpha and an edge at 70% alpha of the
            // same colour.
            var box = Box(parent, anchor, pos, new Vector2(width, 22), new Color(color.r, color.g, color.b, .16f), new Color(color.r, color.g, color.b, .7f));
            // The edge is thinned to a 1-pixel outline for the small tag.
            box.GetComponent<Outline>().effectDistance = new Vector2(1, -1);
            Label(box, text, 11, color, TextAnchor.MiddleCenter, FontStyle.Bold, Center, Vector2.zero, new Vector2(width, 22));
        }

        // A framed track whose fill is returned; SetFill sizes it.
        RectTransform Bar(Transform parent, Vector2 pos, int width, Color color)
        {
            // The track is a 14-pixel-high dark box anchored top-left.
            var track = Box(parent, TL, pos, new Vector2(width, 14), CardDark, Line);
            // The fill starts stretched over the whole track with zero offsets, so its width
            // follows anchorMax.x alone.
            var fill = Stretch(track, "Fill");
            Img(fill, color);
            return fill;
        }

        /// <summary>
        /// The fraction is clamped, so 1.3 fills the track and -0.2 empties it, while 0.5 covers
        /// exactly half.
        /// </summary>
        void SetFill(RectTransform fill, float fraction) => fill.anchorMax = new Vector2(Mathf.Clamp01(fraction), fill.anchorMax.y);

        // Level pips left to right: the first `level` lit. highlight rings one pip in gold; -1
        // rings none.
        void Pips(RectTransform parent, int max, int level, int highlight, Color color, Vector2 anchor, Vector2 pos, int size)
        {
            // Pips are spaced size + 6 apart; for a size of 10 they start at x 0, 16 and 32. A lit
            // pip is filled and edged in the given colour, and an unlit one is dark with a Line
            // edge. The highlighted index gets a gold edge whether it is lit or not.
            for (int i = 0; i < max; i++)
                Box(parent, anchor, pos + new Vector2(i * (size + 6), 0), new Vector2(size, size),
                    i < level ? color : CardDark, i == highlight ? Gold : i < level ? color : Line);
        }

        // A label on a tinted face with an edge. The delay holds its entrance (UiFx).
        Button MakeButton(Transform parent, string label, int fontSize, Action onClick, Vector2 anchor, Vector2 pos, Vector2 size, float delay = 0f)
        {
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, anchor, pos, size);
            // A white face lets the button's colour-tint transition show the ColorBlock colours
            // below unchanged.
            go.GetComponent<Image>().color = Color.white;
            var b = go.GetComponent<Button>();
            var c = b.colors;
            c.normalColor = Card;
            c.highlightedColor = MenuPanelHover;
            c.selectedColor = MenuPanelSelected;
            c.pressedColor = Color.Lerp(Card, Gold, .25f);
            c.disabledColor = CardDark;
            b.colors = c;
            // The click sound plays before the caller's action. A null onClick adds no listener,
            // so the button only tints.
            if (onClick != null) b.onClick.AddListener(() => { Sfx.Play(Sfx.Click, 0.7f, 0.8f); onClick(); });
            var o = go.AddComponent<Outline>();
            o.effectColor = Line;
            o.effectDistance = new Vector2(2, -2);
            // The label fills the button, so callers can inset it with offsets.
            var labelRt = Label(go.transform, label, fontSize, Ink, TextAnchor.MiddleCenter, FontStyle.Bold, Center, Vector2.zero, Vector2.zero).rectTransform;
            // The label's anchors are stretched after Place has set its size to zero, so it
            // exactly covers the button.
            labelRt.anchorMin = Vector2.zero; labelRt.anchorMax = Vector2.one;
            // UiFx's Awake runs when it is added and starts the button hidden. Delay is read only
            // in Update, so setting it afterwards takes effect.
            go.AddComponent<UiFx>().Delay = delay;
            return b;
        }

        // A 0..1 slider anchored at its parent's left middle. onChange runs on changes after
        // the start value is set.
        Slider MakeSlider(Transform parent, float value, Action<float> onChange, Vector2 pos, Vector2 size)
        {
            var go = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Place(rt, new Vector2(0, .5f), pos, size);
            // The track is an 8-pixel-high strip across the slider's full width.
            var track = Rect(rt, "Track", new Vector2(0, .5f), new Vector2(1, .5f), new Vector2(0, -4), new Vector2(0, 4));
            Img(track, Line);
            var fill = Stretch(track, "Fill");
            Img(fill, Amber);
            // The handle is 14 pixels wide and spans the full height. The Slider moves its anchors
            // to follow the value.
            var handle = Rect(rt, "Handle", Vector2.zero, Vector2.up, new Vector2(-7, 0), new Vector2(7, 0));
            var s = go.GetComponent<Slider>();
            s.fillRect = fill;
            s.handleRect = handle;
            s.targetGraphic = Img(handle, Ink);
            // The start value is set before the listener is attached, so this assignment does not
            // call onChange. onChange must be non-null, because the lambda calls it on every later
            // change.
            s.value = value;
            s.onValueChanged.AddListener(v => onChange(v));
            return s;
        }

        // The title logo: Brand.Title in the hand-lettered face, width by LogoHeight. Until the
        // art can be drawn, the same words stand as a label.
        void Logo(RectTransform parent, Vector2 pos, float width)
        {
            var art = LogoSprite();
            // preserveAspect keeps the cropped art from stretching to the LogoHeight box.
            if (art != null) { Icon(parent, art, TL, pos, new Vector2(width, LogoHeight)).preserveAspect = true; return; }
            var t = Label(parent, Brand.Title, 72, HdB1, TextAnchor.MiddleCenter, FontStyle.Normal, TL, pos, new Vector2(width, LogoHeight));
            t.font = titleFont;
            Shadow(t);
        }

        // Drawn once, on first use, in the heading ramp (foot dark, top light) over the text's
        // coverage and cropped to its ink. Null when nothing was drawn.
        Sprite LogoSprite()
        {
            // logoTried makes the render run at most once. Every later call returns logoArt as it
            // stands, including when the first attempt produced nothing.
            if (logoTried) return logoArt;
            logoTried = true;
            const int P = 96;
            int W = P * Brand.Title.Length + 60, H = P * 2 + 20;
            var alpha32 = RenderText(Brand.Title, titleFont, P, W, H);
            int gx0 = W, gx1 = -1, gy0 = H, gy1 = -1;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (alpha32[y * W + x].a > 0) { gx0 = Mathf.Min(gx0, x); gx1 = Mathf.Max(gx1, x); gy0 = Mathf.Min(gy0, y); gy1 = Mathf.Max(gy1, y); }
            if (gx1 < 0) return null;
            int w = gx1 - gx0 + 1, h = gy1 - gy0 + 1;
            var o = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // The colour ramps from HdFoot on the bottom row to HdTop on the top row; for
                    // h = 50, row 0 is the foot and row 49 the top. Alpha is copied from the
                    // render, so edges stay soft.
                    var c = Color32.Lerp(HdFoot, HdTop, (float)y / Mathf.Max(1, h - 1));
                    c.a = alpha32[(y + gy0) * W + x + gx0].a;
                    o[y * w + x] = c;
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // The texture keeps its default filter mode; only HeadingSprite sets point filtering.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(o); tex.Apply();
            return logoArt = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f);
        }

        // Hands keyboard and pad focus to go; null clears it.
        void Select(GameObject go)
        {
            // Nothing happens when there is no current EventSystem.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(go);
        }
    }

    // Subtle control hover: eases in when created, pops a little when selected.
    public sealed class UiFx : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        /// <summary>
        /// Delay is the number of seconds before the fade-in starts.
        /// </summary>
        public float Delay;
        public float SelectedScale = 1.05f;
        CanvasGroup group;
        float t;
        public Action Selected;
        /// <summary>
        /// The control starts fully transparent at 90% scale. The CanvasGroup added here is what
        /// Update fades.
        /// </summary>
        void Awake() { group = gameObject.AddComponent<CanvasGroup>(); group.alpha = 0; transform.localScale = Vector3.one * .9f; }
        void Update()
        {
            // Unscaled time keeps the animation running while Time.timeScale is 0, such as in a
            // paused menu.
            t += Time.unscaledDeltaTime;
            // k stays at 0 until Delay has passed, then eases to 1 over .25 s. With Delay .1, at t
            // = .225 the ramp is .5 and SmoothStep gives .5.
            float k = Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - Delay) / .25f));
            group.alpha = k;
            bool sel = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
            // The target scale rises from .9 to 1 with k and is multiplied by SelectedScale while
            // selected. The blend factor 1 - exp(-16·dt), about .23 per frame at 60 fps, makes the
            // easing independent of frame rate.
            transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * Mathf.Lerp(.9f, 1f, k) * (sel ? SelectedScale : 1f), 1 - Mathf.Exp(-Time.unscaledDeltaTime * 16f));
        }
        // A pointer moving across the menu hands selection to the control under it;
        // non-interactable controls don't take it.
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        { var sb = GetComponent<Selectable>(); if (sb != null && sb.interactable && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// The sound is skipped during the first .1 s, so focus given while a menu is being built
        /// stays silent. Selected is invoked every time.
        /// </summary>
        public void OnSelect(BaseEventData e)
        { if (t > .1f) Sfx.Play(Sfx.Click, .5f, 1f); Selected?.Invoke(); }
    }

    // Vertical gradient as a vertex tint (the vertex colour multiplies the sprite's), with an
    // optional band: rows above BandAt use BandTop..BandBottom, rows below use Top..Bottom,
    // and quads straddling the edge are split on it. Unset (BandAt <= 0) it is the plain
    // two-stop gradient.
    public sealed class UiGradient : BaseMeshEffect
    {
        public Color Top = Color.white, Bottom = Color.white;
        public Color BandTop = Color.white, BandBottom = Color.white;
        /// <summary>
        /// BandAt takes effect only when it lies strictly between 0 and 1.
        /// </summary>
        public float BandAt = -1f;   // bottom-up normalized: >0 means a band edge inside the fill
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh.currentVertCount == 0) return;
            var verts = new List<UIVertex>();
            // GetUIVertexStream expands the mesh to a flat triangle list, with three vertices per
            // triangle and six per quad.
            vh.GetUIVertexStream(verts);
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var v in verts) { var p = v.position; minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y); }
            // A minimum height of .001 avoids division by zero on a flat mesh.
            float h = Mathf.Max(.001f, maxY - minY);
            var outVerts = verts;
            // Quad lists (6 verts per quad): rebuild each quad's four corners and cut the ones
            // that straddle the edge, interpolating position and UVs.
            if (BandAt > 0f && BandAt < 1f && verts.Count % 6 == 0)
            {
                // edge is the band boundary in mesh units. For minY 0, maxY 100 and BandAt .3 it
                // is 30.
                float edge = minY + h * BandAt;
                // The capacity is doubled because each quad becomes at most two.
                outVerts = new List<UIVertex>(verts.Count * 2);
                for (int i = 0; i < verts.Count; i += 6)
                {
                    // Corners come from entries 0, 1, 2 and 4 of each six, which is the layout of
                    // an image quad emitted bottom-left, top-left, top-right, bottom-right as
                    // triangles 0-1-2 and 2-3-0.
                    var BL = verts[i]; var TL = verts[i + 1]; var TR = verts[i + 2]; var BR = verts[i + 4];
                    float top = Mathf.Max(TL.position.y, TR.position.y), bot = Mathf.Min(BL.position.y, BR.position.y);
                    if (top > edge && bot < edge)
                    {
                        // cut is measured down from the top. For top 50, bottom 10 and edge 30 it
                        // is 20 / 40 = .5, so mL and mR lie halfway down the left and right sides.
                        float cut = (top - edge) / Mathf.Max(.001f, top - bot);
                        var mL = Mix(TL, BL, cut); var mR = Mix(TR, BR, cut);
                        Quad(outVerts, TL, TR, mR, mL, edge, minY, maxY, true);
                        Quad(outVerts, mL, mR, BR, BL, edge, minY, maxY, false);
                    }
                    else Quad(outVerts, TL, TR, BR, BL, edge, minY, maxY, bot >= edge);
                }
            }
            else for (int i = 0; i < outVerts.Count; i++)
            {
                // This path also handles a valid BandAt when the vertex count is not a multiple of
                // 6. The band is then ignored and the whole mesh gets the plain Bottom-to-Top
                // ramp.
                var v = outVerts[i];
                v.color = Tint(Color.Lerp(Bottom, Top, (v.position.y - minY) / h), v.color);
                outVerts[i] = v;
            }
            vh.Clear();
            // The recoloured stream replaces the mesh entirely.
            vh.AddUIVertexTriangleStream(outVerts);
        }
        void Quad(List<UIVertex> list, UIVertex a, UIVertex b, UIVertex c, UIVertex d, float edge, float min, float max, bool upper)
        {
            UIVertex Col(UIVertex v)
            {
                // Each region gets its own full ramp. The upper band spans edge to max and the
                // lower spans min to edge; with edge 30 and max 100, an upper vertex at y = 65
                // sits halfway between BandBottom and BandTop.
                Color g = upper
                    ? Color.Lerp(BandBottom, BandTop, (v.position.y - edge) / Mathf.Max(.001f, max - edge))
                    : Color.Lerp(Bottom, Top, (v.position.y - min) / Mathf.Max(.001f, edge - min));
                v.color = Tint(g, v.color);
                return v;
            }
            a = Col(a); b = Col(b); c = Col(c); d = Col(d);
            // The triangles are emitted as a-b-c and c-d-a. For the TL, TR, BR, BL order used
            // above, this keeps the same clockwise winding as the input triangle BL-TL-TR.
            list.Add(a); list.Add(b); list.Add(c); list.Add(c); list.Add(d); list.Add(a);
        }
        static UIVertex Mix(UIVertex a, UIVertex b, float t)
        {
            // The copy of a carries over every field not blended below. At t = 0 the result equals
            // a.
            var v = a;
            v.position = Vector3.Lerp(a.position, b.position, t);
            v.uv0 = Vector4.Lerp(a.uv0, b.uv0, t);
            v.uv1 = Vector4.Lerp(a.uv1, b.uv1, t);
            v.color = Color32.Lerp(a.color, b.color, t);
            return v;
        }
        /// <summary>
        /// The gradient multiplies the vertex's existing colour channel by channel, alpha included,
        /// so a white vertex takes the gradient exactly.
        /// </summary>
        static Color32 Tint(Color g, Color32 c32) { var c = (Color)c32; return new Color(g.r * c.r, g.g * c.g, g.b * c.b, g.a * c.a); }
        /// <summary>
        /// A BandAt of -1 turns the band off. Marking the vertices dirty makes the graphic rebuild
        /// its mesh, so ModifyMesh runs again with the new colours.
        /// </summary>
        public void Set(Color top, Color bottom) { Top = top; Bottom = bottom; BandAt = -1f; if (graphic != null) graphic.SetVerticesDirty(); }
        public void SetBanded(Color bandTop, Color bandBottom, Color top, Color bottom, float bandAt)
        { BandTop = bandTop; BandBottom = bandBottom; Top = top; Bottom = bottom; BandAt = bandAt; if (graphic != null) graphic.SetVerticesDirty(); }
    }
}
