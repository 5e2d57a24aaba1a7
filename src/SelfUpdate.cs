using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

// Keeps the launcher and its game list current: the list from the copy built into this exe,
// the exe from the update site.
internal static class SelfUpdate
{
    const string SiteExe = "https://updates.launcher.example/JT7Launcher.exe";

    static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    /// <summary>
    /// Uppercase hex with no separators: 64 characters for SHA-256.
    /// </summary>
    static string Sha(byte[] b)
    {
        using (var d = SHA256.Create()) return BitConverter.ToString(d.ComputeHash(b)).Replace("-", "");
    }

    // The list compiled into this build.
    static byte[] BuiltInList()
    {
        // A missing resource gives a null stream. CopyTo then throws, and WriteGameList's catch
        // swallows it.
        using (var s = typeof(SelfUpdate).Assembly.GetManifestResourceStream("games.txt"))
        using (var m = new MemoryStream())
        {
            s.CopyTo(m);
            return m.ToArray();
        }
    }

    // Writes the built-in list where there is none, and replaces a list a launcher wrote earlier
    // once the built-in list has changed. A list the player changed is left alone. The side file
    // listFile.builtin records the hash of the list this build wrote.
    public static void WriteGameList(string listFile)
    {
        try
        {
            var built = BuiltInList();
            var sideFile = listFile + ".builtin";
            var builtSha = Sha(built);
            if (!File.Exists(listFile)) { File.WriteAllBytes(listFile, built); File.WriteAllText(sideFile, builtSha); return; }
            var onDiskSha = Sha(File.ReadAllBytes(listFile));
            // Without a side file, a list identical to the built-in one is taken as written by a
            // launcher.
            var builtBy = File.Exists(sideFile) ? File.ReadAllText(sideFile).Trim() : (onDiskSha == builtSha ? builtSha : null);
            if (builtBy == null) return;   // an old build with no record, and not this build's file: leave it
            // Replaced only when the file is still what a launcher wrote and the built-in list
            // differs from it.
            if (onDiskSha == builtBy && builtSha != builtBy) File.WriteAllBytes(listFile, built);
            // A list the player edited keeps its old record, so it never matches and is never
            // overwritten.
            if (onDiskSha == builtBy || onDiskSha == builtSha) File.WriteAllText(sideFile, builtSha);
        }
        catch { }
    }

    // Does nothing while JT7Launcher.cs is beside the exe: that checkout is one being worked on.
    public static void CheckAsync(LauncherForm form)
    {
        var exe = Application.ExecutablePath;
        // The exe that Apply moved aside can only be removed once it's no longer running.
        try { File.Delete(exe + ".old"); } catch { }
        // This folder is one being worked on. A release build doesn't carry this file.
        if (File.Exists(Path.Combine(Dir, "JT7Launcher.cs"))) return;
        var url = SiteExe;
        // update-url.txt beside the exe replaces the download address.
        try { var o = Path.Combine(Dir, "update-url.txt"); if (File.Exists(o)) url = File.ReadAllText(o).Trim(); } catch { }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                using (var w = new WebClient())
                {
                    // The site refuses the default agent.
                    w.Headers[HttpRequestHeader.UserAgent] = "JT7Launcher/1.0";
                    var b = w.DownloadData(url);
                    // Anything small or not an exe is an error page.
                    if (b.Length < 32768 || b[0] != 'M' || b[1] != 'Z') return;
                    // Same bytes as the running exe: nothing to update.
                    if (Sha(b) == Sha(File.ReadAllBytes(exe))) return;
                    var next = exe + ".new";
                    File.WriteAllBytes(next, b);
                    // The form decides when to apply; the download waits as exe.new until then.
                    form.UpdateReady(next);
                }
            }
            catch { }
        });
    }

    // Puts the downloaded exe in place of this one, and restarts into it if asked.
    public static void Apply(string next, bool restart)
    {
        var exe = Application.ExecutablePath;
        var old = exe + ".old";
        // Two renames rather than one copy over the top, which fails while the file is in use.
        try { try { File.Delete(old); } catch { } File.Move(exe, old); try { File.Move(next, exe); } catch { File.Move(old, exe); throw; } }
        catch { return; }
        if (restart)
        {
            // The new exe starts before this one exits; it deletes the .old file on its own start.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Dir });
            Application.Exit();
        }
    }
}
