using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Aldemex.Tests
{
    public class AutotestTests
    {
        [Fact]
        public void TheGamesOwnSweepPlaysTheDemoThroughAndPasses()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aldemex-autotest-" + Environment.ProcessId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"),
                "-lbAutotest", "-lbShots", Path.Combine(dir, "shots"), "-lbSaveDir", dir })
                start.ArgumentList.Add(a);
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Contains("[LB] AUTOTEST PASS", output);
                Assert.Equal(0, p.ExitCode);
            }
            Assert.True(File.Exists(Path.Combine(dir, "aldemex_save.json")));
        }
    }
}
