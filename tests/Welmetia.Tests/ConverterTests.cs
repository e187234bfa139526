using System.Diagnostics;

namespace Welmetia.Tests;

public class ConverterTests
{
    private static string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "conv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    private static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    private static string Clip(string dir)
    {
        var f = Path.Combine(dir, "klip.mp4");
        Run("ffmpeg", $"-v error -f lavfi -i testsrc=duration=3:size=160x120:rate=10 -f lavfi -i sine=duration=3 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{f}\"");
        return f;
    }

    // The form's conversion of one file, as its "Dönüştür" runs it for each listed file.
    private static Task<string?> Convert(string input, string ext, CancellationToken ct = default) =>
        ConverterForm.ConvertAsync("ffmpeg", input, Path.ChangeExtension(input, ext),
            ConverterForm.Targets.Single(t => t.Ext == ext).Args, null, ct);

    [UiFact]
    public async Task Mp4ToMp3KeepsTheDuration()
    {
        var clip = Clip(NewDir());
        Assert.Null(await Convert(clip, ".mp3"));
        var mp3 = Path.ChangeExtension(clip, ".mp3");
        var duration = double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{mp3}\""), System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(duration, 2.8, 3.3);
    }

    [UiFact]
    public async Task Mp4ToGifIsAnimated()
    {
        var clip = Clip(NewDir());
        Assert.Null(await Convert(clip, ".gif"));
        var frames = Run("ffprobe", $"-v error -count_frames -show_entries stream=nb_read_frames -of csv=p=0 \"{Path.ChangeExtension(clip, ".gif")}\"");
        Assert.True(int.Parse(frames.Trim()) > 10);
    }

    [UiFact]
    public async Task StopRemovesThePartialFile()
    {
        var wav = Path.Combine(NewDir(), "uzun.wav");
        Run("ffmpeg", $"-v error -f lavfi -i sine=duration=1800:sample_rate=8000 -c:a pcm_u8 \"{wav}\"");
        using var cts = new CancellationTokenSource();
        var run = Convert(wav, ".mp3", cts.Token);
        var mp3 = Path.ChangeExtension(wav, ".mp3");
        SpinWait.SpinUntil(() => File.Exists(mp3), 30000);
        Assert.True(File.Exists(mp3));
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.False(File.Exists(mp3));
    }

    [UiFact]
    public async Task NonMediaReportsFfmpegsErrorAndLeavesNothing()
    {
        var dir = NewDir();
        var bad = Path.Combine(dir, "metin.mp4");
        File.WriteAllText(bad, "bu bir video değil");
        Assert.Contains("Invalid data", await Convert(bad, ".mp3"));
        Assert.Equal(new[] { bad }, Directory.GetFiles(dir));
    }
}
