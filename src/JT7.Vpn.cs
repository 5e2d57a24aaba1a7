using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// The multiplayer network. Tailscale: each player's game reaches the others at a private address.
// The key is in a file in each game's folder. Installing Tailscale and joining the network run
// in one elevated script, which asks for permission.
internal static class JT7Vpn
{
    static readonly string Cli = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
    static readonly string StateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JT7Launcher");
    static readonly string DeclinedFile = Path.Combine(StateDir, "vpn-declined.txt");

    const string MsiUrl = "https://pkgs.tailscale.com/stable/tailscale-setup-latest-amd64.msi";
    /// <summary>
    /// 1 while a setup runs. EnsureAsync claims it with CompareExchange, so a request made
    /// meanwhile is dropped rather than queued, even with force.
    /// </summary>
    static int busy;

    public static bool Installed { get { return File.Exists(Cli); } }

    static string Run(string exe, string args, int timeoutMs)
    {
        try
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Output is read asynchronously before the wait, so a process that fills the pipe
                // can't stall WaitForExit until the timeout.
                var readOut = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch {} return null; }
                // A nonzero exit counts as no answer, the same as a timeout or a failed start.
                return p.ExitCode == 0 ? readOut.Result : null;
            }
        }
        catch { return null; }
    }

    // The address of this PC on the network, or null if it has none. This says whether the network
    // is really up.
    public static string Ip()
    {
        if (!Installed) return null;
        var ip = Run(Cli, "ip -4", 4000);
        if (ip == null) return null;
        // "100.122.125.3" on a line of its own.
        return ip.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("100."));
    }

    // The name of the tailnet this PC is signed in to, from `tailscale status --json`.
    static string CurrentTailnet()
    {
        return TailnetOf(Run(Cli, "status --json", 5000));
    }

    internal static string TailnetOf(string statusJson)
    {
        if (statusJson == null) return null;
        // [^}] keeps the match inside the CurrentTailnet object; a Name placed after a nested
        // object there is not found.
        var match = Regex.Match(statusJson, "\"CurrentTailnet\"\\s*:\\s*\\{[^}]*?\"Name\"\\s*:\\s*\"([^\"]+)\"");
        return match.Success ? match.Groups[1].Value : null;
    }

    internal static void Decline()
    {
        Directory.CreateDirectory(StateDir);
        File.WriteAllText(DeclinedFile, DateTime.Now.ToString("s"));
    }

    internal static bool Declined { get { return File.Exists(DeclinedFile); } }

    internal static void Undecline()
    {
        try { File.Delete(DeclinedFile); } catch {}
    }

    // Installs Tailscale if it's missing, then joins the network with the game's key.
    public static void EnsureAsync(Game game, Action<string> status, bool force)
    {
        if (game.Vpn == null || !game.Exists) return;
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        // Runs on a pool thread, so status is called from there. busy is released even when Ensure
        // throws.
        ThreadPool.QueueUserWorkItem(_ => { try { Ensure(game, status, force); } catch (Exception e) { status(L.T("Multiplayer network: {0}", e.Message)); } finally { busy = 0; } });
    }

    static void Ensure(Game game, Action<string> status, bool force)
    {
        var keyFile = Path.Combine(game.Install, game.Vpn);
        if (!File.Exists(keyFile))
        {
            if (force) status(L.T("Multiplayer network: no key yet. {0} isn't in the game files.", game.Vpn));
            return;
        }
        var lines = File.ReadAllLines(keyFile).Select(l => l.Trim()).ToList();
        // The key is the first trimmed line starting with tskey-. tailnet= is optional, and
        // without it any tailnet counts as the right one.
        var key = lines.FirstOrDefault(l => l.StartsWith("tskey-"));
        // Substring(8) drops the 8 characters of "tailnet=".
        var tailnet = lines.Where(l => l.StartsWith("tailnet=")).Select(l => l.Substring(8).Trim()).FirstOrDefault();
        if (key == null) { if (force) status(L.T("Multiplayer network: {0} has no tskey- line.", game.Vpn)); return; }

        // Under Wine the Windows installer and elevation are not used; the host's Tailscale is
        // handled instead.
        if (WineHost.IsWine) { WineHost.EnsureNetwork(key, tailnet, status, force); return; }

        // The network is up only when this PC has an address on it.
        bool switching = false;
        if (Installed && Ip() != null)
        {
            // Connected; done if it's on the game's tailnet, otherwise it has to switch.
            var current = tailnet == null ? null : CurrentTailnet();
            // A current tailnet that can't be read counts as a match, so a status failure never
            // forces a switch.
            if (tailnet == null || current == null || string.Equals(current, tailnet, StringComparison.OrdinalIgnoreCase)) { if (force) status(L.T("Multiplayer network is ready: {0}", Ip())); return; }
            switching = true;
        }
        // The prompt was refused before; only an explicit request asks again.
        if (!force && File.Exists(DeclinedFile)) return;

        string msi = null;
        if (!Installed)
        {
            status(L.T("Downloading the multiplayer network, Tailscale…"));
            msi = Path.Combine(Path.GetTempPath(), "JT7Launcher", "tailscale-setup.msi");
            Directory.CreateDirectory(Path.GetDirectoryName(msi));
            using (var downloader = new WebClient()) downloader.DownloadFile(MsiUrl, msi);
        }

        // The elevated script writes "ok" or its error to the log.
        var dir = Path.Combine(Path.GetTempPath(), "JT7Launcher");
        Directory.CreateDirectory(dir);
        var script = Path.Combine(dir, "jt7-network-setup.ps1");
        var log = Path.Combine(dir, "jt7-network-setup.log");
        // Every exe under the install folder, subfolders included, gets a firewall rule.
        var exes = Directory.GetFiles(game.Install, "*.exe", SearchOption.AllDirectories);
        // The hostname on the network, from the machine name.
        var host = "jt7-" + Regex.Replace(Environment.MachineName.ToLowerInvariant(), "[^a-z0-9-]", "-");
        File.WriteAllText(script, BuildScript(msi, exes, keyFile, host, switching, log), Encoding.UTF8);
        // An old log is removed so a result from an earlier run can't be read as this one's.
        try { File.Delete(log); } catch {}

        status(L.T("Setting up the multiplayer network: click Yes on the Windows prompt."));
        Process p;
        try
        {
            // runas with UseShellExecute shows the elevation prompt; refusing it surfaces as a
            // Win32Exception.
            p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            if (ex.NativeErrorCode != 1223) throw;   // 1223: the player clicked No.
            // The same record Decline writes, so later automatic runs stop asking.
            Directory.CreateDirectory(StateDir);
            File.WriteAllText(DeclinedFile, DateTime.Now.ToString("s"));
            status(L.T("Multiplayer network skipped. Right-click the game › Set up multiplayer network to do it later."));
            return;
        }
        // There is no timeout here; the script itself gives the service up to a minute.
        using (p) p.WaitForExit();
        var result = File.Exists(log) ? File.ReadAllText(log).Trim() : "no result";
        try { File.Delete(script); if (msi != null) File.Delete(msi); } catch {}
        // Only the exact text "ok" is success; anything else in the log is the error message.
        if (result != "ok") { status(L.T("Multiplayer network setup failed: {0}", result)); return; }
        // A successful setup clears an earlier refusal.
        try { File.Delete(DeclinedFile); } catch {}
        // Polls up to 20 × 500 ms = 10 s for the address to appear.
        for (int i = 0; i < 20 && Ip() == null; i++) Thread.Sleep(500);
        var ip = Ip();
        status(ip != null ? L.T("Multiplayer network ready: {0}. Friends can join your games.", ip) : L.T("Multiplayer network installed, but it isn't connected yet."));
    }

    // Install, firewall rules, wait for the service, then join.
    internal static string BuildScript(string msi, string[] exes, string keyFile, string host, bool switching, string log)
    {
        var s = new StringBuilder();
        // 'Stop' turns every error into an exception, so the catch at the end writes it to the
        // log.
        s.AppendLine("$ErrorActionPreference = 'Stop'");
        s.AppendLine("try {");
        if (msi != null)
        {
            s.AppendLine("  $p = Start-Process msiexec.exe -ArgumentList '/i', '" + Ps(msi) + "', '/qn', '/norestart' -Wait -PassThru");
            // 3010 means installed but a restart is needed, so it counts as success.
            s.AppendLine("  if ($p.ExitCode -ne 0 -and $p.ExitCode -ne 3010) { throw \"Tailscale didn't install (msiexec $($p.ExitCode))\" }");
        }
        // An inbound rule for every exe of the game. Exes with the same file name share a rule name,
        // so that name's old rules are deleted once, before the first of them is added.
        var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var exe in exes)
        {
            // Example: C:\Games\JT7\bin\Game.exe gives the rule "JT7 Game".
            var rule = "JT7 " + Path.GetFileNameWithoutExtension(exe);
            if (deleted.Add(rule))
                s.AppendLine("  netsh advfirewall firewall delete rule name='" + Ps(rule) + "' | Out-Null");
            s.AppendLine("  netsh advfirewall firewall add rule name='" + Ps(rule) + "' dir=in action=allow program='" + Ps(exe) + "' enable=yes profile=any | Out-Null");
        }
        s.AppendLine("  $ts = '" + Ps(Cli) + "'");
        // Up to 60 one-second waits for the CLI and a running Tailscale service. After that,
        // tailscale up is tried anyway.
        s.AppendLine("  for ($i = 0; $i -lt 60 -and -not ((Test-Path $ts) -and (Get-Service Tailscale -ErrorAction SilentlyContinue).Status -eq 'Running'); $i++) { Start-Sleep 1 }");
        // The key is read from its file when the script runs, so the script text never holds it.
        s.AppendLine("  $key = (Get-Content -LiteralPath '" + Ps(keyFile) + "' | Where-Object { $_.Trim().StartsWith('tskey-') } | Select-Object -First 1).Trim()");
        s.AppendLine("  $ErrorActionPreference = 'Continue'");   // output on the error stream is not a failure; the exit code is
        // --force-reauth when switching to another tailnet.
        s.AppendLine("  $out = & $ts up \"--authkey=$key\" --unattended --hostname=" + host + " --reset" + (switching ? " --force-reauth" : "") + " 2>&1 | Out-String");
        // $LASTEXITCODE is tailscale's exit code; a nonzero code is thrown with the captured
        // output.
        s.AppendLine("  if ($LASTEXITCODE) { throw \"tailscale up: $out\" }");
        s.AppendLine("  'ok' | Set-Content -LiteralPath '" + Ps(log) + "'");
        // The launcher reads the log, not this exit code.
        s.AppendLine("} catch { $_.Exception.Message | Set-Content -LiteralPath '" + Ps(log) + "'; exit 1 }");
        return s.ToString();
    }

    /// <summary>
    /// Doubles single quotes for PowerShell single-quoted strings: it's becomes it''s.
    /// </summary>
    static string Ps(string s) { return s.Replace("'", "''"); }
}
