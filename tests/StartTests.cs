/*
 * Tests the launcher window at start and from the command line: sections and tiles from games.txt,
 * writing the built-in list only over a list the launcher itself wrote, F5 reloading, the close
 * prompt while busy, and the --make-icon and --snapshot switches. The switches run JT7Launcher.exe
 * as a separate mono process from Dir, which must exit with 0 within 60 seconds. TwoSections holds
 * three games under two headed sections with relative install folders.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class StartTests : LauncherTest
{
    const string TwoSections = "[Rewrites & originals]\nname = Playtime Multiplayer\ninstall = Playtime\ntarget = Playtime_Multiplayer.exe\n" +
        "\n[Party games]\nname = Quiz\ninstall = quiz\ntarget = quiz.html\nkind = html\ndownload = https://example.invalid/quiz.zip\nname = Snake\n";

    [Fact]
    public void StartShowsEachGameUnderItsSectionAndTheUpdateLog()
    {
        var form = Open(TwoSections);
        var flow = (FlowLayoutPanel)Get(form, "flow");
        // The update log card follows the last section, so it appears last among labels and tiles.
        Assert.Equal(new[] { "Rewrites & originals", "Playtime Multiplayer", "Party games", "Quiz", "Snake", "Update log" },
            flow.Controls.Cast<Control>().Where(c => c is SectionLabel || c is Tile)
                .Select(c => c is Tile ? ((Tile)c).Game.Name : c.Text));
        // gameCount counts games only, not section labels or the update card.
        Assert.Equal(3, Get(form, "gameCount"));
        // A relative install folder is joined onto Dir, the launcher's folder.
        Assert.Equal(Path.Combine(Dir, "quiz"), Tiles(form)[1].Game.Install);
        // None of the games exists under Dir, and a Progress below zero means no download on the
        // tile.
        Assert.True(Tiles(form).All(t => !t.Game.Exists && t.Progress < 0));
        Assert.Contains(flow.Controls.OfType<UpdateCard>(), c => c.Height > 0);
    }

    [Fact]
    public void TheBuiltInListIsWrittenReplacedOnlyWhenTheLauncherWroteItAndLeftWhenThePlayerChangedIt()
    {
        string list = Path.Combine(Temp, "games.txt");
        SelfUpdate.WriteGameList(list);
        string builtIn = File.ReadAllText(list);
        Assert.Contains("name = Playtime Multiplayer", builtIn);
        Assert.Equal("Playtime Multiplayer", Game.Load(list).Single().Name);

        // An earlier launcher's list, recorded in the side file: replaced.
        File.WriteAllText(list, "name = Old\n");
        // The side file holds the uppercase SHA-256 hex of the text the launcher wrote; while the
        // list still hashes to it, it is overwritten.
        File.WriteAllText(list + ".builtin", Sha("name = Old\n"));
        SelfUpdate.WriteGameList(list);
        Assert.Equal(builtIn, File.ReadAllText(list));

        // The player's own edit: left.
        File.AppendAllText(list, "name = Mine\n");
        // After the append the hash no longer matches the side file, so the player's list stays.
        SelfUpdate.WriteGameList(list);
        Assert.EndsWith("name = Mine\n", File.ReadAllText(list));
    }

    static string Sha(string text)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    [Fact]
    public void F5ReadsTheListAgain()
    {
        var form = Open(TwoSections);
        // List is the games.txt the form reads; OnKeyDown is protected, so F5 is delivered through
        // Call.
        File.WriteAllText(List, "[Party games]\nname = Snake\n");
        Call(form, "OnKeyDown", new KeyEventArgs(Keys.F5));
        Assert.Equal("Snake", Tiles(form).Single().Game.Name);
        Assert.Equal("Reloaded games.txt", Status(form));
    }

    [Fact]
    public void ClosingDuringADownloadAsksFirst()
    {
        var form = Open(TwoSections);
        // A busyCount above zero stands for a running download, which makes closing ask first.
        Set(form, "busyCount", 1);   // a download is running
        int answered = Answered;
        Answer(d => Press(d, "No"));
        form.Close();
        // Answered rises once the dialog has been answered, so the form is checked only after No
        // took effect.
        Pump(() => Answered > answered);
        Assert.True(form.Visible);
        Answer(d => Press(d, "Yes"));
        form.Close();
        Pump(() => !form.Visible);
    }

    // JT7Launcher.exe run from the command line, as the player runs it.
    static void Run(string args)
    {
        using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "JT7Launcher.exe " + args) { WorkingDirectory = Dir, UseShellExecute = false }))
            Assert.True(p.WaitForExit(60000) && p.ExitCode == 0);
    }

    [Fact]
    public void MakeIconWritesAnIcoOfTheLogo()
    {
        string ico = Path.Combine(Temp, "z.ico");
        Run("--make-icon \"" + ico + "\"");
        var bytes = File.ReadAllBytes(ico);
        // ICO header: reserved 0, type 1 for icon, one image.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0 }, bytes.Take(6));
        // The 6-byte header and one 16-byte directory entry make 22, so the image data starts at
        // offset 22.
        using (var image = Image.FromStream(new MemoryStream(bytes, 22, bytes.Length - 22)))
            Assert.Equal(new Size(256, 256), image.Size);
    }

    [Fact]
    public void SnapshotWritesAPngOfTheWindow()
    {
        File.WriteAllText(List, TwoSections);
        string png = Path.Combine(Temp, "snap.png");
        Run("--snapshot \"" + png + "\" busy");
        using (var image = Image.FromFile(png))
        using (var form = new LauncherForm())
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, image.RawFormat.Guid);
            // The snapshot has the same size as a newly made LauncherForm.
            Assert.Equal(form.Size, image.Size);
        }
    }
}
