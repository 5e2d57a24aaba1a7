using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

// One game's tile: its icon and name, what to do when it isn't installed, and a progress bar
// with a note while it downloads or installs.
class Tile : Control
{
    static readonly Font nameFont = Theme.Fun(13);
    static readonly Font noteFont = Theme.Mono(9);
    public readonly Game Game;
    public double Progress = -1;
    public string Note;
    Image icon;

    public Tile(Game game)
    {
        Game = game;
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        Size = new Size(262, 150);
        Margin = new Padding(0, 0, 16, 16);
        Cursor = Cursors.Hand;
        LoadIcon();
    }

    // The game's own icon once it is installed; until then the placeholder is drawn.
    public void LoadIcon()
    {
        if (icon != null) icon.Dispose();
        icon = null;
        if (!Game.Exists || Game.Kind == "html") return;
        try { icon = Icon.ExtractAssociatedIcon(Game.Target).ToBitmap(); } catch { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (var card = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 14))
        using (var fill = new SolidBrush(Theme.Card))
        using (var pen = new Pen(Game.Exists ? Theme.Red : Theme.Line, 1.2f))
        {
            g.FillPath(fill, card);
            g.DrawPath(pen, card);
        }
        var box = new Rectangle(16, 16, 48, 48);
        if (icon != null)
            g.DrawImage(icon, box);
        else
            using (var mark = Theme.Round(box, 10))
            using (var line = new SolidBrush(Theme.Line))
            using (var font = Theme.Fun(20))
            using (var ink = new SolidBrush(Theme.Ink))
            using (var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.FillPath(line, mark);
                g.DrawString(Game.Name.Substring(0, Math.Min(1, Game.Name.Length)).ToUpperInvariant(), font, ink, box, centre);
            }
        using (var ink = new SolidBrush(Theme.Ink))
        using (var dim = new SolidBrush(Theme.Dim))
        {
            g.DrawString(Game.Name, nameFont, ink, new RectangleF(76, 18, Width - 90, 48));
            string text = Progress >= 0 ? Note
                : Game.Exists ? null
                : Game.Download != null ? L.T("Not installed. Click to download.")
                : L.T("Not installed. Click to add a download link.");
            if (text != null)
                g.DrawString(text, noteFont, dim, new RectangleF(16, 76, Width - 32, 40));
        }
        if (Progress >= 0)
            using (var track = new SolidBrush(Theme.Bg2))
            using (var bar = new SolidBrush(Theme.Red))
            {
                g.FillRectangle(track, 16, Height - 22, Width - 32, 8);
                g.FillRectangle(bar, 16, Height - 22, (float)((Width - 32) * Math.Min(1, Progress)), 8);
            }
    }
}
