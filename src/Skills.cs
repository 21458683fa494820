/*
 * Lists the twenty skills that Notable and Keystone tree nodes grant, as id constants that index
 * the parallel Name and Desc arrays and Art.SkillIcon. The ids come in runs of four, one run per
 * tree branch in SkillTree.Branch order, each run being three Notables then a Keystone. SkillTree
 * copies each node's name and description from these arrays.
 */
using UnityEngine;

namespace Aldemex
{
    public static class Skills
    {
        /// <summary>
        /// Ids 0-3 serve FLAME, 4-7 LANTERN, 8-11 WANDERER, 12-15 ARMS and 16-19 SPELLCRAFT. The
        /// last id of each run is that branch's Keystone.
        /// </summary>
        public const int Kindling      = 0;
        public const int FanFlames     = 1;
        public const int EmberBurst    = 2;
        public const int Bonfire       = 3;
        public const int SteadyFlame   = 4;
        public const int Hearthwarmth  = 5;
        public const int DeepReservoir = 6;
        public const int UndyingFlame  = 7;
        public const int LightStep     = 8;
        public const int Scavenger     = 9;
        public const int Evasion       = 10;
        public const int Afterimage    = 11;
        public const int QuickDraw     = 12;
        public const int HeavyHands    = 13;
        public const int RopeEdge      = 14;
        public const int HunterEye     = 15;
        public const int SwiftCasting  = 16;
        public const int PotentSpells  = 17;
        public const int LingeringMagic= 18;
        public const int SpellWard     = 19;
        /// <summary>
        /// Must equal the lengths of Name and Desc, each of which holds 20 entries.
        /// </summary>
        public const int Count = 20;

        public static Sprite Icon(int id) { return Art.SkillIcon[id]; }

        /// <summary>
        /// Entries follow the id constants, so Name[RopeEdge] is at index 14.
        /// </summary>
        public static readonly string[] Name =
        {
            "Kindling", "Fan the Flames", "Ember Burst", "Bonfire", "Steady Flame",
            "Hearthwarmth", "Deep Reservoir", "Undying Flame", "Light Step", "Scavenger",
            "Evasion", "Afterimage", "Quick Draw", "Heavy Hands", "Ember-Knotted Rope",
            "Hunter's Eye", "Swift Casting", "Potent Spells", "Lingering Magic", "Spell Ward"
        };

        public static readonly string[] Desc =
        {
            "Your hits have a 10% chance to set enemies on fire.",
            "Burning enemies take 30% more damage.",
            "Enemies that die while burning burst, dealing 2 damage around them.",
            "Your Keeper's Knife starts every attempt at level 2.",
            "Your lantern light reaches 15% farther.",
            "Heal 1 health whenever a room's door opens.",
            "Your lantern holds 125 fuel instead of 100.",
            "Once per attempt, when your light would go out, rise again with half your health.",
            "Stamina for your dash refills 25% faster.",
            "Enemies have a 25% chance to drop an extra wisp.",
            "15% chance to slip past a hit unharmed.",
            "Dashing leaves an ember behind that bursts for 2 damage.",
            "All weapons attack 10% faster.",
            "Knockback is 25% stronger and Hammer stuns last longer.",
            "The Ember Rope deals 50% more damage.",
            "The Ember Sling reaches 30% farther.",
            "Spells recharge 20% faster. (Spells open in Act III.)",
            "Spells are 25% stronger. (Spells open in Act III.)",
            "Spell effects last 1.5 s longer. (Spells open in Act III.)",
            "Casting a spell makes you untouchable for 1 s. (Spells open in Act III.)"
        };
    }
}
