// Stand-in for the Welmetia installer (WelmetiaKur-x.y.z.exe) that the update server stand-in
// serves: it installs nothing; it appends the arguments it was started with, one line a start, to
// $WELMETIA_INSTALLER_LOG, or to installer-args.txt beside itself. start.sh builds it with mcs (net48 exe).
using System;
using System.IO;

static class StandInInstaller
{
    static void Main(string[] args)
    {
        var log = Environment.GetEnvironmentVariable("WELMETIA_INSTALLER_LOG");
        if (string.IsNullOrEmpty(log))
            log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-args.txt");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
    }
}
