/*
 * Defines the player's items as a table of ItemDef records, built once in Items' static
 * constructor and indexed by the id constants, along with the weapon and spell slot counts for
 * each act. Offer carries either an item level-up or a supply, and the sign of its id tells which.
 * Supplies maps a negative supply id to a position in its Name and Text arrays. Callers read
 * definitions through Items.Get or Items.All, and StartingUnlocks scans the same table for the
 * items a new game owns.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Aldemex
{
    // What the player carries: weapons, tools and spells. Each has its level
    // lines, then a MASTERY level. Spells go in separate spell slots.
    public enum ItemKind { Weapon, Tool, Spell }

    /// <summary>
    /// One item's fixed data. Every instance is made in Items' static constructor, with Id equal to
    /// its index in Items.All.
    /// </summary>
    public sealed class ItemDef
    {
        public int Id;
        public ItemKind Kind;
        public string Name;
        public string Where;       // where it comes from, shown before it is found
        public string Mastery;     // the mastery's name
        public int Act;            // the act this item belongs to
        public bool StartsUnlocked;// owned from a new game
        public string[] Levels;    // the level lines, then the mastery
        /// <summary>
        /// In every definition here, Tags has one entry per Levels line, so one level index reads
        /// both arrays.
        /// </summary>
        public string[] Tags;
        /// <summary>
        /// Max counts every line, the mastery included. Ember Rope has five lines, so its Max is 5
        /// and level 5 is Burning Rope.
        /// </summary>
        public int Max { get { return Levels.Length; } }
        /// <summary>
        /// Indexes Art.ItemIcon by Id, so that array needs an entry for every id up to Items.Count
        /// - 1.
        /// </summary>
        public Sprite Icon { get { return Art.ItemIcon[Id]; } }
    }

    // A single offer: a level-up or a supply.
    public struct Offer
    {
        public int Id;       // item id, or a negative supply id
        public int ToLevel;  // level to buy for an item; unused for supply
        /// <summary>
        /// A default Offer has Id 0, which reads as an item offer for Ember Rope, not as a supply.
        /// </summary>
        public bool IsSupply { get { return Id < 0; } }
    }

    public static class Supplies
    {
        public const int Mend = -1, Oil = -2, Lights = -3;
        /// <summary>
        /// Name and Text are ordered by Index, so entry 0 is Mend, entry 1 is Oil and entry 2 is
        /// Lights.
        /// </summary>
        public static readonly string[] Name = { "Mend", "Lamp Oil", "Stray Lights" };
        public static readonly string[] Text = { "Heal 4 health", "Refill the lantern by 40", "+10 lights carried" };
        /// <summary>
        /// Supply ids count down from -1, and this turns them into positions from 0: Mend -1 gives
        /// 0, Oil -2 gives 1, Lights -3 gives 2.
        /// </summary>
        public static int Index(int id) { return -id - 1; }
    }

    public static class Items
    {
        /// <summary>
        /// The id constants also index All and Art.ItemIcon.
        /// </summary>
        public const int Rope = 0, Sling = 1, Hammer = 2, Flail = 3;   // weapons (0-3)
        public const int Flask = 4, Heart = 5, Boots = 6, Charm = 7, Whetstone = 8; // tools (4-8)
        public const int Heal = 9, Poison = 10, Haste = 11, Rage = 12; // spells (9-12)
        /// <summary>
        /// Knife sits after the spells at 13, outside the 0-3 weapon range in the comment above, so
        /// only its Kind marks it as a weapon.
        /// </summary>
        public const int Knife = 13;                                   // the Keeper's own knife
        /// <summary>
        /// Count sizes the All array, so an id at or above it would throw when the static
        /// constructor assigns it.
        /// </summary>
        public const int Count = 14;

        /// <summary>
        /// The caps WeaponSlots and SpellSlots reach in their latest acts. ToolSlots does not
        /// change by act.
        /// </summary>
        public const int MaxWeaponSlots = 4, ToolSlots = 2, MaxSpellSlots = 2;
        public static readonly ItemDef[] All;

        // Weapon slots open per act: one in Act I, two in Act II, three in
        // Acts III and IV, all four from Act V. slot2Open opens the second slot early.
        public static int WeaponSlots(int act, bool slot2Open)
        {
            // Act 1 gives one slot, or two with slot2Open. Act 2 gives two either way, so
            // slot2Open only matters before act 2. Acts below 1 follow the same rule as act 1.
            if (act < 3) return (act >= 2 || slot2Open) ? 2 : 1;
            // Act 3 or 4 gives 3 slots, and act 5 or later gives 4.
            return act < 5 ? 3 : MaxWeaponSlots;
        }

        // Spell slots open per act: none through Act II, one in Acts III to V, two
        // from Act VI.
        public static int SpellSlots(int act)
        {
            // Act 2 gives 0 slots, act 5 gives 1, and act 6 or later gives 2.
            return act < 3 ? 0 : (act < 6 ? 1 : MaxSpellSlots);
        }

        /// <summary>
        /// Ids must be 0 to Count - 1, so an Offer's negative supply id must not be passed here.
        /// </summary>
        public static ItemDef Get(int id) { return All[id]; }

        // The items a new game starts with.
        public static List<int> StartingUnlocks()
        {
            var list = new List<int>();
            // This walks All in id order, so a new game gets [4, 5, 13]: Flask, Heart and Knife.
            foreach (var d in All) if (d.StartsUnlocked) list.Add(d.Id);
            return list;
        }

        /// <summary>
        /// The runtime runs this before Items is first used, so All is filled before any caller
        /// reads it.
        /// </summary>
        static Items()
        {
            // Each slot is filled through its id constant, and All is assigned only after all 14
            // are set.
            var a = new ItemDef[Count];
            a[Rope] = new ItemDef { Id = Rope, Kind = ItemKind.Weapon, Name = "Ember Rope", Act = 1, Where = "Act I: the chest the Cinder Warden leaves behind", Mastery = "Burning Rope", Levels = new[] { "Lashes the nearest enemy and anything in its arc", "+25% reach", "Wider swing", "Lashes in front and behind at once", "MASTERY  Burning Rope: lashed enemies catch fire" }, Tags = new[] { "NEW", "REACH", "WIDE SWING", "DOUBLE LASH", "MASTERY" } };
            a[Sling] = new ItemDef { Id = Sling, Kind = ItemKind.Weapon, Name = "Ember Sling", Act = 2, Where = "Act II: a chest in the Rootbound Foundry", Mastery = "Ember Volley", Levels = new[] { "Flings an ember at the nearest enemy", "+40% range", "Double shot", "Embers pierce through 2 enemies", "MASTERY  Ember Volley: 5 piercing embers in a fan" }, Tags = new[] { "NEW", "RANGE", "DOUBLE SHOT", "PIERCE", "MASTERY" } };
            a[Hammer] = new ItemDef { Id = Hammer, Kind = ItemKind.Weapon, Name = "Bell Hammer", Act = 3, Where = "Act III: Brannoc's forge in the Ember Deep", Mastery = "Tolling Bell", Levels = new[] { "Slow, heavy blow that stuns everything around you", "Bigger shockwave", "Swings 25% faster", "MASTERY  Tolling Bell: every 3rd blow rings twice as wide" }, Tags = new[] { "NEW", "AREA", "SPEED", "MASTERY" } };
            a[Flail] = new ItemDef { Id = Flail, Kind = ItemKind.Weapon, Name = "Chain Flail", Act = 4, Where = "Act IV: the Ashen Wood", Mastery = "Comet Ring", Levels = new[] { "An ember on a chain circles you", "+1 ember ball", "Longer chain, faster spin", "MASTERY  Comet Ring: 3 balls that set enemies on fire" }, Tags = new[] { "NEW", "+1 BALL", "REACH", "MASTERY" } };
            // Starting items use Act 0 and a Where text saying the item is carried from the start,
            // not an act where it is found.
            a[Flask] = new ItemDef { Id = Flask, Kind = ItemKind.Tool, Name = "Oil Flask", StartsUnlocked = true, Act = 0, Where = "Carried from Emberfall", Mastery = "Everburning", Levels = new[] { "Lantern burns 15% slower", "Burns 15% slower again", "Burns 15% slower again", "MASTERY  Everburning: the lantern never drops below 25%" }, Tags = new[] { "NEW", "SLOWER BURN", "SLOWER BURN", "MASTERY" } };
            a[Heart] = new ItemDef { Id = Heart, Kind = ItemKind.Tool, Name = "Iron Heart", StartsUnlocked = true, Act = 0, Where = "Carried from Emberfall", Mastery = "Second Wind", Levels = new[] { "+3 max health, heal 3", "+3 max health, heal 3", "+3 max health, heal 3", "MASTERY  Second Wind: once per room, survive a killing blow" }, Tags = new[] { "NEW", "+HEALTH", "+HEALTH", "MASTERY" } };
            a[Boots] = new ItemDef { Id = Boots, Kind = ItemKind.Tool, Name = "Swift Boots", Act = 2, Where = "Act II: a smith's old boots at the Maker's Door", Mastery = "Shadow Step", Levels = new[] { "+15 move speed", "+15 move speed", "MASTERY  Shadow Step: stamina refills twice as fast and your dash burns enemies you pass" }, Tags = new[] { "NEW", "SPEED", "MASTERY" } };
            a[Charm] = new ItemDef { Id = Charm, Kind = ItemKind.Tool, Name = "Bell Charm", Act = 1, Where = "Act I: Ansel's bell in the Quiet Chapel", Mastery = "Homecoming", Levels = new[] { "Wisps fly to you from farther, +3 fuel each", "Even farther, +3 fuel each", "MASTERY  Homecoming: every wisp heals 0.5 health" }, Tags = new[] { "NEW", "MAGNET", "MASTERY" } };
            a[Whetstone] = new ItemDef { Id = Whetstone, Kind = ItemKind.Tool, Name = "Whetstone", Act = 1, Where = "Act I: Brannoc's whetstone, in a chest in the Bone Pit", Mastery = "Keen Edge", Levels = new[] { "+20% damage for all weapons", "+20% damage", "+20% damage", "MASTERY  Keen Edge: 20% chance to deal triple damage" }, Tags = new[] { "NEW", "DAMAGE", "DAMAGE", "MASTERY" } };
            // All four spells are found in Act III, which is where SpellSlots opens the first
            // spell slot.
            a[Heal] = new ItemDef { Id = Heal, Kind = ItemKind.Spell, Name = "Heal", Act = 3, Where = "Act III: the Ember Deep", Mastery = "Renewal", Levels = new[] { "Below 40% health: heal 35%", "Heals 45%, recharges faster", "MASTERY  Renewal: heals 55% and cleanses burns" }, Tags = new[] { "NEW", "STRONGER", "MASTERY" } };
            a[Poison] = new ItemDef { Id = Poison, Kind = ItemKind.Spell, Name = "Poison", Act = 3, Where = "Act III: the Ember Deep", Mastery = "Plague Cloud", Levels = new[] { "Drops a poison cloud on the biggest group of enemies", "Bigger, longer cloud", "MASTERY  Plague Cloud: two clouds at once" }, Tags = new[] { "NEW", "AREA", "MASTERY" } };
            a[Haste] = new ItemDef { Id = Haste, Kind = ItemKind.Spell, Name = "Haste", Act = 3, Where = "Act III: the Ember Deep", Mastery = "Quickening", Levels = new[] { "When surrounded: move and attack 40% faster for 5 s", "Lasts 7 s", "MASTERY  Quickening: 60% faster" }, Tags = new[] { "NEW", "LONGER", "MASTERY" } };
            a[Rage] = new ItemDef { Id = Rage, Kind = ItemKind.Spell, Name = "Rage", Act = 3, Where = "Act III: the Ember Deep", Mastery = "Wrath", Levels = new[] { "Hurt or facing a boss: +60% damage for 6 s", "+80% damage", "MASTERY  Wrath: +100% damage and knockback" }, Tags = new[] { "NEW", "STRONGER", "MASTERY" } };
            // The only weapon with StartsUnlocked set. It has five level lines like Ember Rope and
            // Ember Sling.
            a[Knife] = new ItemDef { Id = Knife, Kind = ItemKind.Weapon, Name = "Keeper's Knife", StartsUnlocked = true, Act = 0, Where = "Your own knife, from the start", Mastery = "Ember Blade", Levels = new[] { "Quick stabs at an enemy right next to you. Get close", "+40% damage", "Stabs 25% faster", "Lunge: the knife reaches 35% farther", "MASTERY  Ember Blade: wounds burn, and every 5th stab bursts into a ring of flame" }, Tags = new[] { "NEW", "DAMAGE", "SPEED", "LUNGE", "MASTERY" } };
            All = a;
        }
    }
}
