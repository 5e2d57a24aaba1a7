using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// One game of games.txt: "[Section]" lines start a heading, "name = ..." starts a game, and the
// "key = value" lines under it describe it (the comment at the top of games.txt lists the keys).
class Game
{
    public string Section, Name, Install, Target, Kind, Download, Update, Vpn;
    string data, ini, listDir;

    public bool Exists { get { return File.Exists(Target); } }

    // The entry names a main data file and it isn't there.
    public bool DataMissing { get { return data != null && !File.Exists(Path.Combine(Install, data)); } }

    // The big game: the install needs the space check.
    public bool IsPlaytime { get { return string.Equals(Path.GetFileName(Target), "Playtime_Multiplayer.exe", StringComparison.OrdinalIgnoreCase); } }

    // The SHA-256 of the last update zip installed; a reinstall deletes it.
    public string UpdateHashFile { get { return Path.Combine(Install, "update.sha256"); } }

    // The games in file order; none when the file is missing.
    public static List<Game> Load(string listFile)
    {
        var games = new List<Game>();
        if (!File.Exists(listFile)) return games;
        string dir = Path.GetDirectoryName(Path.GetFullPath(listFile)), section = "", target = null, install = null;
        Game game = null;
        Action done = () =>
        {
            if (game == null) return;
            game.Install = Path.GetFullPath(Path.Combine(dir, install ?? game.Name));
            game.Target = Path.Combine(game.Install, target ?? "");
            games.Add(game);
        };
        foreach (var raw in File.ReadAllLines(listFile))
        {
            string value, key = KeyOf(raw, ref section, out value);
            if (key == "name")
            {
                done();
                game = new Game { Section = section, Name = value ?? "", listDir = dir };
                target = install = null;
            }
            else if (game == null) continue;
            else if (key == "install") install = value;
            else if (key == "target") target = value;
            else if (key == "kind") game.Kind = value;
            else if (key == "download") game.Download = value;
            else if (key == "update") game.Update = value;
            else if (key == "vpn") game.Vpn = value;
            else if (key == "data") game.data = value;
            else if (key == "ini") game.ini = value;
        }
        done();
        return games;
    }

    // One line of games.txt: a "[Section]" line sets section; a "key = value" line gives its key in
    // lower case and its value (null when empty). Other lines and comments give no key.
    static string KeyOf(string raw, ref string section, out string value)
    {
        string line = raw.Trim();
        value = null;
        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); return null; }
        int eq = line.IndexOf('=');
        if (eq < 0 || line.StartsWith("#")) return null;
        value = line.Substring(eq + 1).Trim();
        if (value.Length == 0) value = null;
        return line.Substring(0, eq).Trim().ToLowerInvariant();
    }

    // Before each launch: the player's own copy of the entry's ini, kept beside games.txt, goes
    // into the install, so an update or reinstall that extracts over the folder doesn't lose it.
    public void ApplyUserIni()
    {
        if (ini == null) return;
        string mine = Path.Combine(listDir, Path.GetFileName(ini));
        if (!File.Exists(mine)) return;
        string dest = Path.Combine(Install, ini);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        File.Copy(mine, dest, true);
    }

    // Writes the link into this game's entry, the rest of the file as it was.
    public void SaveDownload(string listFile, string url)
    {
        string text = File.ReadAllText(listFile), newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split(new[] { newline }, StringSplitOptions.None).ToList();
        string section = "";
        int at = -1;
        bool replaced = false;
        for (int i = 0; i < lines.Count; i++)
        {
            string value, key = KeyOf(lines[i], ref section, out value);
            if (at >= 0 && (key == "name" || lines[i].Trim().StartsWith("["))) break;
            if (key == "name" && section == Section && (value ?? "") == Name) at = i;
            else if (at >= 0 && key == "download") { lines[i] = "download = " + url; replaced = true; break; }
        }
        if (at < 0) throw new InvalidOperationException(Name + " isn't in " + listFile);
        if (!replaced) lines.Insert(at + 1, "download = " + url);
        File.WriteAllText(listFile, string.Join(newline, lines));
        Download = url;
    }
}
