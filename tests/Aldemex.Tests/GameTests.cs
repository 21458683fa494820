using System.Collections.Generic;
using Aldemex;
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    public class GameTests
    {
        const float Dt = 1f / 60f;
        readonly Transform root;
        readonly Game game;

        public GameTests()
        {
            Host.Reset();
            // As GameRoot.Awake builds it, and StartAttempt with the new game's loadout: the knife.
            Art.Load();
            root = new GameObject("Aldemex").transform;
            game = new Game(root, new Lighting(root));
            game.StartAttempt(new int[6], new List<int>(), new int[4], new List<int> { 13 }, new List<int> { 1 });
        }

        static RoomDef Room(string id)
        {
            foreach (RoomDef d in Campaign.Rooms) if (d.Id == id) return d;
            return null;
        }

        void Step(Vector2 input)
        {
            game.Tick(Dt, input, false);
            game.Draw(Dt);
            Host.Frame();
        }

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
            for (int i = 0; i < 30; i++) Step(new Vector2(1f, 0f));
            Assert.True(game.P.x > start.x + 50f);
            for (int i = 0; i < 180; i++) Step(new Vector2(1f, 0f));
            float stopped = game.P.x;
            for (int i = 0; i < 30; i++) Step(new Vector2(1f, 0f));
            Assert.Equal(stopped, game.P.x);
            // Row 10 is open up to the east wall at x = 608, and the Keeper reaches 9 px each way.
            Assert.InRange(game.P.x, 590f, 599f);
            Assert.Equal(start.y, game.P.y);
        }

        [Fact]
        public void TheLanternBurnsFuelAndAWispRefillsIt()
        {
            game.Load(Room("P1"));
            game.S.Fuel = 50f;
            // The wisp 64 px north drifts in once inside the magnet, and is not reached in 0.2 s.
            for (int i = 0; i < 12; i++) Step(Vector2.zero);
            float burnt = game.S.Fuel;
            Assert.True(burnt < 50f);
            Assert.Equal(0, game.LightsFreed);
            for (int i = 0; i < 60 && game.LightsFreed == 0; i++) Step(Vector2.zero);
            Assert.Equal(1, game.LightsFreed);
            Assert.True(game.S.Fuel > burnt + game.S.WispFuel * 0.9f);
        }

        [Fact]
        public void WeaponsHurtAnEnemyInReachOnTheirOwn()
        {
            // The Keeper stands where he entered; the shades come to him.
            game.Load(Room("P2"));
            bool hurt = false;
            for (int i = 0; i < 600 && !hurt; i++)
            {
                Step(Vector2.zero);
                foreach (Enemy e in game.Enemies) if (e.Hp < e.MaxHp) hurt = true;
                if (game.Kills > 0) hurt = true;
            }
            Assert.True(hurt);
        }

        [Fact]
        public void ClearingTheRoomOpensTheDoor()
        {
            game.Load(Room("P2"));
            Step(Vector2.zero);
            Assert.False(game.DoorOpen);
            for (int i = 0; i < 1800 && game.Enemies.Count > 0; i++) Step(Vector2.zero);
            Assert.Empty(game.Enemies);
            Assert.False(game.IsDead);
            Assert.True(game.DoorOpen);
            Assert.True(game.JustCleared);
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
            foreach (Transform a in first) Assert.Equal("Room A1-3", a.parent.name);
            var at = new List<Vector3>();
            foreach (Transform a in first) at.Add(a.localPosition);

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
            foreach (Transform a in Accents()) Assert.False(a.GetComponent<SpriteRenderer>().enabled);
            FloorAccents.SetVisible(true);
            List<Transform> shown = Accents();
            Assert.NotEmpty(shown);
            foreach (Transform a in shown) Assert.True(a.GetComponent<SpriteRenderer>().enabled);
        }
    }
}
