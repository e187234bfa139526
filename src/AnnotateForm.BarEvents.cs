/*
 * Routes the colour button's paint and click, and the bar's resize, to the drawing, palette and
 * bar-layout routines.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welmetia;

public sealed partial class AnnotateForm : Form
{
    private void ColorButton_Paint(object? sender, PaintEventArgs e) => PaintColorButton(e.Graphics);

    /// <summary>
    /// Drops the palette just below the button.
    /// </summary>
    private void ColorButton_Click(object? sender, EventArgs e) =>
        _colorMenu.Show(_colorBtn, new Point(0, _colorBtn.Height + 2));

    private void Bar_Resize(object? sender, EventArgs e) => LayoutBar();
}
