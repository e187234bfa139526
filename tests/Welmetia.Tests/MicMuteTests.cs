/*
 * Tests the microphone mute against the real default communications capture device, read through
 * NAudio, so a capture device must be present. Each toggle test flips the mute and puts it back.
 * The options test checks that setting MicMute's static options writes them to micmute.json under
 * the roaming application-data folder, then restores the defaults.
 */
using NAudio.CoreAudioApi;

namespace Welmetia.Tests;

public class MicMuteTests
{
    [UiFact]
    public void ToggleFlipsTheEndpointMuteAndIsMutedReportsIt()
    {
        using var en = new MMDeviceEnumerator();
        var mic = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        bool before = mic.AudioEndpointVolume.Mute;
        // The reading taken straight from the endpoint is the reference that IsMuted must agree
        // with.
        Assert.Equal(before, MicMute.IsMuted());

        Assert.Equal(!before, MicMute.Toggle());
        Assert.Equal(!before, mic.AudioEndpointVolume.Mute);
        Assert.Equal(!before, MicMute.IsMuted());

        // The second Toggle restores the starting state, so the device is left as it was found.
        Assert.Equal(before, MicMute.Toggle());
        Assert.Equal(before, mic.AudioEndpointVolume.Mute);
    }

    [UiFact]
    public void EnterOnTheFocusedToggleFlipsTheMuteOnce()
    {
        using var form = new MicMuteForm();
        var toggle = FormDriver.Get<PillButton>(form, "_toggle");
        // Windows makes the focused button the form's default one; under Mono AcceptButton does.
        form.AcceptButton = toggle;
        form.Show();
        toggle.Focus();
        var before = MicMute.IsMuted();
        var down = Message.Create(toggle.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Enter, IntPtr.Zero);
        // If pre-processing does not consume Enter, the key-down handler is raised directly. The
        // key-up follows either way, and the assertion requires exactly one flip across both.
        if (!toggle.PreProcessMessage(ref down)) FormDriver.Raise(toggle, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        FormDriver.Raise(toggle, "OnKeyUp", new KeyEventArgs(Keys.Enter));
        var after = MicMute.IsMuted();
        // The flip is undone before asserting, so a failing test still leaves the mute as it was.
        if (after != before) MicMute.Toggle();
        Assert.Equal(!before, after);
    }

    [UiFact]
    public void OptionsAreSavedToMicmuteJson()
    {
        // No save call follows; setting the properties alone must write the file.
        MicMute.Corner = 2;
        MicMute.SoundEnabled = true;
        MicMute.IndicatorEnabled = false;
        try
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia", "micmute.json");
            var saved = AtomicFile.LoadJson<MicMute.MicMutePrefs>(file)!;
            Assert.Equal(2, saved.Corner);
            Assert.True(saved.Sound);
            Assert.False(saved.Indicator);
        }
        finally
        {
            MicMute.Corner = 0;
            MicMute.SoundEnabled = false;
            MicMute.IndicatorEnabled = true;
        }
    }
}
