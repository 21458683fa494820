using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    public class MusicTests : EngineTests
    {
        /// <summary>
        /// Each track's volume, by Track, a few seconds into the attempt saved in that room. Sfx
        /// builds its audio once per process, so the sources are read from Music itself.
        /// </summary>
        float[] VolumesIn(int room)
        {
            Host.Reset();
            SaveStore.Write(new SaveData { treeVersion = 1, expansionVersion = 1, pointsVersion = 2, onboardingVersion = 1, forgeVersion = 1,
                openingSeen = true, prologueDone = true, dashUnlocked = true, dashTutorialDone = true,
                runActive = true, runRoom = room, runItems = new List<int> { Items.Knife }, runLevels = new List<int> { 1 } });
            Boot();
            Do("wait 0.5", "click Continue", "wait 1.2");
            for (int i = 0; i < 80 && GameRoot.I.Mode != Mode.Play; i++) Do(GameRoot.I.Mode == Mode.Dialogue ? "press Space" : "wait 0.1");
            Do("wait 4");
            var sources = (AudioSource[])typeof(Music).GetField("sources", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return sources.Select(s => s?.volume ?? 0f).ToArray();
        }

        [Fact]
        public void ACryptRoomPlaysTheCryptTrackAndABossRoomTheBossTrack()
        {
            float[] crypt = VolumesIn(4);
            Assert.Equal(0.8f * Sfx.MusicVol, crypt[(int)Track.Crypt], 2);
            Assert.Equal(0f, crypt[(int)Track.Menu], 2);
            Assert.Equal(0f, crypt[(int)Track.Boss], 2);

            float[] boss = VolumesIn(Campaign.BossOneRoom);
            Assert.Equal(Sfx.MusicVol, boss[(int)Track.Boss], 2);
            Assert.Equal(0f, boss[(int)Track.Crypt], 2);
        }
    }
}
