using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class HistoryTests : LauncherTest
{
    static string Doc(string root, params string[] entries) { return "{" + root + "\"entries\":[" + string.Join(",", entries) + "]}"; }

    static string Entry(string version, string notes = "\"fixed\"")
    {
        return "{\"version\":\"" + version + "\",\"date\":\"2024-03-04\",\"notes\":[" + notes + "]}";
    }

    public override void Dispose()
    {
        File.Delete(ReleaseHistory.CacheFile);
        typeof(ReleaseHistory).GetField("newestSeen", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        base.Dispose();
    }

    [Fact]
    public void TheLogShowsTheNewerOfTheBuiltInAndTheCachedHistory()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ReleaseHistory.CacheFile));
        File.WriteAllText(ReleaseHistory.CacheFile, Doc("", Entry("0.9.0")));
        Assert.Equal("1.0.0", ReleaseHistory.Local()[0].Version);

        File.WriteAllText(ReleaseHistory.CacheFile, Doc("", Entry("2.0.0", "\"**New** tiles\""), Entry("1.0.0")));
        var form = Open("name = A\n");
        var cards = ((FlowLayoutPanel)Get(form, "flow")).Controls.OfType<UpdateCard>().ToList();
        Assert.Equal(new[] { "2.0.0", "1.0.0" }, cards.Select(c => ((ReleaseEntry)Get(c, "entry")).Version));
        Assert.True((bool)Get(cards[0], "newest"));
        Assert.Equal("New tiles", Theme.Plain(((ReleaseEntry)Get(cards[0], "entry")).Lines[0]));
    }

    [Fact]
    public void ParseSortsBothVersionFormsNewestFirstWithLegacyEntriesLast()
    {
        var list = ReleaseHistory.Parse("\uFEFF" + Doc("\"version\":\"1.1.0\",", Entry("1.07"),
            "{\"legacyText\":\"May 2023\\n- old fix\\n\\nsecond\"}", Entry("1.1.0", "\" one \", \"\", null")));
        Assert.Equal(new[] { "1.1.0", "1.07", null }, list.Select(e => e.Version));
        Assert.Equal("Version 1.1.0", list[0].Title);
        Assert.Equal("March 4, 2024", list[0].Date);
        Assert.Equal(new[] { "one" }, list[0].Lines);
        Assert.Equal("Earlier updates", list[2].Title);
        Assert.Equal("May 2023", list[2].Date);
        Assert.Equal(new[] { "old fix", "second" }, list[2].Lines);
    }

    [Fact]
    public void ParseRejectsTheWholeDocumentOnABadEntry()
    {
        foreach (var bad in new[]
        {
            Doc("", Entry("1.7")), Doc("", Entry("01.07")), Doc("", Entry("1.07.00")),
            Doc("", Entry("1.07"), Entry("1.0.7")),             // the same version twice
            Doc("", Entry("1.2.0", "\" \"")),                   // no notes
            Doc("\"version\":\"1.2\",", Entry("1.2.0")),        // the root names another version
            Doc("", "{\"version\":3,\"notes\":[\"a\"]}"),
            Doc(""), "<html>", "", new string(' ', 10) + Doc("", Entry("1.2.0")) + new string(' ', 1048576)
        })
            Assert.Null(ReleaseHistory.Parse(bad));
    }

    [Fact]
    public void VersionsCompareAsNumbersAndTheNewerListIsPreferred()
    {
        Assert.True(ReleaseHistory.CompareVersions("1.07", "1.1.0") < 0);
        Assert.True(ReleaseHistory.CompareVersions("1.2.10", "1.2.9") > 0);
        Assert.Equal(0, ReleaseHistory.CompareVersions("1.07", "1.0.7"));
        Assert.Throws<ArgumentException>(() => ReleaseHistory.CompareVersions("1.7", "1.1.0"));

        var older = ReleaseHistory.Parse(Doc("", Entry("1.0.0")));
        var newer = ReleaseHistory.Parse(Doc("", Entry("1.0.1")));
        var same = ReleaseHistory.Parse(Doc("", Entry("1.00")));
        var legacy = new List<ReleaseEntry> { new ReleaseEntry() };
        Assert.Same(newer, ReleaseHistory.Prefer(older, newer));
        Assert.Same(newer, ReleaseHistory.Prefer(newer, older));
        Assert.Same(older, ReleaseHistory.Prefer(older, same));
        Assert.Same(older, ReleaseHistory.Prefer(older, new List<ReleaseEntry>()));
        Assert.Same(older, ReleaseHistory.Prefer(null, older));
        Assert.Same(older, ReleaseHistory.Prefer(legacy, older));
        Assert.Same(older, ReleaseHistory.Prefer(older, legacy));
    }
}
