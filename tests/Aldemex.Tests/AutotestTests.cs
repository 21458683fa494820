/*
 * Runs the built Player as a separate dotnet process with its autotest flags, a shots folder and
 * this test's save folder. It then checks that the output reports the autotest pass, that the exit
 * code is 0 and that the save file was written there.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Aldemex.Tests
{
    public class AutotestTests : EngineTests
    {
        [Fact]
        public void TheGamesOwnSweepPlaysTheDemoThroughAndPasses()
        {
            string dir = SaveDir;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            // The settings go to the persistent data folder under HOME: the test's own.
            start.Environment["HOME"] = dir;
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"),
                "-lbAutotest", "-lbShots", Path.Combine(dir, "shots"), "-lbSaveDir", dir })
                start.ArgumentList.Add(a);
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Close();
                // All output is read before WaitForExit, so a full output pipe cannot stall the
                // child while the test waits.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Contains("[LB] AUTOTEST PASS", output);
                Assert.Equal(0, p.ExitCode);
            }
            Assert.True(File.Exists(Path.Combine(dir, "aldemex_save.json")));
        }
    }
}
