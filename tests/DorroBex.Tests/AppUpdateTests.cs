/*
 * Serves the repository's stubs/update folder with Python's static file server on port 8765 and
 * checks the update service against it. The folder is found by walking up from the test's output
 * folder to the solution file. The test polls the port until it accepts a connection, then checks
 * for a newer release. It then points HOME at a temporary folder so the download lands there, and
 * compares the saved bytes with the served file. The finally block stops the server, restores HOME
 * and deletes the folder even when an assertion fails.
 */
using System.Diagnostics;
using System.Net.Sockets;
using DorroBex.App.Services;

namespace DorroBex.Tests;

/// <summary>The App's update check and download, with its shipped settings, against the
/// release-feed stand-in in stubs/update served as the README says.</summary>
public class AppUpdateTests
{
    [Fact]
    public async Task Check_finds_the_stand_ins_newer_release_and_download_saves_the_served_file()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DorroBex.slnx"))) root = Path.GetDirectoryName(root)!;
        var feed = Path.Combine(root, "stubs", "update");
        using var server = Process.Start("python3", ["-m", "http.server", "8765", "--directory", feed]);
        var home = Directory.CreateTempSubdirectory().FullName;
        var savedHome = Environment.GetEnvironmentVariable("HOME");
        try
        {
            // Up to 100 tries, 100 ms apart, gives the server about ten seconds to start before
            // the test fails.
            for (var tries = 0; !Listening(8765); tries++)
            {
                Assert.True(tries < 100, "the stand-in feed did not start");
                await Task.Delay(100);
            }
            var info = await UpdateService.CheckAsync(CancellationToken.None);
            Assert.NotNull(info);
            Assert.Equal("v1.1.0", info.Version);

            // Downloads go to the user's Downloads folder; HOME points it at a scratch folder.
            Environment.SetEnvironmentVariable("HOME", home);
            var fractions = new List<double>();
            var path = await UpdateService.DownloadAsync(info, new SyncProgress(fractions), CancellationToken.None);
            Assert.Equal(Path.Combine(home, "Downloads", "DorroBex-Setup-1.1.0.txt"), path);
            Assert.Equal(File.ReadAllBytes(Path.Combine(feed, "DorroBex-Setup-1.1.0.txt")), File.ReadAllBytes(path));
            // The last progress report must be exactly 1.0.
            Assert.Equal(1.0, fractions[^1]);
        }
        finally
        {
            server.Kill();
            Environment.SetEnvironmentVariable("HOME", savedHome);
            Directory.Delete(home, true);
        }
    }

    private static bool Listening(int port)
    {
        try { using var client = new TcpClient("localhost", port); return true; }
        catch (SocketException) { return false; }
    }

    private sealed class SyncProgress(List<double> seen) : IProgress<double>
    {
        /// <summary>
        /// Records each report at once on the reporting thread. Progress&lt;T&gt; would instead
        /// post reports to a captured context, and some might not have arrived when DownloadAsync
        /// returns.
        /// </summary>
        public void Report(double value) => seen.Add(value);
    }
}
