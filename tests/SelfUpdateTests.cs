/*
 * Tests the launcher's self-update. One test runs a copied launcher under mono that downloads a
 * longer exe from a local server, swaps it in and restarts. The other checks that answers too
 * small or lacking an MZ start leave no pending update. Each test owns a Server, and Dispose kills
 * processes whose command line contains Temp before removing the url file and the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class SelfUpdateTests : LauncherTest
{
    readonly Server server = new Server();
    readonly string urlFile = Path.Combine(Dir, "update-url.txt");

    public override void Dispose()
    {
        // pkill -f matches the whole command line, so the launcher started from Temp/app is ended;
        // waiting keeps the file deletes from racing it.
        using (var kill = Process.Start("pkill", "-f " + Temp)) kill.WaitForExit();
        File.Delete(urlFile);
        server.Dispose();
        base.Dispose();
    }

    [Fact]
    public void ANewLauncherIsStagedPutInPlaceAndStarted()
    {
        // A copy of the launcher that the test owns, with what it needs beside it.
        string app = Path.Combine(Temp, "app"), exe = Path.Combine(app, "JT7Launcher.exe");
        Directory.CreateDirectory(app);
        foreach (var file in new[] { "JT7Launcher.exe", "libdwmapi.so", "libuxtheme.so", "libuser32.so" })
            File.Copy(Path.Combine(Dir, file), Path.Combine(app, file));
        // The served exe is the current one plus 16 zero bytes, so the final byte compare can tell
        // new from old.
        var next = File.ReadAllBytes(exe).Concat(new byte[16]).ToArray();
        server.Files["JT7Launcher.exe"] = Tuple.Create(next, "application/octet-stream");
        File.WriteAllText(Path.Combine(app, "update-url.txt"), server.Url + "JT7Launcher.exe");

        Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = app, UseShellExecute = false }).Dispose();
        // The restarted launcher asks again, gets the same exe and stays; it removed the old one.
        Pump(() => server.Requests.Count == 2 && !File.Exists(exe + ".old") && !File.Exists(exe + ".new"), 60);
        Assert.Equal(next, File.ReadAllBytes(exe));
    }

    [Fact]
    public void AnAnswerThatIsSmallOrNotAnExeIsIgnored()
    {
        var big = new byte[40000];
        // small starts with MZ but is only four bytes; page is 40000 zero bytes with no MZ.
        server.Files["small"] = Tuple.Create(new byte[] { (byte)'M', (byte)'Z', 0, 0 }, "application/octet-stream");
        server.Files["page"] = Tuple.Create(big, "application/octet-stream");
        foreach (var answer in new[] { "small", "page" })
        {
            File.WriteAllText(urlFile, server.Url + answer);
            int asked = server.Requests.Count;
            var form = Open("name = A\n");
            Pump(() => server.Requests.Count > asked);
            var settled = DateTime.Now.AddSeconds(1);
            // A further second passes after the request, giving a late-accepted answer time to
            // show up as pendingUpdate or in the status.
            Pump(() => DateTime.Now > settled);
            Assert.Null(Get(form, "pendingUpdate"));
            Assert.Equal("Click a game to play. Right-click it for more options.", Status(form));
            // base.Dispose rather than the override keeps the server and url file alive for the
            // next answer.
            base.Dispose();
        }
    }
}
