namespace Welmetia;

/// <summary>Ekran yakalama: tüm sanal ekranın görüntüsü ve sürükleyerek alan seçimi.</summary>
internal static class ScreenPick
{
    /// <summary>SystemInformation.VirtualScreen ile 1:1 görüntü; çağıran sahiplenir.</summary>
    public static Bitmap CaptureVirtualScreen()
    {
        var vs = SystemInformation.VirtualScreen;
        var bmp = new Bitmap(vs.Width, vs.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.CopyFromScreen(vs.Location, Point.Empty, vs.Size);
        return bmp;
    }

    /// <summary>
    /// Ekranı dondurur ve seçim ister. Shot: seçilen alanın yeni bir kopyası (çağıran sahiplenir);
    /// Rectangle: ekran koordinatlarında alan. Vazgeçilirse null.
    /// </summary>
    public static (Bitmap Shot, Rectangle Rectangle)? PickRegion()
    {
        using var full = CaptureVirtualScreen();
        using var selector = new RegionSelector(full);
        if (selector.ShowDialog() != DialogResult.OK) return null;
        var sel = selector.Selection;
        if (sel.Width < 1 || sel.Height < 1) return null;
        var shot = full.Clone(sel, full.PixelFormat);
        var origin = SystemInformation.VirtualScreen.Location;
        return (shot, new Rectangle(sel.X + origin.X, sel.Y + origin.Y, sel.Width, sel.Height));
    }
}
