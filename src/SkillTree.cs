/*
 * Builds a fixed skill tree of 43 nodes: a root plus five branches, each a chain. Every node's
 * Parent is the node before it in its branch, so a branch is learned in order. The static
 * constructor assigns ids, branches, parents and map positions from one row per branch. Owned and
 * CanLearn check a save's learned ids against those parents. Notable and Keystone nodes grant a
 * Skills id, read through Keystones, while Minor nodes change a stat when Apply folds a learned
 * list into a run's Stats. Icon and ColorOf give each node's picture and colour.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Aldemex
{
    /// <summary>
    /// One tree node. The factory helpers set the kind, cost and text, and the static constructor
    /// fills Id, Branch, Parent and Pos.
    /// </summary>
    public sealed class SkillNode
    {
        public int Id;
        /// <summary>
        /// Points to learn the node: 1 for a Minor, 2 for a Notable and 3 for a Keystone, as the
        /// helpers set them. The root keeps 0.
        /// </summary>
        public int Cost;
        public NodeKind Kind;
        public string Name;
        public string Desc;
        public TreeStat Stat;
        /// <summary>
        /// Read only by Apply. Notable, Keystone and root nodes keep 0, and a 0 leaves every Apply
        /// case unchanged: it multiplies by 1 or adds 0.
        /// </summary>
        public float Value;
        /// <summary>
        /// Parent holds a node id, Branch a branch index and Keystone the Skills id the node grants,
        /// each -1 for none. Check for -1 before using one as an index.
        /// </summary>
        public int Parent = -1;        // -1 for none
        public int Branch = -1;         // -1 for none
        public int Keystone = -1;       // -1 for none
        /// <summary>
        /// Offset from the root, which stays at the zero vector.
        /// </summary>
        public Vector2 Pos;
    }

    // The skill tree: a root with five branches, learned with skill points from bosses.
    public static class SkillTree
    {
        /// <summary>
        /// A node's Branch indexes this array, and the order sets each branch's angle in the static
        /// constructor.
        /// </summary>
        public static readonly string[] Branch = { "FLAME", "LANTERN", "WANDERER", "ARMS", "SPELLCRAFT" };
        /// <summary>
        /// Parallel to Branch and read by ColorOf.
        /// </summary>
        public static readonly string[] BranchColor = { "#ff8a2a", "#ffe27a", "#5fae86", "#9fd8e8", "#b58cf0" };
        /// <summary>
        /// Id equals the index. Node 0 is the root; every other node's Parent is the node before it
        /// in its branch.
        /// </summary>
        public static readonly List<SkillNode> Nodes = new List<SkillNode>();

        // Minor nodes add a stat: Pct stats count Value in percent, the rest in the Stats field's own units.
        static SkillNode Minor(string name, string desc, TreeStat stat, float value)
        {
            return new SkillNode { Kind = NodeKind.Minor, Cost = 1, Name = name, Desc = desc, Stat = stat, Value = value };
        }
        /// <summary>
        /// Notable and Keystone differ only in Kind and Cost. Both copy their text from Skills and
        /// store the skill id in Keystone, so Icon and Keystones treat them alike.
        /// </summary>
        static SkillNode Notable(int skill)
        {
            return new SkillNode { Kind = NodeKind.Notable, Cost = 2, Name = Skills.Name[skill], Desc = Skills.Desc[skill], Keystone = skill };
        }
        static SkillNode Keystone(int skill)
        {
            return new SkillNode { Kind = NodeKind.Keystone, Cost = 3, Name = Skills.Name[skill], Desc = Skills.Desc[skill], Keystone = skill };
        }

        /// <summary>
        /// The root is added first so it takes Id 0. Branch nodes then take ids in row order: FLAME
        /// 1-8, LANTERN 9-16, WANDERER 17-24, ARMS 25-34 (ten nodes) and SPELLCRAFT 35-42.
        /// </summary>
        static SkillTree()
        {
            Nodes.Add(new SkillNode { Id = 0, Kind = NodeKind.Start, Name = "The Lantern",
                Desc = "Your tree grows from here, out along five branches. Learn the first skill of any branch to begin." });
            // One row per branch, in Branch order, from the root outward.
            SkillNode[][] branches =
            {
                new[] {
                    Minor("Hot Coals", "+5% damage with every weapon.", TreeStat.DamagePct, 5f),
                    Notable(Skills.Kindling),
                    Minor("Tinder", "+3% chance for your hits to set enemies on fire.", TreeStat.Ignite, 0.03f),
                    Notable(Skills.FanFlames),
                    Minor("Flashpoint", "+3% chance for a hit to deal triple damage.", TreeStat.Crit, 0.03f),
                    Notable(Skills.EmberBurst),
                    Minor("Roaring Fire", "+5% damage with every weapon.", TreeStat.DamagePct, 5f),
                    Keystone(Skills.Bonfire) },
                new[] {
                    Minor("Polished Glass", "Your lantern light reaches 8% farther.", TreeStat.LightPct, 8f),
                    Notable(Skills.SteadyFlame),
                    Minor("Trimmed Wick", "Your lantern burns 6% slower.", TreeStat.BurnSlowerPct, 6f),
                    Notable(Skills.Hearthwarmth),
                    Minor("Sealed Lamp", "Hits drain 10% less fuel.", TreeStat.FuelGuardPct, 10f),
                    Notable(Skills.DeepReservoir),
                    Minor("Warm Heart", "+2 max health.", TreeStat.MaxHp, 2f),
                    Keystone(Skills.UndyingFlame) },
                new[] {
                    Minor("Quick Feet", "+8 move speed.", TreeStat.Speed, 8f),
                    Notable(Skills.LightStep),
                    Minor("Wisp Call", "Wisps fly to you from 20 farther.", TreeStat.Magnet, 20f),
                    Notable(Skills.Scavenger),
                    Minor("Deep Breath", "Stamina for your dash refills 10% faster.", TreeStat.DashPct, 10f),
                    Notable(Skills.Evasion),
                    Minor("Bright Wisps", "+2 lantern fuel per wisp.", TreeStat.WispFuel, 2f),
                    Keystone(Skills.Afterimage) },
                new[] {
                    Minor("Quick Hands", "All weapons attack 5% faster.", TreeStat.AttackSpeedPct, 5f),
                    Notable(Skills.QuickDraw),
                    Minor("Rope Craft", "The Ember Rope deals 10% more damage.", TreeStat.RopePct, 10f),
                    Notable(Skills.HeavyHands),
                    Minor("Sling Craft", "The Ember Sling deals 10% more damage.", TreeStat.SlingPct, 10f),
                    Minor("Hammer Craft", "The Bell Hammer deals 10% more damage.", TreeStat.HammerPct, 10f),
                    Notable(Skills.RopeEdge),
                    Minor("Flail Craft", "The Chain Flail deals 10% more damage.", TreeStat.FlailPct, 10f),
                    Minor("Long Reach", "Weapons hit 6 farther.", TreeStat.Range, 6f),
                    Keystone(Skills.HunterEye) },
                new[] {
                    Minor("Focus", "Spells are 8% stronger.", TreeStat.SpellPowerPct, 8f),
                    Notable(Skills.SwiftCasting),
                    Minor("Quick Words", "Spells recharge 8% faster.", TreeStat.SpellCdPct, 8f),
                    Notable(Skills.PotentSpells),
                    Minor("Deep Focus", "Spells are 8% stronger.", TreeStat.SpellPowerPct, 8f),
                    Notable(Skills.LingeringMagic),
                    Minor("Quicker Words", "Spells recharge 8% faster.", TreeStat.SpellCdPct, 8f),
                    Keystone(Skills.SpellWard) },
            };
            for (int b = 0; b < branches.Length; b++)
            {
                // Branches fan out 72° apart, the first pointing up; nodes step 90 units outward.
                float a = (90f + 72f * b) * Mathf.Deg2Rad;
                // b = 0 gives 90°, so dir is (0, 1). b = 1 gives 162°, and b = 4 gives 378°, the
                // same direction as 18°.
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Each branch's first node hangs from the root. Every later node then hangs from
                // the one just added.
                int parent = 0;
                for (int k = 0; k < branches[b].Length; k++)
                {
                    SkillNode n = branches[b][k];
                    // Id is taken from the count before the Add, so it always equals the node's
                    // index in Nodes.
                    n.Id = Nodes.Count; n.Branch = b; n.Parent = parent;
                    // The first node sits 130 units out and each next one 90 farther: FLAME's
                    // eighth node (k = 7) is 760 straight up, and the tenth ARMS node is at 940.
                    n.Pos = dir * (130f + 90f * k);
                    Nodes.Add(n);
                    parent = n.Id;
                }
            }
        }

        /// <summary>
        /// There is no bounds check, like Items.Get.
        /// </summary>
        public static SkillNode Get(int id) { return Nodes[id]; }

        // The tree opens once Act I is complete.
        public static bool Open(SaveData s) { return s.act1Complete; }

        /// <summary>
        /// The root counts as owned for every save, so the first node of each branch becomes
        /// learnable once the tree is open.
        /// </summary>
        public static bool Owned(SaveData s, int id) { return id == 0 || s.skills.Contains(id); }

        public static bool CanLearn(SaveData s, int id)
        {
            // The root can never be learned because it is already owned. Node 10 needs node 9, and
            // node 9 needs only the root.
            return Open(s) && !Owned(s, id) && Owned(s, Nodes[id].Parent);
        }

        public static Color ColorOf(SkillNode n)
        {
            // The root's Branch is -1, so it takes the fallback colour instead of indexing
            // BranchColor.
            return Px.Hex(n.Branch < 0 ? "#ffb347" : BranchColor[n.Branch]);
        }

        public static Sprite Icon(SkillNode n)
        {
            // Notables and Keystones show their skill's icon, so only Minor nodes and the root
            // reach the switch.
            if (n.Keystone >= 0) return Skills.Icon(n.Keystone);
            switch (n.Stat)
            {
                case TreeStat.DamagePct:      return Art.StatIcon[2];
                case TreeStat.Ignite:         return Art.SkillIcon[Skills.Kindling];
                case TreeStat.Crit:           return Art.ItemIcon[Items.Whetstone];
                case TreeStat.AttackSpeedPct: return Art.SkillIcon[Skills.QuickDraw];
                case TreeStat.MaxHp:          return Art.StatIcon[0];
                case TreeStat.BurnSlowerPct:  return Art.StatIcon[1];
                case TreeStat.LightPct:       return Art.SkillIcon[Skills.SteadyFlame];
                case TreeStat.FuelGuardPct:   return Art.ItemIcon[Items.Flask];
                case TreeStat.Speed:          return Art.StatIcon[3];
                case TreeStat.DashPct:        return Art.SkillIcon[Skills.LightStep];
                case TreeStat.Magnet:         return Art.ItemIcon[Items.Charm];
                case TreeStat.WispFuel:       return Art.StatIcon[5];
                case TreeStat.RopePct:        return Art.ItemIcon[Items.Rope];
                case TreeStat.SlingPct:       return Art.ItemIcon[Items.Sling];
                case TreeStat.HammerPct:      return Art.ItemIcon[Items.Hammer];
                case TreeStat.FlailPct:       return Art.ItemIcon[Items.Flail];
                case TreeStat.Range:          return Art.StatIcon[4];
                case TreeStat.SpellPowerPct:  return Art.SkillIcon[Skills.PotentSpells];
                case TreeStat.SpellCdPct:     return Art.SkillIcon[Skills.SwiftCasting];
                // Any stat without a case here gets the tree icon.
                default:                      return Art.TreeIcon;
            }
        }

        // The skills that learned Notable and Keystone nodes grant, for Game.Has.
        public static IEnumerable<int> Keystones(List<int> learned)
        {
            // Each learned id must be a valid index into Nodes. Minor nodes and the root are
            // skipped, since their Keystone stays -1.
            foreach (int id in learned)
                if (Nodes[id].Keystone >= 0) yield return Nodes[id].Keystone;
        }

        // Fold learned stat nodes into a run's fresh stats, after Upgrades.Apply.
        public static void Apply(List<int> learned, Stats s)
        {
            // In this method each field is either only multiplied or only added to, so the order
            // of the learned list does not change the result.
            foreach (int id in learned)
            {
                SkillNode n = Nodes[id];
                float v = n.Value;
                // Hot Coals and Roaring Fire compound: Dmg becomes ×1.05×1.05 = ×1.1025. With Dmg
                // at 2 and Keen Edge level 2, Upgrades.Apply makes 3 and this makes 3.15; in the
                // other order it would be 3.1.
                switch (n.Stat)
                {
                    // Damage goes on Dmg, which Upgrades.Apply has raised and RecomputeStats keeps.
                    case TreeStat.DamagePct:      s.Dmg         *= 1f + v / 100f; break;
                    // Ignite and Crit values are already fractions, such as 0.03, so they are
                    // added without dividing by 100.
                    case TreeStat.Ignite:         s.Ignite      += v; break;
                    case TreeStat.Crit:           s.Crit        += v; break;
                    case TreeStat.AttackSpeedPct: s.AttackSpeed += v / 100f; break;
                    case TreeStat.MaxHp:          s.MaxHp       += v; break;
                    // Slower burn and faster recharge compound, like Upgrades' Deep Wick.
                    case TreeStat.BurnSlowerPct:  s.Burn        *= 1f - v / 100f; break;
                    // Percent stats here are added as fractions: Polished Glass's 8 adds 0.08 to
                    // LightMult.
                    case TreeStat.LightPct:       s.LightMult   += v / 100f; break;
                    case TreeStat.FuelGuardPct:   s.FuelGuard   += v / 100f; break;
                    case TreeStat.Speed:          s.Speed       += v; break;
                    // Deep Breath's 10 scales DashMult by 0.9.
                    case TreeStat.DashPct:        s.DashMult    *= 1f - v / 100f; break;
                    case TreeStat.Magnet:         s.Magnet      += v; break;
                    case TreeStat.WispFuel:       s.WispFuel    += v; break;
                    // Indexed by weapon item ids, so WeaponMult needs at least Flail + 1, that is
                    // 4, entries.
                    case TreeStat.RopePct:        s.WeaponMult[Items.Rope]   += v / 100f; break;
                    case TreeStat.SlingPct:       s.WeaponMult[Items.Sling]  += v / 100f; break;
                    case TreeStat.HammerPct:      s.WeaponMult[Items.Hammer] += v / 100f; break;
                    case TreeStat.FlailPct:       s.WeaponMult[Items.Flail]  += v / 100f; break;
                    case TreeStat.Range:          s.Range       += v; break;
                    case TreeStat.SpellPowerPct:  s.SpellPower  += v / 100f; break;
                    // Quick Words and Quicker Words give SpellCd ×0.92×0.92 = ×0.8464, not ×0.84.
                    case TreeStat.SpellCdPct:     s.SpellCd     *= 1f - v / 100f; break;
                }
            }
        }
    }
}
