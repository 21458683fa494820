/*
 * Builds two screens of the interface from code: a skill-tree screen with a side detail card, and
 * a two-card picker for trial modes. SkillTree sizes a scrollable, zoomable stage around the node
 * positions and draws links, branch signs and node buttons on it. It then fills the detail card
 * through SkillDetail and places the view through CenterOn. These methods share the treeScroll,
 * treeContent, treeZoom, treeShown, treeTarget and treeAnimating fields. Zoom and the zoom slider
 * both keep treeZoom between 0.55 and 1.4. TrialSelect builds its cards from a tuple list and
 * locks any card whose action is null.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Aldemex
{
    /// <summary>
    /// In-game interface built from code.
    /// </summary>
    public sealed partial class Ui
    {
        /// <summary>
        /// learn receives a node id, from a node click or from the detail card's button. A negative
        /// focus selects the start node and shows node 0 in the card, and a null guide leaves out
        /// the guide panel.
        /// </summary>
        public void SkillTree(SaveData s, Action<int> learn, Action reset, Action back,
                              int focus = -1, SkillGuide guide = null)
        {
            RectTransform root = OpenScreen(0.95f);

            // Headline, point balance, back button.
            Label(root, "Skill Tree", 42, Amber, TextAnchor.MiddleCenter,
                FontStyle.Bold, Top, new Vector2(-230f, -14f), new Vector2(600f, 52f));
            Label(root, "Skill points come only from defeating bosses: 3 for each. You learn each skill after the one before it.",
                14, Muted, TextAnchor.MiddleCenter, FontStyle.Italic, Top,
                new Vector2(-230f, -72f), new Vector2(780f, 22f));

            RectTransform pts = Box(root, TR, new Vector2(-40f, -26f), new Vector2(230f, 56f), CardDark, Gold);
            Icon(pts, Art.SkillPoint, new Vector2(0f, 0.5f), new Vector2(16f, 0f), new Vector2(30f, 30f));
            // Chooses the singular only for exactly one point: 1 gives "1 skill point", while 0 or
            // 3 give "skill points".
            Label(pts, s.skillPoints + (s.skillPoints == 1 ? " skill point" : " skill points"), 20, Gold,
                TextAnchor.MiddleLeft, FontStyle.Bold, new Vector2(0f, 0.5f),
                new Vector2(58f, 0f), new Vector2(GaugeW, 40f));

            // Tree stage on the left; detail card on the right, like the item card next to the shop.
            RectTransform view = Rect(root, "TreeView", BL, TR, new Vector2(30f, 80f), new Vector2(-470f, -104f));
            Img(view, new Color(0.02f, 0.015f, 0.04f, 0.9f));
            // RectMask2D clips the links, nodes and signs to the stage rectangle while they scroll
            // past its edges.
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Outline>().effectColor = Line;
            // Kept in a field so Zoom and CenterOn can reach the scroll view after this method
            // returns.
            treeScroll = view.gameObject.AddComponent<ScrollRect>();
            treeScroll.horizontal = treeScroll.vertical = true;
            // Clamped stops the content at its edges, so dragging cannot leave the stage empty.
            treeScroll.movementType = ScrollRect.MovementType.Clamped;
            treeScroll.scrollSensitivity = 40f;
            treeScroll.inertia = true;
            treeContent = Rect(view, "Content", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // Anchor and pivot both sit at the lower-left corner. Child positions from P are
            // therefore measured from that corner, and zoom scaling grows the content up and to
            // the right.
            treeContent.pivot = Vector2.zero;
            treeScroll.content = treeContent;
            treeScroll.viewport = view;

            // Size the stage around the nodes, with room to aim with a pointer.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (SkillNode n in Aldemex.SkillTree.Nodes)
            {
                minX = Mathf.Min(minX, n.Pos.x); minY = Mathf.Min(minY, n.Pos.y);
                maxX = Mathf.Max(maxX, n.Pos.x); maxY = Mathf.Max(maxY, n.Pos.y);
            }
            // Adds a 120-unit margin on each side. For example, nodes spanning x from -500 to 500
            // give a width of 1000 + 240 = 1240.
            treeContent.sizeDelta = new Vector2(maxX - minX + 240f, maxY - minY + 240f);
            // treeZoom is a field, so the zoom chosen earlier, by the slider or by Zoom, carries
            // over to this opening.
            treeContent.localScale = Vector3.one * treeZoom;
            // Maps tree coordinates into content coordinates. With minX = -500, a node at x = 0
            // lands at x = 620, and the leftmost node lands at x = 120.
            Vector2 P(SkillNode n) { return new Vector2(n.Pos.x - minX + 120f, n.Pos.y - minY + 120f); }

            // Created before the guide code so it can serve as highlight target 2; SkillDetail
            // fills it near the end.
            RectTransform detail = Box(root, TR, new Vector2(-40f, -104f), new Vector2(410f, 540f), CardDark, Line);

            // Connections, drawn first so nodes cover them.
            foreach (SkillNode n in Aldemex.SkillTree.Nodes)
            {
                // Only nodes with a parent index of 0 or more get a link.
                if (n.Parent < 0) continue;
                SkillNode p = Aldemex.SkillTree.Get(n.Parent);
                // ap is the parent's content position, and d is the vector from the parent to this
                // node.
                Vector2 ap = P(p), d = P(n) - ap;
                bool owned = Aldemex.SkillTree.Owned(s, n.Id);
                bool open = Aldemex.SkillTree.CanLearn(s, n.Id);
                Color c = Aldemex.SkillTree.ColorOf(n);
                RectTransform line = Rect(treeContent, "Link", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                // The pivot sits at the left middle, so the bar starts at the parent and rotates
                // around it.
                line.pivot = new Vector2(0f, 0.5f);
                line.anchoredPosition = ap;
                // Owned links are drawn 5 units thick and the others 3.
                line.sizeDelta = new Vector2(d.magnitude, owned ? 5f : 3f);
                // Atan2 turns d into an angle. For example, d = (0, 100) gives a 100-long bar
                // rotated 90°, pointing straight up.
                line.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                // Owned links use the full branch colour, learnable ones use it at 45% alpha, and
                // the rest are dim grey. raycastTarget is off so links never catch clicks meant
                // for nodes.
                Img(line, owned ? c : (open ? new Color(c.r, c.g, c.b, 0.45f) : new Color(0.25f, 0.21f, 0.32f, 0.8f))).raycastTarget = false;
            }

            // Branch signposts beyond each branch's outermost keystone.
            for (int b = 0; b < 5; b++)
            {
                // Picks the keystone of branch b that lies farthest from the tree origin; b also
                // indexes Branch and BranchColor.
                SkillNode keystone = null;
                foreach (SkillNode n in Aldemex.SkillTree.Nodes)
                    if (n.Branch == b && n.Kind == NodeKind.Keystone
                        && (keystone == null || n.Pos.magnitude > keystone.Pos.magnitude)) keystone = n;
                Text sign = Label(treeContent, Aldemex.SkillTree.Branch[b], 20,
                    Px.Hex(Aldemex.SkillTree.BranchColor[b]), TextAnchor.MiddleCenter,
                    FontStyle.Bold, Vector2.zero, Vector2.zero, new Vector2(240f, 30f));
                sign.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                // Pushes the sign 70 units farther out along the keystone's direction from the
                // origin.
                sign.rectTransform.anchoredPosition = P(keystone) + keystone.Pos.normalized * 70f;
                Shadow(sign);
            }

            // focused receives the node whose id equals focus; if no id matches, it stays null and
            // the start node is used.
            GameObject focused = null, startNode = null;
            foreach (SkillNode n in Aldemex.SkillTree.Nodes)
            {
                bool owned = Aldemex.SkillTree.Owned(s, n.Id);
                bool open = Aldemex.SkillTree.CanLearn(s, n.Id);
                Color c = Aldemex.SkillTree.ColorOf(n);
                // Node diameters: Start 78, Keystone 62, Notable 46, and any other kind 34.
                float d = n.Kind == NodeKind.Start ? 78f : n.Kind == NodeKind.Keystone ? 62f : n.Kind == NodeKind.Notable ? 46f : 34f;

                GameObject go = new GameObject("Skill", typeof(RectTransform), typeof(Image), typeof(Button));
                // Passing false keeps the new node's local layout values instead of preserving its
                // world position.
                go.transform.SetParent(treeContent, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = P(n);
                rt.sizeDelta = new Vector2(d, d);
                Image img = go.GetComponent<Image>();
                // Minor and Notable nodes get a disc sprite. Other kinds keep a square, and the
                // keystone square is turned 45° into a diamond below.
                if (n.Kind == NodeKind.Minor || n.Kind == NodeKind.Notable) img.sprite = Px.Disc;
                // Owned nodes are filled with the branch colour at 45% brightness, so (1, 0.6,
                // 0.2) becomes (0.45, 0.27, 0.09). Learnable nodes use CardDark, and the rest a
                // near-black colour.
                img.color = owned ? new Color(c.r * 0.45f, c.g * 0.45f, c.b * 0.45f, 1f)
                    : (open ? CardDark : new Color(0.07f, 0.06f, 0.1f, 1f));
                if (n.Kind == NodeKind.Keystone) rt.localRotation = Quaternion.Euler(0f, 0f, 45f);

                Button b = go.GetComponent<Button>();
                // ColorBlock is a struct, so it is copied, changed and assigned back; editing
                // b.colors in place would not apply.
                ColorBlock cb = b.colors;
                cb.normalColor = new Color(0.9f, 0.9f, 0.9f);
                cb.highlightedColor = Color.white;
                cb.selectedColor = Color.white;
                b.colors = cb;
                Outline o = go.AddComponent<Outline>();
                o.effectColor = owned ? c : (open ? new Color(1f, 1f, 1f, 0.85f) : new Color(0.3f, 0.26f, 0.38f, 1f));
                // Owned nodes and keystones get a 3-unit outline offset, and the others get 2.
                o.effectDistance = owned || n.Kind == NodeKind.Keystone ? new Vector2(3f, -3f) : new Vector2(2f, -2f);

                if (owned || open)
                {
                    // Keystone icons take half the diameter (31 for 62). Others take 58% of it,
                    // for example about 19.7 for a minor node.
                    float iconSize = n.Kind == NodeKind.Keystone ? d * 0.5f : d * 0.58f;
                    Image ic = Icon(go.transform, Aldemex.SkillTree.Icon(n), Center, Vector2.zero, new Vector2(iconSize, iconSize));
                    // Turns the icon back by 45° so it stays upright inside the rotated diamond.
                    if (n.Kind == NodeKind.Keystone) ic.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -45f);
                    // An icon that can be learned but is not yet owned is drawn at 70% alpha.
                    if (!owned) ic.color = new Color(1f, 1f, 1f, 0.7f);
                }
                else
                {
                    Image lockIcon = Icon(go.transform, Art.Lock, Center, Vector2.zero, new Vector2(d * 0.55f, d * 0.55f));
                    if (n.Kind == NodeKind.Keystone) lockIcon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -45f);
                    lockIcon.color = new Color(1f, 1f, 1f, 0.45f);
                }

                // Only keystones and the start node get a name label. It is parented to the
                // content rather than the node, so it is neither rotated nor scaled with it.
                if (n.Kind == NodeKind.Keystone || n.Kind == NodeKind.Start)
                {
                    Text lb = Label(treeContent, n.Name, 13, owned ? c : (open ? Ink : Muted), TextAnchor.UpperCenter,
                        FontStyle.Bold, Vector2.zero, Vector2.zero, new Vector2(150f, 34f));
                    lb.rectTransform.pivot = new Vector2(0.5f, 1f);
                    // The label's top edge goes below the node. For a keystone the gap is 62 ×
                    // 0.78 + 8 ≈ 56.4, leaving room for the diamond's corner at about 0.71 × d.
                    // For the start node it is 78 × 0.5 + 8 = 47.
                    lb.rectTransform.anchoredPosition = P(n) + new Vector2(0f, -(n.Kind == NodeKind.Keystone ? d * 0.78f : d * 0.5f) - 8f);
                    Shadow(lb);
                }

                UiFx fx = go.AddComponent<UiFx>();
                fx.SelectedScale = 1.18f;
                // Selecting a node, by pointer or by keys, records its id in treeShown.
                fx.Selected = () => treeShown = n.Id;
                b.onClick.AddListener(() =>
                {
                    // Ownership is read again at click time. Lock state and point balance are not
                    // checked here, so learn also receives those cases.
                    if (!Aldemex.SkillTree.Owned(s, n.Id)) learn(n.Id);
                });
                if (n.Id == focus) focused = go;
                if (n.Kind == NodeKind.Start) startNode = go;
            }

            treeScroll.horizontalScrollbar = MakeScrollbar(view, true);
            treeScroll.verticalScrollbar = MakeScrollbar(view, false);
            // Keeps both scrollbars visible at all times.
            treeScroll.horizontalScrollbarVisibility = treeScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            Label(root, "ZOOM", 12, Muted, TextAnchor.MiddleLeft, FontStyle.Bold, BL,
                new Vector2(34f, 34f), new Vector2(50f, 20f));
            // The slider's 0–1 value maps linearly onto zoom 0.55–1.4. A zoom of 1 starts the
            // slider at (1 − 0.55) / 0.85 ≈ 0.53.
            Slider zoom = MakeSlider(root, Mathf.InverseLerp(0.55f, 1.4f, treeZoom), v =>
            {
                treeZoom = Mathf.Lerp(0.55f, 1.4f, v);
                treeContent.localScale = Vector3.one * treeZoom;
            }, new Vector2(84f, 0f), new Vector2(200f, 26f));
            ((RectTransform)zoom.transform).anchorMin = ((RectTransform)zoom.transform).anchorMax
                = ((RectTransform)zoom.transform).pivot = BL;
            ((RectTransform)zoom.transform).anchoredPosition = new Vector2(84f, 31f);

            Label(root, "Drag, scroll or use the arrow keys to move around.", 13, Muted,
                TextAnchor.MiddleLeft, FontStyle.Italic, BL, new Vector2(300f, 34f), new Vector2(380f, 20f));
            // Both callbacks are handed straight to the buttons, so resetting and leaving are left
            // entirely to the caller.
            MakeButton(root, "Reset skills", 18, reset, BR, new Vector2(-252f, 20f), new Vector2(180f, 44f), 0.28f);
            MakeButton(root, "Back", 22, back, BR, new Vector2(-40f, 20f), new Vector2(200f, 44f), 0.3f);

            // Focus the chosen node, or the start node.
            Canvas.ForceUpdateCanvases(); Select(focused != null ? focused : startNode);

            // Guide panel: highlight the point balance, the tree or the detail
            // card, then a button to go on.
            if (guide != null)
            {
                // Highlight index 0 marks the point box, 1 the tree stage and 2 the detail card;
                // any other value, including negatives, marks nothing.
                RectTransform[] targets = { pts, view, detail };
                RectTransform t = guide.Highlight >= 0 && guide.Highlight < targets.Length
                    ? targets[guide.Highlight] : null;
                if (t != null)
                {
                    // The tree stage got its Outline above; for the other two targets, the code
                    // relies on the one that Box gives.
                    Outline o = t.GetComponent<Outline>();
                    o.effectColor = Gold;
                    o.effectDistance = new Vector2(4f, -4f);
                }
                RectTransform panel = Box(root, TL, new Vector2(44f, -114f), new Vector2(752f, 98f),
                    new Color(0.06f, 0.04f, 0.09f, 0.97f), new Color(Amber.r, Amber.g, Amber.b, 0.85f));
                Icon(Box(panel, new Vector2(0f, 0.5f), new Vector2(12f, 0f),
                        new Vector2(66f, 66f), CardDark, Amber),
                    Art.Edda, Center, Vector2.zero, new Vector2(50f, 50f));
                Label(panel, "EDDA", 13, Amber, TextAnchor.UpperLeft, FontStyle.Bold,
                    TL, new Vector2(94f, -10f), new Vector2(200f, 18f));
                // The step label is shown only when Step has text.
                if (!string.IsNullOrEmpty(guide.Step))
                    Label(panel, guide.Step, 12, Muted, TextAnchor.UpperRight, FontStyle.Bold,
                        TR, new Vector2(-176f, -10f), new Vector2(120f, 18f));
                Label(panel, guide.Text, 16, Ink, TextAnchor.UpperLeft, FontStyle.Normal,
                    TL, new Vector2(94f, -30f), new Vector2(480f, 62f));
                // This Select runs after the node selection, so the guide's button takes focus
                // while the guide is shown.
                Select(MakeButton(panel, guide.ButtonLabel, 18, guide.Next, new Vector2(1f, 0.5f),
                    new Vector2(-14f, 0f), new Vector2(150f, 46f), 0f).gameObject);
            }

            // The detail card shows the focus node, or node 0 when focus is negative.
            SkillNode shown = Aldemex.SkillTree.Get(focus >= 0 ? focus : 0);
            treeShown = shown.Id;
            // Rebuilds the detail card's contents for the shown node.
            SkillDetail(detail, shown, s, learn);

            // Place the view on the chosen node, or on the start node.
            CenterOn((RectTransform)(focused ?? startNode).transform);
            // The forced canvas update above gives CenterOn a valid viewport size. Copying the
            // target now and clearing treeAnimating makes the view open in place instead of easing
            // there.
            treeScroll.normalizedPosition = treeTarget;
            treeAnimating = false;
        }

        /// <summary>
        /// Builds a thin scrollbar inside the stage. The horizontal bar runs along the bottom edge
        /// and the vertical bar along the right edge, and each stops 18 units short of the shared
        /// corner so they do not overlap.
        /// </summary>
        private Scrollbar MakeScrollbar(RectTransform view, bool horizontal)
        {
            GameObject go = new GameObject(horizontal ? "HScroll" : "VScroll", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            go.transform.SetParent(view, false);
            RectTransform rt = (RectTransform)go.transform;
            if (horizontal) { rt.anchorMin = new Vector2(0f, 0f); rt.anchorMax = new Vector2(1f, 0f);
                rt.offsetMin = new Vector2(6f, 4f); rt.offsetMax = new Vector2(-18f, 14f); }
            else { rt.anchorMin = new Vector2(1f, 0f); rt.anchorMax = new Vector2(1f, 1f);
                rt.offsetMin = new Vector2(-14f, 18f); rt.offsetMax = new Vector2(-4f, -6f); }
            // The track is white at 6% alpha; only the gold handle stands out.
            go.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.06f);
            RectTransform area = Rect(rt, "Area", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The handle starts out filling the area; the Scrollbar resizes and moves it from the
            // scroll position.
            RectTransform handle = Rect(area, "Handle", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image h = Img(handle, new Color(Gold.r, Gold.g, Gold.b, 0.55f));
            Scrollbar bar = go.GetComponent<Scrollbar>();
            bar.handleRect = handle; bar.targetGraphic = h;
            bar.direction = horizontal ? Scrollbar.Direction.LeftToRight : Scrollbar.Direction.BottomToTop;
            ColorBlock cb = bar.colors; cb.highlightedColor = Color.white; cb.pressedColor = Gold; bar.colors = cb;
            // Navigation is off, so arrow keys and pads move between nodes and never land on a
            // scrollbar.
            Navigation nav = bar.navigation; nav.mode = Navigation.Mode.None; bar.navigation = nav;
            return bar;
        }

        /// <summary>
        /// Does nothing until the tree screen has been built. It uses the slider's range, so 1.35 +
        /// 0.1 clamps to 1.4, but it leaves the slider's own value unchanged.
        /// </summary>
        private void Zoom(float delta)
        {
            if (treeContent == null) return;
            treeZoom = Mathf.Clamp(treeZoom + delta, 0.55f, 1.4f);
            treeContent.localScale = Vector3.one * treeZoom;
        }

        /// <summary>Eases the view onto a node (expressed as a normalized scroll position).</summary>
        private void CenterOn(RectTransform node)
        {
            if (treeScroll == null || treeContent == null) return;
            Vector2 view = treeScroll.viewport.rect.size;
            // Scales both the content size and the node position by the zoom, so the result
            // matches what is on screen.
            Vector2 size = treeContent.sizeDelta * treeZoom;
            Vector2 p = node.anchoredPosition * treeZoom;
            // Puts the node in the middle of the viewport. With a viewport 800 wide, content 1240
            // wide and the node at x = 620, (620 − 400) / 440 = 0.5. When the content fits inside
            // the viewport, the axis stays at 0.
            float h = size.x > view.x ? Mathf.Clamp01((p.x - view.x * 0.5f) / (size.x - view.x)) : 0f;
            float v = size.y > view.y ? Mathf.Clamp01((p.y - view.y * 0.5f) / (size.y - view.y)) : 0f;
            treeTarget = new Vector2(h, v);
            // Clearing the velocity stops the ScrollRect's inertia from carrying the view away
            // from the new target.
            treeAnimating = true;
            treeScroll.velocity = Vector2.zero;
        }

        private void SkillDetail(RectTransform panelRt, SkillNode n, SaveData s, Action<int> learn)
        {
            // Clears the card before refilling it. Object.Destroy only takes effect at the end of
            // the frame, so the old children linger until then.
            foreach (Transform x in panelRt) UnityEngine.Object.Destroy(x.gameObject);
            bool owned = Aldemex.SkillTree.Owned(s, n.Id), open = Aldemex.SkillTree.CanLearn(s, n.Id);
            Color c = Aldemex.SkillTree.ColorOf(n);
            // The card's Outline shows the branch colour only once the skill is owned.
            panelRt.GetComponent<Outline>().effectColor = owned ? c : Line;

            // A negative branch index shows as ROOT; any other value indexes Branch.
            string branch = n.Branch < 0 ? "ROOT" : Aldemex.SkillTree.Branch[n.Branch];
            // Any kind not named here, which includes Start, is labelled START.
            string kind = n.Kind == NodeKind.Keystone ? "KEYSTONE" : n.Kind == NodeKind.Notable ? "NOTABLE"
                : n.Kind == NodeKind.Minor ? "SKILL" : "START";

            Image glow = Icon(panelRt, Px.Disc, TL, new Vector2(18f, -18f), new Vector2(100f, 100f));
            glow.color = new Color(c.r, c.g, c.b, owned || open ? 0.2f : 0.06f);
            Image icon = Icon(panelRt, owned || open ? Aldemex.SkillTree.Icon(n) : Art.Lock,
                TL, new Vector2(30f, -30f), new Vector2(76f, 76f));
            if (!owned && !open) icon.color = new Color(1f, 1f, 1f, 0.5f);
            Text title = Label(panelRt, n.Name, 24, Ink, TextAnchor.MiddleLeft, FontStyle.Bold,
                TL, new Vector2(132f, -26f), new Vector2(256f, 34f));
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 14; title.resizeTextMaxSize = 24;
            Chip(panelRt, branch + "  ·  " + kind, c, TL, new Vector2(132f, -68f), 210f);

            Label(panelRt, n.Desc, 19, Ink, TextAnchor.UpperLeft, FontStyle.Normal,
                TL, new Vector2(24f, -140f), new Vector2(362f, 150f));

            // A learnable node with cost 1 reads "Cost: 1 skill point". A locked node names its
            // parent, so this path expects a valid Parent.
            string state = owned ? "Learned." : (open
                ? "Cost: " + n.Cost + (n.Cost == 1 ? " skill point" : " skill points")
                : "Locked: learn " + Aldemex.SkillTree.Get(n.Parent).Name + " first.");
            Label(panelRt, state, 16, owned ? c : (open ? Gold : Muted), TextAnchor.UpperLeft, FontStyle.Bold,
                TL, new Vector2(24f, -300f), new Vector2(362f, 50f));

            if (!owned)
            {
                // The button works only when the node can be learned and the balance covers the
                // cost: with 2 points, a cost of 3 disables it.
                bool can = open && !(s.skillPoints < n.Cost);
                Button b = MakeButton(panelRt, open ? "Learn  ·  " + n.Cost + " pt" : "Locked", 20,
                    () =>
                    {
                        learn(n.Id);
                    },
                    new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(300f, 48f), 0f);
                b.interactable = can;
                // The label text of a disabled button is faded to 35% alpha.
                if (!can) b.GetComponentInChildren<Text>().color = new Color(1f, 1f, 1f, 0.35f);
                // The hint appears only for nodes that could be learned but cost more than the
                // current balance.
                if (open && s.skillPoints < n.Cost)
                    Label(panelRt, "Not enough skill points yet.", 14, Muted, TextAnchor.MiddleCenter,
                        FontStyle.Italic, new Vector2(0.5f, 0f), new Vector2(0f, 74f), new Vector2(360f, 20f));
            }
        }

        /// <summary>
        /// Lays out one card per mode and selects the first button that can be used. Passing null
        /// for endless turns its card into a locked "FULL GAME" notice.
        /// </summary>
        public void TrialSelect(SaveData s, Action trial, Action endless, Action back)
        {
            RectTransform root = OpenScreen(0.9f);
            Shadow(Label(root, "Trial of the Lantern", 42, Px.Hex("#b58cf0"), TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0f, -30f), new Vector2(1000f, 52f)));
            Label(root, "Survival: endless dark, wave after wave. Start with the Ember Rope; your Hearth upgrades and skills come with you.",
                17, Muted, TextAnchor.MiddleCenter, FontStyle.Italic, Top, new Vector2(0f, -96f), new Vector2(1100f, 24f));

            // Each tuple holds a title, tag, description, record line, action and icon, in that
            // order. Times are in seconds, so 754.3 reads "12:34"; the win count is added only
            // when above zero.
            var modes = new[] {
                ("Trial", "20 MINUTES", "Survive 20 waves of one minute each. Every wave is harder than the last; every fifth wave brings something big. A gift after each wave.",
                    s.trialBestTime > 0 ? "Best: " + Mathf.FloorToInt(s.trialBestTime / 60f) + ":" + Mathf.FloorToInt(s.trialBestTime % 60f).ToString("00")
                        + "  ·  wave " + s.trialBestWave + (s.trialWins > 0 ? "  ·  won " + s.trialWins + "x" : "") : "No record yet",
                    trial, Art.SkillIcon[12]),
                ("Endless Night", endless != null ? "NO LIMIT" : "FULL GAME", "The waves never stop and keep growing stronger. How long can your light last?",
                    endless != null ? (s.endlessBestTime > 0 ? "Best: " + Mathf.FloorToInt(s.endlessBestTime / 60f) + ":" + Mathf.FloorToInt(s.endlessBestTime % 60f).ToString("00") : "No record yet")
                        : "Available in the full game.",
                    endless, Art.SkillIcon[7]),
            };
            GameObject first = null;
            for (int i = 0; i < modes.Length; i++)
            {
                var (title, tag, desc, record, action, sprite) = modes[i];
                // A mode with no action is drawn greyed out, with a lock, and its button is
                // disabled.
                bool locked = action == null;
                // Places the two cards side by side: x = (i − 0.5) × 380 gives −190 and 190.
                RectTransform card = Box(root, Center, new Vector2((i - 0.5f) * 380f, -14f), new Vector2(340f, 440f),
                    locked ? new Color(0.06f, 0.05f, 0.08f, 1f) : CardDark, locked ? Line : Px.Hex("#b58cf0"));
                Image glow = Icon(card, Px.Disc, Top, new Vector2(0f, -24f), new Vector2(110f, 110f));
                glow.color = new Color(0.71f, 0.55f, 0.94f, locked ? 0.05f : 0.2f);
                Image icon = Icon(card, sprite, Top, new Vector2(0f, -36f), new Vector2(84f, 84f));
                // The sprite is tinted dark and a lock icon is laid over it.
                if (locked) { icon.color = new Color(0.3f, 0.26f, 0.36f, 1f); Icon(card, Art.Lock, Top, new Vector2(0f, -50f), new Vector2(48f, 48f)); }
                Label(card, title, 28, locked ? Muted : Ink, TextAnchor.MiddleCenter, FontStyle.Bold, Top, new Vector2(0f, -144f), new Vector2(320f, 36f));
                Chip(card, tag, locked ? Line : Px.Hex("#b58cf0"), Top, new Vector2(0f, -186f), 140f);
                Label(card, desc, 16, locked ? Muted : Ink, TextAnchor.UpperCenter, FontStyle.Normal, Top, new Vector2(0f, -222f), new Vector2(296f, 100f));
                Label(card, record, 15, locked ? Muted : Gold, TextAnchor.MiddleCenter, FontStyle.Bold, new Vector2(0.5f, 0f), new Vector2(0f, 86f), new Vector2(300f, 22f));
                Button b = MakeButton(card, locked ? "Locked" : "Start", 21, action, new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(220f, 48f), 0.1f + i * 0.05f);
                // Locked cards keep their button for layout but cannot be pressed.
                b.interactable = !locked;
                if (locked) b.GetComponentInChildren<Text>().color = new Color(1f, 1f, 1f, 0.35f);
                else if (first == null) first = b.gameObject;
            }
            MakeButton(root, "Back", 22, back, new Vector2(0.5f, 0f), new Vector2(0f, 30f), new Vector2(240f, 48f), 0.2f);
            // Passes the first unlocked Start button, or null when both modes are locked.
            Select(first);
        }
    }
}
