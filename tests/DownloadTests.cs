using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class DownloadTests : LauncherTest
{
    readonly Server server = new Server();

    public override void Dispose()
    {
        server.Dispose();
        base.Dispose();
    }

    LauncherForm OpenGame(string name, string more)
    {
        return Open("# my games\n[Games]\nname = " + name + "\ninstall = " + Path.Combine(Temp, name) + "\ntarget = play.sh\n" + more +
            "name = Other\ninstall = other\n");
    }

    [Fact]
    public void ShareLinksBecomeDirectDownloadsAndOtherLinksStay()
    {
        Func<string, object> direct = url => Call(typeof(LauncherForm), "DirectLink", url);
        Assert.Equal("https://drive.usercontent.google.com/download?id=1aB-c_D&export=download&confirm=t",
            direct("https://drive.google.com/file/d/1aB-c_D/view?usp=sharing"));
        Assert.Equal("https://www.dropbox.com/s/x1/game.zip?dl=1", direct("https://www.dropbox.com/s/x1/game.zip?dl=0"));
        Assert.Equal("https://1drv.ms/u/s!AbC?download=1", direct("https://1drv.ms/u/s!AbC"));
        Assert.Equal("https://example.com/game.zip", direct("https://example.com/game.zip"));
    }

    [Fact]
    public void ClickingAGameWithALinkInstallsItsZipWithoutTheTopFolder()
    {
        server.Files["top.zip"] = Tuple.Create(Zip("Top/play.sh", "go", "Top/sub/level.dat", "1"), "application/zip");
        var form = OpenGame("Fresh", "download = " + server.Url + "top.zip\n");
        Click(Tiles(form)[0], MouseButtons.Left);
        Pump(() => Status(form) == "Fresh is installed. Click it to play.");
        Assert.Equal("1", File.ReadAllText(Path.Combine(Temp, "Fresh", "sub", "level.dat")));
        Assert.True(Tiles(form)[0].Game.Exists);
        Assert.Equal(-1, Tiles(form)[0].Progress);
    }

    [Fact]
    public void ADownloadThatStoppedResumesWhereItStopped()
    {
        var zip = Zip("play.sh", "go", "data.bin", new string('d', 5000));
        server.Files["big.zip"] = Tuple.Create(zip, "application/zip");
        string part = Path.Combine(Path.GetTempPath(), "ZallaNex", "Resumed-game.zip.part");
        Directory.CreateDirectory(Path.GetDirectoryName(part));
        File.WriteAllBytes(part, zip.Take(100).ToArray());
        var form = OpenGame("Resumed", "download = " + server.Url + "big.zip\n");
        Click(Tiles(form)[0], MouseButtons.Left);
        Pump(() => Status(form) == "Resumed is installed. Click it to play.");
        Assert.Equal(new[] { "big.zip bytes=100-" }, server.Requests);
        Assert.Equal(5000, new FileInfo(Path.Combine(Temp, "Resumed", "data.bin")).Length);
    }

    [Fact]
    public void ALinkThatGivesAWebPageOrNotFoundIsRefusedAtOnce()
    {
        server.Files["share"] = Tuple.Create(System.Text.Encoding.UTF8.GetBytes("<html>sign in</html>"), "text/html; charset=utf-8");
        var form = OpenGame("Paged", "download = " + server.Url + "share\n");
        Click(Tiles(form)[0], MouseButtons.Left);
        Pump(() => Tiles(form)[0].Progress < 0 && Status(form).StartsWith("Paged: "));
        Assert.Equal("Paged: the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\".", Status(form));
        Assert.False(Directory.Exists(Path.Combine(Temp, "Paged")));

        // A link that isn't there answers the same each time: no waits and retries before saying so.
        Answer(d => { All(d).OfType<TextBox>().Single().Text = server.Url + "gone.zip"; Press(d, "Save"); });
        ClickMenu(Tiles(form)[0], "Set download link…");
        Click(Tiles(form)[0], MouseButtons.Left);
        Pump(() => Tiles(form)[0].Progress < 0 && Status(form).StartsWith("Paged: "), 10);
        Assert.Equal("Paged: Download failed: The remote server returned an error: (404) Not Found. Click again to continue where it stopped.", Status(form));
        Assert.Equal(new[] { "share", "gone.zip" }, server.Requests);
    }

    [Fact]
    public void AnUpdateIsInstalledOnceAndSkippedWhileItsZipIsTheSame()
    {
        server.Files["update.zip"] = Tuple.Create(Zip("patch.txt", "patched"), "application/zip");
        Directory.CreateDirectory(Path.Combine(Temp, "Patched"));
        File.WriteAllText(Path.Combine(Temp, "Patched", "play.sh"), "go");
        var form = OpenGame("Patched", "update = " + server.Url + "update.zip\n");
        Pump(() => Status(form) == "Patched was updated.");
        string patch = Path.Combine(Temp, "Patched", "patch.txt");
        Assert.Equal("patched", File.ReadAllText(patch));
        File.WriteAllText(patch, "mine");
        ClickMenu(Tiles(form)[0], "Check for updates");
        Pump(() => server.Requests.Count == 2 && Tiles(form)[0].Progress < 0);
        Assert.Equal("mine", File.ReadAllText(patch));
        Assert.Equal("Patched was updated.", Status(form));
    }

    [Fact]
    public void ASetLinkIsSavedIntoTheListAndALinkThatIsntHttpIsRefused()
    {
        var form = OpenGame("Linked", "");
        string before = File.ReadAllText(List);
        foreach (var link in new[] { "ftp://files.invalid/game.zip", "https://old.invalid/game.zip", "https://files.invalid/game.zip" })
        {
            Answer(d => { All(d).OfType<TextBox>().Single().Text = link; Press(d, "Save"); });
            ClickMenu(Tiles(form)[0], "Set download link…");
            if (link.StartsWith("ftp"))
                Assert.Equal("That doesn't look like a web link: ftp://files.invalid/game.zip", Status(form));
        }
        Assert.Equal("Saved the download link for Linked", Status(form));
        Assert.Equal(before.Replace("name = Linked\n", "name = Linked\ndownload = https://files.invalid/game.zip\n"), File.ReadAllText(List));
        Assert.Equal("https://files.invalid/game.zip", Game.Load(List)[0].Download);
        Assert.Null(Game.Load(List)[1].Download);
    }
}
