using System.Collections.Generic;
using UnityEngine;

namespace Aldemex
{
    /// <summary>
    /// Small decorations on open floor tiles: pebbles, bone chips and cracks in the crypt, ash,
    /// slag and cinders in the forge. Which tile gets one, which one and where it sits all come
    /// from the tile position, so a room always looks the same. They are made under the room and
    /// go with it.
    /// </summary>
    public static class FloorAccents
    {
        static Sprite[] crypt, forge;
        /// <summary>
        /// Every accent made so far; the ones destroyed with their room read as null and are
        /// dropped.
        /// </summary>
        static readonly List<SpriteRenderer> live = new List<SpriteRenderer>();
        static bool visible = true;

        /// <summary>
        /// Boss rooms and the trial arena keep a bare floor, where slams and telegraphs are read.
        /// </summary>
        public static bool On(RoomDef def) => !def.Boss && !def.Arena;

        public static SpriteRenderer Add(Transform room, Sprite look, RoomDef def, int x, int y, Vector2 at)
        {
            // About one open tile in four.
            if (Px.Hash(x, y, 31) > 0.25f) return null;
            if (crypt == null) Build();
            Sprite[] set = def.Look == RoomLook.Forge ? forge : crypt;
            // Hash can return exactly 1, hence the modulo.
            Sprite s = set[(int)(Px.Hash(x, y, 32) * set.Length) % set.Length];
            // Up to 8 px off the tile centre, so the accent stays inside its tile.
            Vector2 off = new Vector2(Px.Hash(x, y, 33) - 0.5f, Px.Hash(x, y, 34) - 0.5f) * 16f;
            SpriteRenderer sr = WorldColor.Apply(Px.SprAt(room, "Accent", s, 1, at + off));
            sr.flipX = Px.Hash(x, y, 35) > 0.5f;
            sr.enabled = visible;
            // Rooms die oldest first, so a dead first entry means there are some to drop.
            if (live.Count > 0 && !live[0]) live.RemoveAll(a => !a);
            live.Add(sr);
            return sr;
        }

        /// <summary> Shows or hides every live accent, and the ones made after. </summary>
        public static void SetVisible(bool on)
        {
            visible = on;
            live.RemoveAll(a => !a);
            foreach (SpriteRenderer a in live) a.enabled = on;
        }

        static void Build()
        {
            var stone = new Dictionary<char, string> {
                ['k'] = "#1c1520", ['s'] = "#4c4560", ['S'] = "#6e6680", ['b'] = "#b8ad9a", ['B'] = "#7a7060" };
            crypt = new[] {
                Px.FromMap(new[] { ".S....", "sSs.S.", ".s..s." }, stone, 16f),       // pebbles
                Px.FromMap(new[] { "b....b", ".bBBb.", "b....b" }, stone, 16f),       // a bone chip
                Px.FromMap(new[] { "k.....", ".kk...", "...k.k", "....k." }, stone, 16f),  // a crack
                Px.FromMap(new[] { "..b.", ".BbB", "B..." }, stone, 16f) };          // splinters
            var ash = new Dictionary<char, string> {
                ['k'] = "#1c1520", ['a'] = "#3b3040", ['A'] = "#5a4c58", ['e'] = "#e0602a", ['E'] = "#ffb347" };
            forge = new[] {
                Px.FromMap(new[] { ".aa.a.", "aAaaa.", ".a..aa" }, ash, 16f),         // an ash smear
                Px.FromMap(new[] { ".kk.", "kAEk", ".kk." }, ash, 16f),               // a slag bead
                Px.FromMap(new[] { "e...", "..E.", ".e.e" }, ash, 16f),               // cinders
                Px.FromMap(new[] { "k.....", ".kk...", "...k.k", "....k." }, ash, 16f) };  // a crack
        }
    }
}
