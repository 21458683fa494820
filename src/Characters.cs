/*
 * Holds the fixed set of four character definitions and resolves which one a save may use. Get
 * looks a definition up by id, Unlocked checks it against the save's rescued list, and Active
 * chains the two so that an unknown or still-locked choice falls back to the Keeper.
 */
using UnityEngine;

namespace Aldemex
{
    // The roster of lantern-bearers.
    public static class Characters
    {
        /// <summary>
        /// Get compares these strings with each definition's Id, so each constant must stay equal
        /// to the matching Id literal below.
        /// </summary>
        public const string KeeperId = "keeper";
        public const string MiraId = "mira";
        public const string TorenId = "toren";
        public const string NeriId = "neri";

        /// <summary>
        /// Base leaves the stats as they are, so the Keeper is the baseline the other characters
        /// are tuned against.
        /// </summary>
        public static readonly CharacterDef Keeper = new CharacterDef
        {
            Id = "keeper",
            Name = "The Keeper",
            Role = "Lantern-bearer",
            Accent = Px.Hex("#ffd36a"),
            Specialty = "Balanced all-rounder.",
            Passive = "Standard wisp pickup and lantern burn.",
            Active = "Dash: a quick, safe burst. Uses 90% of your stamina.",
            DashLine = "Dash: uses 90% of your stamina",
            Sprite = () => Art.Keeper,
            Playable = true,
            Base = s => { },   // baseline: no change
        };

        /// <summary>
        /// Base applies additive changes to Speed and MaxHp and sets stamina cost and regen
        /// outright, so the result doesn't depend on earlier values of those two fields.
        /// </summary>
        public static readonly CharacterDef Mira = new CharacterDef
        {
            Id = "mira",
            Name = "Mira",
            Role = "Scout",
            Accent = Px.Hex("#6fa0ff"),
            Specialty = "Movement and dodging.",
            Passive = "Fleet: +10% move speed, one less health.",
            Active = "Long Dash: travels 50% farther. Uses all your stamina.",
            DashLine = "Long Dash: 50% farther, uses all your stamina",
            Sprite = () => Art.Mira,
            Playable = true,
            DashTime = 0.21f,
            Base = s => { s.Speed += 15f; s.MaxHp -= 1f; s.StaminaCost = 1f; s.StaminaRegen = 0.75f; },
            RescueHint = "Rescued from the Cinder Watchtower.",
        };

        public static readonly CharacterDef Toren = new CharacterDef
        {
            Id = "toren",
            Name = "Toren",
            Role = "Blacksmith",
            Accent = Px.Hex("#c98a4a"),
            Specialty = "Slower, sturdier melee.",
            Passive = "Steady: +4 health, never knocked back, hits drain 30% less fuel. 10% slower.",
            Active = "Anvil Dash: shorter, but lands with a shockwave that stuns. Swings hit up to 3 foes.",
            DashLine = "Anvil Dash: lands with a shockwave",
            Sprite = () => Art.Toren,
            Playable = true,
            DashTime = 0.12f,
            KnifeTargets = 3,
            DashSlam = true,
            Steady = true,
            Base = s =>
            {
                // SwingCd is scaled by 1.3, which lengthens the gap between swings; FuelGuard is
                // raised by 0.3 rather than set.
                s.Speed -= 15f;
                s.MaxHp += 4f;
                s.SwingCd *= 1.3f;
                s.Range += 12f;
                s.FuelGuard += 0.3f;
                s.StaminaRegen = 0.6f;
            },
            RescueHint = "Rescue Toren in Act II to play.",
        };

        public static readonly CharacterDef Neri = new CharacterDef
        {
            Id = "neri",
            Name = "Neri",
            Role = "Wispbinder",
            Accent = Px.Hex("#7fe0c8"),
            Specialty = "Fuel and wisp synergy.",
            Passive = "Planned: a wider wisp pickup radius.",
            Active = "Planned: a short lantern aura that draws in nearby wisps.",
            DashLine = "",
            RescueHint = "Rescue Neri in Act III to play.",
        };

        /// <summary>
        /// Array order sets the search order for Get and the order UnlockedCount walks.
        /// </summary>
        public static readonly CharacterDef[] All = { Keeper, Mira, Toren, Neri };

        public static CharacterDef Get(string id)
        {
            // The first definition whose Id matches is returned; a null id matches none.
            foreach (var c in All) if (c.Id == id) return c;
            return Keeper;     // any unknown id falls back to the Keeper
        }

        // Can the player use this character?
        public static bool Unlocked(SaveData s, CharacterDef c)
        {
            // The Keeper passes even with a null save. Any other character needs Playable and its
            // Id in the save's rescued list.
            return c == Keeper || (c.Playable && s != null && s.rescued != null
                                   && s.rescued.Contains(c.Id));
        }

        // The character the save is actually playing as (safe fallback).
        public static CharacterDef Active(SaveData s)
        {
            // With a null save the id is null, so Get returns the Keeper, which Unlocked accepts.
            var chosen = Get(s != null ? s.character : null);
            return Unlocked(s, chosen) ? chosen : Keeper;
        }

        public static int UnlockedCount(SaveData s)
        {
            // The Keeper always counts, so the result runs from 1 to 4.
            var n = 0;
            foreach (var c in All) if (Unlocked(s, c)) n++;
            return n;
        }
    }
}
