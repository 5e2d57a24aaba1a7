using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The launcher as the program runs it: games.txt beside the exe (here, the test's folder), its
// settings and caches under a home of the tests' own.
public abstract class LauncherTest : IDisposable
{
    protected static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    protected static readonly string List = Path.Combine(Dir, "games.txt");
    protected static readonly string Repo = Path.GetFullPath(Path.Combine(Dir, "../../../.."));
    protected readonly string Temp = Path.Combine(Path.GetTempPath(), "zallanex-test-" + Guid.NewGuid().ToString("N"));
    LauncherForm form;

    static LauncherTest()
    {
        string home = Path.Combine(Path.GetTempPath(), "zallanex-home-" + Process.GetCurrentProcess().Id);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
    }

    protected LauncherTest() { Directory.CreateDirectory(Temp); }

    public virtual void Dispose()
    {
        if (form != null) { Set(form, "busyCount", 0); form.Dispose(); }
        File.Delete(List);
        Environment.CurrentDirectory = Dir;
        try { Directory.Delete(Temp, true); } catch { }
    }

    // Writes games.txt as the player left it, and opens the window.
    internal LauncherForm Open(string games)
    {
        File.WriteAllText(List, games);
        File.Delete(List + ".builtin");
        form = new LauncherForm();
        form.Show();
        Pump(() => form.IsHandleCreated, 5);
        return form;
    }

    // Puts the stand-in stubs/NAME where the launcher finds it, under its working folder.
    protected string StandIn(string name)
    {
        string file = Path.Combine(Temp, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.Copy(Path.Combine(Repo, "stubs", name), file);
        Chmod(file);
        Environment.CurrentDirectory = Temp;
        return file;
    }

    // Brings the network up on the Tailscale stand-in and returns this device's address on it.
    protected string NetworkUp()
    {
        using (var up = Process.Start(StandIn(Path.Combine("Tailscale", "tailscale.exe")), "up --authkey=tskey-auth-test --hostname=jt7-test")) up.WaitForExit();
        return Address();
    }

    // This device's address on the network, from the Tailscale stand-in's state.
    protected string Address()
    {
        return File.ReadAllLines(Path.Combine(Temp, "Tailscale", "state"))[0].Substring(3);
    }

    internal static object Get(object o, string field)
    {
        return o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }

    internal static void Set(object o, string field, object value)
    {
        o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);
    }

    internal static object Call(object o, string method, params object[] args)
    {
        var type = o as Type ?? o.GetType();
        return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Invoke(o is Type ? null : o, args);
    }

    internal static string Status(LauncherForm f) { return ((Label)Get(f, "status")).Text; }

    internal static List<Tile> Tiles(LauncherForm f)
    {
        return ((FlowLayoutPanel)Get(f, "flow")).Controls.OfType<Tile>().ToList();
    }

    // A click as the player makes it: the tile raises MouseUp.
    internal static void Click(Tile tile, MouseButtons button)
    {
        Call(tile, "OnMouseUp", new MouseEventArgs(button, 1, 20, 20, 0));
    }

    // The right-click menu's item, clicked.
    internal static void ClickMenu(Tile tile, string item)
    {
        Click(tile, MouseButtons.Right);
        var menu = ShownMenu();
        var found = menu.Items.Cast<ToolStripItem>().First(i => i.Text == item);
        menu.Close();
        found.PerformClick();
    }

    internal static int Answered;

    // The menu on screen, from Mono's list of tool strips.
    internal static ContextMenuStrip ShownMenu()
    {
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        return strips.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
    }

    // Answers the next dialog the launcher shows (a MessageBox or its own) once it is open.
    internal static void Answer(Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dialog == null) return;
            timer.Dispose();
            answer(dialog);
            Answered++;
        };
        timer.Start();
    }

    internal static void Press(Form dialog, string button)
    {
        All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
    }

    internal static IEnumerable<Control> All(Control c)
    {
        return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }

    // Runs the window's messages until the condition holds.
    internal static void Pump(Func<bool> until, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!until())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    internal static byte[] Zip(params string[] namesAndTexts)
    {
        var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                using (var w = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open()))
                    w.Write(namesAndTexts[i + 1]);
        return memory.ToArray();
    }

    internal static void Chmod(string file)
    {
        using (var p = Process.Start("chmod", "+x \"" + file + "\"")) p.WaitForExit();
    }
}

// A web server on 127.0.0.1 that serves what a test puts in Files, honouring Range.
public sealed class Server : IDisposable
{
    public readonly Dictionary<string, Tuple<byte[], string>> Files = new Dictionary<string, Tuple<byte[], string>>();
    public readonly List<string> Requests = new List<string>();
    public readonly string Url;
    readonly HttpListener listener = new HttpListener();

    public Server()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch { return; }
            string path = c.Request.Url.AbsolutePath.TrimStart('/'), range = c.Request.Headers["Range"];
            lock (Requests) Requests.Add(path + (range == null ? "" : " " + range));
            Tuple<byte[], string> file;
            if (!Files.TryGetValue(path, out file)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
            long from = range == null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
            if (from > 0)
            {
                c.Response.StatusCode = 206;
                c.Response.Headers["Content-Range"] = "bytes " + from + "-" + (file.Item1.Length - 1) + "/" + file.Item1.Length;
            }
            c.Response.ContentType = file.Item2;
            c.Response.ContentLength64 = file.Item1.Length - from;
            c.Response.OutputStream.Write(file.Item1, (int)from, (int)(file.Item1.Length - from));
            c.Response.Close();
        }
    }

    public void Dispose() { listener.Close(); }
}
