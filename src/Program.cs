namespace Welmetia;

internal static class Program
{
    /// <summary>Otomatik başlatmanın kaydettiği bayrak: pencere açmadan tepside başlar.</summary>
    public const string TrayFlag = "--tray";
    /// <summary>Kurulum bittikten sonra yeniden başlatmada verilir (tepside, "güncellendi" balonu).</summary>
    public const string UpdatedFlag = "--updated";

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ErrorLog.Write(e.Exception, "arayüz");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) ErrorLog.Write(ex, "işlenmeyen hata");
        };

        string? tool = null;
        bool elevated = false, tray = false, updated = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--tool" when i + 1 < args.Length:
                    string key = args[++i].Trim().ToLowerInvariant();
                    if (HubForm.ToolKeys.Contains(key)) tool = key;
                    break;
                case "--elevated": elevated = true; break;
                case TrayFlag: tray = true; break;
                case UpdatedFlag: updated = true; break;
            }
        }

        if (!elevated && SingleInstance.TryHandOff(tool)) return;
        SingleInstance.StartListening();
        var hub = new HubForm(tray || updated, tool, updated);
        // Mono runs no WinForms timer while the main form of Application.Run stays hidden (a tray
        // or --tool start), so the loop runs without a main form and ends when the hub closes.
        hub.FormClosed += (_, _) => Application.ExitThread();
        hub.Show();
        Application.Run(new ApplicationContext());
    }
}
