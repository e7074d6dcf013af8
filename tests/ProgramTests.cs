/*
 * Starts the built GarreMex.exe under mono in local smoke mode against a live site, with
 * XDG_DATA_HOME pointed at a fresh temp folder. The first line the program prints must be the
 * finished login navigation, and a per-origin runtime folder must appear under that data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace GarreMex.Desktop.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void LocalSmokeStartOpensTheSavedRouteWithItsOwnDataFolder()
        {
            var data = Path.Combine(Path.GetTempPath(), "program-" + Guid.NewGuid().ToString("N"));
            using (var site = new Site())
            {
                var origin = site.Origin.GetLeftPart(UriPartial.Authority);
                var start = new ProcessStartInfo("mono", "GarreMex.exe --local " + origin + " --smoke") {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false,
                    RedirectStandardInput = true, RedirectStandardOutput = true };
                start.EnvironmentVariables["XDG_DATA_HOME"] = data;
                using (var program = Process.Start(start))
                {
                    try
                    {
                        // The read runs as a task so a silent program fails after 40 seconds
                        // instead of hanging the test.
                        var first = Task.Run(() => program.StandardOutput.ReadLine());
                        Assert.True(first.Wait(TimeSpan.FromSeconds(40)), "GarreMex.exe printed nothing");
                        Assert.Equal("200 " + origin + "/community/#/login", first.Result);
                        // The per-origin folder is named by the first 20 characters of
                        // Vault.Digest of the origin.
                        var key = Vault.Digest(origin).Substring(0, 20);
                        Assert.True(Directory.Exists(Path.Combine(data, "GarreMex", "Community Desktop", key, "runtime")));
                    }
                    finally { program.Kill(); }
                }
            }
            Directory.Delete(data, true);
        }
    }
}
