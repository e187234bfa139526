/*
 * Provides a password-based file vault window. The user collects files and folders into a list,
 * and RunAsync then processes them one by one on a worker thread, encrypting files without the
 * .uzk suffix or decrypting .uzk files, with progress reporting and a shared cancellation token.
 * Encryption writes a 37-byte header (magic, version, salt, PBKDF2 iteration count, chunk size,
 * nonce prefix) followed by 1 MiB chunks. Each chunk is sealed with AES-GCM under a nonce and
 * associated data derived from the header and chunk index. Both directions write to a uniquely
 * named temporary file and rename it only on success. Decryption takes its parameters from the
 * file's own header, and originals can be recycled in one batch after an uncancelled run.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using static Welmetia.DarkUi;

namespace Welmetia;

/// <summary>
/// Built-in file vault: AES-256-GCM stream encryption with a password (PBKDF2-SHA256,
/// 600k iterations). Limitations, stated in the UI: the password is not stored anywhere, so if
/// it is lost the file cannot be recovered; sending the original to the recycle bin is not a secure delete.
/// </summary>
public sealed class VaultForm : Form
{
	/// <summary>
	/// Accent color passed to the window header and the drop zone.
	/// </summary>
	public static readonly Color AccentEmerald = Color.FromArgb(16, 185, 129);

	/// <summary>
	/// Suffix of encrypted files. RunAsync uses it to pick which files each button processes, and
	/// strips it to name decrypted output.
	/// </summary>
	private const string Ext = ".uzk";
	/// <summary>
	/// Written into each new header. Decryption reads the count back from the header, so changing
	/// this affects only files encrypted afterwards. DecryptBody rejects stored values outside
	/// 10,000 to 10,000,000.
	/// </summary>
	private const int Iterations = 600_000;
	/// <summary>
	/// Plaintext bytes per chunk (1 MiB). This value is also stored in the header, and decryption
	/// sizes its buffers from the stored value, which must be between 1 byte and 16 MiB.
	/// </summary>
	private const int ChunkSize = 1024 * 1024;
	/// <summary>
	/// 4 + 1 + 16 + 4 + 4 + 8 = 37 bytes, at offsets 0, 4, 5, 21, 25 and 29. EncryptFile and
	/// DecryptBody hard-code those offsets, and the whole header is part of every chunk's
	/// associated data.
	/// </summary>
	private const int HeaderLen = 4 + 1 + 16 + 4 + 4 + 8; // magic, version, salt, iterations, chunk size, nonce prefix
	/// <summary>
	/// ReadHeader compares the first four bytes of a file against these to recognize a vault file.
	/// </summary>
	private static readonly byte[] Magic = "UZK1"u8.ToArray();

	private readonly FileDropList _drop;
	private readonly TextBox _pw1, _pw2;
	private readonly DarkCheck _recycle;
	private readonly DarkProgress _progress;
	private readonly Label _status;
	private readonly PillButton _encrypt, _decrypt, _cancel;
	/// <summary>
	/// True for the whole of RunAsync. It blocks a second run and refuses closing the form.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Non-null only while RunAsync is running, so the Cancel button has a token source to signal.
	/// </summary>
	private CancellationTokenSource? _cts;

	public VaultForm()
	{
		_pw1 = new TextBox
		{
			BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
			Font = new Font("Segoe UI", 11f), UseSystemPasswordChar = true,
			PlaceholderText = "Parola",
		};
		_pw2 = new TextBox
		{
			BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
			Font = new Font("Segoe UI", 11f), UseSystemPasswordChar = true,
			PlaceholderText = "Parola (tekrar — yalnızca şifrelerken)",
		};
		_recycle = new DarkCheck { Text = "İşlem bitince asıl dosyayı Geri Dönüşüm Kutusu'na gönder" };
		_progress = new DarkProgress();
		_status = MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft);
		_encrypt = new PillButton { Text = "Şifrele", Glyph = "\uE72E", Primary = true };
		_decrypt = new PillButton { Text = "Şifreyi çöz", Glyph = "\uE785" };
		_cancel = new PillButton { Text = "İptal", Glyph = "\uE711", Danger = true, Visible = false };

		PrepareForm(this, "Welmetia: Dosya Kasası", new Size(680, 640));
		int y = AddHeader(this, "\uEA18", AccentEmerald, "Welmetia: Dosya Kasası (şifreleme)");

		var add = new PillButton { Text = "Dosya ekle…", Glyph = "\uE710", Primary = true, Bounds = new Rectangle(20, y, 170, 42) };
		var rem = new PillButton { Text = "Kaldır", Glyph = "\uE74D", Bounds = new Rectangle(200, y, 120, 42) };
		var clr = new PillButton { Text = "Listeyi temizle", Glyph = "\uEA99", Bounds = new Rectangle(330, y, 170, 42) };
		var addFolder = new PillButton { Text = "Klasör ekle…", Glyph = "\uE8B7", Bounds = new Rectangle(510, y, 150, 42) };

		_drop = new FileDropList(Array.Empty<string>(), "\uEA18", AccentEmerald,
			"Dosyaları buraya sürükleyip bırakın",
			"Dosya ya da klasör bırakın: normal dosyalar şifrelenir (.uzk), .uzk dosyalarının şifresi çözülür.")
		{ Bounds = new Rectangle(20, y + 52, 640, 196) };

		foreach (Control c in new Control[] { add, rem, clr, addFolder, _drop })
			Controls.Add(c);
		Controls.Add(new FieldBox(_pw1, 12) { Bounds = new Rectangle(20, y + 262, 315, 42) });
		Controls.Add(new FieldBox(_pw2, 12) { Bounds = new Rectangle(345, y + 262, 315, 42) });

		_recycle.Bounds = new Rectangle(20, y + 316, 640, 22);
		Controls.Add(_recycle);
		Controls.Add(InfoCard(new Rectangle(20, y + 346, 640, 64),
			"AES-256-GCM ile şifrelenir; parola hiçbir yerde saklanmaz — unutursanız dosya kurtarılamaz.\n" +
			"Geri Dönüşüm Kutusu'na göndermek güvenli silme değildir; asıl dosya özel araçlarla kurtarılabilir.\n" +
			"Şifreli dosyayı açmak için Welmetia gerekir.", 8.75f));

		_encrypt.Bounds = new Rectangle(20, y + 422, 315, 48);
		_decrypt.Bounds = new Rectangle(345, y + 422, 315, 48);
		_progress.Bounds = new Rectangle(20, y + 482, 640, 10);
		_status.Bounds = new Rectangle(20, y + 498, 490, 40);
		_status.AutoEllipsis = true;
		_cancel.Bounds = new Rectangle(520, y + 500, 140, 36);
		foreach (Control c in new Control[] { _encrypt, _decrypt, _progress, _status, _cancel })
			Controls.Add(c);

		// Cancellation is cooperative. The current file stops at its next chunk boundary and
		// deletes its temporary output, and the loop starts no further files.
		_cancel.Click += (_, _) =>
		{
			_cts?.Cancel();
			_cancel.Enabled = false;
			_status.Text = "İptal ediliyor… (yarım kalan dosya silinecek)";
		};
		add.Click += (_, _) =>
		{
			using var d = new OpenFileDialog { Title = "Dosya seçin", Multiselect = true };
			if (d.ShowDialog(this) == DialogResult.OK) AddPaths(d.FileNames);
		};
		addFolder.Click += (_, _) =>
		{
			using var d = new FolderBrowserDialog { Description = "Klasör seçin (alt klasörlerdeki dosyalar da eklenir)" };
			if (d.ShowDialog(this) == DialogResult.OK) AddPaths(new[] { d.SelectedPath });
		};

		foreach (Control zone in new Control[] { _drop, _drop.List })
		{
			zone.DragEnter += (_, e) =>
			{
				if (e.Data?.GetData(DataFormats.FileDrop) is string[] d && d.Any(Directory.Exists))
					e.Effect = DragDropEffects.Copy;
			};
			zone.DragDrop += (_, e) =>
			{
				var dropped = e.Data?.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
				AddPaths(dropped.Where(Directory.Exists));
			};
		}
		rem.Click += (_, _) => _drop.RemoveSelected();
		clr.Click += (_, _) => { _drop.List.Items.Clear(); _drop.UpdateEmpty(); };

		// List items are full path strings. The list shows the file name first and the folder
		// second, with .uzk files marked as encrypted.
		_drop.List.PrimaryText = o => Path.GetFileName(o as string ?? "");
		_drop.List.SecondaryText = o =>
		{
			var p = o as string;
			return p is null ? null : (p.EndsWith(Ext, StringComparison.OrdinalIgnoreCase) ? "şifreli  ·  " : "")
				+ Path.GetDirectoryName(p);
		};

		_encrypt.Click += async (_, _) => await RunAsync(encrypt: true);
		_decrypt.Click += async (_, _) => await RunAsync(encrypt: false);
		// Closing is refused while a run is in progress; the user must wait or press Cancel.
		FormClosing += (_, e) =>
		{
			if (_busy) { e.Cancel = true; _status.Text = "İşlem sürüyor; bitmesini bekleyin ya da İptal'e basın."; }
		};
	}

	/// <summary>
	/// Expands folders recursively, skipping system files, reparse points and inaccessible entries.
	/// It then merges the new files into the current list, normalizes them to full paths, removes
	/// case-insensitive duplicates, and rebuilds the list in one update. A path that throws while
	/// being examined is silently skipped.
	/// </summary>
	private void AddPaths(IEnumerable<string> paths)
	{
		var added = new List<string>();
		var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
			AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
		foreach (var p in paths)
			try
			{
				if (Directory.Exists(p))
					// Skip abandoned half-written "yaziliyor" temp files.
					added.AddRange(Directory.EnumerateFiles(p, "*", opts)
						.Where(f => !f.EndsWith(".yaziliyor", StringComparison.OrdinalIgnoreCase)));
				else if (File.Exists(p))
					added.Add(p);
			}
			catch { }
		var all = _drop.List.Items.Cast<string>().Concat(added).Select(f =>
		{
			// A path that GetFullPath rejects is kept as given rather than dropped.
			try { return Path.GetFullPath(f); } catch { return f; }
		}).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		_drop.List.BeginUpdate();
		_drop.List.Items.Clear();
		foreach (var f in all) _drop.List.Items.Add(f);
		_drop.List.EndUpdate();
		_drop.UpdateEmpty();
		if (added.Count > 0)
			_status.Text = $"Listede {all.Count} dosya var ({all.Count(f => f.EndsWith(Ext, StringComparison.OrdinalIgnoreCase))} tanesi şifreli).";
	}

	/// <summary>
	/// Runs a batch in one direction. Encrypt takes every listed file without the .uzk suffix,
	/// decrypt takes every .uzk file, and paths that no longer exist are dropped. Validation
	/// happens before _busy is set, so a rejected run changes only the status text.
	/// </summary>
	private async Task RunAsync(bool encrypt)
	{
		if (_busy) return;
		var files = _drop.List.Items.Cast<string>()
			.Where(f => f.EndsWith(Ext, StringComparison.OrdinalIgnoreCase) != encrypt)
			.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();
		if (files.Count == 0)
		{
			_status.Text = encrypt ? "Şifrelenecek (.uzk olmayan) dosya yok." : "Şifresi çözülecek .uzk dosyası yok.";
			return;
		}
		var pw = _pw1.Text;
		// The 8-character minimum applies in both directions. A matching confirmation is required
		// only when encrypting; a mistyped decrypt password simply fails authentication.
		if (pw.Length < 8)
		{
			_status.Text = "Parola en az 8 karakter olmalı.";
			return;
		}
		if (encrypt && pw != _pw2.Text)
		{
			_status.Text = "Parolalar aynı değil.";
			return;
		}
		// Captured at the start, so toggling the box later does not affect this batch.
		var recycle = _recycle.Checked;

		_busy = true;
		// Disposed when the method returns, after the finally block has already cleared _cts.
		using var cts = new CancellationTokenSource();
		try
		{
		_cts = cts;
		var ct = cts.Token;
		foreach (var b in new[] { _encrypt, _decrypt }) b.Enabled = false;
		_cancel.Enabled = true;
		_cancel.Visible = true;
		int ok = 0;
		var errors = new List<string>();
		var done = new List<string>();
		bool cancelled = false;
		for (int i = 0; i < files.Count; i++)
		{
			// Checked between files. A cancel that arrives inside a file surfaces instead as
			// OperationCanceledException below.
			if (ct.IsCancellationRequested) { cancelled = true; break; }
			var src = files[i];
			_status.Text = $"{(encrypt ? "Şifreleniyor" : "Çözülüyor")} ({i + 1}/{files.Count}): {Path.GetFileName(src)}";
			_progress.Value = 0;
			// Created here on the UI thread, so reports from the worker are posted back to that
			// thread before they touch the bar.
			var progress = new Progress<int>(p => _progress.Value = p);
			try
			{
				// Encrypt appends .uzk, so a.txt becomes a.txt.uzk; decrypt strips the last four
				// characters. UniquePath then avoids overwriting an existing file.
				var dst = UniquePath(encrypt ? src + Ext : src[..^Ext.Length]);
				await Task.Run(() =>
				{
					if (encrypt)
					{
						EncryptFile(src, dst, pw, progress, ct);
						if (recycle)
						{
							// Before the original is sent to the recycle bin, read the finished
							// copy back independently and check the password + GCM tags decrypt it.
							bool verified;
							try { verified = VerifyEncrypted(dst, pw, progress, ct); }
							catch (OperationCanceledException)
							{
								// A cancel during verification also deletes the new .uzk, so a
								// cancelled file leaves neither a partial nor an unverified copy.
								try { File.Delete(dst); } catch { }
								throw;
							}
							if (!verified)
							{
								try { File.Delete(dst); } catch { }
								throw new CryptographicException("Şifreli kopya doğrulanamadı; asıl dosyaya dokunulmadı.");
							}
						}
					}
					else DecryptFile(src, dst, pw, progress, ct);
				});
				// Only files that finished, and with recycling also verified, are counted, later
				// removed from the list and recycled.
				ok++;
				done.Add(src);
			}
			catch (OperationCanceledException) { cancelled = true; break; }
			catch (Exception ex) { errors.Add($"{Path.GetFileName(src)}: {ex.Message}"); }
		}

		// Originals are sent to the recycle bin in a single batched shell call.
		var recycleFailed = new List<string>();
		// Recycling is skipped entirely when the batch was cancelled, even for files that
		// completed before the cancel.
		if (recycle && done.Count > 0 && !cancelled)
		{
			// The paths are joined with NUL separators for one shell call owned by this window.
			DiskToolsForm.ShellRecycle(string.Join('\0', done), Handle);
			// Success is judged afterwards by checking which originals still exist.
			recycleFailed = done.Where(File.Exists).ToList();
		}

		// Successfully processed files leave the list.
		var doneSet = new HashSet<string>(done, StringComparer.OrdinalIgnoreCase);
		// Failed and unprocessed files stay in the list so they can be retried.
		var remaining = _drop.List.Items.Cast<string>().Where(f => !doneSet.Contains(f)).ToList();
		_drop.List.BeginUpdate();
		_drop.List.Items.Clear();
		foreach (var f in remaining) _drop.List.Items.Add(f);
		_drop.List.EndUpdate();
		_drop.UpdateEmpty();
		_progress.Value = _progress.Maximum;
		var summary = $"{ok} dosya {(encrypt ? "şifrelendi" : "çözüldü")}." +
			(errors.Count > 0 ? $" {errors.Count} dosyada hata." : "");
		if (cancelled) summary = "İptal edildi. " + summary + " Yarım kalan dosya silindi.";
		_status.Text = summary;
		var extra = new List<string>();
		if (errors.Count > 0)
			extra.Add(string.Join("\n", errors.Take(10)) + (errors.Count > 10 ? "\n…" : ""));
		if (cancelled && recycle && done.Count > 0)
			extra.Add("İşlem iptal edildiği için asıl dosyalar Geri Dönüşüm Kutusu'na gönderilmedi; yerinde duruyor.");
		if (recycleFailed.Count > 0)
			extra.Add($"Asıllar Geri Dönüşüm Kutusu'na gönderilemedi; yerinde duruyor ({recycleFailed.Count} dosya):\n" +
				string.Join("\n", recycleFailed.Take(10).Select(Path.GetFileName)) + (recycleFailed.Count > 10 ? "\n…" : ""));
		if (extra.Count > 0)
			MessageBox.Show(this, summary + "\n\n" + string.Join("\n\n", extra), "Welmetia");
		// Password fields are cleared once the list is empty.
		if (remaining.Count == 0) { _pw1.Clear(); _pw2.Clear(); }
		}
		finally
		{
			_busy = false;
			_cts = null;
			_cancel.Visible = false;
			foreach (var b in new[] { _encrypt, _decrypt }) b.Enabled = true;
		}
	}

	/// <summary>
	/// Returns the path unchanged if it is free. Otherwise it inserts a counter before the
	/// extension, starting at 2: C:\d\a.txt becomes C:\d\a (2).txt, then a (3).txt, until no file
	/// exists with that name.
	/// </summary>
	private static string UniquePath(string path)
	{
		if (!File.Exists(path)) return path;
		var dir = Path.GetDirectoryName(path)!;
		var name = Path.GetFileNameWithoutExtension(path);
		var ext = Path.GetExtension(path);
		for (int i = 2; ; i++)
		{
			var p = Path.Combine(dir, $"{name} ({i}){ext}");
			if (!File.Exists(p)) return p;
		}
	}

	// ---------------------------------------------------------------- format

	/// <summary>Reads a finished .uzk file end-to-end (header + every chunk, GCM-verified,
	/// decrypt-to-Stream.Null). True only if the password is right and nothing is corrupted.</summary>
	public static bool VerifyEncrypted(string path, string password, IProgress<int>? progress = null,
		CancellationToken ct = default)
	{
		// Cancellation is rethrown so the caller can tell it apart from a failed check. Any other
		// failure, such as a bad header, wrong password, truncation or tampering, yields false.
		try
		{
			using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
			DecryptStream(input, Stream.Null, password, progress, ct);
			return true;
		}
		catch (OperationCanceledException) { throw; }
		catch { return false; }
	}

	/// <summary>
	/// Destination plus a random 32-hex-digit GUID and the .yaziliyor suffix, which AddPaths
	/// filters out when scanning folders. Opening it with CreateNew fails rather than overwriting
	/// an existing file.
	/// </summary>
	private static string TempPathFor(string dst) => dst + "." + Guid.NewGuid().ToString("N") + ".yaziliyor";

	/// <summary>
	/// PBKDF2 with HMAC-SHA256 over the UTF-8 password, producing 32 bytes for AES-256.
	/// </summary>
	private static byte[] DeriveKey(string password, byte[] salt, int iterations)
		=> new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256).GetBytes(32);

	// AAD binds each chunk (and its last-chunk flag) to the header, so chunks can't be
	// reordered or truncated.
	private static byte[] ChunkAad(byte[] header, uint index, bool last)
	{
		// Layout is the 37 header bytes, the chunk index as 4 big-endian bytes, then 1 for the
		// last chunk or 0 otherwise: 42 bytes in all. Because the flag is authenticated, flipping
		// the stored flag byte makes the tag check fail.
		var aad = new byte[header.Length + 5];
		header.CopyTo(aad, 0);
		BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(header.Length), index);
		aad[^1] = last ? (byte)1 : (byte)0;
		return aad;
	}

	private static byte[] Nonce(byte[] prefix, uint index)
	{
		// 12-byte GCM nonce: the file's random 8-byte prefix followed by the big-endian chunk
		// index, so index 3 ends in 00 00 00 03. Each chunk index within a file gives a distinct
		// nonce.
		var n = new byte[12];
		prefix.CopyTo(n, 0);
		BinaryPrimitives.WriteUInt32BigEndian(n.AsSpan(8), index);
		return n;
	}

	public static void EncryptFile(string src, string dst, string password,
		IProgress<int>? progress, CancellationToken ct = default)
	{
		// Builds the header and derives the key, then writes the header and the chunk records into
		// the temp file. Each record is a flag byte, a 4-byte big-endian length n, n ciphertext
		// bytes and a 16-byte tag, so every chunk adds 21 bytes.
		var salt = RandomNumberGenerator.GetBytes(16);
		var noncePrefix = RandomNumberGenerator.GetBytes(8);
		var header = new byte[HeaderLen];
		Magic.CopyTo(header, 0);
		header[4] = 1;
		salt.CopyTo(header, 5);
		BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(21), Iterations);
		BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(25), ChunkSize);
		noncePrefix.CopyTo(header, 29);

		var key = DeriveKey(password, salt, Iterations);
		var temp = TempPathFor(dst);
		bool tempCreated = false;
		try
		{
			using (var aes = new AesGcm(key, 16))
			using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
			using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
			{
				// Set only after all three streams have opened, so the catch never deletes a file
				// this call did not create.
				tempCreated = true;
				output.Write(header);
				long total = input.Length, read = 0;
				var plain = new byte[ChunkSize];
				var cipher = new byte[ChunkSize];
				var tag = new byte[16];
				var chunkHdr = new byte[5];
				uint index = 0;
				while (true)
				{
					ct.ThrowIfCancellationRequested();
					int n = ReadFull(input, plain, ChunkSize);
					read += n;
					// Set once the input is exhausted. A 2 MiB file gives two full chunks with the
					// second marked last; an empty file gives one zero-length last chunk, so every
					// file has at least one authenticated chunk.
					bool last = read >= total || n < ChunkSize;
					aes.Encrypt(Nonce(noncePrefix, index), plain.AsSpan(0, n), cipher.AsSpan(0, n), tag,
						ChunkAad(header, index, last));
					chunkHdr[0] = last ? (byte)1 : (byte)0;
					BinaryPrimitives.WriteInt32BigEndian(chunkHdr.AsSpan(1), n);
					output.Write(chunkHdr);
					output.Write(cipher, 0, n);
					output.Write(tag);
					// Percent of plaintext read: 1 MiB of a 3 MiB file reports 33, and an empty
					// file reports 100.
					progress?.Report(total == 0 ? 100 : (int)(read * 100 / total));
					if (last) break;
					index++;
				}
			}
			// Rename only after the whole stream is written; a crash/cancel/power loss can never
			// leave a truncated .uzk under the final name.
			File.Move(temp, dst);
		}
		catch
		{
			if (tempCreated) try { File.Delete(temp); } catch { }
			throw;
		}
		finally
		{
			// The derived key is wiped whether or not encryption succeeded.
			CryptographicOperations.ZeroMemory(key);
		}
	}

	public static void DecryptFile(string src, string dst, string password,
		IProgress<int>? progress, CancellationToken ct = default)
	{
		// Validates the header before creating the temp output, so a non-vault file fails without
		// leaving anything behind. Plaintext appears under dst only after every chunk
		// authenticates and the end-of-file check passes.
		var temp = TempPathFor(dst);
		bool tempCreated = false;
		try
		{
			using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
			{
				var header = ReadHeader(input);
				using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024);
				tempCreated = true;
				DecryptBody(input, header, output, password, progress, ct);
			}
			// Runs after the using block has closed both streams, so the temp file is no longer
			// open when renamed.
			File.Move(temp, dst);
		}
		catch
		{
			if (tempCreated) try { File.Delete(temp); } catch { }
			throw;
		}
	}

	/// <summary>
	/// VerifyEncrypted passes Stream.Null as output, so a full authenticated pass runs without
	/// writing any plaintext.
	/// </summary>
	private static void DecryptStream(Stream input, Stream output, string password, IProgress<int>? progress,
		CancellationToken ct = default)
		=> DecryptBody(input, ReadHeader(input), output, password, progress, ct);

	private static byte[] ReadHeader(Stream input)
	{
		var header = new byte[HeaderLen];
		// A short read and a wrong magic produce the same error. Only version 1 is accepted.
		if (ReadFull(input, header, HeaderLen) != HeaderLen || !header.AsSpan(0, 4).SequenceEqual(Magic))
			throw new InvalidDataException("Bu bir Welmetia şifreli dosyası değil.");
		if (header[4] != 1)
			throw new InvalidDataException("Bu dosya daha yeni bir Welmetia sürümüyle şifrelenmiş.");
		return header;
	}

	private static void DecryptBody(Stream input, byte[] header, Stream output, string password,
		IProgress<int>? progress, CancellationToken ct = default)
	{
		var salt = header.AsSpan(5, 16).ToArray();
		int iterations = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(21));
		int chunkSize = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(25));
		var noncePrefix = header.AsSpan(29, 8).ToArray();
		// Header fields are bounds-checked before use, because they drive the key derivation cost
		// and the buffer sizes allocated below. An out-of-range value is reported as corruption
		// rather than a wrong password.
		if (iterations < 10000 || iterations > 10_000_000 || chunkSize <= 0 || chunkSize > 16 * 1024 * 1024)
			throw new InvalidDataException("Dosya başlığı bozuk.");

		var key = DeriveKey(password, salt, iterations);
		try
		{
			using var aes = new AesGcm(key, 16);
			var cipher = new byte[chunkSize];
			var plain = new byte[chunkSize];
			var tag = new byte[16];
			var chunkHdr = new byte[5];
			long total = input.Length;
			uint index = 0;
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				// Reaching end of file before a chunk marked last is treated as truncation.
				if (ReadFull(input, chunkHdr, 5) != 5) throw new InvalidDataException("Dosya eksik ya da kesilmiş.");
				bool last = chunkHdr[0] == 1;
				int n = BinaryPrimitives.ReadInt32BigEndian(chunkHdr.AsSpan(1));
				// The stored length may not exceed the header's chunk size, so it always fits the
				// buffers.
				if (n < 0 || n > chunkSize) throw new InvalidDataException("Dosya bozuk.");
				if (ReadFull(input, cipher, n) != n || ReadFull(input, tag, 16) != 16)
					throw new InvalidDataException("Dosya eksik ya da kesilmiş.");
				try
				{
					aes.Decrypt(Nonce(noncePrefix, index), cipher.AsSpan(0, n), tag, plain.AsSpan(0, n),
						ChunkAad(header, index, last));
				}
				catch (AuthenticationTagMismatchException)
				{
					// A tag failure on the first chunk is reported as a possible wrong password,
					// since a wrong key fails there first; later failures indicate damage.
					throw new CryptographicException(index == 0
						? "Parola yanlış ya da dosya bozuk."
						: "Dosya bozulmuş ya da değiştirilmiş.");
				}
				// Each chunk's plaintext is written only after its tag verifies.
				output.Write(plain, 0, n);
				// Progress is measured by how far the encrypted file has been read.
				progress?.Report(total == 0 ? 100 : (int)(input.Position * 100 / total));
				if (last) break;
				index++;
			}
			// Bytes after the chunk marked last are rejected, so appended data is not silently
			// ignored.
			if (input.Position != input.Length)
				throw new InvalidDataException("Dosyanın sonunda fazladan veri var.");
		}
		finally
		{
			// The key is wiped on success and on every failure path.
			CryptographicOperations.ZeroMemory(key);
		}
	}

	/// <summary>
	/// Stream.Read may return fewer bytes than requested. This loops until count bytes arrive or
	/// the stream ends, returning fewer than count only at end of stream.
	/// </summary>
	private static int ReadFull(Stream s, byte[] buf, int count)
	{
		int got = 0;
		while (got < count)
		{
			int n = s.Read(buf, got, count - got);
			if (n == 0) break;
			got += n;
		}
		return got;
	}
}
