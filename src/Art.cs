/*
 * Builds and holds every sprite as static fields. Load runs once, guarded by a flag. It fetches
 * named assets through L, which falls back to Px.White and logs an error when an asset is missing.
 * It builds the rest from character grids with palettes or from per-pixel functions, then calls
 * LoadIcons for the icon sets. Icons go through Icon, which trims each grid and uses the shared
 * IconPal; procedural icons are sampled by Draw at cell centres. LoadIcons reads Wisp, so it has
 * to run after Load has assigned it. LanternGauge is separate: it builds the HUD lantern on demand
 * and caches one sprite per clamped state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aldemex {
/// <summary>Every sprite in the game: loaded from Resources, or drawn in code from character grids and shape functions.</summary>
public static class Art
{
    // One palette for every icon: ink outline + a light and a shade of each material.
    static readonly Dictionary<char, string> IconPal = new Dictionary<char, string> {
        ['k'] = "#1a1422",
        ['w'] = "#f0ecf8", ['l'] = "#b8bccc", ['m'] = "#9aa0b8", ['M'] = "#5c6070", ['g'] = "#7a7e90", ['d'] = "#4a4c5a",
        ['a'] = "#ffb347", ['y'] = "#ffe27a", ['o'] = "#e0602a", ['f'] = "#ff8a2a", ['r'] = "#e5484d", ['R'] = "#8a2a32",
        ['h'] = "#a0784a", ['H'] = "#6a4a2a", ['b'] = "#c8a26a", ['B'] = "#8a6a3a", ['n'] = "#5fae86", ['N'] = "#2f6a4a",
        ['G'] = "#7dffb0", ['s'] = "#6fa8ff", ['S'] = "#2c426b", ['p'] = "#9b5fd0", ['P'] = "#5a2a6e",
        ['c'] = "#9fd8e8", ['u'] = "#b8861c", ['Y'] = "#fff2b0"
    };

    /// <summary>
    /// Trims the grid to its non-'.' extent plus a one-cell '.' margin, then passes it with IconPal
    /// and 16f to Px.FromMap. Two drawings of the same shape placed at different spots in their
    /// grids therefore reach Px.FromMap as the same grid. Every character used in an icon grid
    /// other than '.' is expected to be a key of IconPal.
    /// </summary>
    static Sprite Icon(params string[] rows) => Px.FromMap(Trim(rows), IconPal, 16f);

    /// <summary>Six nodes wired by straight edges, the root a little larger than the rest.</summary>
    static Sprite SkillTreeIcon()
    {
        // Index 0 is the root, drawn with radius 1.7; the other five nodes use 1.25. Edges below
        // refer to nodes by their index in this array.
        Vector2[] nodes = { new Vector2(8f, 14.5f), new Vector2(4f, 9.5f), new Vector2(12f, 9.5f),
            new Vector2(2.5f, 3f), new Vector2(8f, 4.5f), new Vector2(13.5f, 3f) };
        (int from, int to)[] edges = { (0, 1), (0, 2), (1, 3), (1, 4), (2, 5) };
        // The grid is 16 wide by 17 high, and each cell is decided by the lambda at that cell's
        // centre.
        return Icon(Draw(16, 17, (float x, float y) => {
            Vector2 p = new Vector2(x, y);
            // Nodes are tested before edges, so a node's fill and outline cover any edge passing
            // under it. Among nodes, the first one hit wins.
            for (int i = 0; i < nodes.Length; i++) {
                // Fill is within r and the outline ring is a further 0.85 out. For example, a cell
                // 2.0 from the root lies between 1.7 and 2.55, so it gets 'k'.
                float r = i == 0 ? 1.7f : 1.25f, d = Vector2.Distance(p, nodes[i]);
                if (d < r) return 'y';
                if (d < r + 0.85f) return 'k';
            }
            // An edge is a capsule of half-width 0.6 around the segment joining its two nodes,
            // reached only by cells no node claimed.
            foreach (var e in edges) if (SegDist(p, nodes[e.from], nodes[e.to]) < 0.6f) return 'a';
            return '.';
        }));
    }

    /// <summary>A dashed bow: the sector is "where your blow can reach".</summary>
    static Sprite RangeIcon() => Icon(Draw(16, 16, (float x, float y) => {
        // Distances and angles are measured from the point (3.5, 8), where the small dot sits.
        Vector2 p = new Vector2(x - 3.5f, y - 8f); float r = p.magnitude;
        // The absolute value folds the angle into 0..180, so the sector is symmetric about the +x
        // direction from the origin.
        float ang = Mathf.Abs(Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg);
        if (r < 1.6f) return 'y';
        if (r < 2.4f) return 'k';
        // There are two arcs, at radius 6 and 10.5, each 1.5 thick and spanning ±52°. The inner
        // one gets 'y' and the outer one 'a'. For example, cell centre (10, 8) gives r = 6.5 and
        // angle 0; |6.5 − 6| = 0.5 < 0.75, so it is 'y'.
        if (ang < 52f && ((Mathf.Abs(r - 6f) < 0.75f) || (Mathf.Abs(r - 10.5f) < 0.75f))) return r < 8f ? 'y' : 'a';
        return '.';
    }));

    /// <summary>One frame of a hammer over an anvil: the hammer raised by the given angle,
    /// with a few sparks when it strikes.</summary>
    static Sprite AnvilFrame(float raiseDeg, bool sparks)
    {
        // raiseDeg = 0 lays the handle flat. Larger values rotate the head about the pivot, as dir
        // below shows.
        float raise = raiseDeg * Mathf.Deg2Rad;
        Vector2 pivot = new Vector2(16.5f, 9.5f);                       // where the handle is held
        // At raise 0, dir is (−1, 0), putting the head straight out toward lower x. For example,
        // at 8°, dir ≈ (−0.990, −0.139) and the head centre lands near (8.38, 8.36).
        Vector2 dir = new Vector2(-Mathf.Cos(raise), -Mathf.Sin(raise)); // handle↔head axis
        // This is the unit vector at right angles to dir. It gives the head its width axis.
        Vector2 perp = new Vector2(dir.y, -dir.x);
        Vector2 head = pivot + dir * 8.2f;                               // the head's centre
        // These fixed spark points are used only when sparks is true.
        Vector2[] sparkAt = { new Vector2(4.0f, 5.5f), new Vector2(7.5f, 3.5f),
                              new Vector2(11.0f, 5.0f), new Vector2(2.5f, 8.0f) };
        // This calls Px.FromMap directly instead of Icon, so no Trim runs. Every frame keeps the
        // full 19x16 grid rather than shrinking to its own inked extent, which would differ as the
        // hammer moves.
        return Px.FromMap(Draw(19, 16, (x, y) => {
            // l is the cell's offset from the head centre. a and b below are its components across
            // and along the handle axis, which lets the head be tested as a rotated rectangle.
            Vector2 p = new Vector2(x, y), l = p - head;
            float a = Vector2.Dot(l, perp), b = Vector2.Dot(l, dir);
            // The head is a rectangle of half-extents 2.9 across and 1.7 along the axis, with an
            // inner 2.1 by 1.0 face in 'y' and a 'u' rim. It is tested first, so it covers the
            // handle and the anvil wherever they overlap.
            if (Mathf.Abs(a) < 2.9f && Mathf.Abs(b) < 1.7f) return Mathf.Abs(a) <= 2.1f && Mathf.Abs(b) <= 1.0f ? 'y' : 'u';
            // The segment ends 1.6 short of the head centre, back toward the pivot, which is about
            // the head's inner edge, so the handle meets the head without reaching its middle.
            if (SegDist(p, pivot, head - dir * 1.6f) < 0.7f) return 'h';        // the handle
            // The anvil itself: horn to waist, broad square-topped face, the square foot.
            bool horn = y >= 10 && y < 12 && x >= 3 && x < 14.5f;
            // The anvil parts are axis-aligned boxes in grid units and do not move with raiseDeg.
            bool waist = y >= 10 && y < 11 && x >= 0.8f && x < 3;
            bool face = y >= 12 && y < 13.6f && x >= 6.5f && x < 11;
            bool foot = y >= 13.6f && y < 15.5f && x >= 4.5f && x < 13;
            // The top row of horn and waist (y < 11) takes the lighter 'Y' as a highlight. The row
            // below takes 'y'.
            if (horn || waist) return y < 11 ? 'Y' : 'y';
            if (face || foot) return 'u';
            // Sparks are tested last, so they only appear on cells no other part claimed.
            if (sparks)
                foreach (var s in sparkAt) if (Vector2.Distance(p, s) < 0.75f) return 'f';
            return '.';
        }), IconPal, 16f);
    }

    /// <summary>
    /// Filled by LanternGauge and keyed by its packed (flame, oil, pose) value. Nothing here
    /// removes entries, so it holds at most 6 × 8 × 2 = 96 sprites.
    /// </summary>
    static readonly Dictionary<int, Sprite> gaugeCache = new Dictionary<int, Sprite>();
    /// <summary>
    /// LanternGauge clamps its inputs to these. The oil bar is 7 cells wide and halfWidths has rows
    /// for flame levels 0..5, so changing either constant means changing that drawing too.
    /// </summary>
    public const int GaugeFlameMax = 5, GaugeOilMax = 7;

    /// <summary>
    /// This is the implicit heart curve (u² + v² − 1)³ − u²v³. It is negative inside the heart and
    /// positive outside. For example, (0, 0) gives −1 (inside), and (0, 1.2) gives 0.44³ ≈ 0.085
    /// (outside).
    /// </summary>
    static float HeartField(float u, float v) { float a = u * u + v * v - 1f; return a * a * a - u * u * v * v * v; }
    static string[] Trim(string[] rows)
    {
        // The sentinels stay put if no inked cell is found, which the x1 < 0 check below detects.
        int x0 = int.MaxValue, x1 = -1, y0 = int.MaxValue, y1 = -1;
        // Every character other than '.' counts as ink. Rows may differ in length.
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                if (rows[r][c] != '.') { x0 = Mathf.Min(x0, c); x1 = Mathf.Max(x1, c); y0 = Mathf.Min(y0, r); y1 = Mathf.Max(y1, r); }
        // A grid with no ink is returned as the same array, untrimmed.
        if (x1 < 0) return rows;
        // w is the ink width without margin. h already includes the blank top and bottom rows,
        // while the side margins are added as characters in each row.
        int w = x1 - x0 + 1, h = y1 - y0 + 3;
        string[] o = new string[h];
        string empty = new string('.', w + 2);
        o[0] = o[h - 1] = empty;
        // PadRight lets a row shorter than x1 + 1 still yield a full-width slice instead of making
        // Substring throw. For example, ink in columns 3..12 and rows 1..14 gives w = 10 and h =
        // 16, with each output row 12 characters long.
        for (int r = y0; r <= y1; r++) o[r - y0 + 1] = "." + rows[r].PadRight(x1 + 1, '.').Substring(x0, w) + ".";
        return o;
    }
    static string[] Draw(int w, int h, System.Func<float, float, char> f)
    {
        // This returns h strings of w characters, row y holding f's answers for that row.
        string[] o = new string[h];
        for (int y = 0; y < h; y++)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(w);
            // Sampling at x + 0.5 and y + 0.5 hits the cell centres, which the shape functions'
            // fractional radii and offsets are measured against.
            for (int x = 0; x < w; x++) sb.Append(f(x + 0.5f, y + 0.5f));
            o[y] = sb.ToString();
        }
        return o;
    }
    static float SegDist(Vector2 p, Vector2 a, Vector2 b)
    {
        // t is the projection of p onto the line through a and b, clamped so the nearest point
        // stays on the segment. For example, a = (0,0), b = (4,0), p = (6,1) gives t =
        // clamp(24/16) = 1, so the nearest point is b and the distance is √5 ≈ 2.24.
        Vector2 ab = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return Vector2.Distance(p, a + ab * t);
    }

    static void LoadIcons()
    {
        // The array has one slot per Items.Count and is indexed by the Items constants. A slot not
        // assigned below stays null.
        ItemIcon = new Sprite[Items.Count];
        // Each grid is a list of rows in which characters are IconPal keys and '.' is what Trim
        // treats as blank.
        ItemIcon[Items.Knife] = Icon(
            "................","............kk..","...........kwwk.","..........kwwlk.",".........kwwlk..",
            "........kwwlk...",".......kwwlk....","......kwwlk.....","...kkkkwlk......","...kyyyyk.......",
            "...kkyykk.......","...khhk.........","..khhk..........",".khhk...........",".kkk............","................");
        ItemIcon[Items.Rope] = Icon(
            "................","..........kkk...",".........kfyfk..","........kbfyfk..","........kb.kk...",
            ".......kbk......","..kkkkkbk.......",".kbbbbbbbk......","kbBkkkkkBbk.....","kbk.kkk.kbk.....",
            "kbkkbbbkkbk.....","kbBbBkBbBbk.....",".kbbbbbbbk......","..kkkkkkk.......","................","................");
        ItemIcon[Items.Sling] = Icon(
            "................",".kk.........kk..","khk........khk..","khk........khk..",".khk......khk...",
            ".kbhk....khbk...","..kbbk..kbbk....","...kbbkkbbk.....","....kkffkk......",".....kfyfk......",
            ".....khhk.......",".....khHk.......",".....khHk.......",".....khHk.......",".....kkkk.......","................");
        ItemIcon[Items.Hammer] = Icon(
            "................","....kkkkkkk.....","...kmmwmmmmk....","..kmmwmmmmmmk...","..kmwmmmmmmMk...",
            "..kmmmmmmmmMk...",".kmmmmmmmmmMMk..",".kMMMMMMMMMMMk..","..kkkkkhkkkkk...","......khk.......",
            "......khk.......","......kHk.......","......khk.......","......kHk.......",".....kHHHk......",".....kkkkk......");
        ItemIcon[Items.Flail] = Icon(
            "..........k.k...",".........kfkfk..","........kfyyyfk.",".........kyyyk..","........kfyyyfk.",
            ".........kfkfk..","........l.k.k...",".......l........","......l.........",".....l..........",
            "....kk..........","...khk..........","..khk...........",".khk............","kHk.............","kk..............");
        ItemIcon[Items.Flask] = Icon(
            "................",".....kkkkkk.....",".....kHHHHk.....",".....kkkkkk.....","......kcck......",
            "......kcck......",".....kcwcck.....","....kcwccccck...","...kcwccccccck..","...kaaaaaaaaak..",
            "...kayaaaaaaak..","...kaaaaaaaaak..","...kaaaaaaaaok..","....kaaaaaaok...",".....kkkkkkk....","................");
        ItemIcon[Items.Heart] = Icon(
            "................","..kkkk....kkkk..",".kmmmmk..kmmmmk.","kmwmmmmkkmmmmMMk","kmwmmmmmmmmmmMMk",
            "kmmmmmrrrrmmmMMk","kmmmmrRrrrrmmMMk",".kmmmrrrrrrmMMk.","..kmmmrrrrmmMk..","...kmmmmmmmMk...",
            "....kmmmmmMk....",".....kmmmMk.....","......kmMk......",".......kk.......","................","................");
        ItemIcon[Items.Boots] = Icon(
            "................",".....kkkkk......",".....ksssk......",".kk..ksssk......","kwwk.ksssk......",
            "kwlwkksssk......",".kwlkksssk......","..kkkssssk......",".....ksssskkk...",".....kssssssskk.",
            ".....kSSSSSSSSSk",".....kkkkkkkkkkk","................","................","................","................");
        ItemIcon[Items.Charm] = Icon(
            ".......kk.......","......k..k......",".......kk.......","......kyyk......",".....kyyyyk.....",
            "....kywyyyyk....","....kwyyyyyk....","....kyyyyyyk....","...kyyyyyyyyk...","..kyyyyyyyyyyk..",
            "..kooooooooook..","...kkkkkkkkkk...","......kook......",".......kk.......",".....f....f.....","................");
        ItemIcon[Items.Whetstone] = Icon(
            "..........kk....",".........kwlk...","........kwlk....",".......kwlk.....","......kwlk.y....",
            ".....kwlk.y.y...","....kwlk..y.....","...kkkk.........","..khk...........","..kkkkkkkkkkkk..",
            ".kgggggggggggdk.",".kglgggglggggdk.",".kddddddddddddk.","..kkkkkkkkkkkk..","................","................");
        ItemIcon[Items.Heal] = Icon(
            "................","......kkkk......","......knnk...w..","......kGnk..wyw.","......kGnk...w..",
            "..kkkkkGnkkkkk..","..kGGGGGnnnnnk..","..knnnnnnnnnNk..","..kkkkknnkkkkk..","......knNk......",
            "......knNk......","......kNNk......","......kkkk......",".w..............","wyw.............",".w..............");
        ItemIcon[Items.Poison] = Icon(
            "......G..G......",".......G........",".....kkkkkk.....",".....kPPPPk.....","......kcck......",
            "......kcck......",".....kcGGck.....","....kcGnGGck....","...kGnGGnGGGk...","...knkknnkknk...",
            "...knkknnkknk...","...knnnnnnnnk...","...knnkknkknk...","....kNNNNNNk....",".....kkkkkk.....","................");
        ItemIcon[Items.Haste] = Icon(
            "..........kkkk..",".........kyyyk..","........kyyyk...",".......kyyyk....","......kyyyk.....",
            ".....kyyyykkkk..","....kyyyyyyyyk..","...kkkkkyyyyk...","l......kyyyk....",".ll...kyyyk.....",
            "l....kyyyk......","....kyyk........","...kyk..........","...kk...........","................","................");
        ItemIcon[Items.Rage] = Icon(
            "......k.........",".....kok........",".....kok....k...","....korok..kok..","....korrokkook..",
            "...korrrroorok..","..korrrrrrrrrok.","..korrRrrrRrrok.","..korrrRrRrrrok.",".korrrrrrrrrrrok",
            ".korrRRRRRrrrrok",".korrrrrrrrrrrok","..koyyyyyyyyyok.","...koyyyyyyyok..","....kkkkkkkkk...","................");
        // The first two supply icons are drawn grids. Slot 2 is filled right after from a loaded
        // sprite.
        SupplyIcon = new[] {
            Icon("................","..kkkk....kkkk..",".krrrrk..krrrrk.","krwwrrrkkrrrrrRk","krwrrrrrrrrrrrRk",
                "krrrrrrrrrrrrrRk","krrrrrrrrrrrrRRk",".krrrrrrrrrrrRk.","..krrrrrrrrrRk..","...krrrrrrrRk...",
                "....krrrrrRk....",".....krrrRk.....","......krRk......",".......kk.......","................","................"),
            Icon(".......kk.......","......kaak......","......kaak......",".....kaaaak.....",".....kayaak.....",
                "....kayaaaak....","....kyaaaaak....","...kaaaaaaaak...","...kyaaaaaaak...","...kaaaaaaaok...",
                "...kaaaaaaaok...","....kaaaaaok....",".....kooook.....","......kkkk......","................",
                "................"),
            null                                     // the third is the wisp pickup sprite
        };
        // Wisp is read here, so this relies on Load having already run L("pickup_wisp") before
        // calling LoadIcons.
        SupplyIcon[2] = Wisp;
        Lock = Icon(
            "................","................",".....kkkkkk.....","....kmMMMMmk....","....kMk..kMk....",
            "....kMk..kMk....","...kkkkkkkkkk...","...kmmmmmmmMk...","...kmmmkkmmMk...","...kmmmkkmmMk...",
            "...kmmmmmmmMk...","...kMMMMMMMMk...","...kkkkkkkkkk...","................","................",
            "................");
        // The entries are in fixed slot order, so callers index StatIcon by position.
        StatIcon = new[] {
            Icon("................",".kkkk..kkkk.....","krrrrkkrrrrk....","krwrrrrrrrrk....","krrrrrrrrrrk....",
                ".krrrrrrrrk.....","..krrrrrrk......","...krrrrk.......","....krrk...kkk..",".....kk....kGk..",
                ".........kkkGkkk",".........kGGGGGk",".........kkkGkkk","...........kGk..","...........kkk..","................"),
            Icon(".......kk.......","......k..k......",".....kkkkkk.....",".....kMMMMk.....","....kmkkkkmk....",
                "....kk.yy.kk....","....km.ya.mk....","....km.aa.mk....","....km.oo.mk....","....kk....kk....",
                "....kmkkkkmk....",".....kMMMMk.....","......kkkk......","................","................","................"),
            Icon("................",".......k........","......kyk.......","..k...kyk...k...","..kyk.kyk.kyk...",
                "...kyykyykyyk...","....kyyyyyyk....","kkkkkyyrryykkkkk","kyyyyyyrryyyyyyk","kkkkkyyrryykkkkk",
                "....kyyyyyyk....","...kyykyykyyk...","..kyk.kyk.kyk...","..k...kyk...k...","......kyk.......",".......k........"),
            Icon("................",".........kkk....","........kbbbk...","........kbbbk...","........kbbbk...",
                ".........kbk....","..kkk....kbk....",".kbbbk...kkk....",".kbbbk..........",".kbbbk..........",
                "..kbk...........","..kbk.....l.l.l.","..kkk...........","................","................","................"),
            Icon("................","................","................","................","................",
                "...k........k...","..kak......kak..",".kaakkkkkkkkaak.","kaaaaaaaaaaaaaak",".kaakkkkkkkkaak.",
                "..kak......kak..","...k........k...","................","................","................","................"),
            Icon("................","....kkkk........","...kyyyyk.......","..kyywwyyk......","..kywwyyyk......",
                "..kyyyyyyk......","...kyyyyk.......","....kkkk........","..........kk....",".........kaak...",
                "........kaaaak..","........kayaak..","........kaaaak..",".........kkkk...","................","................")
        };
        // Slot 4 ends up holding the procedural RangeIcon sprite.
        StatIcon[4] = RangeIcon();
        // Skill icons are positional like StatIcon, so inserting one shifts every later index.
        SkillIcon = new[] {
            Icon("................",".......k........","......kfk.......","......kfk.......",".....kfyfk......",
                ".....kfyfk......","....kfyyyfk.....","....kfyyyfk.....","....kfyyyfk.....",".....kfffk......",
                "......kkk.......","..kHHHHHHHHHk...","...kkkkkkkkk....","................","................","................"),
            Icon("................","........k.......",".......kok......",".......kok......","......koyok.....",
                "ll....koyok.....","..l..koyyyok....","lll..koyyyok....","..l..koyyyok....","ll....kooook....",
                "......kkkkk.....","................","................","................","................","................"),
            Icon("................","..o....o....o...","...o...o...o....","....kkkkkkk.....","...kooooooook...",
                "oo.koyyyyyyok.oo","...koyywwyyok...","...koyywwyyok...","oo.koyyyyyyok.oo","...kooooooook...",
                "....kkkkkkk.....","...o...o...o....","..o....o....o...","................","................","................"),
            Icon(".......k........","......kfk.......",".....kfyfk......","....kfyyyfk.....","...kfyywyyfk....",
                "...kfyyyyyfk....","...kffyyyffk....","....kfffffk.....",".....kkkkk......",".kHHk.....kHHk..",
                "..kHHHk.kHHHk...","....kHHHHHk.....","..kHHHk.kHHHk...",".kHHk.....kHHk..","................","................"),
            Icon("....l..k..l.....",".....l.k.l......","......kkk.......","l....kMMMk....l.",".l..kmyyymk..l..",
                "....kmyaymk.....","ll..kmaoamk..ll.","....kmyyymk.....",".l..kmmmmmk..l..","l....kkkkk....l.",
                "................","................","................","................","................","................"),
            Icon("....o..o..o.....","...oyo.oyo.oyo..","...kkkk..kkkk...","..krrrrkkrrrrk..","..krwrrrrrrrrk..",
                "..krrrrrrrrrrk..","...krrrrrrrrk...","....krrrrrrk....",".....krrrrk.....","......krrk......",
                ".......kk.......","................","................","................","................","................"),
            Icon("................","....kkkkkkkk....","...kMMMMMMMMk...","...kmkkkkkkmk...","...kmaaaaaamk...",
                "...kmayaaaamk...","...kmaaaaaamk...","...kMMMMMMMMk...","...kmaaaaaamk...","...kmaaaaaomk...",
                "...kmaaaaaomk...","...kMMMMMMMMk...","....kkkkkkkk....","................","................","................"),
            Icon(".......k........","......kyk.......","......kyk.......","w....kyyyk....w.","ww..kyywyyk..ww.",
                "www.kyyyyyk.www.",".wwwkfyyyfkwww..","..wwkffyffkww...","....kfffffk.....",".....kkkkk......",
                "................","................","................","................","................","................"),
            Icon("................","................","..........kk....","ll...kkkkkksk...",".......kssssssk.",
                "lll..kssssssssk.",".......kssssssk.","ll...kkkkkksk...","..........kk....","................",
                "................","................","................","................","................","................"),
            Icon("................","...kkk..........","..kyyyk.........","..kywyk.........","..kyyyk.........",
                "...kkk...kkk....","........kyyyk...","........kywyk...","........kyyyk...",".........kkk....",
                "....kkk.........","...kyyyk........","...kyyyk........","....kkk.........","................","................"),
            Icon("............kk..","..........kcck..",".........kcsck..","........kcsck...",".......kcsck....",
                "......kcsck.....",".....kcsck......","....kcsck.......","...kcsck........","..kcsck.........",
                "..kcck..........",".kkk............","kk..............","................","................","................"),
            Icon("................","................","........kkkk....",".......kfyyfk...","l..l..kfyywyfk..",
                "..l...kfyyyyfk..","l..l..kfyyyyfk..",".......kfyyfk...","........kkkk....","................",
                "................","................","................","................","................","................"),
            Icon("......kkkk......",".......kk.......",".....kkkkkk.....","...kkwwwwwwkk...","..kwwwwkwwwwwk..",
                "..kwwwwkwwwwwk..",".kwwwwwkwwwwwwk.",".kwwwwwkkkkwwwk.",".kwwwwwwwwwwwwk.","..kwwwwwwwwwwk..",
                "..kwwwwwwwwwwk..","...kkwwwwwwkk...",".....kkkkkk.....","................","................","................"),
            Icon("................","................","................",".kkkkkkkkkkkkk..","kMmmmmmmmmmmmMk.",
                ".kMMmmmmmmmMMk..","..kkkMmmmMkkk...","....kMmmmMk.....","....kMmmmMk.....","...kMMmmmMMk....",
                "..kMMMMMMMMMk...","..kkkkkkkkkkk...","................","................","................","................"),
            Icon("..........y.....",".........yfy....","..........y.....","....kkkk........","...kbbbbk.......",
                "..kbkkkkbk......","..kbk..kbk......","..kbbkkbbk......","...kbbbbk.......","....kbbk........",
                "...kbkkbk.......","..kbk..kbk......","..kk....kk......","................","................","................"),
            Icon(".......k........",".......k........","....kkkkkkk.....","..kkwwwwwwwkk...",".kwwwkkkkkwwwk..",
                "kwwwkssssskwwwk.","kkkkksskssskkkkk","kwwwkssssskwwwk.",".kwwwkkkkkwwwk..","..kkwwwwwwwkk...",
                "....kkkkkkk.....",".......k........",".......k........","................","................","................"),
            Icon("...kkkkkkkkkk...","...kHHHHHHHHk...","....kppppppk....",".....kppppk.....","......kppk......",
                ".......kk.......","......kpPk......",".....kpppPk.....","....kppppppk....","...kHHHHHHHHk...",
                "...kkkkkkkkkk...","................","................","................","................","................"),
            Icon("..p.....p.....p.","...p..kkkk..p...",".....kppppk.....","....kpwpppPk....","pp..kpwpppPk..pp",
                "....kppppPPk....",".....kpPPPk.....","...p..kkkk..p...","..p.....p.....p.","................",
                "................","................","................","................","................","................"),
            Icon("................","....kkkkkkk.....","...kpppppppk....","..kpkkkkkkkpk...","..kpk.kkk.kpk...",
                "..kpk.kpk.kpk...","..kpk.kpkkkpk...","..kpk.kpppppk...","..kpk.kkkkkkk...","..kpkk..........",
                "...kppppppppk...","....kkkkkkkk....","................","................","................","................"),
            Icon("................","..kkkkkkkkkkkk..","..kppppppppppk..","..kpwwppppppPk..","..kpwppppppPPk..",
                "..kppppppppPPk..","...kppppppPPk...","...kpppppPPPk...","....kpppPPPk....",".....kppPPk.....",
                "......kPPk......",".......kk.......","................","................","................","................")
        };
        // Drawn only with 'u' and 'y'. These rows are narrower and fewer than 16, and Trim still
        // pads them with a one-cell margin.
        JournalIcon = Icon(
            "................",".uuuuu....uuuuu.",
            "uyyyyyu..uyyyyyu","uyuuuyyuuyyuuuyu","uyyyyyyuuyyyyyyu",
            "uyuuuuyuuyuuuuyu","uyyyyyyuuyyyyyyu","uyuuuyyuuyyuuuyu",
            "uyyyyyyuuyyyyyyu","uuuuuyyuuyyuuuuu",".....uuuuuu.....");
        MenuHearth = Icon(
            "................","..uuuuuuuuuuuu..",".uyyyyyyyyyyyyu.",".uyuuuuuuuuuuyu.",".uyu..f.....uyu.",
            ".uyu.fyf..f.uyu.",".uyu.fyf.fyfuyu.",".uyufyYyffyfuyu.",".uyufyYYyyYfuyu.",".uyuuuuuuuuuuyu.",
            ".uyyyyyyyyyyyyu.","uuuuuuuuuuuuuuuu");
        // An infinity sign: a lemniscate sampled at 160 points, inked by distance to the curve.
        var inf = new List<Vector2>();
        // Samples 160 points on a lemniscate of Bernoulli, x = a·cos t/(1 + sin²t) and y = a·sin
        // t·cos t/(1 + sin²t), with a = 7.6, centred at (9, 5).
        for (int i = 0; i < 160; i++) { float t = 2f*Mathf.PI*i/160f, s = 1f+Mathf.Sin(t)*Mathf.Sin(t);
            inf.Add(new Vector2(9f+7.6f*Mathf.Cos(t)/s, 5f+7.6f*Mathf.Sin(t)*Mathf.Cos(t)/s)); }
        // Each of the 18x10 cells takes its minimum distance to the 160 samples. Under 0.75 it
        // becomes the 'y' stroke and under 1.35 the 'u' outline, so the curve is drawn as a band
        // roughly 2.7 cells wide.
        Infinity = Icon(Draw(18, 10, (x, y) => { float best = 99f;
            foreach (var c in inf) best = Mathf.Min(best, Vector2.Distance(new Vector2(x, y), c));
            return best < 0.75f ? 'y' : best < 1.35f ? 'u' : '.'; }));
        // A gear: a hollow hub, a solid ring, eight teeth.
        Gear = Icon(Draw(16, 16, (x, y) => {
            // Adding 360 keeps the Atan2 angle non-negative before % 45. a is therefore the
            // position within one of eight 45° sectors.
            Vector2 p = new Vector2(x - 8f, y - 8f); float r = p.magnitude, a = (Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg + 360f) % 45f;
            // The hub is hollow out to radius 2.2. The solid body runs to 5.4, with a 'u' inner
            // band up to 3.1.
            if (r < 2.2f) return '.';
            if (r < 5.4f) return r < 3.1f ? 'u' : 'y';
            // A tooth occupies a < 13 or a > 32. That is a 26°-wide tooth centred on every
            // multiple of 45°, reaching out to radius 7.4.
            if (r < 7.4f && (a < 13f || a > 32f)) return 'y';   // the teeth
            return '.'; }));
        // A power symbol: a shaft through the gap of a broken ring.
        Power = Icon(Draw(16, 16, (x, y) => {
            // The ring is centred at (8, 8.6), slightly below the shaft's midpoint.
            Vector2 p = new Vector2(x - 8f, y - 8.6f); float r = p.magnitude;
            // Atan2(p.x, −p.y) is 0 in the direction of decreasing y, toward the shaft's far end.
            // The absolute value makes the gap symmetric about the shaft.
            float ang = Mathf.Abs(Mathf.Atan2(p.x, -p.y) * Mathf.Rad2Deg);
            if (Mathf.Abs(x - 8f) < 1.1f && y > 0.8f && y < 8.4f) return 'y';        // the shaft
            // The ring is 2.1 thick around radius 5.8 and is skipped within 38° of the shaft
            // direction, leaving a 76° gap for the shaft to pass through.
            if (Mathf.Abs(r - 5.8f) < 1.05f && ang > 38f) return 'y';                // the ring
            return '.'; }));
        // This uses the SkillTreeIcon shape, which goes through Icon and so gets trimmed.
        TreeIcon = SkillTreeIcon();
        // The array order is the frame order: raised 62°, 38°, then down at 8° with sparks, and 8°
        // without.
        AnvilFrames = new[] { AnvilFrame(62f, false), AnvilFrame(38f, false), AnvilFrame(8f, true), AnvilFrame(8f, false) };
        // Skill point: a five-point star.
        SkillPoint = Icon(
            ".......k........",
            "......kyk.......",
            "......kyk.......",
            ".....kyyyk......",
            "kkkkkyywyykkkkk.",
            ".kyyyyyyyyyyyk..",
            "..kyyyyyyyyyk...",
            "...kyyyyyyyk....",
            "..kyyyykyyyyk...",
            "..kyyyk.kyyyk...",
            ".kyyk.....kyyk..",
            ".kkk.......kkk..",
            "................",
            "................",
            "................",
            "................");
        // The grid is 13 by 12. Cells are classified by the heart field at the normalised
        // position.
        HudHeart = Icon(Draw(13, 12, (x, y) => {
            // Dividing by 5.6 and 5.2 maps the grid to roughly −1..1 around (6.5, 6.4), the range
            // where HeartField's curve lies.
            float U = (x - 6.5f) / 5.6f, V = (6.4f - y) / 5.2f; // y grows upward
            if (HeartField(U, V) > 0f) return '.';
            // Scaling by 1.28 shrinks the inner heart to about 78% of the outer one, and the 0.08
            // shifts it slightly. Cells inside the outer heart but outside the inner one form the
            // 'k' outline.
            if (HeartField(U * 1.28f, V * 1.28f + 0.08f) > 0f) return 'k';
            // This square of cells is the 'w' highlight, placed inside the filled heart.
            if (x > 2.5f && x < 5f && y > 2.5f && y < 5f) return 'w';
            // Cells with V below −0.35 (the lower part of the heart) take the darker 'R'.
            return V < -0.35f ? 'R' : 'r'; }));
    }
    #region Sprites

    /// <summary>
    /// Each of these is assigned by Load, or by LoadIcons through it, and stays unset until Load
    /// has run.
    /// </summary>
    public static Sprite Keeper, Shade, Spitter, Brute, King, Wisp, Orb, Wall, TorchWall, DoorOpen, DoorClosed;
    /// <summary>
    /// Load fills this with three interchangeable floor tiles loaded from Resources.
    /// </summary>
    public static Sprite[] Floor;
    public static Sprite Drowned, Lamprey, Warden, Water, Edda, Shrine, Hearth, Crack, ChestClosed, ChestOpen, Campfire, Arc, Vignette,
        GreatLanternDark, GreatLanternLit, CinderWarden, Mira, Veil, Toren, IronBellows, ChainAnchor, Vent;
    /// <summary>
    /// ItemIcon is indexed by the Items constants and SupplyIcon by position. Both are built in
    /// LoadIcons.
    /// </summary>
    public static Sprite[] ItemIcon, SupplyIcon;
    public static Sprite Lock;
    public static Sprite[] StatIcon, SkillIcon;
    public static Sprite JournalIcon, TreeIcon, SkillPoint, HudHeart, MenuHearth, Infinity, Gear, Power;
    /// <summary>
    /// LoadIcons fills this with four hammer frames in play order.
    /// </summary>
    public static Sprite[] AnvilFrames;

    /// <summary>
    /// Set before any loading begins. If Load throws partway through, later calls still return
    /// early without retrying.
    /// </summary>
    static bool loaded;
    /// <summary>
    /// Loaded sprites come first, then LoadIcons, then the rest. That order matters because
    /// LoadIcons reads Wisp.
    /// </summary>
    public static void Load()
    {
        if (loaded) return;
        loaded = true;
        // Hand-drawn sprites come from Resources/Art.
        Keeper  = L("player_keeper");   Shade = L("enemy_shade");
        Spitter = L("enemy_spitter");   Brute = L("enemy_brute");
        King    = L("boss_hollow_king");
        Wisp    = L("pickup_wisp");     Orb   = L("projectile_orb");
        // Wall: a tileable pillar.
        Wall      = L("tile_wall_pillar");
        TorchWall = L("tile_wall_torch");   // same stone with a lit wall torch
        DoorOpen   = L("tile_door_open");
        DoorClosed = L("tile_door_closed");
        Floor = new[] { L("tile_floor_1"), L("tile_floor_2"), L("tile_floor_3") };
        // Edda has its own palette, which includes the digit '4' as a key alongside letters.
        Edda = Px.FromMap(new[] {
            "...gggg...","..gggggg..","..gwwwwg..","..gssssg..","..gssssg.c",".gggggggsc",".ggggggg.c",
            ".gg4444g.c",".ggggggg.c","..gggggg.c","..kk..kk.c","..kk..kk.c"
        }, new Dictionary<char, string> {
            ['g'] = "#6b5f73", ['w'] = "#e8e2d8", ['s'] = "#e0b48c", ['4'] = "#4a3f52",
            ['k'] = "#2a2030", ['c'] = "#8a6a44"
        }, 16f);
        Shrine = Px.FromMap(new[] { "...ff...","..fFFf..","..fFFf..","...ff...",".aaaaaa.","..abba..",
                                     "..abba..","..abba..",".aaaaaa.","aaaaaaaa" },
            new Dictionary<char, string> { ['f'] = "#8fd8ff", ['F'] = "#e8f8ff", ['a'] = "#6e6680", ['b'] = "#4c4560" }, 16f);
        // One grid is shared by both great-lantern sprites, so editing it changes both.
        var lantern = new[] {
            "....kkkk....","...k....k...","....kkkk....","...kmmmmk...","..kmmmmmmk..",".kkkkkkkkkk.",
            ".kmggggggmk.",".kmggGGggmk.",".kmgGGGGgmk.",".kmgGGGGgmk.",".kmgGGGGgmk.",".kmggGGggmk.",
            ".kmggggggmk.",".kkkkkkkkkk.","..kmmmmmmk..","...kmmmmk...","....kmmk....","...kmmmmk...",
            "..kmmmmmmk..",".kkkkkkkkkk.",
        };
        // The dark and lit lanterns differ only in their palettes: the 'g'/'G' keys map to dim
        // glass in one and to warm light in the other.
        GreatLanternDark = Px.FromMap(lantern, new Dictionary<char, string> {
            ['k'] = "#1c1520", ['m'] = "#6e6680", ['g'] = "#2e2a3a", ['G'] = "#3a3448" }, 16f);
        GreatLanternLit = Px.FromMap(lantern, new Dictionary<char, string> {
            ['k'] = "#1c1520", ['m'] = "#8a7f96", ['g'] = "#ffb347", ['G'] = "#fff2b0" }, 16f);
        // Like Warden and IronBellows, this passes 10f where most grids here pass 16f.
        CinderWarden = Px.FromMap(new[] {
            "......f..f......",".....fFffFf.....","....fFYFFYFf....","...kkkkkkkkkk...","...kIiieeiiIk...",
            "...kIiiiiiiIk...","..kkkIiiiiIkkk..",".kIikkkkkkkkiIk.","kIiikIIiiIIkiiIk","kIikkIiffiIkkiIk",
            "kIk.kIiFFiIk.kIk","kk..kIiiiiIk..kk","....kIiiiiIk....","....kIIiiIIk....","....kIk..kIk....",
            "....kIk..kIk....","....kik..kik....","...kkkk..kkkk...",
        }, new Dictionary<char, string> {
            ['k'] = "#1c1520", ['I'] = "#6e6680", ['i'] = "#4a4458", ['e'] = "#ff6a3d", ['f'] = "#e0602a",
            ['F'] = "#ffb347", ['Y'] = "#fff2b0" }, 10f);
        Mira = Px.FromMap(new[] {
            "...hhhh...","..hhhhhh..","..hssssh..","..hskskh..","...ssss...","..bbbbbb..",
            ".bBbbbbBb.",".tttttttt.","st.tttt.ts","..tttttt..","..tt..tt..","..tt..tt..","..kk..kk..",
        }, new Dictionary<char, string> {
            ['h'] = "#6b4a2a", ['s'] = "#e0b48c", ['k'] = "#2a2030", ['b'] = "#3a6fd8", ['B'] = "#6fa0ff", ['t'] = "#4f7a4a"
        }, 16f);
        // h combines two nested sines and is remapped to 0..1. Squaring it in the Lerp keeps most
        // cells near the darker colour, and alpha runs from 0.6 to 0.9 with h.
        Veil = Px.Make(Px.Fill(32, 32, (x, y) => {
            float h = Mathf.Sin(x * 0.7f + Mathf.Sin(y * 0.35f) * 2f) * 0.5f + 0.5f;
            Color c = Color.Lerp(Px.Hex("#1a1030"), Px.Hex("#7a5ac0"), h * h);
            c.a = 0.6f + 0.3f * h;
            return c;
        }, FilterMode.Point), 32f);
        // A hearth: stone surround, a frame lip, and a dark mouth with embers along its top.
        Hearth = Px.Make(Px.Fill(24, 20, (x, y) => {
            // Cells outside the 16-wide centre columns, or in the bottom five rows, are stone
            // surround.
            if (x < 4 || x >= 20 || y >= 15)
                return Px.Hex((y % 4 == 0 || (x + y / 4 * 3) % 8 == 0) ? "#3b3040" : "#6e6070");
            if (y < 3) return Px.Hex("#4c4252");                         // frame lip
            // The ember band is rows 3..5 across columns 6..17. Px.Hash(x, y, 7) picks each cell's
            // look from fixed thresholds, so the pattern is the same every load.
            if (y < 6 && x >= 6 && x < 18) {
                float e = Px.Hash(x, y, 7);
                if (e > 0.55f) return Px.Hex(e > 0.85f ? "#ffcf5a" : "#e0602a");
                if (e > 0.3f) return Px.Hex("#5a2a20");
            }
            // Anything left over is the dark mouth of the hearth.
            return Px.Hex("#140f18"); }, FilterMode.Point), 16f);
        // Wisp is assigned above, which LoadIcons needs for SupplyIcon[2].
        LoadIcons();
        // The palette is shared by both chest states so their wood and trim match.
        var chest = new Dictionary<char, string> { ['w'] = "#7a5230", ['W'] = "#5a3a22", ['g'] = "#ffd36a", ['k'] = "#1c1520", ['y'] = "#fff2b0" };
        ChestClosed = Px.FromMap(new[] {
            "..............","..............","..............","..wwwwwwwwww..",".wWWWWWWWWWWw.",
            ".wwwwwwwwwwww.",".ggggggggggggg",".wwwwwggwwwww.",".wWWWWggWWWWw.",".wwwwwwwwwwww.",
            ".wWWWWWWWWWWw.",".wwwwwwwwwwww.",
        }, chest, 16f);
        // The open chest uses the same palette and the same 12-row height as the closed one.
        ChestOpen = Px.FromMap(new[] {
            "..wwwwwwwwww..",".wWWWWWWWWWWw.",".wwwwwwwwwwww.",".gggggggggggg.",".kyyyyyyyyyyk.",
            ".kkyykkkkyykk.",".gggggggggggg.",".wwwwwggwwwww.",".wWWWWggWWWWw.",".wwwwwwwwwwww.",
            ".wWWWWWWWWWWw.",".wwwwwwwwwwww.",
        }, chest, 16f);
        Campfire = Px.FromMap(new[] { "..h......h..","...h....h...","hhhhh..hhhhh",".hhhhhhhhhh.","mmmmmmmmmmmm" },
            new Dictionary<char, string> { ['h'] = "#6a4a2a", ['m'] = "#4c4560" }, 16f);
        // This is a 96x96 sprite centred on (48, 48), passed with bilinear filtering where every
        // other Px.Make call here uses Point.
        Arc = Px.Make(Px.Fill(96, 96, (x, y) => {
            Vector2 d = new Vector2(x + 0.5f - 48f, y + 0.5f - 48f);
            float r = d.magnitude;
            // The angle is brought into 0..360, so only the 0..140° wedge below survives.
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg; if (ang < 0) ang += 360f;
            if (ang > 140f) return Color.clear;
            // The band is centred on radius 42 and its half-width grows from 2 at 0° to 6 at 140°.
            float half = 2f + 4f * (ang / 140f), mid = 42f;
            float glow = 1f - Mathf.Abs(r - mid) / half;
            // Alpha is the radial glow times ang/140, so the arc is invisible at 0° and fullest at
            // 140°. For example, at 70° and r = 44: half = 4, glow = 0.5, alpha = 0.25.
            return new Color(1f, 0.95f, 0.8f, Mathf.Clamp01(glow) * (ang / 140f));
        }, FilterMode.Bilinear), 96f);
        // Edge-only vignette with a 4x4 Bayer ordered-dither band: the world shows through in the middle.
        var bayer = new[] { 0f, 8f, 2f, 10f, 12f, 4f, 14f, 6f, 3f, 11f, 1f, 9f, 15f, 7f, 13f, 5f };
        Vignette = Px.Make(Px.Fill(160, 90, (x, y) => {
            // These are normalised coordinates, −1..1 across the 160x90 grid in both axes.
            float nx = (x + 0.5f) / 80f - 1f, ny = (y + 0.5f) / 45f - 1f;
            // This blends a box-like distance (55%) with an elliptical one (45%), subtracts 0.8
            // and spreads the result over 0.28. The centre is 0 and the corners clamp to 1. For
            // example, nx = ny ≈ 1 gives 0.572 + 0.604 − 0.8 = 0.376, and 0.376/0.28 clamps to 1.
            float a = Mathf.Clamp01((Mathf.Max(Mathf.Abs(nx) * 1.04f, Mathf.Abs(ny)) * 0.55f + Mathf.Sqrt(nx*nx*0.8f + ny*ny)*0.45f - 0.8f) / 0.28f);
            // Alpha is quantised to 0, 0.25, 0.5, 0.75 or 1, with the 4x4 Bayer value (0..15,
            // divided by 16) added before Floor. For example, a = 0.3 gives 1.2 before the floor:
            // a cell with Bayer 0 ends at 0.25, and one with Bayer 14 ends at 0.5.
            a = Mathf.Min(4f, Mathf.Floor(a*4f + bayer[(y&3)*4+(x&3)]/16f))/4f;
            return new Color(0.72f, 0.06f, 0.1f, a);
        }, FilterMode.Point), 100f);
        // This palette is shared by Drowned, Lamprey and Warden, so a key changed here recolours
        // all three.
        var monsterPal = new Dictionary<char, string> {
            ['n'] = "#2f6a6a", ['N'] = "#4a8a86", ['c'] = "#8fffe8", ['s'] = "#6fa8ff", ['k'] = "#1a1422",
            ['p'] = "#5a4a8f", ['P'] = "#3a2f66", ['r'] = "#e5484d", ['M'] = "#5c6070", ['m'] = "#9aa0b8",
            ['y'] = "#ffe27a", ['Y'] = "#fff2b0", ['o'] = "#ff8a7a", ['O'] = "#c85a5a"
        };
        Drowned = Px.FromMap(new[] {
            "....nnnn....","...nNNNNn...","..nNcNNcNn..","..nNNNNNNn..","...nNssNn...","..nnNNNNnn..",
            ".nNnNNNNnNn.",".n.nNNNNn.n.","...nNNNNn...","...nN..Nn...","..nN....Nn..","..s......s..",
        }, monsterPal, 16f);
        Lamprey = Px.FromMap(new[] {
            "............","............","..kkkk......",".kpPPPkk....","kpcPPPPPkk..","kPPPPPPPPPk.",
            "kprrPPPPPPPk",".kPPPPPPPPk.","..kkPPPPkk..","....kkkk....","............","............",
        }, monsterPal, 16f);
        Warden = Px.FromMap(new[] {
            "....o.o..o.o....","....oOoOOoOo....","....kkkkkkkk....","...kMMMMMMMMk...","...kMcMMMMcMk...",
            "...kMMMMMMMMk...","..kkkMMmmMMkkk..",".kNNkkkkkkkkNNk.","kNNNnNNNNNNnNNNk","kNNnnNNNNNNnnNNk",
            "kNk.nNNyyNNn.kNk","kNk.nNNyYNNn.kNk","kk..nNNNNNNn..kk","....nNNNNNNn....","....nNNnnNNn....",
            "....nNn..nNn....","....nnn..nnn....","....sss..sss....",
        }, monsterPal, 10f);
        Water = Px.Make(Px.Fill(32, 32, (x, y) => {
            // The sum of two sines lies in −2..2. Only the crests above 1.1 and 1.55 get the
            // lighter highlight shades.
            float w = Mathf.Sin((x + y * 0.5f) * 0.45f) + Mathf.Sin((x * 0.3f - y) * 0.6f);
            if (w > 1.55f) return Px.Hex("#6fa8c8");
            if (w > 1.1f) return Px.Hex("#3d6f94");
            // Elsewhere, cells where Px.Hash(x, y, 9) exceeds 0.9 get a slightly different base
            // shade as speckle.
            return Px.Hex(Px.Hash(x, y, 9) > 0.9f ? "#2a4f72" : "#24466a");
        }, FilterMode.Point), 32f);
        Toren = Px.FromMap(new[] {
            "...hhhhhh...","..hhhhhhhh..","..hssssssh..","..hskssksh..","..bbssssbb..","...bbbbbb...",
            ".tttttttttt.","sttaaaaaatts","s.taaaaaat.s","..taaaaaat..","..tt....tt..","..tt....tt..","..kk....kk..",
        }, new Dictionary<char, string> {
            ['h'] = "#3a2a20", ['s'] = "#c8946a", ['k'] = "#2a2030", ['b'] = "#5a3a22", ['t'] = "#7a5a40", ['a'] = "#8a4a2a"
        }, 16f);
        IronBellows = Px.FromMap(new[] {
            "....kkkkkkkkkkkk....","...kIIIIIIIIIIIIk...","..kIiiiiiiiiiiiiIk..","..kIibbbbbbbbbbiIk..",
            "..kIbBbBbBbBbBbbIk..","..kIbbbbbbbbbbbbIk..","..kIbBbBbBbBbBbbIk..","..kIbbbeebbeebbbIk..",
            "..kIbBbBbBbBbBbbIk..","..kIibbbbbbbbbbiIk..","...kIiiiiiiiiiIk...","....kkkIIIIIIkkk....",
            "......kIffffIk......",".......kIFFIk.......","........kffk........",".........kk.........",
        }, new Dictionary<char, string> {
            ['k'] = "#1c1520", ['I'] = "#6e6680", ['i'] = "#4a4458", ['b'] = "#6a4030", ['B'] = "#4a2a20",
            ['e'] = "#ff6a3d", ['f'] = "#e0602a", ['F'] = "#ffb347"
        }, 10f);
        ChainAnchor = Px.FromMap(new[] {
            "....kkkk....","..kkIIIIkk..",".kIIvvvvIIk.",".kIvVVVVvIk.","kIvVVwwVVvIk","kIvVwwwwVvIk",
            "kIvVwwwwVvIk","kIvVVwwVVvIk",".kIvVVVVvIk.",".kIIvvvvIIk.","..kkIIIIkk..","....kkkk....",
        }, new Dictionary<char, string> {
            ['k'] = "#1c1520", ['I'] = "#6e6680", ['v'] = "#3a2a5a", ['V'] = "#7a5ac0", ['w'] = "#cfa8ff"
        }, 16f);
        // The vent is a square plate centred at (16, 16) measured by Chebyshev distance.
        Vent = Px.Make(Px.Fill(32, 32, (x, y) => {
            int dx = Mathf.Abs(x - 16), dy = Mathf.Abs(y - 16);
            // Beyond 12 cells from the centre is clear. Distance 11..12 is the rim.
            if (dx > 12 || dy > 12) return Color.clear;
            if (dx > 10 || dy > 10) return Px.Hex("#2a2030");              // rim
            // Inside the rim, x runs 6..26, so the bars fall on columns 10, 15, 20 and 25.
            if (x % 5 == 0) return Px.Hex("#4a4458");                       // grate bars
            // Heat is 1 at the centre and 0 at distance 10. For example, dx = 3, dy = 5 gives 0.5,
            // halfway between the two reds.
            float heat = 1f - Mathf.Max(dx, dy) / 10f;
            return Color.Lerp(Px.Hex("#3a1a14"), Px.Hex("#7a2a14"), heat);
        }, FilterMode.Point), 32f);
        Crack = Px.Make(Px.Fill(48, 8, (x, y) => {
            // Each column's half-width is a base of 1.5, plus a sine ripple scaled by a taper that
            // is 1 at x = 24 and 0 at the ends, plus Px.Hash(x, 0, 3). That hash ignores y, so it
            // is fixed for the whole column.
            float width = 1.5f + 2.5f * Mathf.Abs(Mathf.Sin(x * 0.7f)) * (1f - Mathf.Abs(x - 24) / 24f) + Px.Hash(x, 0, 3);
            // This is the distance from the crack's centre line between rows 3 and 4.
            float off = Mathf.Abs(y - 3.5f);
            if (off > width) return Color.clear;
            // The inner 35% of each column's width is the lighter core. The rest is the near-black
            // edge.
            return Px.Hex(off < width * 0.35f ? "#5a2a6e" : "#0a0610");
        }, FilterMode.Point), 16f);
    }

    /// <summary>The HUD lantern: flame rows inside the glass and an oil bar below it, cached per state.</summary>
    public static Sprite LanternGauge(int flame, int oil, int pose)
    {
        // Clamping keeps halfWidths[flame] in range and the oil bar within its 7 cells.
        flame = Mathf.Clamp(flame, 0, GaugeFlameMax);
        oil = Mathf.Clamp(oil, 0, GaugeOilMax);
        // Only the parity of pose matters, so any int selects one of two sway directions.
        pose &= 1;
        // Oil stays below 10 and pose below 2, so the packed digits never collide. For example,
        // flame 3, oil 5, pose 1 gives 351.
        int key = flame * 100 + oil * 10 + pose;
        // On a cache hit the same Sprite instance is returned for repeated calls with equal
        // clamped inputs.
        if (gaugeCache.TryGetValue(key, out Sprite s)) return s;
        // The body grid is 11 wide by 14 tall. The Fill lambda flips y, so body[0] is read at y =
        // 13.
        string[] body = {
            "....kkk....","...k...k...","..kkkkkkk..",".kBbbbbbbk.",".kG.....Gk.",".kG.....Gk.",".kG.....Gk.",
            ".kG.....Gk.",".kG.....Gk.",".kG.....Gk.",".kBbbbbbbk.",".k.......k.",".kbbbbbbbk.","..kkkkkkk..",
        };
        Color ink = Px.Hex("#1a1216"), brass = Px.Hex("#a8743a"), brassLit = Px.Hex("#e0a85a"),
            glassEdge = Px.Hex("#6b5a4c"), oilC = Px.Hex("#f2a63a"), oilDark = Px.Hex("#2a1d1a");
        // lit runs from 0 with no flame to 1 at GaugeFlameMax. It brightens the glass, the 'B'
        // brass and the 'G' edges together.
        float lit = flame / (float)GaugeFlameMax;
        Color glassIn = Color.Lerp(Px.Hex("#151020"), Px.Hex("#7a4a1e"), lit * 0.85f);
        // Flame pixels are keyed by row × 11 + x, where 11 is the body width, so each cell has one
        // key.
        var flamePx = new Dictionary<int, Color>();
        // Half-width of each flame row, bottom up, for every flame level.
        int[][] halfWidths = { new int[0], new int[] { 0 }, new[] { 1, 0 }, new[] { 1, 1, 0 }, new[] { 1, 2, 1, 0 }, new[] { 1, 2, 2, 1, 0 } };
        // Flame rows fill upward from body row 9 (i = 0) to row 10 − flame. At flame 5 they reach
        // row 5, staying inside the glass rows 4..9.
        for (int i = 0; i < flame; i++)
        {
            int row = 9 - i, half = halfWidths[flame][i];
            // The tip sways only for flames of 3 or more: pose 0 puts the top row's centre at
            // column 4 and pose 1 at column 6. Lower rows stay centred on column 5.
            int mid = 5 + (i == flame - 1 && flame >= 3 ? (pose == 0 ? -1 : 1) : 0);   // the tip sways with the pose
            for (int x = mid - half; x <= mid + half; x++)
            {
                // Interior columns of a row count as core, and so does a single-pixel row.
                bool core = Mathf.Abs(x - mid) < half || half == 0;
                // The top row is pale yellow. Core cells below the two top rows are near-white,
                // and everything else is orange. For example, at flame 4, row 9 spans x 4..6 with
                // a near-white x = 5.
                Color col = i == flame - 1 ? Px.Hex("#ffcf6a") : core && i < flame - 2 ? Px.Hex("#fff6d8") : Px.Hex("#ff9a3c");
                // The bottom row's edge cells are overridden with a darker orange.
                if (i == 0 && !core) col = Px.Hex("#e0602a");
                flamePx[row * 11 + x] = col;
            }
        }
        // Every cell is read through body, so the 11x14 size here must match that grid.
        s = Px.Make(Px.Fill(11, 14, (x, y) => {
            int row = 13 - y;
            // Flame pixels are checked first, so they cover the glass interior and the glass
            // edges.
            if (flamePx.TryGetValue(row * 11 + x, out Color f)) return f;
            switch (body[row][x])
            {
                case 'k': return ink;
                case 'B': return Color.Lerp(brass, brassLit, lit);
                case 'b': return brass;
                case 'G': return Color.Lerp(glassEdge, Px.Hex("#c9a070"), lit * 0.6f);
                case '.':
                    // '.' cells in rows 4..9, columns 3..7 are the glass interior. Other '.' cells
                    // outside the oil row are clear.
                    if (row >= 4 && row <= 9 && x >= 3 && x <= 7) return glassIn;
                    // The oil bar is row 11, columns 2..8, which is seven cells filled from the
                    // left. For example, oil 3 lights x = 2, 3 and 4 and leaves the rest dark.
                    if (row == 11 && x >= 2 && x <= 8) return x - 2 < oil ? oilC : oilDark;
                    return Color.clear;
                default: return Color.clear;
            }
        }, FilterMode.Point), 16f);
        // Only freshly built sprites are stored. A cache hit returns at the TryGetValue above.
        gaugeCache[key] = s;
        return s;
    }

    static Sprite L(string name)
    {
        // Names are relative to an Art folder under Resources. Load passes the bare file names.
        Sprite s = Resources.Load<Sprite>("Art/" + name);
        // A missing asset is logged with its name and replaced by Px.White, so the caller gets a
        // sprite and Load continues with the remaining assets.
        if (s == null)
        {
            Debug.LogError("[LB] Missing art: " + name);
            s = Px.White;
        }
        return s;
    }

    #endregion
}
}
