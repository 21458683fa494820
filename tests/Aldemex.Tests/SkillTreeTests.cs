/*
 * Checks the skill tree against Stats, skills and the save. Learned stat nodes must change the
 * Stats fields they name. Learned notables and keystones must each give a skill. Loading a save
 * must keep only the learned ids the node table holds. The tests run on the EngineTests base, and
 * the load test goes through SaveStore's write and then its read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    public class SkillTreeTests : EngineTests
    {
        /// <summary>
        /// Returns all nodes of branch b in table order, so a First call on the result picks the
        /// earliest node of each kind.
        /// </summary>
        static List<SkillNode> BranchNodes(int b)
        {
            return SkillTree.Nodes.Where(n => n.Branch == b).ToList();
        }

        [Fact]
        public void ApplyAddsLearnedStatNodesToStats()
        {
            SkillNode rope = SkillTree.Nodes.First(n => n.Stat == TreeStat.RopePct);
            SkillNode hp = SkillTree.Nodes.First(n => n.Stat == TreeStat.MaxHp);
            SkillNode burn = SkillTree.Nodes.First(n => n.Stat == TreeStat.BurnSlowerPct);
            SkillNode dmg = SkillTree.Nodes.First(n => n.Stat == TreeStat.DamagePct);
            SkillNode notable = SkillTree.Nodes.First(n => n.Kind == NodeKind.Notable);
            var s = new Stats();
            SkillTree.Apply(new List<int> { rope.Id, hp.Id, burn.Id, dmg.Id, notable.Id }, s);

            var fresh = new Stats();
            // Percent nodes add on top of a base of 1, so a RopePct Value of 10 gives 1.1, while
            // the Sling entry stays unchanged.
            Assert.Equal(1f + rope.Value / 100f, s.WeaponMult[Items.Rope], 4);
            Assert.Equal(fresh.WeaponMult[Items.Sling], s.WeaponMult[Items.Sling]);
            Assert.Equal(fresh.MaxHp + hp.Value, s.MaxHp, 4);
            Assert.Equal(fresh.Burn * (1f - burn.Value / 100f), s.Burn, 4);
            Assert.Equal(fresh.Speed, s.Speed);
            // Damage goes on Dmg, which RecomputeStats keeps while it sets DmgMult from the items.
            Assert.Equal(fresh.Dmg * (1f + dmg.Value / 100f), s.Dmg, 4);
            Assert.Equal(fresh.DmgMult, s.DmgMult);
        }

        [Fact]
        public void KeystonesYieldTheSkillsOfLearnedNodes()
        {
            List<SkillNode> branch = BranchNodes(0);
            SkillNode minor = branch.First(n => n.Kind == NodeKind.Minor);
            SkillNode notable = branch.First(n => n.Kind == NodeKind.Notable);
            SkillNode keystone = branch.First(n => n.Kind == NodeKind.Keystone);

            var skills = SkillTree.Keystones(new List<int> { minor.Id, notable.Id, keystone.Id }).ToList();

            // The Minor node yields no skill, and the notable's and keystone's skills come back in
            // the order their ids were passed.
            Assert.Equal(new List<int> { notable.Keystone, keystone.Keystone }, skills);
            Assert.All(skills, k => Assert.InRange(k, 0, Skills.Count - 1));
        }

        [Fact]
        public void LoadDropsLearnedIdsTheTableDoesNotHold()
        {
            int kept = BranchNodes(2)[0].Id;
            SaveStore.Write(new SaveData { treeVersion = 1,
                skills = new List<int> { 0, kept, SkillTree.Nodes.Count, -2 } });

            SaveData loaded = SaveStore.Load();

            Assert.Equal(new List<int> { kept }, loaded.skills);
        }
    }
}
