/*
 * Encrypts 2.5 MB of seeded random data with VaultForm and checks the file layout. It then
 * decrypts with the right password, with a wrong one and after flipping one bit, expecting the
 * exact bytes back or a specific CryptographicException message.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Welmetia.Tests;

public class VaultTests
{
    [UiFact]
    public void RoundTripWrongPasswordAndDamagedLaterChunk()
    {
        var dir = Modal.Dir();
        var src = Path.Combine(dir, "veri.bin");
        var data = new byte[2_500_000];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(src, data);
        var uzk = src + ".uzk";
        VaultForm.EncryptFile(src, uzk, "parola123", null);

        // Header "UZK1", version 1, salt, iterations and chunk size big-endian; 21 bytes per chunk record.
        var bytes = File.ReadAllBytes(uzk);
        Assert.Equal("UZK1"u8.ToArray(), bytes.Take(4));
        Assert.Equal(1, bytes[4]);
        // Iterations sit at offset 21 and chunk size at offset 25, after the 16 salt bytes that
        // start at offset 5.
        Assert.Equal(600_000, BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(21)));
        Assert.Equal(1024 * 1024, BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(25)));
        // 2 500 000 bytes in 1 MiB chunks make three chunks (two full, one of 402 848 bytes), each
        // adding a 21-byte record to the 37-byte header.
        Assert.Equal(37 + 3 * 21 + data.Length, bytes.Length);
        var bad = Path.Combine(dir, "bozuk.bin.uzk");
        // Flips a single bit past the whole first chunk, so the damage is found only in a later
        // chunk.
        bytes[37 + 21 + 1024 * 1024 + 5 + 10] ^= 1;
        File.WriteAllBytes(bad, bytes);

        // Each decryption derives its key with 600 000 PBKDF2 rounds, so the three run side by side.
        var ok = Task.Run(() => VaultForm.DecryptFile(uzk, Path.Combine(dir, "geri.bin"), "parola123", null));
        var wrong = Task.Run(() => VaultForm.DecryptFile(uzk, Path.Combine(dir, "yanlis.bin"), "parola124", null));
        var damaged = Task.Run(() => VaultForm.DecryptFile(bad, Path.Combine(dir, "bozuk.bin"), "parola123", null));
        ok.GetAwaiter().GetResult();
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "geri.bin")));
        Assert.Equal("Parola yanlış ya da dosya bozuk.", Assert.Throws<CryptographicException>(() => wrong.GetAwaiter().GetResult()).Message);
        Assert.Equal("Dosya bozulmuş ya da değiştirilmiş.", Assert.Throws<CryptographicException>(() => damaged.GetAwaiter().GetResult()).Message);
        // Failed decryptions leave no output or temp file behind.
        Assert.Equal(["bozuk.bin.uzk", "geri.bin", "veri.bin", "veri.bin.uzk"], Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
    }
}
