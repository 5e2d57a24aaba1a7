using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LanguageTests : LauncherTest
{
    static readonly FieldInfo current = typeof(L).GetField("current", BindingFlags.Static | BindingFlags.NonPublic);
    static string Saved { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaNex", "language.txt"); } }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("QUABELOR_LANG", null);
        File.Delete(Saved);
        current.SetValue(null, "en");
        base.Dispose();
    }

    static string Fresh()
    {
        current.SetValue(null, null);
        return L.Lang;
    }

    [Fact]
    public void ChoosingALanguageSavesItAndTheLauncherComesBackInIt()
    {
        var form = Open("[Rewrites & originals]\nname = A\n");
        Set(form, "busyCount", 1);   // no restart of the test itself
        var language = All(form).OfType<ToyBtn>().Single(b => b.Name == "LanguageButton");
        language.PerformClick();
        var menu = ShownMenu();
        Assert.Equal(new[] { "English", "Español", "Português" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
        menu.Close();
        menu.Items[1].PerformClick();
        Assert.Equal("es", File.ReadAllText(Saved));

        Assert.Equal("es", Fresh());
        var again = new LauncherForm();
        Assert.Equal("Haz clic en un juego para jugar. Haz clic derecho para ver más opciones.", Status(again));
        Assert.Equal("Reescrituras y originales", ((FlowLayoutPanel)Get(again, "flow")).Controls.OfType<SectionLabel>().First().Text);
        again.Dispose();
    }

    [Fact]
    public void TheLanguageComesFromTheVariableThenTheSavedChoiceThenTheSystemThenEnglish()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Saved));
        File.WriteAllText(Saved, "pt\n");
        Environment.SetEnvironmentVariable("QUABELOR_LANG", "es");
        Assert.Equal("es", Fresh());
        Environment.SetEnvironmentVariable("QUABELOR_LANG", "xx");
        Assert.Equal("pt", Fresh());
        File.WriteAllText(Saved, "xx");
        var culture = Thread.CurrentThread.CurrentUICulture;
        try
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX");
            Assert.Equal("es", Fresh());
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("en", Fresh());
        }
        finally { Thread.CurrentThread.CurrentUICulture = culture; }

        L.Lang = "de";
        Assert.Equal("en", L.Lang);
        Assert.Equal("en", File.ReadAllText(Saved));
    }

    [Fact]
    public void TextFallsBackToEnglishAndDatesFollowTheLanguage()
    {
        var day = new DateTime(2024, 3, 4);
        L.Lang = "es";
        Assert.Equal("Se inició Quiz", L.T("Launched {0}", "Quiz"));
        Assert.Equal("Not in a table: 2", L.T("Not in a table: {0}", 2));
        Assert.Equal("4 de marzo de 2024", L.Date(day));
        L.Lang = "pt";
        Assert.Equal("{0} foi iniciado", L.T("Launched {0}"));
        Assert.Equal("4 de março de 2024", L.Date(day));
        L.Lang = "en";
        Assert.Equal("March 4, 2024", L.Date(day));
    }
}
