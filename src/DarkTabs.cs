namespace Welmetia;

// Tab rail + per-tab flat cards (the website's tab control, made interactive): a chip-styled
// tab button on the left, the same rounded surface card to its right. Returns the content
// page each tab populates; fires Changed after switching.
sealed class DarkTabs
{
    readonly List<(TabButton Btn, RoundedPanel Page)> _items = new();
    public event Action<int>? Changed;

    public RoundedPanel Add(Form f, string text, string glyph, Rectangle tabBounds, Rectangle pageBounds)
    {
        var btn = new TabButton { Text = text, Glyph = glyph, Bounds = tabBounds };
        var page = new RoundedPanel
        {
            Fill = UiKit.PanelFill, BorderColor = UiKit.SurfaceLine, Radius = 12,
            Bounds = pageBounds,
        };
        // The index is taken before the item is added, so each click handler keeps its own tab's
        // slot.
        int index = _items.Count;
        btn.Click += (_, _) => Select(index);
        f.Controls.Add(btn);
        f.Controls.Add(page);
        _items.Add((btn, page));
        // Re-selecting 0 on every Add hides each new page and keeps the first tab shown; Changed
        // fires with 0 each time.
        Select(0);
        return page;
    }

    public void Select(int index)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            _items[i].Btn.Selected = i == index;
            _items[i].Page.Visible = i == index;  // only the selected tab's page is shown
        }

        // Fires even if the tab was already selected; an index out of range hides every page.
        Changed?.Invoke(index);
    }
}
