/*
 * Holds the spell upgrade table as arrays indexed 0 to 3. Spell maps each index to its spell's
 * item id, which Icon uses, and Name and Per give each upgrade and its per-level effect.
 */
using UnityEngine;
namespace Aldemex
{
    // Brannoc's spell upgrades for Heal, Poison, Haste and Rage, three levels each.
    public static class SpellUpgrades
    {
        public const int Max = 3;
        public static readonly int[] Spell = { Items.Heal, Items.Poison, Items.Haste, Items.Rage };
        public static readonly string[] Name = { "Deeper Mending", "Bitter Fumes", "Long Stride", "Burning Wrath" };
        public static readonly string[] Per = { "Heal restores 10% more", "Poison clouds deal 25% more damage", "Haste lasts 1 s longer", "Rage adds +10% damage" };
        /// <summary>
        /// One price list shared by all four upgrades, with length Max: level 1 costs 40 and level
        /// 3 costs 110.
        /// </summary>
        public static readonly int[] Cost = { 40, 70, 110 };
        public static Sprite Icon(int i) { return Art.ItemIcon[Spell[i]]; }
        public static bool Open(SaveData s) { return false; }
        public static string LockedText = "Spells and their upgrades open in Act III.";
    }
}
