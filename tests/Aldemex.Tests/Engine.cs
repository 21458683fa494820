using System;
using System.Collections.Generic;
using System.IO;
using Player;
using UnityEngine;
using Xunit;

// The engine stand-in is one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aldemex.Tests
{
    /// <summary>
    /// Each test starts on a fresh engine and an empty save and settings folder, removed when it
    /// ends. SaveStore resolves its folder once per process, so every test shares this one.
    /// </summary>
    public abstract class EngineTests : IDisposable
    {
        protected static readonly string SaveDir = Path.Combine(Path.GetTempPath(), "aldemex-tests-" + Environment.ProcessId);
        protected static string SavePath => Path.Combine(SaveDir, "aldemex_save.json");
        protected readonly StringWriter Out = new StringWriter();

        protected EngineTests()
        {
            Host.Reset();
            Host.PersistentDataPath = SaveDir;
            if (Directory.Exists(SaveDir)) Directory.Delete(SaveDir, true);
            Directory.CreateDirectory(SaveDir);
        }

        public void Dispose()
        {
            if (Directory.Exists(SaveDir)) Directory.Delete(SaveDir, true);
        }

        /// <summary>Boots the game as the Player does.</summary>
        protected static void Boot() => Driver.Boot();

        /// <summary>Runs Player commands: wait, press, hold, click, click LABEL, drag NAME VALUE.</summary>
        protected void Do(params string[] commands)
        {
            foreach (string c in commands) Driver.Do(c, Out);
        }

        protected static List<string> Screen => Driver.Screen();
    }
}
