using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Welmetia;

// net48 lacks some .NET APIs that the files call; these stand in for them with the same shape.
internal static class Compat
{
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, as .NET's Environment.TickCount64.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Control control)
    {
        /// <summary>The DPI of the control's screen, read through GDI+ (Mono has no DeviceDpi).</summary>
        public int ScreenDpi
        {
            get { using var g = control.CreateGraphics(); return (int)Math.Round(g.DpiX); }
        }
    }

    extension(TextBox box)
    {
        /// <summary>Grey hint shown while the box is empty and not focused.</summary>
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!Hints.TryGetValue(box, out var hint))
                {
                    hint = new Label { AutoSize = false, Cursor = Cursors.IBeam, UseMnemonic = false, Location = new Point(1, 1) };
                    void Sync()
                    {
                        hint.Font = box.Font;
                        hint.BackColor = box.BackColor;
                        hint.ForeColor = UiKit.InkSoft;
                        // At least one text line high: Mono's Label draws no line that does not fit (single-line boxes).
                        hint.Size = new Size(Math.Max(0, box.ClientSize.Width - 2), Math.Max(box.Font.Height + 4, box.ClientSize.Height - 2));
                        hint.Visible = box.TextLength == 0 && !box.Focused;
                    }
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => Sync();
                    box.GotFocus += (_, _) => Sync();
                    box.LostFocus += (_, _) => Sync();
                    box.FontChanged += (_, _) => Sync();
                    box.BackColorChanged += (_, _) => Sync();
                    box.SizeChanged += (_, _) => Sync();
                    box.Controls.Add(hint);
                    Hints.Add(box, hint);
                    Sync();
                }
                hint.Text = value;
            }
        }
    }
}

/// <summary>Reference equality for any class (net48 has no public ReferenceEqualityComparer).</summary>
internal sealed class ReferenceComparer : IEqualityComparer<object>
{
    public static readonly ReferenceComparer Instance = new();
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
}

/// <summary>AES-GCM with .NET's AesGcm shape, computed by BouncyCastle (net48 has none).</summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes) { _key = (byte[])key.Clone(); _tagSize = tagSizeInBytes; }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try { output = Run(false, nonce, input, associatedData); }
        catch (InvalidCipherTextException) { plaintext.Clear(); throw new AuthenticationTagMismatchException(); }
        output.CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> aad)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), aad.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}

internal sealed class AuthenticationTagMismatchException : CryptographicException
{
    public AuthenticationTagMismatchException() : base("The computed authentication tag did not match the input authentication tag.") { }
}
