using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

// What JT7 needs to know about the Wine it's running under: iOS or macOS, and whether a
// multiplayer network is up. wine_get_host_version reports the host OS, "Darwin" there and "Linux"
// otherwise; .NET's Environment.OSVersion.Platform under Wine is Win32NT.
internal static class WineHost
{
    [System.Runtime.InteropServices.DllImport("ntdll.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    static extern IntPtr wine_get_version();
    [System.Runtime.InteropServices.DllImport("ntdll.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    static extern void wine_get_host_version(out IntPtr sysname, out IntPtr release);

    /// <summary>
    /// null until first checked, then cached for the life of the process.
    /// </summary>
    static bool? wine;
    static string hostOs;
    static string networkName, networkAddress, lastResult;
    const string MacCli = "/Applications/Tailscale.app/Contents/MacOS/Tailscale";
    const string MacDownload = "https://tailscale.com/download/mac";

    // ntdll exports wine_get_version only under Wine.
    public static bool IsWine
    {
        get
        {
            // The call is the test: outside Wine the missing entry point throws, which lands in
            // the catch.
            if (wine == null) { try { wine_get_version(); wine = true; } catch { wine = false; } }
            return (bool)wine;
        }
    }

    public static string HostOs
    {
        get
        {
            if (hostOs == null)
            {
                // Empty, never null, once computed, so outside Wine or after a failed call, checks
                // for Darwin or Linux are false.
                hostOs = "";
                if (IsWine) { try { IntPtr s, r; wine_get_host_version(out s, out r); hostOs = Marshal.PtrToStringAnsi(s) ?? ""; } catch {} }
            }
            return hostOs;
        }
    }

    // A hard sandbox: HOME and WINEPREFIX are the app's container under /var/mobile/. Anything
    // else on Darwin is macOS.
    public static bool IsIOS
    {
        get
        {
            if (HostOs != "Darwin") return false;
            // On Darwin, any one of these under an app container path is enough.
            foreach (var key in new[] { "HOME", "WINEPREFIX", "TMPDIR" })
            {
                var v = Environment.GetEnvironmentVariable(key) ?? "";
                if (v.Contains("/var/mobile/") || v.Contains("/Containers/Data/Application/")) return true;
            }
            return false;
        }
    }

    public static bool IsMac { get { return HostOs == "Darwin" && !IsIOS; } }

    // The private address of this device (100.64.0.0/10), from the network adapters.
    static string AdapterAddress()
    {
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var a in ni.GetIPProperties().UnicastAddresses)
                {
                    var b = a.Address.GetAddressBytes();
                    if (b.Length == 4 && b[0] == 100 && (b[1] & 0xC0) == 0x40) return a.Address.ToString();
                }
        }
        catch { }
        return null;
    }

    // Before a launch: the game gets its network address through the environment, and under Wine
    // also the platform and the DLL overrides of its exes.
    public static void PrepareGame(string install)
    {
        if (!IsWine)
        {
            var host = JT7Vpn.Ip();
            // Set only when an address exists; a value set earlier in this process otherwise
            // stays.
            if (host != null) Environment.SetEnvironmentVariable("JT7_TAILSCALE_HOST", host);
            return;
        }
        var plat = IsIOS ? "iOS" : IsMac ? "Mac" : (HostOs == "Linux" ? "Linux" : null);
        // null removes the variable when the host is none of the three.
        Environment.SetEnvironmentVariable("JT7_PLATFORM", plat);
        // The game's own dwmapi, dxgi and xinput1_3 come before Wine's.
        try
        {
            foreach (var exe in new[] { "Playtime_Multiplayer.exe", "Playtime_Multiplayer-Win64-Shipping.exe" })
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Wine\AppDefaults\" + exe + @"\DllOverrides"))
                foreach (var dll in new[] { "dwmapi", "dxgi", "xinput1_3" }) key.SetValue(dll, "native,builtin");
        }
        catch { }
        // On Mac the address comes from tailscale status, once; on iOS from the adapter, every time.
        if (networkAddress == null && IsMac) networkAddress = SelfAddress(Status());
        if (IsIOS) networkAddress = AdapterAddress();
        if (networkAddress != null) Environment.SetEnvironmentVariable("JT7_TAILSCALE_HOST", networkAddress);
    }

    static string Status()
    {
        return Tailscale(null, null);
    }

    // Runs the Mac Tailscale CLI through a shell script on the host, via start.exe /unix. The
    // script writes its result to a file, which is polled; with a key it joins the network first.
    static string Tailscale(string key, string host)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "JT7Launcher");
            Directory.CreateDirectory(dir);
            var script = Path.Combine(dir, "jt7-network.sh");
            var done = Path.Combine(dir, "jt7-network.out");
            var json = done + ".json";
            // Old results are removed first so the poll only sees this run's.
            foreach (var f in new[] { done, json }) { try { File.Delete(f); } catch {} }
            File.WriteAllText(script,
                "#!/bin/sh\n" +
                "TS='" + MacCli + "'\n" +
                "OUT=\"$1\"\n" +
                "if [ ! -x \"$TS\" ]; then echo missing > \"$OUT\"; exit 0; fi\n" +
                "if [ -n \"$2\" ]; then ERR=$(\"$TS\" up --authkey=\"$2\" --hostname=\"$3\" --reset 2>&1) || { echo \"failed: $ERR\" > \"$OUT\"; exit 0; }; fi\n" +
                "\"$TS\" status --json > \"$OUT.json\" 2>/dev/null\n" +
                "echo ok > \"$OUT\"\n",
                new UTF8Encoding(false));
            // Completion is taken from the result file, not from start.exe.
            var args = "/unix /bin/sh \"" + UnixPath(script) + "\" \"" + UnixPath(done) + "\"";
            // The key is cut to letters, digits, '_' and '-' before it reaches the shell; host is
            // already limited to a-z, 0-9 and '-'.
            if (key != null) args += " \"" + Regex.Replace(key, "[^A-Za-z0-9_-]", "") + "\" \"" + host + "\"";
            using (var launch = Process.Start(new ProcessStartInfo("start.exe", args) { UseShellExecute = false, CreateNoWindow = true }))
                launch.WaitForExit(5000);
            // Up to 120 × 250 ms = 30 s for the result file.
            for (int i = 0; i < 120 && !File.Exists(done); i++) Thread.Sleep(250);
            Thread.Sleep(100);   // let the script finish writing
            var r = File.Exists(done) ? File.ReadAllText(done).Trim() : "no answer";
            // "ok", "missing", "failed: …", "no answer" or an exception message, for the caller's
            // status text.
            lastResult = r;
            // The JSON is returned only when the script reached "ok".
            return r == "ok" && File.Exists(json) ? File.ReadAllText(json) : null;
        }
        catch (Exception ex) { lastResult = ex.Message; return null; }
    }

    static string UnixPath(string windowsPath)
    {
        // winepath -u turns a Windows path into the host's Unix path.
        using (var w = Process.Start(new ProcessStartInfo("winepath.exe", "-u \"" + windowsPath + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
        { var path = w.StandardOutput.ReadToEnd().Trim(); w.WaitForExit(5000); return path; }
    }

    static string SelfAddress(string statusJson)
    {
        if (statusJson == null) return null;
        // Singleline lets .*? span lines up to the first TailscaleIPs after Self; it matches only
        // when that list's first entry starts with 100.
        var m = Regex.Match(statusJson, "\"Self\"\\s*:\\s*\\{.*?\"TailscaleIPs\"\\s*:\\s*\\[\\s*\"(100\\.[0-9.]+)\"", RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value : null;
    }

    static string DnsName(string statusJson)
    {
        if (statusJson == null) return null;
        var m = Regex.Match(statusJson, "\"Self\"\\s*:\\s*\\{.*?\"DNSName\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Singleline);
        // Drops the trailing dot of the fully qualified name.
        return m.Success ? m.Groups[1].Value.TrimEnd('.') : null;
    }

    // Tailscale for iOS has no command line; nothing here can turn the VPN on, so the player is
    // only told how to connect it.
    public static void EnsureNetwork(string key, string tailnet, Action<string> status, bool force)
    {
        if (IsIOS)
        {
            var ip = AdapterAddress();
            if (ip != null) { if (force) status(L.T("Multiplayer network is ready: {0}", ip)); return; }
            // The decline record also marks the hint as shown, so it appears once unless the
            // player asks.
            if (force || !JT7Vpn.Declined)
            {
                JT7Vpn.Decline();
                status(L.T("Multiplayer on iPhone: install Tailscale from the App Store, connect it, then come back."));
            }
            return;
        }
        if (!IsMac) { if (force) status(L.T("Multiplayer network: on Linux, use the ZallaNex for Linux, zallanex.sh.")); return; }

        string statusJson = Status();
        // "missing" means no CLI at MacCli. The download page opens only once, because Decline
        // records it.
        if (lastResult == "missing") { if (!force && JT7Vpn.Declined) return; JT7Vpn.Decline(); status(L.T("Multiplayer on Mac: install the Tailscale app from the page that just opened, open it once, then right-click the tile › Set up multiplayer network.")); try { Process.Start(MacDownload); } catch {} return; }
        var name = DnsName(statusJson);
        // Already signed in, and on the game's tailnet if the key names one.
        var current = JT7Vpn.TailnetOf(statusJson);
        // A current tailnet that can't be read, against one the key names, leads to a fresh join.
        if (name != null && (tailnet == null || string.Equals(current, tailnet, StringComparison.OrdinalIgnoreCase)))
        { networkName = name; networkAddress = SelfAddress(statusJson); if (force) status(L.T("Multiplayer network is ready: {0}", name)); return; }
        if (!force && JT7Vpn.Declined) return;
        status(L.T("Setting up the multiplayer network… If your Mac asks to allow a VPN configuration, click Allow."));
        // The hostname on the network, from the machine name.
        var host = "jt7-" + Regex.Replace(Environment.MachineName.ToLowerInvariant(), "[^a-z0-9-]", "-");
        // One script run joins and then reads the status.
        statusJson = Tailscale(key, host); name = DnsName(statusJson);
        if (name == null) { status(L.T("Multiplayer network setup failed: {0}", lastResult)); return; }
        // A successful join clears an earlier refusal.
        JT7Vpn.Undecline();
        networkName = name; networkAddress = SelfAddress(statusJson);
        status(L.T("Multiplayer network ready: {0}. Friends can join your games.", name));
    }
}
