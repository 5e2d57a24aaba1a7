/*
 * Tests for the multiplayer network and open-folder menus, driving a real LauncherForm built from
 * a two-game list in a temp folder. OpenGame writes a game folder with net.exe and, when given
 * text, a key.txt. The list it opens points the first game's vpn entry at that key. SetUpNetwork
 * waits on JT7Vpn's private static busy counter before and after clicking the menu, then reads the
 * status line. Other tests call JT7Vpn.TailnetOf and BuildScript directly to check JSON reading
 * and the setup script's text.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class NetworkTests : LauncherTest
{
    LauncherForm OpenGame(string keyFileText)
    {
        string game = Path.Combine(Temp, "net");
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, "net.exe"), "x");
        if (keyFileText != null) File.WriteAllText(Path.Combine(game, "key.txt"), keyFileText);
        // The second game, Later, gets an install path that is never created, so Tiles(form)[1] is
        // a not-installed game and Tiles(form)[0] is Net.
        return Open("name = Net\ninstall = " + game + "\ntarget = net.exe\nvpn = key.txt\nname = Later\ninstall = " + Path.Combine(Temp, "later") + "\n");
    }

    // Right-click › Set up multiplayer network once the check the launcher runs at start is over
    // (the network is set up once at a time); the status line when it is done.
    static string SetUpNetwork(LauncherForm form)
    {
        // busy is private and static, so it is read by reflection with a null instance; zero means
        // no network job is running.
        var busy = typeof(JT7Vpn).GetField("busy", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        // Waiting before the click lets the start-up check finish; the second wait lets the menu's
        // own job finish before the status is read.
        Pump(() => (int)busy.GetValue(null) == 0);
        ClickMenu(Tiles(form)[0], "Set up multiplayer network");
        Pump(() => (int)busy.GetValue(null) == 0);
        Application.DoEvents();   // the status it posted
        return Status(form);
    }

    [Fact]
    public void SettingUpTheNetworkWithItsKeyUpSaysItIsReady()
    {
        string address = NetworkUp();
        // NetworkUp returns the address the status must end with, so any wording change in the
        // ready message breaks this exact match.
        Assert.Equal("Multiplayer network is ready: " + address, SetUpNetwork(OpenGame("tskey-auth-test\n")));
    }

    [Fact]
    public void SettingUpTheNetworkRunsTheSetupScriptAndSaysItIsReady()
    {
        // Tailscale installed but not up; the player said No at start, so the menu sets it up.
        StandIn(Path.Combine("Tailscale", "tailscale.exe"));
        StandIn("powershell.exe");
        JT7Vpn.Decline();
        string status = SetUpNetwork(OpenGame("tskey-auth-test\n"));
        // The wording differs from the already-up case ("ready:" rather than "is ready:", plus the
        // friends sentence), which shows the script path was taken.
        Assert.Equal("Multiplayer network ready: " + Address() + ". Friends can join your games.", status);
    }

    [Fact]
    public void SettingUpTheNetworkWithoutAKeySaysWhatIsMissing()
    {
        Assert.Equal("Multiplayer network: no key yet. key.txt isn't in the game files.", SetUpNetwork(OpenGame(null)));
        // The fixture is disposed between the two cases so the second one opens its own form; its
        // key.txt exists but has no tskey- line.
        Dispose();
        Assert.Equal("Multiplayer network: key.txt has no tskey- line.", SetUpNetwork(OpenGame("tailnet=friends\n")));
    }

    [Fact]
    public void TheTailnetIsReadFromTheStatusDocument()
    {
        // Only Name inside CurrentTailnet is taken, past the MagicDNSSuffix field and with a space
        // after the colon.
        Assert.Equal("friends.ts.net", JT7Vpn.TailnetOf("{\"Version\":\"1\",\"CurrentTailnet\": {\"MagicDNSSuffix\":\"x\", \"Name\": \"friends.ts.net\"},\"Self\":{}}"));
        // A Name under Self does not count, so the result is null.
        Assert.Null(JT7Vpn.TailnetOf("{\"Self\":{\"Name\":\"pc\"}}"));
        Assert.Null(JT7Vpn.TailnetOf(null));
    }

    [Fact]
    public void TheSetupScriptAllowsEachExeAndInstallsAndSwitchesOnlyWhenAsked()
    {
        // Two exes share the file name net.exe in different folders, and one name holds an
        // apostrophe to exercise quoting.
        var exes = new[] { Path.Combine("Net", "net.exe"), Path.Combine("Net", "O'Brien.exe"), Path.Combine("Net", "bin", "net.exe") };
        string join = JT7Vpn.BuildScript(null, exes, @"C:\Games\Net\key.txt", "jt7-pc", false, @"C:\Temp\log");
        // One firewall rule is added per exe, the duplicate name included, so three in all.
        Assert.Equal(3, join.Split('\n').Count(l => l.Contains("firewall add rule")));
        // The two net.exe share a rule name: deleting it again would drop the first one's rule.
        Assert.Equal(1, join.Split('\n').Count(l => l.Contains("delete rule name='JT7 net'")));
        // The apostrophe is doubled in both the rule name and the program path, as PowerShell
        // single-quoted strings need; the rule name is "JT7 " plus the file name without .exe.
        Assert.Contains("name='JT7 O''Brien' dir=in action=allow program='" + Path.Combine("Net", "O''Brien.exe") + "'", join);
        Assert.DoesNotContain("msiexec", join);
        Assert.DoesNotContain("--force-reauth", join);
        Assert.Contains("--hostname=jt7-pc --reset", join);

        string switchAndInstall = JT7Vpn.BuildScript(@"C:\Temp\ts.msi", exes, @"C:\Games\Net\key.txt", "jt7-pc", true, @"C:\Temp\log");
        // With an installer path in place of null, the script runs msiexec with /i and that path.
        Assert.Contains("Start-Process msiexec.exe -ArgumentList '/i', 'C:\\Temp\\ts.msi'", switchAndInstall);
        Assert.Contains("--reset --force-reauth", switchAndInstall);
    }

    [Fact]
    public void OpenInstallFolderOpensItInExplorerOrSaysWhereItGoes()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        // The fake explorer writes its first argument to a .tmp file and renames it, so the wait
        // below never reads a half-written file.
        File.WriteAllText(Path.Combine(Temp, "explorer.exe"), "#!/bin/sh\necho \"$1\" > " + Temp + "/explored.tmp && mv " + Temp + "/explored.tmp " + Temp + "/explored.txt\n");
        Chmod(Path.Combine(Temp, "explorer.exe"));
        try
        {
            // The directory is prepended with a colon as on Unix, and PATH is restored in finally
            // so later tests see the real one.
            Environment.SetEnvironmentVariable("PATH", Temp + ":" + path);
            var form = OpenGame(null);
            ClickMenu(Tiles(form)[1], "Open install folder");
            // Later's folder does not exist, so the status says where it goes rather than opening
            // anything.
            Assert.Equal("Later isn't installed yet. It goes in " + Path.Combine(Temp, "later"), Status(form));
            ClickMenu(Tiles(form)[0], "Open install folder");
            Pump(() => File.Exists(Path.Combine(Temp, "explored.txt")));
            // echo ends with a newline, hence the trailing "\n".
            Assert.Equal(Path.Combine(Temp, "net") + "\n", File.ReadAllText(Path.Combine(Temp, "explored.txt")));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
