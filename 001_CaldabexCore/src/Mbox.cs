using System.Buffers;
using System.Globalization;
using System.Text;
using MimeKit;

namespace Caldabex.Core;

/// <summary>Import und Export von Mbox-Dateien (mboxrd) sowie Export einzelner Nachrichten als EML.</summary>
public static class Mbox
{
	/// <summary>Stapelgröße des Einspielens — jeder Stapel eine Transaktion; so bleibt der Fortschritt sichtbar
	/// und ein Abbruch kostet nicht alles.</summary>
	const int Batch = 200;

	/// <summary>Spielt eine Mbox- oder einzelne EML-Datei ins Postfach von <paramref name="account"/> ein.
	/// Als gesendet gekennzeichnete Post landet im Gesendet-Ordner, alle andere in
	/// <paramref name="defaultFolder"/>.</summary>
	/// <param name="onlyAddress">Wird gesetzt: nur Post, die diese Adresse berührt (Von, An, Cc, Zustell-Kopfzeilen);
	/// Post von dieser Adresse gilt als gesendet.</param>
	public static ImportResult Import(
		MailStore store, Account account, Folder defaultFolder, string path,
		IProgress<int>? progress = null, CancellationToken ct = default, string? onlyAddress = null)
	{
		store.EnsureStandardFolders(account.Id);
		var sent = store.GetFolderByKind(account.Id, FolderKind.Sent);
		int imported = 0, duplicates = 0, failed = 0;
		var stapel = new List<(ParsedMessage Msg, Folder Ziel, bool Gelesen)>(Batch);
		// Message-IDs des laufenden Stapels — doppelte Nachrichten in derselben Datei zählen als Duplikat.
		var imUmschlag = new HashSet<string>(StringComparer.Ordinal);

		void Einbrennen()
		{
			if (stapel.Count == 0) return;
			// Counters and progress change only after the transaction returns, so a failing batch
			// is not counted as imported.
			store.InTransaction(() =>
			{
				foreach (var (msg, ziel, gelesen) in stapel)
					store.AddMessage(msg, ziel, 0, gelesen);
			});
			imported += stapel.Count;
			stapel.Clear();
			imUmschlag.Clear();
			progress?.Report(imported);
		}

		using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
		// Reads the first five bytes and rewinds, so the parser still starts at offset zero.
		bool fromSeparated = LooksLikeMbox(fs);
		var parser = new MimeParser(fs, fromSeparated ? MimeFormat.Mbox : MimeFormat.Default);

		while (!parser.IsEndOfStream)
		{
			ct.ThrowIfCancellationRequested();
			MimeMessage msg;
			// A parse failure in a From-separated file skips just that entry; in a single message
			// file there is nothing further to read, so the loop ends.
			try { msg = parser.ParseMessage(ct); }
			catch (FormatException) { failed++; if (!fromSeparated) break; continue; }

			using (msg)
			{
			try
			{
				// A missing X-Mailer becomes an empty string, which HeaderListContains always rejects,
				// so every name check below is false for unmarked mail.
				var mailer = msg.Headers[HeaderId.XMailer] ?? "";
				if (HeaderListContains(mailer, "mailproc", "printmail", "Courier"))
				{ duplicates++; continue; }

				var mid = msg.MessageId ?? "";
				if (mid.Length > 0)
				{
					// Add is tried first, so an ID already seen in this batch is caught without a
					// store lookup; the set is cleared after each batch, so repeats across batches
					// rely on the store lookup alone.
					if (!imUmschlag.Add(mid) || store.ExistsMessageId(account.Id, mid, 0))
					{ duplicates++; continue; }
				}

				bool markedSent = HeaderListContains(mailer, "SquirrelMail", "Caldabex");
				// Only the From header decides sent status here; mail that neither comes from nor
				// involves the address is counted under duplicates, not as a separate category.
				if (onlyAddress != null)
				{
					bool fromMe = msg.From.Mailboxes.Any(m => m.Address.Equals(onlyAddress, StringComparison.OrdinalIgnoreCase));
					if (!fromMe && !Involves(msg, onlyAddress)) { duplicates++; continue; }
					markedSent = fromMe;
				}

				// Ohne Kennzeichnung entscheidet die Status-Kopfzeile der Mbox („R“ = gelesen).
				bool gelesen;
				if (mailer.Length == 0)
				{
					var status = msg.Headers["Status"];
					// With no Status header at all the message counts as read; only a present
					// header lacking 'R' marks it unread.
					gelesen = status == null || status.Contains('R');
				}
				else
					gelesen = !HeaderListContains(mailer, "SquirrelMail", "Caldabex");

				ParsedMessage parsed;
				using (var mem = new MemoryStream())
				{
					msg.WriteTo(mem);
					byte[] raw = mem.ToArray();
					// mbox entschärft „From “ im Rumpf mit „>From “ — das wird hier zurückgenommen.
					if (fromSeparated && FixFromLines(ref raw))
					{
						using var fixedMsg = MessageParser.Load(raw);
						parsed = MessageParser.Parse(fixedMsg, raw);
					}
					else
						parsed = MessageParser.Parse(msg, raw);
				}

				stapel.Add((parsed, markedSent ? sent : defaultFolder, gelesen));
			}
			catch (OperationCanceledException) { throw; }
			catch (Exception) { failed++; }
			}

			// Flushing here keeps each transaction at most Batch messages; the final call after
			// the loop writes the remainder.
			if (stapel.Count >= Batch) Einbrennen();
			// A non-mbox file holds exactly one message, so one pass is enough even if the parser
			// has not reached the end.
			if (!fromSeparated) break;
		}

		Einbrennen();
		return new ImportResult(imported, duplicates, failed);
	}

	public static bool Involves(MimeMessage msg, string address)
	{
		if (msg.To.Mailboxes.Concat(msg.Cc.Mailboxes).Any(m => m.Address.Equals(address, StringComparison.OrdinalIgnoreCase))) return true;
		foreach (var h in msg.Headers)
		{
			// Header names are compared case-insensitively; the value test is a substring match,
			// so a longer address containing this one also matches.
			var l = h.Field.ToLowerInvariant();
			if ((l is "delivered-to" or "x-original-to" or "envelope-to" or "x-delivered-to")
				&& h.Value.Contains(address, StringComparison.OrdinalIgnoreCase)) return true;
		}
		return false;
	}

	static bool LooksLikeMbox(Stream fs)
	{
		Span<byte> head = stackalloc byte[5];
		int n = fs.Read(head);
		fs.Position = 0;
		return n == 5 && head.SequenceEqual("From "u8);
	}

	/// <summary>Prüft, ob die kommagetrennte Kopfzeile einen der Namen genau enthält (ohne Groß-/Kleinschreibung).</summary>
	static bool HeaderListContains(string header, params string[] names)
	{
		if (header.Length == 0) return false;
		foreach (var part in MimeKit.Utils.Rfc2047.DecodeText(Encoding.UTF8.GetBytes(header)).Split(','))
		{
			var value = part.Trim();
			foreach (var n in names)
				if (value.Equals(n, StringComparison.OrdinalIgnoreCase))
					return true;
		}
		return false;
	}

	/// <summary>Schreibt alle Nachrichten eines Ordners als Mbox-Datei; liefert die Zahl der geschriebenen Nachrichten.</summary>
	public static int ExportFolder(MailStore store, long folderId, string path, CancellationToken ct = default)
	{
		var headers = store.GetHeaders(folderId);
		using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
		int count = 0;
		foreach (var h in headers)
		{
			ct.ThrowIfCancellationRequested();
			byte[] raw = store.GetRaw(h.Id);
			if (raw == null) continue;
			// Spaces are replaced because the separator line uses a space between sender and date;
			// an empty sender falls back to MAILER-DAEMON.
			string from = string.IsNullOrEmpty(h.FromAddress) ? "MAILER-DAEMON" : h.FromAddress.Replace(' ', '_');
			// Invariant culture and UTC keep the asctime-style date readable by other mbox tools,
			// e.g. "Mon Jan 05 09:03:00 2024".
			string line = $"From {from} {h.Date.UtcDateTime.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture)}\n";
			fs.Write(Encoding.ASCII.GetBytes(line));
			WriteEscaped(fs, raw);
			// The blank line after each message separates it from the next "From " line.
			fs.Write("\n"u8);
			count++;
		}
		return count;
	}

	/// <summary>Schreibt eine Nachricht zeilenweise; Zeilen, die (nach „>“) mit „From “ beginnen, bekommen ein „>“ vorangestellt.</summary>
	static void WriteEscaped(Stream output, byte[] raw)
	{
		Span<byte> data = raw.AsSpan();
		int pos = 0;
		while (pos < data.Length)
		{
			var rest = data.Slice(pos);
			int nl = rest.IndexOf((byte)'\n');
			var line = nl < 0 ? rest : rest.Slice(0, nl + 1);
			// Lines already starting with any number of '>' before "From " get one more, so
			// FixFromLines can undo exactly one level.
			if (line.TrimStart((byte)'>').StartsWith("From "u8))
				output.Write(">"u8);
			output.Write(line);
			pos += line.Length;
		}
		// A message without a final newline gets one, so the separating blank line stays on its
		// own line.
		if (data.Length > 0 && data[data.Length - 1] != (byte)'\n')
			output.Write("\n"u8);
	}

	/// <summary>Nimmt im Rumpf ein „>“ vor „>…From “-Zeilen zurück; liefert true, wenn sich etwas geändert hat.</summary>
	static bool FixFromLines(ref byte[] raw)
	{
		Span<byte> data = raw.AsSpan();
		// Fast exit leaves raw untouched and avoids copying when no escaped line exists.
		if (data.IndexOf(">From "u8) < 0) return false;
		var output = new MemoryStream(raw.Length);
		bool changed = false;
		bool inBody = false;
		int pos = 0;
		while (pos < data.Length)
		{
			var rest = data.Slice(pos);
			int nl = rest.IndexOf((byte)'\n');
			var line = nl < 0 ? rest : rest.Slice(0, nl + 1);
			if (!inBody)
			{
				// Headers are copied unchanged up to the first empty line; only body lines are
				// unescaped.
				if (line.TrimEnd("\r\n"u8).Length == 0) inBody = true;
				output.Write(line);
			}
			else if (line.Length > 0 && line[0] == (byte)'>' && line.TrimStart((byte)'>').StartsWith("From "u8))
			{
				output.Write(line.Slice(1));
				changed = true;
			}
			else
				output.Write(line);
			pos += line.Length;
		}
		if (changed) raw = output.ToArray();
		return changed;
	}

	/// <summary>Schreibt eine einzelne Nachricht unverändert als EML-Datei.</summary>
	public static void ExportEml(MailStore store, long messageId, string path)
	{
		byte[] raw = store.GetRaw(messageId) ?? throw new InvalidOperationException("Nachricht nicht gefunden.");
		File.WriteAllBytes(path, raw);
	}
}
