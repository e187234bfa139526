/*
 * Runs one update check for the settings button. It disables the button and shows progress, then
 * reports up to date, stores the found update and closes the dialog with OK, or shows an error.
 * The IsDisposed checks after the await stop it from touching controls if the form closed during
 * the check.
 */
namespace Welmetia;

public sealed partial class SettingsForm
{
    private async Task CheckAsync()
    {
        _checkBtn.Enabled = false;
        _status.ForeColor = UiKit.InkSoft;
        _status.Text = "Denetleniyor…";

        try
        {
            UpdateInfo? info = await Updater.CheckAsync();

            if (IsDisposed)
            {
                return;
            }

            if (info is null)
            {
                _status.ForeColor = UiKit.AccentCyan;
                _status.Text = "Güncel: en son sürümü kullanıyorsunuz.";
                return;
            }

            FoundUpdate = info;

            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            _status.ForeColor = DarkUi.Red;

            _status.Text = ex is HttpRequestException or TaskCanceledException
                ? "Sunucuya ulaşılamadı; internetinizi kontrol edin."
                : ex.Message;
        }
        finally
        {
            if (!IsDisposed)
            {
                _checkBtn.Enabled = true;
            }
        }
    }
}
