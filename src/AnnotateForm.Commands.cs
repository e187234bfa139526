/*
 * Connects toolbar clicks, keyboard shortcuts, the toast and window closing to the editing
 * commands. Shortcuts are ignored while the canvas edits text. Closing asks for confirmation only
 * when edits are unsaved. Once closed, the window frees its bitmaps and menus, and any screenshot
 * queued during a dialog is passed on to open in a new window.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Welmetia;

public sealed partial class AnnotateForm : Form
{
    private void Toast_Click(object? sender, EventArgs e) => OpenSavedFolder();

    private void Undo_Click(object? sender, EventArgs e) => Undo();

    private void Redo_Click(object? sender, EventArgs e) => Redo();

    private void Copy_Click(object? sender, EventArgs e) => CopyToClipboard();

    private void Save_Click(object? sender, EventArgs e) => SaveQuick();

    private void SaveAs_Click(object? sender, EventArgs e) => SaveAs();

    private void NewShot_Click(object? sender, EventArgs e) => NewCapture();

    /// <summary>
    /// The timer fires once per toast: clearing the text and stopping hides it until ShowToast
    /// restarts the timer.
    /// </summary>
    private void ToastTimer_Tick(object? sender, EventArgs e) { _toast.Text = ""; _toastTimer.Stop(); }

    private void CopyItem_Click(object? sender, EventArgs e) => CopyToClipboard();

    private void Form_KeyDown(object? sender, KeyEventArgs e)
    {
        // While a text box is open the keyboard belongs to it — Ctrl+V pasting
        // an image must reach the box, not become a second screenshot, and
        // Delete must delete characters, not the annotation.
        if (_canvas.IsEditingText) return;
        // Ctrl+Shift+Z must be tested before plain Ctrl+Z, because the plain check would match it
        // too.
        if (e.Control && e.KeyCode == Keys.Z && e.Shift) { Redo(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.Y) { Redo(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.C) { CopyToClipboard(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.S) { SaveQuick(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.N) { NewCapture(); e.Handled = true; }
        else if (e.KeyCode == Keys.V && !e.Control && !e.Alt && !e.Shift) { SelectTool(AnnotTool.Select); e.Handled = true; }
        else if (e.KeyCode == Keys.Delete && !e.Control && !e.Alt && Tool == AnnotTool.Select)
        {
            // Delete is consumed only when something was removed; with no editable selection the
            // key passes on.
            if (DeleteSelected()) e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            // Escape first cancels a drag in progress, and only when there is none does it clear
            // the selection.
            if (_canvas.CancelDrag()) e.Handled = true;
            else if (SelectedIndex >= 0) { SetSelection(-1); e.Handled = true; }
        }
    }

    private void Form_Closing(object? sender, FormClosingEventArgs e)
    {
        // The drag is dropped and open text committed first, so the dirty flag covers them before
        // the prompt.
        _canvas.CancelDrag();
        _canvas.CommitText();
        // RunModal raises the modal depth, so a screenshot arriving during this prompt is queued
        // instead of loaded.
        if (_dirty && RunModal(() => MessageBox.Show(this,
            "Düzenlemeler kaydedilmedi veya kopyalanmadı. Yine de kapatılsın mı?",
            "Welmetia", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) != DialogResult.Yes)
            e.Cancel = true;
    }

    private void Form_Closed(object? sender, FormClosedEventArgs e)
    {
        // Taken out of the field first, so this method now owns the queued bitmap.
        Bitmap? pending = _pending;
        _pending = null;
        // A screenshot that arrived while a dialog was open is not lost with
        // this window: it is shown in a fresh one once this one is gone.
        _toastTimer.Dispose(); _tips.Dispose(); _colorMenu.Dispose();
        foreach (var bmp in _menuImages) bmp.Dispose();
        Composite.Dispose();
        _base.Dispose();
        if (pending is not null)
        {
            SynchronizationContext? ctx = SynchronizationContext.Current;
            // Posting runs Present after this close completes, so it opens a fresh window; on
            // failure, or with no context, the bitmap is disposed.
            if (ctx is not null)
                ctx.Post(_ => { try { Present(pending); } catch { pending.Dispose(); } }, null);
            else
                pending.Dispose();
        }
    }
}
