/*
 * Drives a Game directly, without menus. The constructor loads the art, builds a root object and a
 * Game, and starts an attempt. Each Step ticks and draws one 1/60 s frame and then advances the
 * host frame. The tests load rooms from Campaign.Rooms and check four things: a walk that ends at
 * a wall, a shielded boss that takes no harm from a poison cloud, and the floor accents. For the
 * accents they check the parent, the positions after a reload, their absence in boss rooms, and
 * SetVisible on their renderers.
 */
using System.Collections.Generic;
using Aldemex;
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    public class GameTests : EngineTests
    {
        const float Dt = 1f / 60f;
        readonly Transform root;
        readonly Game game;

        public GameTests()
        {
            // As GameRoot.Awake builds it, and StartAttempt with the new game's loadout: the knife.
            Art.Load();
            root = new GameObject("Aldemex").transform;
            game = new Game(root, new Lighting(root));
            game.StartAttempt(new int[6], new List<int>(), new int[4], new List<int> { 13 }, new List<int> { 1 });
        }

        static RoomDef Room(string id)
        {
            // Gives null for an id that is not in the campaign.
            foreach (RoomDef d in Campaign.Rooms) if (d.Id == id) return d;
            return null;
        }

        void Step(Vector2 input)
        {
            game.Tick(Dt, input, false);
            game.Draw(Dt);
            Host.Frame();
        }

        /// <summary>
        /// The search is depth-first over every descendant, not only direct children, and it keeps
        /// every match, so nested or repeated names are all gathered.
        /// </summary>
        static void Collect(Transform t, string name, List<Transform> into)
        {
            foreach (Transform c in t)
            {
                if (c.name == name) into.Add(c);
                Collect(c, name, into);
            }
        }

        List<Transform> Accents()
        {
            var list = new List<Transform>();
            Collect(root, "Accent", list);
            return list;
        }

        [Fact]
        public void WalkingMovesTheKeeperUntilAWallStopsIt()
        {
            game.Load(Room("P1"));
            Vector2 start = game.P;
            // 210 frames at 1/60 s is 3.5 s of walking east; the 30 frames after that check that x
            // no longer changes.
            for (int i = 0; i < 210; i++) Step(new Vector2(1f, 0f));
            float stopped = game.P.x;
            for (int i = 0; i < 30; i++) Step(new Vector2(1f, 0f));
            Assert.Equal(stopped, game.P.x);
            // Row 10 is open up to the east wall at x = 608, and the Keeper reaches 9 px each way.
            Assert.InRange(game.P.x, 590f, 599f);
            // Pushing only east must not move the Keeper up or down.
            Assert.Equal(start.y, game.P.y);
        }

        [Fact]
        public void AShieldedBellowsTakesNothingFromAPoisonCloud()
        {
            // The Poison spell alone, so nothing but its cloud reaches the bellows.
            game.StartAttempt(new int[6], new List<int>(), new int[4], new List<int> { Items.Poison }, new List<int> { 1 });
            game.Load(Campaign.Rooms[Campaign.BossTwoRoom]);
            game.DebugBossHp(0.49f);
            Step(Vector2.zero);
            Assert.True(game.BellowsShielded);
            float hp = game.Boss.Hp;
            // The Keeper stands at its edge, so the shades that come with the shield gather there.
            game.P = game.Boss.P + new Vector2(game.Boss.R + 12f, 0f);
            // A room's spells wait 2 s before their first cast; the cloud then stings for 3 s. The
            // Keeper's health is kept full through the shades' blows.
            var clouds = new List<Transform>();
            // 300 frames is 5 s, which covers the 2 s wait and most of the 3 s sting. The first
            // Poison objects found are kept, so the next assert proves that a cloud appeared.
            for (int i = 0; i < 300; i++) { game.S.Hp = game.S.MaxHp; Step(Vector2.zero); if (clouds.Count == 0) Collect(root, "Poison", clouds); }
            Assert.NotEmpty(clouds);
            // With a cloud seen and the boss's health unchanged, the shield held for the whole
            // window.
            Assert.Equal(hp, game.Boss.Hp);
        }

        [Fact]
        public void ARoomWithAccentsGetsThemUnderTheRoomTheSameEachTime()
        {
            RoomDef def = Room("A1-3");
            Assert.True(FloorAccents.On(def));
            game.Load(def);
            Host.Frame();
            List<Transform> first = Accents();
            Assert.NotEmpty(first);
            // Every accent must hang directly under the room's own object, named "Room " plus the
            // id.
            foreach (Transform a in first) Assert.Equal("Room A1-3", a.parent.name);
            var at = new List<Vector3>();
            foreach (Transform a in first) at.Add(a.localPosition);

            // Loading the same room again must give the same local positions in the same order,
            // because the lists are compared element by element.
            game.Load(def);
            Host.Frame();
            var again = new List<Vector3>();
            foreach (Transform a in Accents()) again.Add(a.localPosition);
            Assert.Equal(at, again);
        }

        [Fact]
        public void BossRoomsKeepABareFloor()
        {
            RoomDef def = Room("A1-7");
            // FloorAccents.On rejects this room, and the Load that follows must add no accents.
            Assert.False(FloorAccents.On(def));
            game.Load(def);
            Host.Frame();
            Assert.Empty(Accents());
        }

        [Fact]
        public void SetVisibleHidesAndShowsTheLiveAccents()
        {
            game.Load(Room("A2-1"));
            Host.Frame();
            FloorAccents.SetVisible(false);
            // Hidden accents stay in the tree with their SpriteRenderer disabled. This loop passes
            // trivially if there are none; the NotEmpty check below covers that case.
            foreach (Transform a in Accents()) Assert.False(a.GetComponent<SpriteRenderer>().enabled);
            FloorAccents.SetVisible(true);
            List<Transform> shown = Accents();
            Assert.NotEmpty(shown);
            foreach (Transform a in shown) Assert.True(a.GetComponent<SpriteRenderer>().enabled);
        }
    }
}
