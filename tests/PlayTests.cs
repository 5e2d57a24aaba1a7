/*
 * Tests left-clicking game tiles. A runnable game starts with the player's ini put in place and
 * the network address in its environment, and a target that cannot run reports to the status line.
 * A game whose data file is missing asks and reinstalls from a zip served locally.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class PlayTests : LauncherTest
{
    [Fact]
    public void ClickingAGameStartsItWithThePlayersIniAndItsNetworkAddressAndAFailureGoesToTheStatusLine()
    {
        string address = NetworkUp();
        string game = Path.Combine(Temp, "game");
        Directory.CreateDirectory(Path.Combine(game, "cfg"));
        // start.sh records JT7_TAILSCALE_HOST and the ini it sees, writing a .tmp and renaming it
        // so the wait only sees a complete file.
        File.WriteAllText(Path.Combine(game, "start.sh"), "#!/bin/sh\n{ echo \"$JT7_TAILSCALE_HOST\"; cat cfg/user.ini; } > played.tmp && mv played.tmp played.txt\n");
        Chmod(Path.Combine(game, "start.sh"));
        File.WriteAllText(Path.Combine(game, "cfg", "user.ini"), "volume=5\n");
        // The player's user.ini beside the launcher says 11 and the game's copy says 5, so reading
        // 11 shows the launcher's copy replaced the game's before start; it is deleted in finally
        // because Dir is shared.
        File.WriteAllText(Path.Combine(Dir, "user.ini"), "volume=11\n");
        // broken.sh has no shebang and is never made executable, so starting it fails.
        File.WriteAllText(Path.Combine(game, "broken.sh"), "not a program");
        try
        {
            var form = Open("[Games]\nname = Runner\ninstall = " + game + "\ntarget = start.sh\nini = cfg/user.ini\n" +
                "name = Broken\ninstall = " + game + "\ntarget = broken.sh\n");
            Click(Tiles(form)[0], MouseButtons.Left);
            Assert.Equal("Launched Runner", Status(form));
            Pump(() => File.Exists(Path.Combine(game, "played.txt")));
            Assert.Equal(address + "\nvolume=11\n", File.ReadAllText(Path.Combine(game, "played.txt")));

            Click(Tiles(form)[1], MouseButtons.Left);
            // Only the prefix is fixed; the rest is the error text from the failed start.
            Assert.StartsWith("Broken: ", Status(form));
        }
        finally
        {
            File.Delete(Path.Combine(Dir, "user.ini"));
        }
    }

    [Fact]
    public void AGameWhoseDataFileIsGoneAsksAndReinstalls()
    {
        using (var server = new Server())
        {
            server.Files["big.zip"] = Tuple.Create(Zip("Big/big.sh", "x", "Big/big.pak", "data"), "application/zip");
            string game = Path.Combine(Temp, "big");
            Directory.CreateDirectory(game);
            // big.sh exists but big.pak does not, which is what makes the click ask about
            // reinstalling.
            File.WriteAllText(Path.Combine(game, "big.sh"), "x");
            var form = Open("name = Big\ninstall = " + game + "\ntarget = big.sh\ndata = big.pak\ndownload = " + server.Url + "big.zip\n");
            // The Yes answer is queued before the click so the question dialog is answered when it
            // appears.
            Answer(d => Press(d, "Yes"));
            Click(Tiles(form)[0], MouseButtons.Left);
            Pump(() => Status(form) == "Big is installed. Click it to play.");
            // The zip's Big/ folder lands as the install folder itself, so big.pak sits directly
            // in it.
            Assert.Equal("data", File.ReadAllText(Path.Combine(game, "big.pak")));
        }
    }
}
