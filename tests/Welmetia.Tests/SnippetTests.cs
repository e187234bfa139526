/*
 * Checks the snippet expander by feeding characters to SnippetService.Typed and comparing the
 * returned keystrokes, in which each backspace erases one typed trigger character, together with
 * the caret shift. Snippets and the enabled flag are persisted, so Use replaces the whole list
 * before each case.
 */
using System.Globalization;

namespace Welmetia.Tests;

public class SnippetTests
{
    private static (string Keys, int Left)? Type(string text)
    {
        (string Keys, int Left)? last = null;
        // Keeps the last non-null result, so an expansion triggered mid-string is reported even
        // when later characters return nothing.
        foreach (var c in text) last = SnippetService.Typed(c) ?? last;
        return last;
    }

    private static void Use(params Snippet[] items)
    {
        SnippetService.SetEnabled(true);
        SnippetService.Save(items.ToList());
        Type(" ");
    }

    [UiFact]
    public void SaveSurvivesRestartAndReportsWriteErrors()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia", "snippets.json");
        Use(new Snippet { Trigger = ";imza", Text = "Ad Soyad" });
        SnippetService.SetEnabled(false);
        // Start reloads from disk, so the trigger and the disabled state must have survived, and a
        // disabled service installs no keyboard hook.
        SnippetService.Start();
        Assert.Equal(";imza", Assert.Single(SnippetService.Items).Trigger);
        Assert.False(SnippetService.Enabled);
        Assert.False(SnippetService.HookActive);

        File.Delete(file);
        // A directory at the file's path makes the write fail: the error is recorded while the
        // in-memory list still takes the new item.
        Directory.CreateDirectory(file);
        try
        {
            SnippetService.Save([new Snippet { Trigger = ";yeni", Text = "x" }]);
            Assert.NotNull(SnippetService.LastSaveError);
            Assert.Equal(";yeni", Assert.Single(SnippetService.Items).Trigger);
        }
        finally { Directory.Delete(file); }
        // Once the path is free again, saving an empty list clears the error and leaves no
        // snippets for other tests.
        SnippetService.Save([]);
        Assert.Null(SnippetService.LastSaveError);
    }

    [UiFact]
    public void MatchesByCaseRulesAndShorterTriggerFirst()
    {
        Use(new Snippet { Trigger = ";imza", Text = "İ" },
            new Snippet { Trigger = ";Ad", Text = "A", CaseSensitive = true },
            new Snippet { Trigger = ";adres", Text = "uzun" },
            new Snippet { Trigger = ";adr", Text = "kısa" });
        Assert.Equal("\b\b\b\b\bİ", Type(";İMZA")?.Keys);
        Assert.Null(Type(" ;IMZA"));
        Assert.Null(Type(" ;aD"));
        Assert.Equal("\b\b\bA", Type(" ;Ad")?.Keys);
        Assert.Equal("\b\b\b\bkısa", Type(" ;adr")?.Keys);
        // Once ;adr has expanded, typing es never completes the longer ;adres.
        Assert.Null(Type("es"));
    }

    [UiFact]
    public void ExpandsPlaceholdersAndMovesCaret()
    {
        var tr = new CultureInfo("tr-TR");
        Assert.True(ClipboardSafe.TrySetText("pano", out _));
        Use(new Snippet { Trigger = ";imza", Text = "Ad Soyad\r\n{tarih}" },
            new Snippet { Trigger = ";m", Text = "{gün} {imleç}[{pano}]" });
        Assert.Equal((new string('\b', 5) + "Ad Soyad\n" + DateTime.Now.ToString("dd.MM.yyyy", tr), 0), Type(";imza"));
        var day = tr.DateTimeFormat.GetDayName(DateTime.Now.DayOfWeek);
        // {imleç} marks the caret: the 6 is the length of [pano] left after it, and {pano} takes
        // the clipboard text set above.
        Assert.Equal(("\b\b" + day + " [pano]", 6), Type(" ;m"));
    }

    [UiFact]
    public void NeverExpandsInTaggedField()
    {
        Use(new Snippet { Trigger = ";imza", Text = "Ad Soyad" });
        using var form = new SnippetsForm();
        form.Show();
        var boxes = All(form).OfType<TextBox>().ToList();
        // A field tagged welmetia-no-snippet suppresses expansion; DoEvents lets the focus change
        // land before typing.
        boxes.First(b => b.Tag as string == "welmetia-no-snippet").Focus();
        Application.DoEvents();
        Assert.Null(Type(";imza"));
        boxes.Last(b => b.Tag == null).Focus();
        Application.DoEvents();
        Assert.NotNull(Type(";imza"));
    }

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
}
