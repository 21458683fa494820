using UnityEngine;
namespace Aldemex
{
    // Permanent upgrades, bought with gold, each stacking up to a max per upgrade.
    public static class Upgrades
    {
        public const int Count = 6;
        public static readonly string[] Name = { "Vitality", "Deep Wick", "Keen Edge", "Fleet Feet", "Wider Arc", "Warm Wisps" };
        public static readonly string[] Per = { "+2 max health", "Lantern burns 8% slower", "+0.5 damage", "+10 move speed", "Weapons hit 6 farther", "+2 lantern fuel per wisp" };
        /// <summary>
        /// Cost[i][n] is the price of level n + 1, so each row's length is that upgrade's max. Rows
        /// follow the Name order.
        /// </summary>
        public static readonly int[][] Cost =
        {
            new[] { 15, 30, 50, 75, 100 },   // Vitality
            new[] { 15, 30, 50, 75, 100 },   // Deep Wick
            new[] { 25, 50, 80, 120 },       // Keen Edge
            new[] { 15, 30, 50, 80 },        // Fleet Feet
            new[] { 20, 40, 65, 95 },        // Wider Arc
            new[] { 15, 30, 50, 80 },        // Warm Wisps
        };
        public static int Max(int i) { return Cost[i].Length; }
        public static Sprite Icon(int i) { return Art.StatIcon[i]; }
        // Fold permanent upgrades into a run's fresh stats at the start of a delve.
        public static void Apply(int[] levels, Stats s)
        {
            // A null or short array leaves the stats untouched. Indexes follow the Name order.
            if (levels == null || levels.Length < Count) return;
            s.MaxHp         += 2    * levels[0];
            // This compounds rather than adds: five levels give 0.92^5 ≈ 0.66, about 34% slower,
            // not 40%.
            s.Burn          *= Mathf.Pow(0.92f, levels[1]);
            s.Dmg           += 0.5f * levels[2];
            s.Speed         += 10   * levels[3];
            s.Range         += 6    * levels[4];
            s.WispFuel      += 2    * levels[5];
        }
    }
}
