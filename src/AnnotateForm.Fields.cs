/*
 * Holds the editor's shared state: the single open window, the capture and annotation list with
 * undo and redo stacks of full list copies, and the bar controls.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Welmetia;

public sealed partial class AnnotateForm : Form
{
    internal const int HighlightAlpha = 102;

    private static AnnotateForm? _current;

    private Bitmap _base;
    private readonly List<Annot> _annots = new();
    private readonly Stack<List<Annot>> _history = new();
    private readonly Stack<List<Annot>> _future = new();
    /// <summary>
    /// List copy taken when a drag starts; null while no drag group is open.
    /// </summary>
    private List<Annot>? _editSnapshot;

    private readonly AnnotCanvas _canvas;
    private readonly Dictionary<AnnotTool, PillButton> _toolButtons = new();
    private readonly List<Panel> _swatches = new();
    private readonly Panel _colorBtn;
    private readonly ContextMenuStrip _colorMenu;
    private readonly List<Bitmap> _menuImages = new();
    private readonly Label _toast;
    private readonly System.Windows.Forms.Timer _toastTimer;
    private readonly ToolTip _tips;
    private readonly Panel _bar;
    private readonly PillButton _newShot;
    private readonly PillButton _undo;
    private readonly PillButton _redo;
    private readonly PillButton _saveAs;
    private readonly PillButton _save;
    private readonly PillButton _copy;

    private string? _lastSaved;
    private bool _dirty;
    /// <summary>
    /// Set when the user already agreed to discard edits for a new capture, so Present skips asking
    /// again.
    /// </summary>
    private bool _discardConfirmed;
    /// <summary>
    /// Open modal count; above zero, new screenshots are queued, not loaded.
    /// </summary>
    private int _modalDepth;
}
