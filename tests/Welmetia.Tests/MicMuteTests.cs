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
        Assert.Equal(before, MicMute.IsMuted());

        Assert.Equal(!before, MicMute.Toggle());
        Assert.Equal(!before, mic.AudioEndpointVolume.Mute);
        Assert.Equal(!before, MicMute.IsMuted());

        Assert.Equal(before, MicMute.Toggle());
        Assert.Equal(before, mic.AudioEndpointVolume.Mute);
    }

    [UiFact]
    public void OptionsAreSavedToMicmuteJson()
    {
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
