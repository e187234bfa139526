/*
 * A ToolStrip renderer that keeps the professional renderer's drawing but supplies a dark color
 * table and its own item text and arrow colors.
 */
namespace Welmetia;

/// <summary>
/// Menu renderer for the dark dashboard (flat dark mode): supplies its own dark surfaces,
/// hover row, text and arrow colors.
/// </summary>
sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    sealed class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// One color serves for selected and pressed, at both gradient ends, so highlights are
        /// flat.
        /// </summary>
        static readonly Color Hover = Color.FromArgb(29, 58, 120);
        public override Color ToolStripDropDownBackground => UiKit.Field;
        public override Color MenuBorder => UiKit.FieldLine;
        public override Color MenuItemBorder => UiKit.Accent;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color MenuItemPressedGradientBegin => Hover;
        public override Color MenuItemPressedGradientEnd => Hover;
        /// <summary>
        /// The image margin matches the dropdown background, so no separate icon strip shows.
        /// </summary>
        public override Color ImageMarginGradientBegin => UiKit.Field;
        public override Color ImageMarginGradientMiddle => UiKit.Field;
        public override Color ImageMarginGradientEnd => UiKit.Field;
        public override Color SeparatorDark => UiKit.FieldLine;
        public override Color SeparatorLight => UiKit.Field;
    }

    /// <summary>
    /// RoundedEdges off keeps the corners square.
    /// </summary>
    public DarkMenuRenderer() : base(new DarkColors()) => RoundedEdges = false;

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // The color is set before base draws; disabled items use the softer ink.
        e.TextColor = e.Item.Enabled ? UiKit.Ink : UiKit.InkSoft;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = UiKit.InkSoft;
        base.OnRenderArrow(e);
    }
}
