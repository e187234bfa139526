// Helper of the Windows Runtime stand-ins: runs tesseract / pdfinfo / pdftoppm and collects their output.
using System.Diagnostics;
using System.Text;

namespace WinRT;

internal static class Tool
{
    // Arguments are single-quoted for Mono, which splits the command line the way a POSIX shell does.
    // stdout and stderr are read concurrently so that neither pipe can fill up and block the tool.
    // A non-zero exit throws InvalidOperationException with the tool's stderr.
    internal static async Task<byte[]> RunAsync(string exe, byte[]? input, params string[] args)
    {
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "'" + a.Replace("'", "'\\''") + "'")))
        {
            UseShellExecute = false, StandardErrorEncoding = Encoding.UTF8,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        var copy = p.StandardOutput.BaseStream.CopyToAsync(output);
        try
        {
            using var stdin = p.StandardInput.BaseStream;
            if (input != null) await stdin.WriteAsync(input, 0, input.Length).ConfigureAwait(false);
        }
        catch (IOException) { /* the tool quit without reading; its exit code and stderr tell why */ }
        await Task.WhenAll(copy, err).ConfigureAwait(false);
        await Task.Run(p.WaitForExit).ConfigureAwait(false);
        if (p.ExitCode != 0)
            throw new InvalidOperationException(err.Result.Trim() is { Length: > 0 } e ? e : $"{exe} exited with code {p.ExitCode}.");
        return output.ToArray();
    }
}
