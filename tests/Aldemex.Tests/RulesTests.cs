/*
 * Pins game rules that are pure functions of their inputs: how upgrade levels fold into a Stats,
 * how each room maps to its checkpoint, and how many weapon and spell slots are open.
 */
using Xunit;

namespace Aldemex.Tests
{
    public class RulesTests
    {
        [Fact]
        public void UpgradesFoldLevelsIntoStats()
        {
            var s = new Stats();
            Upgrades.Apply(new[] { 2, 1, 2, 1, 1, 3 }, s);
            Assert.Equal(14f, s.MaxHp);
            // Burn is compared to four decimal places, since 0.92 has no exact float value.
            Assert.Equal(0.92f, s.Burn, 4);
            Assert.Equal(2f, s.Dmg);
            Assert.Equal(160f, s.Speed);
            Assert.Equal(58f, s.Range);
            Assert.Equal(16f, s.WispFuel);

            var untouched = new Stats();
            // A one-entry level array must leave a fresh Stats at its default MaxHp of 10.
            Upgrades.Apply(new[] { 5 }, untouched);
            Assert.Equal(10f, untouched.MaxHp);
        }

        [Fact]
        public void CheckpointIsTheNearestAtOrBeforeTheRoom()
        {
            for (int room = 0; room < Campaign.Rooms.Length; room++)
            {
                int cp = Campaign.CheckpointFor(room);
                Assert.True(cp <= room && Campaign.IsCheckpoint(cp));
                for (int r = cp + 1; r <= room; r++) Assert.False(Campaign.IsCheckpoint(r));
            }
            // Out-of-range rooms are clamped: a negative room maps to 0, and a room far past the
            // end maps to the last room's checkpoint.
            Assert.Equal(0, Campaign.CheckpointFor(-3));
            Assert.Equal(Campaign.CheckpointFor(Campaign.Rooms.Length - 1), Campaign.CheckpointFor(99));
        }

        [Fact]
        public void SlotsOpenWithTheActs()
        {
            Assert.Equal(1, Items.WeaponSlots(1, false));
            Assert.Equal(2, Items.WeaponSlots(1, true));
            Assert.Equal(2, Items.WeaponSlots(2, false));
            Assert.Equal(3, Items.WeaponSlots(4, false));
            Assert.Equal(Items.MaxWeaponSlots, Items.WeaponSlots(5, false));
            Assert.Equal(0, Items.SpellSlots(2));
            Assert.Equal(1, Items.SpellSlots(5));
            Assert.Equal(Items.MaxSpellSlots, Items.SpellSlots(6));
        }
    }
}
