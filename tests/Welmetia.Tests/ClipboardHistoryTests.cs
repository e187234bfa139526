namespace Welmetia.Tests;

public class ClipboardHistoryTests
{
    private static void Copy(string text)
    {
        Assert.True(ClipboardSafe.TrySetText(text, out _));
        ClipboardHistoryStore.Poll();
    }

    private static string[] Texts() => ClipboardHistoryStore.Entries.Select(e => e.Text).ToArray();

    [UiFact]
    public void RecordsNewestFirstWithoutDuplicates()
    {
        ClipboardHistoryStore.Load();
        Copy("bir");
        Copy("iki");
        ClipboardHistoryStore.Poll();
        Copy("üç");
        Copy("iki");
        Assert.Equal(new[] { "iki", "üç", "bir" }, Texts());

        using var shot = new Bitmap(300, 150);
        Assert.True(ClipboardSafe.TrySetImage(shot, out _));
        Assert.True(ClipboardSafe.TrySetImage(shot, out _));
        var image = ClipboardHistoryStore.Entries[0];
        Assert.True(image.IsImage);
        Assert.Equal(4, ClipboardHistoryStore.Entries.Count);
        Assert.Equal((300, 150), (image.ImageWidth, image.ImageHeight));
        Assert.Equal(96, image.Thumb!.Width);
    }

    [UiFact]
    public void ClearKeepsPinnedAndEmptiesClipboard()
    {
        ClipboardHistoryStore.Load();
        Copy("a");
        Copy("b");
        Copy("c");
        ClipboardHistoryStore.TogglePin(ClipboardHistoryStore.Entries[1]);
        ClipboardHistoryStore.Clear();
        Assert.Equal(new[] { "b" }, Texts());
        Assert.True(ClipboardHistoryStore.IsPinned(ClipboardHistoryStore.Entries[0]));
        Assert.Equal("", ClipboardSafe.TryGetText(out _));
        ClipboardHistoryStore.Remove(ClipboardHistoryStore.Entries[0]);
        Assert.Empty(ClipboardHistoryStore.Entries);
    }

    [UiFact]
    public void ApplyPutsOlderEntryBackWithoutReordering()
    {
        ClipboardHistoryStore.Load();
        Copy("eski");
        Copy("yeni");
        Assert.True(ClipboardHistoryStore.ApplyToClipboard(ClipboardHistoryStore.Entries[1]));
        Assert.Equal("eski", ClipboardSafe.TryGetText(out _));
        ClipboardHistoryStore.Poll();
        Assert.Equal(new[] { "yeni", "eski" }, Texts());
    }

    [UiFact]
    public void OptionsSurviveReload()
    {
        ClipboardHistoryStore.SaveOptions(new ClipboardOptions { IgnoredApps = ["Gizli.exe"], AutoClearMinutes = 5 });
        ClipboardHistoryStore.Load();
        Assert.Equal(new[] { "Gizli.exe" }, ClipboardHistoryStore.Options.IgnoredApps);
        Assert.Equal(5, ClipboardHistoryStore.Options.AutoClearMinutes);
        ClipboardHistoryStore.SaveOptions(new ClipboardOptions());
    }

    [UiFact]
    public void PersistenceKeepsEncryptedTextsOnlyWhileOn()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia", "clipboard-history.dat");
        SetPersist(true);
        ClipboardHistoryStore.Load();
        Copy("saklanan metin");
        ClipboardHistoryStore.TogglePin(ClipboardHistoryStore.Entries[0]);
        Assert.DoesNotContain("saklanan", File.ReadAllText(file));
        ClipboardHistoryStore.Load();
        Assert.Equal("saklanan metin", Texts()[0]);
        Assert.True(ClipboardHistoryStore.IsPinned(ClipboardHistoryStore.Entries[0]));

        SetPersist(false);
        Assert.False(File.Exists(file));
        ClipboardHistoryStore.Load();
        Assert.Empty(ClipboardHistoryStore.Entries);
    }

    private static void SetPersist(bool on)
    {
        var prefs = AppPrefs.Load();
        prefs.PersistClipboard = on;
        prefs.Save();
        ClipboardHistoryStore.PersistenceChanged();
    }
}
