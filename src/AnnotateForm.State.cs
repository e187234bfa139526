using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Welmetia;

public sealed partial class AnnotateForm : Form
{
    internal AnnotTool Tool { get; private set; }

    internal Color CurrentColor { get; private set; }

    internal Bitmap Composite { get; private set; }

    // Strokes and fonts are sized against the uncropped capture.
    internal int StrokeBasis => _base.Width;

    internal IReadOnlyList<Annot> Annots => _annots;

    internal int SelectedIndex { get; private set; }

    // Annotations before the last crop are baked in and can't be edited.
    internal int FirstEditable
    {
        get
        {
            // One past the last crop: for [box, crop, arrow] it is 2. With no crop everything is
            // editable.
            for (int i = _annots.Count - 1; i >= 0; i--)
            {
                if (_annots[i] is CropAnnot) return i + 1;
            }
            return 0;
        }
    }

    internal int NextNumber
    {
        get
        {
            // One above the highest marker, so gaps are not refilled: with markers 1 and 3 the
            // next is 4.
            int max = 0;
            foreach (Annot a in _annots)
            {
                if (a is NumberAnnot n && n.Number > max) max = n.Number;
            }
            return max + 1;
        }
    }
}
