using System.Reflection;
using Aldemex;
using UnityEngine;
using Xunit;

namespace Aldemex.Tests
{
    public class MusicTests
    {
        readonly AudioSource[] sources;

        public MusicTests()
        {
            Host.Reset();
            Sfx.Init(new GameObject("Aldemex").transform);
            Sfx.MusicVol = 1f;
            // Sfx builds its audio once per process, so the sources are read from Music itself.
            sources = (AudioSource[])typeof(Music).GetField("sources", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        float Vol(Track t) => sources[(int)t].volume;

        static void Seconds(float s)
        {
            for (float t = 0f; t < s; t += 1f / 60f) Music.Tick(1f / 60f);
        }

        [Fact]
        public void PlayBringsTheWantedTrackUpAndTheOthersDown()
        {
            Music.Play(Track.Menu, 0.9f);
            Seconds(4f);
            Music.Play(Track.Crypt, 0.8f);
            Seconds(0.5f);
            Assert.InRange(Vol(Track.Crypt), 0.3f, 0.75f);
            Assert.InRange(Vol(Track.Menu), 0.15f, 0.6f);
            Seconds(4f);
            Assert.Equal(0.8f, Vol(Track.Crypt), 2);
            Assert.Equal(0f, Vol(Track.Menu), 2);
            Assert.Equal(0f, Vol(Track.Boss), 2);
            Assert.True(sources[(int)Track.Crypt].loop);
        }

        [Fact]
        public void ALowerMusicVolumeLowersTheTrack()
        {
            Music.Play(Track.Boss, 1f);
            Seconds(4f);
            Assert.Equal(1f, Vol(Track.Boss), 2);
            Sfx.MusicVol = 0.4f;
            Seconds(4f);
            Assert.Equal(0.4f, Vol(Track.Boss), 2);
        }

        [Fact]
        public void TrackNoneSilencesAll()
        {
            Music.Play(Track.Menu, 1f);
            Seconds(4f);
            Music.Play(Track.None, 1f);
            Seconds(6f);
            foreach (Track t in new[] { Track.Menu, Track.Crypt, Track.Boss }) Assert.Equal(0f, Vol(t), 2);
        }
    }
}
