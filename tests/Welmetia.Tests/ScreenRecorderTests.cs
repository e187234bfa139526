/*
 * Records real video through ScreenRecorder and ffmpeg, then checks the output with ffprobe: size,
 * duration, codec, an audio stream, and that frames are not black. The hotkey and window-mode
 * tests go through ScreenRecorderForm. The recorder's awaits resume on this thread, so every wait
 * pumps the message loop through Pump or Wait instead of blocking it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Welmetia.Tests;

public class ScreenRecorderTests
{
    static ScreenRecorderTests()
    {
        // ScreenRecorder.FindFfmpeg runs Windows' `where`: its stand-in lives in stubs/bin.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "where"))) dir = dir.Parent;
        if (dir != null)
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    [UiFact]
    public void FullScreenRecordingIsPlayableAndNotBlack()
    {
        using var ui = FormDriver.UiContext();
        using var bright = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Bounds = new Rectangle(40, 40, 300, 300), BackColor = Color.Yellow, TopMost = true };
        bright.Show();
        // Gives the yellow window time to paint before capture starts.
        Pump(300);
        var screen = Screen.PrimaryScreen!.Bounds;
        var output = Path.Combine(Path.GetTempPath(), "tam-ekran.mp4");
        var recorder = new ScreenRecorder();
        string? fatal = null;
        recorder.Fatal += m => fatal = m;
        // The clock is read right after StopAsync is called, so recorded spans from start to the
        // stop request and leaves out the wait for ffmpeg.
        var clock = Stopwatch.StartNew();
        // "İmleci göster" is on by default.
        recorder.Start(ScreenRecorder.FindFfmpeg()!, output, screen, 15, new ScreenRecorder.Options(true, false, null));
        Pump(2000);
        var stop = recorder.StopAsync();
        var recorded = clock.Elapsed.TotalSeconds;
        Wait(stop);

        Assert.Null(fatal);
        var probe = Probe(output);
        // & ~1 clears the lowest bit, so an odd width such as 1365 is expected as 1364.
        Assert.Contains($"width={screen.Width & ~1}", probe);
        Assert.Contains($"height={screen.Height & ~1}", probe);
        // Mono's CopyFromScreen takes most of a second for a full screen; the frame being taken at
        // Stop is dropped.
        Assert.InRange(Duration(probe), recorded - 1.5, recorded + 0.5);
        var last = Path.Combine(Path.GetTempPath(), "son-kare.png");
        // -sseof -0.3 seeks to 0.3 s before the end, and -frames:v 1 writes that single frame to a
        // PNG.
        Run("ffmpeg", $"-v error -y -sseof -0.3 -i \"{output}\" -frames:v 1 \"{last}\"");
        using var frame = new Bitmap(last);
        int lit = 0;
        // Counts every 8th pixel brighter than 0.3 in each direction; more than 100 of them shows
        // the frame has content.
        for (int y = 0; y < frame.Height; y += 8)
            for (int x = 0; x < frame.Width; x += 8)
                if (frame.GetPixel(x, y).GetBrightness() > 0.3f) lit++;
        Assert.True(lit > 100, "frame is black");
    }

    [UiFact]
    public void RegionRecordingAsGifKeepsTheRegionSize()
    {
        using var ui = FormDriver.UiContext();
        var output = Path.Combine(Path.GetTempPath(), "bolge.gif");
        var recorder = new ScreenRecorder();
        // The 320×240 region already has even sides, so the GIF must keep exactly that size.
        recorder.Start(ScreenRecorder.FindFfmpeg()!, output, new Rectangle(100, 100, 320, 240), 10,
            new ScreenRecorder.Options(true, false, null, Gif: true));
        Pump(1500);
        // The test requires StopAsync to complete with null.
        Assert.Null(Wait(recorder.StopAsync()));

        var probe = Probe(output);
        Assert.Contains("codec_name=gif", probe);
        Assert.Contains("width=320", probe);
        Assert.Contains("height=240", probe);
    }

    [UiFact]
    public void RecordingWithSystemSoundAndMicrophoneHasAnAudioStream()
    {
        using var ui = FormDriver.UiContext();
        // The test requires exactly one listed microphone and records with its Id.
        var mic = Assert.Single(ScreenRecorder.ListMicrophones());
        var output = Path.Combine(Path.GetTempPath(), "sesli.mp4");
        var recorder = new ScreenRecorder();
        recorder.Start(ScreenRecorder.FindFfmpeg()!, output, new Rectangle(0, 0, 320, 240), 15,
            new ScreenRecorder.Options(false, true, mic.Id));
        Pump(2000);
        Assert.Null(Wait(recorder.StopAsync()));

        var probe = Probe(output);
        Assert.Contains("codec_type=video", probe);
        Assert.Contains("codec_type=audio", probe);
    }

    [UiFact]
    public void HotkeysStartPauseAndStopAndPausedTimeIsLeftOut()
    {
        using var ui = FormDriver.UiContext();
        // Starting one second early keeps the file's creation time at or after started despite
        // timestamp rounding.
        var started = DateTime.Now.AddSeconds(-1);
        var form = ScreenRecorderForm.ShowOrActivate();
        try
        {
            // With the countdown off, the toggle starts recording at once; finally turns it back
            // on.
            Controls(form).OfType<DarkCheck>().Single(c => c.Text == "3 sn geri sayım").Checked = false;
            ScreenRecorderForm.HotkeyToggle();                    // panel open: starts recording
            Assert.Contains(Controls(form), c => c is PillButton { Text: "Kaydı durdur" });
            Pump(1000);
            ScreenRecorderForm.HotkeyPause();
            Assert.Contains(Controls(form), c => c is PillButton { Text: "Devam et", Visible: true });
            Pump(2500);
            ScreenRecorderForm.HotkeyPause();
            Pump(1000);

            bool answered = false;
            // Stopping shows a modal message box whose own message loop blocks the toggle call.
            // This timer ticks inside that loop and closes every modal form with No.
            using var dismiss = new System.Windows.Forms.Timer { Interval = 100 };
            dismiss.Tick += (_, _) =>
            {
                // "Kayıt kaydedildi … Klasörü açmak ister misiniz?" is answered No.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                { box.DialogResult = DialogResult.No; answered = true; }
            };
            dismiss.Start();
            ScreenRecorderForm.HotkeyToggle();                    // recording: stops it
            var clock = Stopwatch.StartNew();
            while (!answered && clock.Elapsed.TotalSeconds < 20) Pump(50);
            dismiss.Stop();
            Assert.True(answered);
        }
        finally
        {
            Controls(form).OfType<DarkCheck>().Single(c => c.Text == "3 sn geri sayım").Checked = true;
            form.Close();
            form.Dispose();
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Welmetia Kayıtları");
        // Single fails if more than one recording was created since started.
        var video = new DirectoryInfo(folder).GetFiles("welmetia-kayit-*.mp4").Single(f => f.CreationTime >= started);
        // 2 s recorded; the 2.5 s pause is not in the video.
        Assert.InRange(Duration(Probe(video.FullName)), 1.2, 3.4);
    }

    [UiFact]
    public void WindowModeShowsWhyTheWindowListIsEmpty()
    {
        using var form = new ScreenRecorderForm();
        form.Show();
        Controls(form).OfType<PillButton>().Single(b => b.Text == "Uygulama").PerformClick();
        // When no application window can be listed, the form shows a label that begins with the
        // reason.
        Assert.Contains(Controls(form), c => c is Label l && l.Text.StartsWith("Açık uygulamalar listelenemedi"));
        form.Close();
    }

    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => Controls(c).Prepend(c));

    /// <summary>Runs the message loop and the recorder's awaits (they come back to this thread).</summary>
    private static void Pump(int ms) => FormDriver.Until(() => false, ms);

    private static T Wait<T>(Task<T> task)
    {
        var clock = Stopwatch.StartNew();
        while (!task.IsCompleted && clock.Elapsed.TotalSeconds < 30) Pump(20);
        Assert.True(task.IsCompleted, "stop did not finish");
        return task.GetAwaiter().GetResult();
    }

    private static string Probe(string file) =>
        Run("ffprobe", $"-v error -show_entries stream=codec_name,codec_type,width,height:format=duration -of default=noprint_wrappers=1 \"{file}\"");

    private static double Duration(string probe) =>
        double.Parse(Regex.Match(probe, @"duration=([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    private static string Run(string program, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the child
        // process.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
