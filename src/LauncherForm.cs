/*
 * Builds the launcher's main window, which has a header, a scrolling column and a status line. The
 * column holds game tiles grouped by section, followed by release-history cards. Clicking a tile
 * starts the installed game, asks for a download link, or downloads and installs the game.
 * Downloads and update checks run on thread-pool workers through Fetch, which retries and resumes
 * into a ".part" file and then hands the finished zip to a callback that extracts it; their
 * outcomes end in Finish, which returns to the UI thread. The busyCount field counts these jobs
 * and gates the language restart, F5 reload, closing and applying a staged self-update. Main also
 * has --make-icon and --snapshot modes that skip the normal message loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// The launcher: a themed main window with one tile per game from games.txt,
// downloads, updates and link configuration.
class LauncherForm : Form
{
    /// <summary>
    /// Full path of games.txt beside the executable; Game.Load reads it, SaveDownload writes links
    /// into it, and the empty-list message names it.
    /// </summary>
    readonly string listFile;
    readonly FlowLayoutPanel flow;
    readonly Panel header;
    readonly Label status;
    /// <summary>
    /// gameCount is painted in the header. busyCount counts downloads and update checks in flight;
    /// StartDownload and CheckUpdate raise it on the UI thread and only Finish lowers it.
    /// </summary>
    int gameCount, busyCount;
    /// <summary>
    /// Starts as the local release history and is replaced when the background fetch returns.
    /// </summary>
    List<ReleaseEntry> history;
    /// <summary>
    /// The last right-click menu, kept so the next ShowMenu can dispose it and its font.
    /// </summary>
    ContextMenuStrip tileMenu;
    /// <summary>
    /// Heading above the release cards, or null when there is no history; the Update log button
    /// scrolls to it.
    /// </summary>
    SectionLabel logLabel;
    /// <summary>
    /// Path of a staged launcher executable that waits until no job is running; UpdateReady, Finish
    /// and closing can apply it.
    /// </summary>
    string pendingUpdate;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

    /// <summary>
    /// Builds the controls, loads the tiles and starts the self-update check and history fetch; the
    /// history fetch calls back through BeginInvoke, so its result lands on the UI thread.
    /// </summary>
    public LauncherForm()
    {
        listFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "games.txt");
        SelfUpdate.WriteGameList(listFile);

        Text = "ZallaNex";
        BackColor = Theme.Bg;
        ForeColor = Theme.Ink;
        ClientSize = new Size(1170, 640);
        MinimumSize = new Size(420, 360);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        DoubleBuffered = true;
        // If the icon can't be read, the window keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Header with the wordmark
        header = new Panel { Dock = DockStyle.Top, Height = 124, BackColor = Theme.Bg };
        // The position is set from the header's width at construction, and the right anchor keeps
        // that gap to the right edge as the window resizes.
        var updateLog = new ToyBtn
        {
            Name = "UpdateLogButton",
            Text = L.T("Update log"),
            Size = new Size(140, 44),
            Location = new Point(header.Width - 166, 36),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            TabStop = true
        };
        updateLog.Click += (sender, args) =>
        {
            if (logLabel != null)
            {
                flow.ScrollControlIntoView(logLabel);
                // The label's Top is relative to the viewport, so subtracting the (zero or
                // negative) scroll offset gives its content offset; for example, Top 300 while
                // scrolled 500 gives 300 + 500 - 8 = 792, placing the heading 8 px below the top.
                flow.AutoScrollPosition = new Point(0, logLabel.Top - flow.AutoScrollPosition.Y - 8);
                // The backdrop is drawn relative to the scroll offset, so the panel must repaint
                // after a programmatic scroll.
                flow.Invalidate();
            }
        };

        // Language switcher
        var language = new ToyBtn
        {
            Name = "LanguageButton",
            Text = L.Name,
            Size = new Size(150, 44),
            Location = new Point(header.Width - 326, 36),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            TabStop = true
        };
        language.Click += (sender, args) =>
        {
            // A new menu is built on every click, so the check mark always reflects the current
            // L.Lang.
            var menu = new ContextMenuStrip
            {
                Renderer = new ToyMenuRenderer(), Font = Theme.Mono(10), ShowImageMargin = false,
                BackColor = Theme.Card, ForeColor = Theme.Ink
            };
            for (int i = 0; i < L.Codes.Length; i++)
            {
                // Copying to a local gives each click handler its own code rather than the loop
                // variable.
                string code = L.Codes[i];
                var item = (ToolStripMenuItem)menu.Items.Add(L.Names[i], null, (s2, e2) =>
                {
                    // Picking the language already in use does nothing; otherwise L.Lang changes
                    // at once, and while a job runs the restart is skipped.
                    if (code == L.Lang) return;
                    L.Lang = code;
                    // A restart translates the whole launcher in one step.
                    if (busyCount == 0) Application.Restart();
                });
                item.Checked = code == L.Lang;
            }
            // Opens the menu directly below the button.
            menu.Show(language, new Point(0, language.Height));
        };
        header.Controls.Add(language);
        header.Controls.Add(updateLog);
        header.Paint += PaintHeader;
        // Double buffering stops the header flickering.
        typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic).SetValue(header, true, null);

        // Status line along the bottom; SetStatus writes to it from any thread.
        status = new Label
        {
            Dock = DockStyle.Bottom, Height = 36, ForeColor = Theme.Dim, BackColor = Theme.Bg2,
            Font = Theme.Mono(10), TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(28, 0, 0, 0), UseCompatibleTextRendering = true,
            Text = L.T("Click a game to play. Right-click it for more options.")
        };

        // Tiles, section headings and release cards flow left to right and wrap; flow breaks put
        // headings and cards on rows of their own.
        flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg,
            Padding = new Padding(28, 8, 14, 20), FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };
        typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic).SetValue(flow, true, null);
        // The backdrop is painted under the tiles so it scrolls with them.
        flow.Paint += (s, e) => Theme.Backdrop(e.Graphics, e.ClipRectangle,
            new Point(0, -header.Height + flow.AutoScrollPosition.Y), ClientSize);
        // The theme can only be set on a window handle, so it waits for the handle to exist, which
        // gives the scrollbar the dark style.
        flow.HandleCreated += (s, e) => SetWindowTheme(flow.Handle, "DarkMode_Explorer", null);
        // Scrolling moves the tiles but not the backdrop offset captured in the last paint, so
        // each scroll and wheel step forces a repaint.
        flow.Scroll += (s, e) => flow.Invalidate();
        flow.MouseWheel += (s, e) => flow.Invalidate();
        // A width change refits headings and cards to the new column width.
        flow.Resize += (s, e) =>
        {
            SizeSectionLabels();
            flow.Invalidate();
        };

        // Docking is laid out from the last-added control back, so header and status claim the top
        // and bottom strips first and the fill panel, added first, gets what remains.
        Controls.Add(flow);
        Controls.Add(status);
        Controls.Add(header);

        // The local history lets Populate show the log at once; the fetched list replaces it later
        // via ShowHistory.
        history = ReleaseHistory.Local();
        Populate();
        // The check may later call UpdateReady from another thread.
        SelfUpdate.CheckAsync(this);
        ReleaseHistory.FetchAsync(entries => BeginInvoke(new Action(() =>
        {
            history = entries;
            ShowHistory();
        })));
    }

    // The release history, shown below the games and fetched in the
    // background so the window appears at once.
    void ShowHistory()
    {
        // Layout is suspended while many controls change so the panel lays out once at
        // ResumeLayout.
        flow.SuspendLayout();
        // The matches are copied with ToList because removing controls while enumerating the live
        // collection would fail.
        foreach (var c in flow.Controls.Cast<Control>().Where(c => c is UpdateCard || c == logLabel).ToList())
        {
            flow.Controls.Remove(c);
            c.Dispose();
        }
        logLabel = null;
        // With no entries, the heading stays null and the Update log button does nothing.
        if (history != null && history.Count > 0)
        {
            logLabel = new SectionLabel
            {
                Text = L.T("Update log"),
                Height = 54,
                Margin = new Padding(0, 22, 0, 6)
            };
            flow.Controls.Add(logLabel);
            flow.SetFlowBreak(logLabel, true);
            for (int i = 0; i < history.Count; i++)
            {
                // Entries are shown in list order, and only the first gets true for the second
                // argument.
                var card = new UpdateCard(history[i], i == 0);
                flow.Controls.Add(card);
                flow.SetFlowBreak(card, true);
            }
        }
        SizeSectionLabels();
        flow.ResumeLayout();
        flow.Invalidate();
    }

    // Called once the background check has staged a new version.
    public void UpdateReady(string newExe)
    {
        // The background update check calls this off the UI thread, so the call is re-posted to
        // the form's thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action<string>(UpdateReady), newExe);
            return;
        }
        pendingUpdate = newExe;
        // The update is applied at once only when no job is running and the window is shown;
        // otherwise Finish or closing picks it up later.
        if (busyCount == 0 && Visible)
        {
            SetStatus(L.T("Updating ZallaNex…"));
            SelfUpdate.Apply(newExe, true);
        }
        else
        {
            SetStatus(L.T("A ZallaNex update is ready. It installs when the launcher closes."));
        }
    }

    /// <summary>
    /// Snapshot sets Theme.Quiet so the off-screen window doesn't take focus.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return Theme.Quiet; } }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int on = 1; // Dark title bar
        DwmSetWindowAttribute(Handle, 20, ref on, 4);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // F5 reloads only when idle, because Populate disposes the tiles that running jobs still
        // update.
        if (e.KeyCode == Keys.F5 && busyCount == 0)
        {
            Populate();
            SetStatus(L.T("Reloaded games.txt"));
        }
        base.OnKeyDown(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A handler earlier in the chain may already have cancelled closing, so the staged update
        // is applied only when closing goes ahead and nothing is running.
        if (!e.Cancel && busyCount == 0 && pendingUpdate != null)
        {
            SelfUpdate.Apply(pendingUpdate, false);
            pendingUpdate = null;
        }
        // While a job runs, any answer but Yes keeps the window open.
        if (busyCount > 0 && MessageBox.Show(this, L.T("A game is still downloading. Close ZallaNex and stop it?"),
                "ZallaNex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    // ---- Header: the wordmark and the stage tape ----

    void PaintHeader(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        // The header draws the backdrop at offset zero while the tile panel draws it shifted up by
        // the header height, so the two halves join seamlessly.
        Theme.Backdrop(g, header.ClientRectangle, Point.Empty, ClientSize);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        Theme.Logo(g, new RectangleF(26, 18, 76, 76), false);
        using (var mark = Theme.Fun(26))
        using (var sub = Theme.Mono(10.5f))
        using (var inkB = new SolidBrush(Theme.Ink))
        using (var dimB = new SolidBrush(Theme.Dim))
        {
            g.DrawString("ZallaNex", mark, inkB, 112, 22);
            // One game gets the singular text; zero or more than one get the counted form.
            g.DrawString(gameCount == 1 ? L.T("1 game") : L.T("{0} games", gameCount), sub, dimB, 118, 74);
        }
        // A 16 px strip along the header's bottom edge.
        Theme.Tape(g, new RectangleF(0, header.Height - 16, header.Width, 16));
    }

    // ---- Tiles ----

    void Populate()
    {
        flow.SuspendLayout();
        // Every child is disposed, including old section headings, release cards and the
        // empty-list label; ToList is needed because disposing removes a control from the
        // collection.
        foreach (Control c in flow.Controls.Cast<Control>().ToList()) c.Dispose();
        flow.Controls.Clear();

        // A heading is added whenever a game's Section differs from the one before, so sections
        // are expected to be consecutive; sections A, A, B, A give three headings.
        var games = Game.Load(listFile);
        gameCount = games.Count;
        var updatable = new List<Tile>();
        string section = null;
        foreach (var game in games)
        {
            if (game.Section != section)
            {
                section = game.Section;
                var label = new SectionLabel
                {
                    Text = L.T(section), Height = 54, Margin = new Padding(0, 10, 0, 6)
                };
                flow.Controls.Add(label);
                flow.SetFlowBreak(label, true);
            }

            var tile = new Tile(game);
            // Left click runs the main action; right click opens the menu at the pointer.
            tile.MouseUp += (s, e) =>
            {
                var t = (Tile)s;
                if (e.Button == MouseButtons.Left) Activate(t);
                else if (e.Button == MouseButtons.Right) ShowMenu(t, e.Location);
            };
            flow.Controls.Add(tile);
            // Installed games with an update link are queued for an update check; the others go
            // straight to JT7Vpn.EnsureAsync with false.
            if (game.Exists && game.Update != null)
                updatable.Add(tile);
            else
                JT7Vpn.EnsureAsync(game, SetStatus, false);
        }
        if (games.Count == 0)
        {
            flow.Controls.Add(new Label
            {
                Text = L.T("No games found in {0}", listFile), ForeColor = Theme.Dim, AutoSize = true,
                BackColor = Color.Transparent, Font = Theme.Mono(10), UseCompatibleTextRendering = true
            });
        }
        SizeSectionLabels();
        flow.ResumeLayout();
        // ShowHistory appends the release log after the tiles just added.
        ShowHistory();
        // Repaints the header so the game count updates; the tile panel matches too, as
        // FlowLayoutPanel is a Panel.
        foreach (Control c in Controls)
            if (c is Panel) c.Invalidate();

        // Update checks start only after layout, and each raises busyCount.
        foreach (var tile in updatable)
            CheckUpdate(tile);
    }

    // Keep section headers and update cards the width of the tile column, minus the
    // scrollbar, so they line up with the tiles above them.
    void SizeSectionLabels()
    {
        // Width of the tile column inside the padding, less 4 px; a 1170 px wide panel with 28 +
        // 14 padding gives 1124.
        int width = flow.ClientSize.Width - flow.Padding.Horizontal - 4;
        foreach (Control c in flow.Controls)
        {
            // Headings and the empty-list label span the column, but never less than 100 px.
            if (c is Label || c is SectionLabel)
                c.Width = Math.Max(100, width);
            // Cards are 14 px narrower than the column and capped at 1000 px.
            if (c is UpdateCard)
                ((UpdateCard)c).Fit(Math.Min(width - 14, 1000));
        }
    }

    void SetStatus(string text)
    {
        // Workers report status through this, so calls off the UI thread are re-posted.
        if (InvokeRequired)
        {
            BeginInvoke(new Action<string>(SetStatus), text);
            return;
        }
        status.Text = text;
    }

    // ---- Right-click menu: configure, fix or remove a game, without hand-editing files ----

    void ShowMenu(Tile tile, Point at)
    {
        var game = tile.Game;
        // The last right-click menu has closed and run its click by now: release it and its font.
        if (tileMenu != null) { tileMenu.Font.Dispose(); tileMenu.Dispose(); }
        var menu = tileMenu = new ContextMenuStrip
        {
            Renderer = new ToyMenuRenderer(), Font = Theme.Mono(10), ShowImageMargin = false,
            BackColor = Theme.Card, ForeColor = Theme.Ink
        };
        // A tile's Progress of zero or more marks a running job, so actions that would start
        // another job are disabled until Finish sets it back to -1.
        menu.Items.Add(game.Exists ? L.T("Play") : L.T("Download"), null, (s, e) => Activate(tile))
            .Enabled = tile.Progress < 0;
        menu.Items.Add(L.T("Set download link…"), null, (s, e) => AskLink(tile, false))
            .Enabled = tile.Progress < 0;
        // Offered only for an installed game with an update link, matching the checks CheckUpdate
        // itself makes.
        menu.Items.Add(L.T("Check for updates"), null, (s, e) => CheckUpdate(tile))
            .Enabled = tile.Progress < 0 && game.Exists && game.Update != null;
        // Shown only when the game has a Vpn setting, and enabled once the game is installed.
        if (game.Vpn != null)
            menu.Items.Add(L.T("Set up multiplayer network"), null,
                (s, e) => JT7Vpn.EnsureAsync(game, SetStatus, true)).Enabled = game.Exists;
        menu.Items.Add(L.T("Reinstall from download link"), null, (s, e) => StartDownload(tile))
            .Enabled = tile.Progress < 0 && game.Download != null;
        menu.Items.Add(L.T("Open install folder"), null, (s, e) =>
        {
            // When the folder doesn't exist yet, the status line names where the game will be
            // installed.
            if (Directory.Exists(game.Install))
                Process.Start("explorer.exe", "\"" + game.Install + "\"");
            else
                SetStatus(L.T("{0} isn't installed yet. It goes in {1}", game.Name, game.Install));
        });
        menu.Show(tile, at);
    }

    void Activate(Tile tile)
    {
        var game = tile.Game;
        // Clicks on a tile with a job in progress are ignored.
        if (tile.Progress >= 0) return;
        if (!game.Exists)
        {
            // A missing game without a link asks for one and then downloads.
            if (game.Download == null)
                AskLink(tile, true);
            else
                StartDownload(tile);
            return;
        }
        // An installed game whose data is missing is offered a reinstall instead of a launch that
        // would fail.
        if (game.DataMissing && game.Download != null)
        {
            var answer = MessageBox.Show(this,
                L.T("The game's main data file is missing or didn't finish installing, so the game can't start.\n\n" +
                    "This happens when the drive runs out of space during the install, the download stops early, or an antivirus removes the file.\n\n" +
                    "Reinstall the game now? You need about 30 GB free on drive {0}.", Path.GetPathRoot(Path.GetFullPath(game.Install))),
                game.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer == DialogResult.Yes) StartDownload(tile);
            return;
        }
        try
        {
            // The user settings and Wine preparation run before every launch, and the target's
            // folder is the working directory so relative paths inside the game resolve.
            game.ApplyUserIni();
            WineHost.PrepareGame(game.Install);
            Process.Start(new ProcessStartInfo(game.Target) { UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(game.Target) });
            // Any failure while preparing or starting appears in the status line instead of a
            // dialog.
            SetStatus(game.Kind == "html" ? L.T("Opened {0} in your browser", game.Name) : L.T("Launched {0}", game.Name));
        }
        catch (Exception ex) { SetStatus(game.Name + ": " + ex.Message); }
    }

    void AskLink(Tile tile, bool thenDownload)
    {
        var game = tile.Game;
        // The dialog and its children are disposed when the using block ends.
        using (var dialog = new Form
        {
            Text = L.T("Download link | {0}", game.Name), BackColor = Theme.Bg, ForeColor = Theme.Ink, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, 162), ShowInTaskbar = false
        })
        {
            var label = new Label
            {
                Text = L.T("Paste a direct link to the game's .zip. Google Drive, Dropbox, OneDrive and plain https links work."),
                Location = new Point(18, 16), Size = new Size(524, 40), Font = Theme.Mono(10),
                UseCompatibleTextRendering = true
            };
            var box = new TextBox
            {
                Text = game.Download ?? "", Location = new Point(20, 62), Width = 520,
                Font = Theme.Mono(10.5f), BackColor = Theme.Card, ForeColor = Theme.Ink, BorderStyle = BorderStyle.FixedSingle
            };
            var ok = new ToyBtn { Text = thenDownload ? L.T("Download") : L.T("Save"), DialogResult = DialogResult.OK,
                Location = new Point(320, 106), Size = new Size(110, 42) }.Red();
            var cancel = new ToyBtn { Text = L.T("Cancel"), DialogResult = DialogResult.Cancel,
                Location = new Point(440, 106), Size = new Size(100, 42) }.Plain();
            dialog.Controls.AddRange(new Control[] { label, box, ok, cancel });
            dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            // Cancel or closing the dialog leaves the saved link unchanged.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            string url = box.Text.Trim();
            // Only absolute http or https links are accepted; anything else is reported and not
            // saved.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
            {
                SetStatus(L.T("That doesn't look like a web link: {0}", url));
                return;
            }
            // If saving fails, no download starts, so a download never runs on a link that isn't
            // in games.txt.
            try { game.SaveDownload(listFile, url); }
            catch (Exception ex) { SetStatus(L.T("Couldn't save the link to games.txt: {0}", ex.Message)); return; }
            // Repaints the tile so it reflects the new link.
            tile.Invalidate();
            SetStatus(L.T("Saved the download link for {0}", game.Name));
            if (thenDownload) StartDownload(tile);
        }
    }

    // Turns share links into direct download links.
    static string DirectLink(string url)
    {
        // The file id is taken from /file/d/, open?id= and uc?...id= forms;
        // ".../file/d/ABC-1/view" becomes a usercontent download for id ABC-1.
        var drive = Regex.Match(url, @"drive\.google\.com/(?:file/d/|open\?id=|uc\?(?:.*&)?id=)([\w-]+)");
        if (drive.Success)
            return "https://drive.usercontent.google.com/download?id=" + drive.Groups[1].Value + "&export=download&confirm=t";
        if (url.Contains("dropbox.com"))
        {
            // Dropbox: dl=0 turns into dl=1, or dl=1 is appended; "...?rlkey=x" becomes
            // "...?rlkey=x&dl=1".
            url = Regex.Replace(url, @"([?&])dl=0", "$1dl=1");
            return url.Contains("dl=1") ? url : url + (url.Contains("?") ? "&" : "?") + "dl=1";
        }
        // OneDrive and SharePoint links gain download=1 unless they already have it; any other
        // link is returned as it is.
        if ((url.Contains("1drv.ms") || url.Contains("onedrive.live.com") || url.Contains("sharepoint.com"))
            && !url.Contains("download=1"))
            return url + (url.Contains("?") ? "&" : "?") + "download=1";
        return url;
    }

    /// <summary>
    /// Sets a tile's progress and note from any thread; a Progress of zero or more marks the tile
    /// busy.
    /// </summary>
    void Busy(Tile tile, double progress, string note)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<Tile, double, string>(Busy), tile, progress, note);
            return;
        }
        tile.Progress = progress;
        tile.Note = note;
        tile.Invalidate();
    }

    static string TempZip(Game game, string kind)
    {
        // Each run of characters other than letters, digits, underscore and hyphen becomes one
        // underscore, so "My Game!" with kind "game" becomes "My_Game_-game.zip" in a shared temp
        // folder.
        string temp = Path.Combine(Path.GetTempPath(), "ZallaNex",
            Regex.Replace(game.Name, "[^\\w-]+", "_") + "-" + kind + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(temp));
        return temp;
    }

    // Downloads a URL to a .zip, resuming a partial file with an HTTP Range request
    // (a long download must not start from zero).
    void Fetch(Tile tile, string url, string zip, double upTo, Action<string> done)
    {
        // The whole transfer runs on a pool thread, and done also runs there, so callbacks must
        // marshal their UI work.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Bytes go to a ".part" file that is renamed only when complete, so a finished zip is
            // never confused with a partial one.
            string part = zip + ".part";
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // DirectLink runs on each attempt, so the stored link keeps its share form.
                    FetchOnce(tile, DirectLink(url), part, upTo);
                    // A zip left from an earlier run is replaced by the new one.
                    if (File.Exists(zip)) File.Delete(zip);
                    File.Move(part, zip);
                    break; // got it
                }
                catch (InvalidDataException ex) // the link did not give a zip, so retrying will not help
                {
                    // The partial file is removed only here; other failures keep it so the next
                    // click resumes.
                    try { File.Delete(part); } catch { }
                    Finish(tile, zip, ex.Message);
                    return;
                }
                // A dropped connection is tried again; a client error such as not found or forbidden is
                // not, as the link answers the same each time (a timeout or too many requests aside).
                catch (Exception ex) when ((ex is WebException || ex is IOException) && attempt < 30
                    && !((ex as WebException)?.Response is HttpWebResponse http && (int)http.StatusCode / 100 == 4
                        && http.StatusCode != HttpStatusCode.RequestTimeout && (int)http.StatusCode != 429))
                {
                    // The wait grows by 2 s per attempt up to 30 s: attempt 1 waits 2 s, attempt 5
                    // waits 10 s, attempts 15 and later wait 30 s.
                    int wait = Math.Min(30, 2 * attempt);
                    // The bar keeps its last value while waiting; an idle tile shows 0.
                    Busy(tile, tile.Progress < 0 ? 0 : tile.Progress,
                        L.T("Connection dropped, resuming in {0} s…", wait));
                    Thread.Sleep(wait * 1000);
                }
                catch (Exception ex)
                {
                    // After the 30th attempt, or on an error the filter rejects, the job ends here
                    // with a message.
                    Finish(tile, zip, L.T("Download failed: {0}. Click again to continue where it stopped.",
                        ex.Message.TrimEnd('.')));
                    return;
                }
            }
            // A link that gives a web page comes back as HTML, not a zip.
            try
            {
                // Zip archives start with the "PK" signature; anything shorter than 4 bytes or not
                // starting with it is treated as a web page.
                using (var fs = File.OpenRead(zip))
                    if (fs.Length < 4 || fs.ReadByte() != 0x50 || fs.ReadByte() != 0x4B)
                        throw new InvalidDataException(L.T("the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\"."));
                // Exceptions thrown by done, such as a failed extract, are caught below and
                // reported through Finish.
                done(zip);
            }
            catch (Exception ex) { Finish(tile, zip, ex.Message); }
        });
    }

    void FetchOnce(Tile tile, string url, string part, double upTo)
    {
        // The length of the partial file is where the resumed request starts.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "ZallaNex/1.0";
        request.Timeout = 30000;
        request.ReadWriteTimeout = 60000;
        if (have > 0) request.AddRange(have);
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex)
        {
            var http = ex.Response as HttpWebResponse;
            // A 416 answer on a resumed request means the partial file already holds every byte,
            // so returning lets Fetch rename it.
            if (http != null && http.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0) return; // fully downloaded earlier
            throw;
        }
        using (response)
        {
            string type = response.ContentType ?? "";
            // An HTML reply is turned into InvalidDataException, which Fetch does not retry.
            if (type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(L.T("the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\"."));
            // A server that ignores the range sends 200 with the whole file, so the count restarts
            // at zero and the partial file is truncated instead of appended.
            bool resumed = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            if (!resumed) have = 0;
            // The total is bytes already held plus what this reply carries, or -1 when the length
            // is unknown.
            long total = response.ContentLength >= 0 ? have + response.ContentLength : -1;
            using (var stream = response.GetResponseStream())
            using (var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1048576))
            {
                var buffer = new byte[1 << 20];
                long got = have;
                int lastReport = Environment.TickCount;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    file.Write(buffer, 0, read);
                    got += read;
                    // Progress is reported at most every 250 ms so the UI thread isn't flooded.
                    if (Environment.TickCount - lastReport > 250)
                    {
                        lastReport = Environment.TickCount;
                        // The fraction is scaled to upTo; 3 GB of 10 GB with upTo 0.90 gives 0.27,
                        // and an unknown length shows a fixed 0.02.
                        double fraction = total > 0 ? (double)got / total * upTo : 0.02;
                        Busy(tile, fraction, total > 0
                            ? L.T("Downloading… {0:0.00} / {1:0.00} GB", got / 1e9, total / 1e9)
                            : L.T("Downloading… {0:0.00} GB", got / 1e9));
                    }
                }
                // A reply that ends short throws IOException, which Fetch retries and resumes.
                if (total > 0 && got < total)
                    throw new IOException(L.T("the connection closed early"));
            }
        }
    }

    void Extract(Tile tile, string zip, string root, bool stripTop, double from)
    {
        // The trailing separator keeps the containment check from accepting a sibling folder such
        // as "Game2" for a root named "Game".
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using (var archive = ZipFile.OpenRead(zip))
        {
            // Directory entries are skipped; each file's folder is created when it is written.
            var entries = archive.Entries.Where(en => !en.FullName.EndsWith("/")).ToList();
            string prefix = "";
            string first = entries.Count > 0 ? entries[0].FullName.Replace('\\', '/') : "";
            int slash = first.IndexOf('/');
            // With stripTop, a top folder shared by every file is dropped: "Game/bin/a.exe" and
            // "Game/data.pak" install as "bin/a.exe" and "data.pak"; the candidate folder comes
            // from the first entry.
            if (stripTop && slash > 0)
            {
                string top = first.Substring(0, slash + 1);
                if (entries.All(en => en.FullName.Replace('\\', '/').StartsWith(top)))
                    prefix = top;
            }
            for (int i = 0; i < entries.Count; i++)
            {
                string name = entries[i].FullName.Replace('\\', '/').Substring(prefix.Length);
                string dest = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                try { entries[i].ExtractToFile(dest, true); }
                catch (IOException ex)
                {
                    // The low 16 bits of the HResult carry the Windows error code.
                    int lo = ex.HResult & 0xFFFF;
                    if (lo == 112 || lo == 39) // 112 ERROR_DISK_FULL, 39 ERROR_HANDLE_DISK_FULL
                    {
                        // A partial file is worse than none.
                        try { File.Delete(dest); } catch { }
                        throw new IOException(L.T("drive {0} ran out of space while installing. Free up about 30 GB and click the game to try again.",
                            Path.GetPathRoot(root)));
                    }
                    // Any other IOException is reported as the file being in use.
                    throw new IOException(L.T("{0} is in use. Close the game and try again.", Path.GetFileName(dest)));
                }
                // Progress runs from the given start to 1 and is updated every 10 files; from 0.9
                // at file 500 of 1000 it shows 0.95.
                if (i % 10 == 0)
                    Busy(tile, from + (1 - from) * i / entries.Count, L.T("Installing… {0}/{1} files", i, entries.Count));
            }
        }
    }

    static string Sha256(string file)
    {
        // Returns lowercase hex without dashes, the form that CheckUpdate writes to and compares
        // against the hash file.
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    // Free space on the drive that holds the path, checked before downloading.
    static long FreeSpace(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace; }
        catch { return long.MaxValue; } // network or unusual path: let Windows be the judge
    }

    void StartDownload(Tile tile)
    {
        var game = tile.Game;
        // The space check runs only for games with IsPlaytime set; the others go straight to
        // downloading.
        if (game.IsPlaytime)
        {
            // This install needs room for the zip in temp (about 14.5 GB) and the
            // extracted game (about 13.5 GB), on whichever drives those land.
            string temp = TempZip(game, "game");
            // Bytes already downloaded, whether finished or partial, reduce what the zip still
            // needs.
            long onDisk = (File.Exists(temp) ? new FileInfo(temp).Length : 0) +
                (File.Exists(temp + ".part") ? new FileInfo(temp + ".part").Length : 0);
            bool sameDrive = string.Equals(Path.GetPathRoot(Path.GetFullPath(temp)), Path.GetPathRoot(Path.GetFullPath(game.Install)), StringComparison.OrdinalIgnoreCase);
            // On one drive with 4 GB already downloaded, the need is 10.5 GB + 13.5 GB = 24 GB; on
            // separate drives the temp drive needs 10.5 GB and the install drive 13.5 GB.
            long needZip = Math.Max(0, (long)14.5e9 - onDisk) + (sameDrive ? (long)13.5e9 : 0);
            if (FreeSpace(temp) < needZip || (!sameDrive && FreeSpace(game.Install) < (long)13.5e9))
            {
                string drive = Path.GetPathRoot(Path.GetFullPath(game.Install));
                SetStatus(L.T("{0}: not enough space to install. Free up about 30 GB on drive {1} and click it again.", game.Name, drive));
                MessageBox.Show(this, L.T("There isn't enough space to install the game. It needs about 30 GB free on drive {0} while it installs, and about 13 GB after.\n\nFree up some space and click the game again. The download picks up where it stopped.", drive),
                    game.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // Raised on the UI thread before the worker starts; Finish lowers it on every outcome of
        // Fetch.
        busyCount++;
        Busy(tile, 0, L.T("Connecting…"));
        SetStatus(L.T("Downloading {0}… The window can stay open in the background.", game.Name));
        // The download fills the bar to 0.90 and extraction fills the rest.
        Fetch(tile, game.Download, TempZip(game, "game"), 0.90, zip =>
        {
            Busy(tile, 0.90, L.T("Installing…"));
            Extract(tile, zip, game.Install, true, 0.90);
            // A zip that extracts cleanly but doesn't contain the target is an error, reported
            // through Finish.
            if (!game.Exists)
                throw new FileNotFoundException(L.T("installed, but {0} wasn't in the zip where games.txt expects it: {1}",
                    Path.GetFileName(game.Target), game.Target));
            if (game.DataMissing)
                throw new IOException(L.T("the game's main data file didn't install. " +
                    "If your antivirus blocked a file, allow it and click the game to install again."));
            // A fresh install drops the record of the last update, so the next check installs the
            // update zip again.
            try { File.Delete(game.UpdateHashFile); } catch { }
            Finish(tile, zip, null, L.T("{0} is installed. Click it to play.", game.Name));
            // Posted after Finish's own BeginInvoke, so Finish has reset the tile's progress
            // before CheckUpdate tests it.
            if (game.Update != null) BeginInvoke(new Action<Tile>(CheckUpdate), tile);
        });
    }

    // An update zip is installed only when its SHA-256 differs from the last one installed.
    void CheckUpdate(Tile tile)
    {
        var game = tile.Game;
        // Does nothing while the tile is busy, when there's no update link, or when the game isn't
        // installed.
        if (tile.Progress >= 0 || game.Update == null || !game.Exists) return;
        busyCount++;
        Busy(tile, 0, L.T("Checking for updates…"));
        // Downloading fills the bar to 0.6 and extraction fills the rest.
        Fetch(tile, game.Update, TempZip(game, "update"), 0.6, zip =>
        {
            string remote = Sha256(zip);
            // Without a hash file the stored value is empty, so any update zip gets installed.
            string local = File.Exists(game.UpdateHashFile) ? File.ReadAllText(game.UpdateHashFile).Trim() : "";
            if (remote == local)
            {
                Finish(tile, zip, null); // already current, say nothing
                return;
            }
            Busy(tile, 0.6, L.T("Updating…"));
            // Update zips are extracted as they are, without dropping a top-level folder.
            Extract(tile, zip, game.Install, false, 0.6);
            Directory.CreateDirectory(Path.GetDirectoryName(game.UpdateHashFile));
            // The hash is written only after a successful extract, so a failed update is tried
            // again on the next check.
            File.WriteAllText(game.UpdateHashFile, remote);
            Finish(tile, zip, null, L.T("{0} was updated.", game.Name));
        });
    }

    void Finish(Tile tile, string zip, string error, string done = null)
    {
        if (InvokeRequired)
        {
            // Workers call this, so it re-posts itself to the UI thread.
            BeginInvoke(new Action<Tile, string, string, string>(Finish), tile, zip, error, done);
            return;
        }
        // The zip is deleted whatever the outcome; a failed download's ".part" file stays so the
        // next click resumes.
        try { File.Delete(zip); } catch { }
        busyCount--;
        tile.Progress = -1;
        tile.Note = null;
        // Reloads the tile's icon.
        tile.LoadIcon();
        tile.Invalidate();
        if (error != null) SetStatus(tile.Game.Name + ": " + error);
        else if (done != null) SetStatus(done);
        // The last job to finish applies a staged launcher update.
        if (busyCount == 0 && pendingUpdate != null && Visible) UpdateReady(pendingUpdate);
        // Runs JT7Vpn.EnsureAsync with false after each job, as Populate does for tiles with no
        // update check.
        JT7Vpn.EnsureAsync(tile.Game, SetStatus, false);
    }

    // Screenshot the window to a PNG so the UI can be reviewed.
    static void Snapshot(string png, string what)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The window is shown off-screen and fully transparent so it renders without appearing.
        Theme.Quiet = true; // show the window without taking focus
        var form = new LauncherForm();
        form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(-32000, -32000); form.Opacity = 0; form.Show();
        form.PerformLayout();
        // "busy" gives the first installed tile in each top-level container a fake progress; break
        // leaves only the inner loop.
        if (what == "busy")
            foreach (Control panel in form.Controls)
                foreach (Control c in panel.Controls)
                    if (c is Tile t && t.Game.Exists) { t.Progress = 0.42; t.Note = "Downloading... 42%"; break; }
        // Pumping messages for 3 s lets layout, painting and the background callbacks run before
        // the capture.
        var until = DateTime.Now.AddSeconds(3);
        while (DateTime.Now < until) { Application.DoEvents(); System.Threading.Thread.Sleep(30); }
        // "log" clicks the first ToyBtn found in each top-level container.
        if (what == "log")
            foreach (Control panel in form.Controls)
                foreach (Control c in panel.Controls)
                    if (c is ToyBtn) { ((ToyBtn)c).PerformClick(); break; }
        until = DateTime.Now.AddSeconds(0.5);
        while (DateTime.Now < until) { Application.DoEvents(); System.Threading.Thread.Sleep(30); }
        // The bitmap covers the whole window, including its frame.
        using (var bmp = new Bitmap(form.Width, form.Height))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                IntPtr dc = g.GetHdc();
                PrintWindow(form.Handle, dc, 2);
                g.ReleaseHdc(dc);
            }
            bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        }
        form.Dispose();
    }

    [STAThread]
    static void Main(string[] args)
    {
        // --make-icon writes the icon and --snapshot renders a PNG, and neither runs the launcher;
        // any other arguments start it normally.
        if (args.Length == 2 && args[0] == "--make-icon") { Theme.WriteIcon(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--snapshot") { Snapshot(args[1], args.Length > 2 ? args[2] : "main"); return; }
        // TLS 1.2 is added to the enabled protocols so HTTPS downloads can negotiate it.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm());
    }
}
