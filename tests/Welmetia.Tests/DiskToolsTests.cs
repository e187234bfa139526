using System.Collections;

namespace Welmetia.Tests;

[Collection("Tool forms")]
public class DiskToolsTests
{
    private static void Bytes(string path, int size, byte fill = 1)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat(fill, size).ToArray());
    }

    [UiFact]
    public void ScanSizesBiggestFilesAndDeletingADeepFileUpdatesTheTree()
    {
        var dir = FormDriver.TempDir();
        string deep = Path.Combine(dir, "a", "b", "derin.bin");
        Bytes(deep, 3 << 20);
        Bytes(Path.Combine(dir, "a", "orta.bin"), 2 << 20);
        Bytes(Path.Combine(dir, "c", "iki.bin"), 3 << 19);
        Bytes(Path.Combine(dir, "kucuk.bin"), 1000);
        using var f = new DiskToolsForm();
        f.Show();
        var drives = FormDriver.Get<DarkCombo>(f, "_drives");
        drives.Items.Add("Klasör: " + dir);
        drives.SelectedIndex = drives.Items.Count - 1;
        FormDriver.Click(FormDriver.Get<PillButton>(f, "_scanBtn"));
        Assert.True(FormDriver.Until(() => FormDriver.Get<object?>(f, "_scanCts") == null && FormDriver.Get<object?>(f, "_root") != null));

        var items = FormDriver.Get<SizeList>(f, "_items");
        var big = FormDriver.Get<DarkListBox>(f, "_bigFiles");
        var rows = items.Items.Cast<SizeItem>().ToList();
        Assert.Equal(new[] { "a", "c", "(1 MB altı 1 dosya)" }, rows.Select(r => r.Name));
        Assert.Equal(5L << 20, rows[0].Size);
        Assert.Equal(new[] { "derin.bin", "orta.bin", "iki.bin" }, big.Items.Cast<BigFile>().Select(b => Path.GetFileName(b.Path)));

        items.SelectedIndex = 0;
        FormDriver.Call(items, "OnDoubleClick", EventArgs.Empty);
        Assert.Equal(new[] { "b", "orta.bin" }, items.Items.Cast<SizeItem>().Select(r => r.Name));
        FormDriver.Get<PillButton>(f, "_upBtn").PerformClick();
        Assert.Equal(3, items.Items.Count);

        big.SelectedIndex = 0;
        var recycle = FormDriver.Get<PillButton>(f, "_recycleBtn");
        recycle.PerformClick();   // the shell call is Windows-only: here it takes its failure path
        Assert.StartsWith("Silinmedi", FormDriver.Get<Label>(f, "_scanStatus").Text);
        File.Delete(deep);        // once the file is gone the tree follows, judged by the path
        recycle.PerformClick();
        Assert.Equal(2L << 20, items.Items.Cast<SizeItem>().First(r => r.Name == "a").Size);
        Assert.Equal(new[] { "orta.bin", "iki.bin" }, big.Items.Cast<BigFile>().Select(b => Path.GetFileName(b.Path)));
    }

    [UiFact]
    public void TempCleanupDeletesOnlyFilesOlderThanADay()
    {
        var (_, before) = ((long, int))FormDriver.Call(typeof(DiskToolsForm), "MeasureTemp", true)!;
        string oldFile = Path.Combine(Path.GetTempPath(), "eski-" + Guid.NewGuid().ToString("N") + ".tmp");
        string newFile = Path.Combine(Path.GetTempPath(), "yeni-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(oldFile, "eski");
        File.WriteAllText(newFile, "yeni");
        var twoDaysAgo = DateTime.Now.AddDays(-2);
        File.SetCreationTime(oldFile, twoDaysAgo);
        File.SetLastWriteTime(oldFile, twoDaysAgo);
        File.SetLastAccessTime(oldFile, twoDaysAgo);

        var (_, counted) = ((long, int))FormDriver.Call(typeof(DiskToolsForm), "MeasureTemp", true)!;
        Assert.Equal(before + 1, counted);
        FormDriver.Call(typeof(DiskToolsForm), "CleanTemp");
        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(newFile));
    }

    [UiFact]
    public void DuplicatesGroupByWasteAndAutoSelectKeepsTheOldest()
    {
        var dir = FormDriver.TempDir();
        string[] three = [Path.Combine(dir, "bir.dat"), Path.Combine(dir, "x", "bir2.dat"), Path.Combine(dir, "bir3.dat")];
        string[] two = [Path.Combine(dir, "iki.dat"), Path.Combine(dir, "x", "iki2.dat")];
        foreach (var p in three) Bytes(p, 300_000, 7);
        foreach (var p in two) Bytes(p, 200_000, 9);
        File.SetLastWriteTime(three[2], DateTime.Now.AddYears(-1));
        using var f = new DiskToolsForm();
        f.Show();
        typeof(DiskToolsForm).GetField("_dupFolder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(f, dir);
        FormDriver.Click(FormDriver.Get<PillButton>(f, "_dupScanBtn"));
        var list = FormDriver.Get<ListBox>(f, "_dupList");
        Assert.True(FormDriver.Until(() => FormDriver.Get<object?>(f, "_dupCts") == null && FormDriver.Get<IList>(list, "Groups").Count > 0));
        var groups = FormDriver.Get<IList>(list, "Groups").Cast<object>().ToList();
        Assert.Equal(new[] { 3, 2 }, groups.Select(g => FormDriver.Get<IList>(g, "Files").Count));

        FormDriver.Get<PillButton>(f, "_dupAutoBtn").PerformClick();
        var marks = FormDriver.Get<IList>(groups[0], "Files").Cast<object>()
            .ToDictionary(x => FormDriver.Get<string>(x, "Path"), x => FormDriver.Get<bool>(x, "Checked"));
        Assert.Equal(new[] { true, true, false }, three.Select(p => marks[p]));
        Assert.Single(FormDriver.Get<IList>(groups[1], "Files").Cast<object>(), x => !FormDriver.Get<bool>(x, "Checked"));
    }
}
