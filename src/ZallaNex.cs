/*
 * Keeps the release notes for the update panel and draws each release as a card. ReleaseHistory
 * validates JSON with Parse and chooses among an embedded resource, a cache file and a download by
 * comparing each list's first version. Local combines the first two under historyLock and
 * remembers the winner in newestSeen. FetchAsync downloads on a pool thread, then stores and
 * reports the result only when it is newer. UpdateCard sizes itself with Fit and paints in OnPaint
 * using the same spacing, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Web.Script.Serialization;

static class ReleaseHistory {
  public const string Url = "https://releases.example/files/release-history.json";
  static readonly object historyLock = new object();
  /// <summary>
  /// The best list handed out so far, read and written only under historyLock by Local and
  /// FetchAsync, so Local never goes back to an older list when the cache file is older or
  /// unreadable.
  /// </summary>
  static List<ReleaseEntry> newestSeen;
  public static string CacheFile {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaNex", "release-history.json"); }
  }
  /// <summary>
  /// Accepts two forms. The first is major.NN, where the second part has two digits or three or
  /// more digits not starting with 0; it is read as major.0.NN. The second is major.minor.patch
  /// without leading zeros. Examples: "1.123" gives {1,0,123} and "0.5.0" gives {0,5,0}, while
  /// "1.012" fails.
  /// </summary>
  static bool TryVersion(string text, out long[] value) {
    value = null;
    if (text == null)
      return false;
    const string Schema = @"^(?:(0|[1-9]\d*)\.([0-9]{2}|[1-9][0-9]{2,})|(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*))$";
    if (!Regex.IsMatch(text, Schema, RegexOptions.CultureInvariant))
      return false;
    string[] parts = text.Split('.');
    long major;
    // With NumberStyles.None, TryParse fails on digits too large for a long, which the pattern
    // allows, and on a trailing newline, which $ lets through.
    if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out major))
      return false;
    long minor, patch;
    if (parts.Length == 2) {
      // The second number of a two-part version is the patch, so "1.07" equals "1.0.7", and "1.10"
      // sorts after "1.09" but before "1.1.0".
      if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out patch))
        return false;
      minor = 0;
    }
    else if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor)
             || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out patch))
      return false;
    value = new[] { major, minor, patch };
    return true;
  }
  // Compare with three unsigned components instead of floating point. This
  // preserves ordinary progression of old "1.07" releases and newer
  // three-component releases while rejecting values such as 1.7, 01.07, and
  // 1.07.00.
  public static int CompareVersions(string left, string right) {
    long[] leftParts;
    long[] rightParts;
    // Invalid input on either side throws ArgumentException rather than getting an arbitrary
    // order. Otherwise major, minor and patch are compared in turn, and the first difference
    // decides.
    if (!TryVersion(left, out leftParts) || !TryVersion(right, out rightParts))
      throw new ArgumentException("Invalid release version");
    for (int i = 0; i < 3; i++) {
      int comparison = leftParts[i].CompareTo(rightParts[i]);
      if (comparison != 0)
        return comparison;
    }
    return 0;
  }
  /// <summary>
  /// Returns one of its arguments as is, never a merge, and FetchAsync compares the result by
  /// reference. A null or empty list loses; otherwise the higher first-entry version wins. A tie,
  /// or a candidate whose first entry has no version, keeps current, so a candidate starting "1.07"
  /// against a current "1.0.7" changes nothing.
  /// </summary>
  public static List<ReleaseEntry> Prefer(List<ReleaseEntry> current, List<ReleaseEntry> candidate) {
    if (candidate == null || candidate.Count == 0)
      return current;
    if (current == null || current.Count == 0)
      return candidate;
    string currentVersion = current[0].Version;
    string candidateVersion = candidate[0].Version;
    if (candidateVersion == null)
      return current;
    if (currentVersion == null || CompareVersions(candidateVersion, currentVersion) > 0)
      return candidate;
    return current;
  }
  public static List<ReleaseEntry> Parse(string json) {
    // Returning null means this source is untrusted or unusable (captive
    // portal page, partial response, schema mismatch, oversized body).
    var entries = new List<ReleaseEntry>();
    var legacy = new List<ReleaseEntry>();
    var seen = new HashSet<string>();
    if (string.IsNullOrWhiteSpace(json) || json.Length > 1048576)
      // Avoid registering a large response with the script deserializer;
      // release notes are small by design.
      return null;
    try {
      var root = new JavaScriptSerializer().DeserializeObject(json.TrimStart('\uFEFF')) as Dictionary<string, object>;
      object rawEntries;
      if (root == null || !root.TryGetValue("entries", out rawEntries))
        return null;
      var list = rawEntries as object[];
      if (list == null)
        return null;
      foreach (object raw in list) {
        var item = raw as Dictionary<string, object>;
        if (item == null)
          continue;
        var entry = new ReleaseEntry();
        object version;
        // A version given as a JSON number rather than a string becomes null through "as string",
        // fails TryVersion and rejects the whole response. An explicit null version is read as a
        // legacy item instead.
        if (item.TryGetValue("version", out version) && version != null) {
          entry.Version = version as string;
          long[] parts;
          if (!TryVersion(entry.Version, out parts))
            return null;
          // Preserve ordinary progression while making leading-zero numeric
          // forms duplicate under CompareVersions.
          string canonical = parts[0].ToString(CultureInfo.InvariantCulture)
            + "." + parts[1].ToString(CultureInfo.InvariantCulture)
            + "." + parts[2].ToString(CultureInfo.InvariantCulture);
          // Two entries that normalize alike, such as "1.07" and "1.0.7", reject the response.
          if (!seen.Add(canonical))
            return null;
          entry.Title = L.T("Version {0}", entry.Version);
          object date;
          if (item.TryGetValue("date", out date) && date != null)
            entry.Date = NiceDate(date.ToString());
          object notes;
          if (item.TryGetValue("notes", out notes) && notes is object[]) {
            foreach (object line in (object[]) notes)
              if (line != null && line.ToString().Trim().Length > 0)
                entry.Lines.Add(line.ToString().Trim());
          }
          if (entry.Lines.Count == 0)
            return null;
          entries.Add(entry);
        }
        else {
          object legacyText;
          if (!item.TryGetValue("legacyText", out legacyText) || legacyText == null)
            continue;
          entry.Title = L.T("Earlier updates");
          foreach (string rawLine in legacyText.ToString().Replace("\r", "").Split('\n')) {
            string line = rawLine.Trim();
            if (line.Length == 0)
              continue;
            // Example: legacy text "Early builds\n- Faster start" gives the date "Early builds"
            // and the note "Faster start". Lines beginning with "-" before any date line are
            // notes, and once a date is set every later line is a note.
            if (entry.Date == null && !line.StartsWith("-"))
              entry.Date = line;
            else
              entry.Lines.Add(line.TrimStart('-', ' '));
          }
          legacy.Add(entry);
        }
      }
      entries.Sort(delegate(ReleaseEntry a, ReleaseEntry b) { return CompareVersions(b.Version, a.Version); });
      object topVersion;
      // An optional top-level version must match the newest entry's text exactly, so "1.0.7" does
      // not match an entry written "1.07". With no versioned entries this check is skipped.
      if (entries.Count > 0 && root.TryGetValue("version", out topVersion)
          && topVersion != null && !string.Equals(topVersion as string, entries[0].Version, StringComparison.Ordinal))
        return null;
      entries.AddRange(legacy);
    }
    catch {
      return null;  // a malformed response must not advertise a bogus update
    }
    return entries.Count > 0 ? entries : null;
  }
  static string NiceDate(string iso) {
    DateTime parsed;
    // Only an exact year-month-day string is reformatted through L.Date; anything else is shown as
    // given.
    if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
      return iso;
    return L.Date(parsed);
  }
  // Locking serializes local reloads against the worker thread. newestSeen
  // becomes part of the transaction: a stale remote result cannot replace a
  // newer local result.
  public static List<ReleaseEntry> Local() {
    lock (historyLock) {
      var result = Prefer(BuiltIn(), newestSeen);
      try {
        if (File.Exists(CacheFile)) {
          var cached = Parse(File.ReadAllText(CacheFile, Encoding.UTF8));
          result = Prefer(result, cached);
        }
      }
      catch { }
      newestSeen = result;
      return result;
    }
  }
  // Embed the worker's published history so the panel is populated on first
  // launch and even when the worker has never been reachable. FetchAsync
  // publishes a newer cached/downloaded copy over this one.
  public static List<ReleaseEntry> BuiltIn() {
    try {
      // A missing resource gives a null stream, which makes StreamReader throw. The catch turns
      // that into null, and Prefer falls back to the other sources.
      using (var stream = typeof(ReleaseHistory).Assembly.GetManifestResourceStream("release-history.json"))
      using (var reader = new StreamReader(stream, Encoding.UTF8, true))
        return Parse(reader.ReadToEnd());
    }
    catch {
      return null;
    }
  }
  public static void FetchAsync(Action<List<ReleaseEntry>> done) {
    // Returns at once. Every failure, including one thrown by done, is swallowed, so done is
    // called only with a valid list newer than Local's.
    ThreadPool.QueueUserWorkItem(delegate {
      try {
        string json;
        using (var client = new WebClient()) {
          client.Encoding = Encoding.UTF8;
          client.Headers[HttpRequestHeader.UserAgent] = "ZallaNex/1.0";
          client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
          json = client.DownloadString(Url);
        }
        List<ReleaseEntry> remote = Parse(json);
        if (remote == null)
          return;
        lock (historyLock) {
          // Local re-enters historyLock on the same thread, which Monitor allows, so comparing and
          // replacing newestSeen happens as one step.
          List<ReleaseEntry> current = Local();
          List<ReleaseEntry> preferred = Prefer(current, remote);
          if (ReferenceEquals(preferred, current))
            return;  // never let the cached copy replace something newer
          // Set before the cache write, so a failed write still leaves the downloaded list in use
          // for this session.
          newestSeen = remote;
          try {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
            File.WriteAllText(CacheFile, json, new UTF8Encoding(false));
          } catch { }
          // done runs on the pool thread with historyLock held, so any control updates in it must
          // be marshaled to the UI thread, and slow work in it blocks Local.
          done(remote);
        }
      }
      catch { }  // offline or worker unreachable: show what we already have
    });
  }
}
// One release in the update panel.
class UpdateCard : Control {
  /// <summary>
  /// Pad is the inner margin on each side; Bullet is the indent from that margin to the note text,
  /// leaving room for the square bullet.
  /// </summary>
  const int Pad = 22;
  const int Bullet = 18;
  static readonly Font titleFont = Theme.Fun(15);
  static readonly Font dateFont = Theme.Mono(10);
  static readonly Font lineFont = Theme.Mono(10.5f);
  readonly ReleaseEntry entry;
  readonly bool newest;
  public UpdateCard(ReleaseEntry entry, bool newest) {
    this.entry = entry;
    this.newest = newest;
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
      | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
      | ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = Color.Transparent;
    Margin = new Padding(0, 0, 14, 14);
  }
  // Size the card for a panel width.
  public void Fit(int width) {
    // This layout is repeated in OnPaint: Pad + 8, the title height, 10, then each wrapped note
    // plus 6, ending with Pad - 6. For width 400, notes wrap at 338; a 24-pixel title and two
    // 16-pixel notes give 64 + 44 + 16 = 124.
    width = Math.Max(260, width);
    // A 1x1 bitmap supplies a Graphics without touching the control. It uses the same rendering
    // hint as OnPaint so wrapping matches.
    using (var probe = new Bitmap(1, 1))
    using (Graphics g = Graphics.FromImage(probe)) {
      g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
      float height = Pad + 8 + titleFont.GetHeight(g) + 10;
      foreach (string line in entry.Lines)
        height += g.MeasureString(Theme.Plain(line), lineFont, width - (Pad * 2) - Bullet).Height + 6;
      Size = new Size(width, (int) Math.Ceiling(height + Pad - 6));
    }
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    var rect = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
    using (GraphicsPath card = Theme.Round(rect, 16)) {
      using (var fill = new SolidBrush(Theme.Card))
        g.FillPath(fill, card);
      // Clipping to the rounded path makes the 6-pixel top bar follow the corners; restoring drops
      // the clip before the border is drawn.
      var state = g.Save();
      g.SetClip(card);
      using (var bar = new SolidBrush(newest ? Theme.Red : Theme.Line))
        g.FillRectangle(bar, 0, 0, Width, 6);
      g.Restore(state);
      using (var pen = new Pen(Theme.Line, 1.2f))
        g.DrawPath(pen, card);
    }
    using (var ink = new SolidBrush(Theme.Ink))
    using (var dim = new SolidBrush(Theme.Dim))
    using (var accent = new SolidBrush(Theme.Red)) {
      g.DrawString(entry.Title, titleFont, ink, Pad, Pad + 2);
      if (!string.IsNullOrEmpty(entry.Date)) {
        SizeF titleSize = g.MeasureString(entry.Title, titleFont);
        g.DrawString(entry.Date, dateFont, dim, Pad + titleSize.Width + 8, Pad + 2 + titleFont.GetHeight(g) - dateFont.GetHeight(g) - 3);
      }
      float y = Pad + 8 + titleFont.GetHeight(g) + 10;
      float width = Width - (Pad * 2) - Bullet;
      foreach (string raw in entry.Lines) {
        string line = Theme.Plain(raw);
        float height = g.MeasureString(line, lineFont, (int) width).Height;
        // A 7-pixel square centered on the first line of each note.
        g.FillRectangle(accent, Pad + 2, y + lineFont.GetHeight(g) / 2 - 3, 7, 7);
        g.DrawString(line, lineFont, ink, new RectangleF(Pad + Bullet, y, width, height + 2));
        y += height + 6;
      }
    }
  }
}
