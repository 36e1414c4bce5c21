/*
 * Decides whether a newer signed preview release exists, downloads and checks its package, and
 * hands a staged installer script to Windows PowerShell. CheckAsync fetches the index and verifies
 * it with the embedded public key through VerifyOffer. PrepareAsync verifies that offer again from
 * its signed text, downloads the archive into a fresh stage folder under the install directory,
 * checks its size, hash and entry list, and writes the index and the keyed installer script there.
 * PreparedPreviewUpdate.LaunchAsync then starts the script and exchanges marker files with it in
 * the stage folder, so it must run only after PrepareAsync succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class PreviewUpdates {
    const string Channel = "windows-light";
    const string Feed = "https://updates.example/download/windows-light/";
    /// <summary>
    /// Caps the index at 16 KiB, both for the download and for VerifyOffer's size and JSON length
    /// checks.
    /// </summary>
    const int IndexLimit = 16 * 1024;
    const int ArchiveLimit = 8 * 1024 * 1024;
    /// <summary>
    /// Caps the summed uncompressed length of all archive entries, not the compressed archive size.
    /// </summary>
    const int ExtractedLimit = 16 * 1024 * 1024;
    const string PublicKeyResource = "SOLNETIA.Light.UpdateKey.xml";
    const string InstallerResource = "SOLNETIA.Light.ApplyUpdate.ps1";
    /// <summary>
    /// The archive must hold exactly these names with ordinal, case-sensitive matching: no extra
    /// entries, no missing ones, and no folders.
    /// </summary>
    static readonly string[] BundleEntries = new string[] {
        "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.WinForms.dll",
        "SOLNETIA-Light.exe",
        "SOLNETIA-Light.exe.config",
        "WebView2-SDK-LICENSE.txt",
        "WebView2Loader.dll",
        "使用说明.txt"
    };
    readonly Version current;
    readonly string target;
    readonly string publicKey;

    internal PreviewUpdates(string version, string installDirectory) {
        current = ParseVersion(version);
        // Stores an absolute path, because it is later embedded into the stage path and the
        // installer arguments.
        target = new DirectoryInfo(installDirectory).FullName;
        // Null when the resource is not embedded, which makes ChannelConfigured false.
        publicKey = ReadResource(PublicKeyResource);
    }
    public bool ChannelConfigured {
        get { return !string.IsNullOrWhiteSpace(publicKey); }
    }

    /// <summary>
    /// Returns null when the verified version is not newer than the running one, so callers must
    /// treat null as "no update".
    /// </summary>
    public async System.Threading.Tasks.Task<PreviewUpdateOffer> CheckAsync() {
        if (!ChannelConfigured) throw new PreviewUpdateUnavailableException("轻量版更新渠道尚未启用。");
        string index;
        using (MemoryStream output = new MemoryStream()) {
            try { await DownloadAsync(new Uri(Feed + "update.json"), output, IndexLimit).ConfigureAwait(false); }
            catch (WebException error) {
                HttpWebResponse response = error.Response as HttpWebResponse;
                // Only a 404 means the channel is unavailable; other HTTP and network failures
                // propagate unchanged.
                if (response != null && response.StatusCode == HttpStatusCode.NotFound) {
                    response.Dispose();
                    throw new PreviewUpdateUnavailableException("轻量版更新渠道尚未启用。");
                }
                throw;
            }
            // The decoder throws on invalid UTF-8 instead of substituting characters.
            index = new UTF8Encoding(false, true).GetString(output.ToArray());
        }
        PreviewUpdateOffer offer = VerifyOffer(index, publicKey);
        return offer.Version > current ? offer : null;
    }

    public async System.Threading.Tasks.Task<PreparedPreviewUpdate> PrepareAsync(PreviewUpdateOffer offer) {
        if (offer == null || !ChannelConfigured) throw new InvalidOperationException("No verified preview update.");
        // Re-verifies from the signed text, so the version, size and hash used below always come
        // from verified data and never from fields the caller could change.
        offer = VerifyOffer(offer.SignedIndex, publicKey);
        if (offer.Version <= current) throw new InvalidDataException("Update must be newer.");
        ValidatePlainDirectory(target);
        // A random name makes each attempt's stage folder new, and it sits inside the install
        // directory.
        string stage = Path.Combine(target, ".solnetia-light-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // Repeats the check on the new folder and all its parents, so neither the stage nor any
        // ancestor is a reparse point.
        ValidatePlainDirectory(stage);
        string archive = Path.Combine(stage, "update.zip");
        string installer = Path.Combine(stage, "apply.ps1");
        // The package location depends only on the verified version; its length limit comes from
        // the signed byte count.
        Uri package = new Uri(Feed + "SOLNETIA-Windows-Light-Preview-" + offer.Version + "-x64.zip");
        // CreateNew makes the call fail if the archive file already exists, instead of overwriting
        // it.
        using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 32768, true))
            await DownloadAsync(package, output, offer.Bytes).ConfigureAwait(false);
        VerifyArchive(offer, archive);
        string script = ReadResource(InstallerResource);
        // The script must contain the key placeholder, so the written installer always embeds the
        // same public key used here.
        if (string.IsNullOrWhiteSpace(script) || !script.Contains("__SOLNETIA_PUBLIC_UPDATE_KEY__")) throw new InvalidDataException("Missing preview installer resource.");
        File.WriteAllText(Path.Combine(stage, "update.json"), offer.SignedIndex, new UTF8Encoding(false));
        string encodedKey = Convert.ToBase64String(new UTF8Encoding(false).GetBytes(publicKey));
        // The script is written with a UTF-8 byte-order mark so Windows PowerShell reads it as
        // UTF-8; the key is inserted as Base64, which keeps XML characters out of the script text.
        File.WriteAllText(installer, script.Replace("__SOLNETIA_PUBLIC_UPDATE_KEY__", encodedKey), new UTF8Encoding(true));
        return new PreparedPreviewUpdate(target, stage, current);
    }

    /// <summary>
    /// Checks the RSA signature over the raw payload bytes before parsing them, then requires
    /// schema 1, the matching audience, a three-part version, a byte count from 1 to ArchiveLimit,
    /// and a lowercase 64-character hex SHA-256.
    /// </summary>
    internal static PreviewUpdateOffer VerifyOffer(string index, string pin) {
        if (string.IsNullOrWhiteSpace(index) || Encoding.UTF8.GetByteCount(index) > IndexLimit) throw new InvalidDataException("Invalid update index size.");
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = IndexLimit, RecursionLimit = 8 };
        Dictionary<string, object> envelope = serializer.Deserialize<Dictionary<string, object>>(index);
        byte[] payload = Convert.FromBase64String(ReadText(envelope, "payload"));
        byte[] signature = Convert.FromBase64String(ReadText(envelope, "signature"));
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(pin);
            // Rejects keys that include private parts or are under 2048 bits, and signatures whose
            // length differs from the key size in bytes, such as anything other than 256 bytes for
            // a 2048-bit key.
            if (!rsa.PublicOnly || rsa.KeySize < 2048 || signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new CryptographicException("Invalid preview update signature.");
        }
        Dictionary<string, object> fields = serializer.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload));
        if (ReadInteger(fields, "schema") != 1 || ReadText(fields, "audience") != Channel) throw new InvalidDataException("Wrong preview update channel.");
        Version version = ParseVersion(ReadText(fields, "version"));
        long bytes = ReadInteger(fields, "bytes");
        string sha256 = ReadText(fields, "sha256");
        if (bytes < 1 || bytes > ArchiveLimit || !System.Text.RegularExpressions.Regex.IsMatch(sha256, "\\A[a-f0-9]{64}\\z")) throw new InvalidDataException("Invalid preview update artifact.");
        return new PreviewUpdateOffer(version, bytes, sha256, index);
    }

    internal static void VerifyArchive(PreviewUpdateOffer offer, string file) {
        using (FileStream archive = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (archive.Length != offer.Bytes) throw new InvalidDataException("Update size mismatch.");
            using (SHA256 sha = SHA256.Create()) {
                // Produces lowercase hex without separators so the ordinal comparison matches the
                // format enforced in VerifyOffer.
                string actual = BitConverter.ToString(sha.ComputeHash(archive)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, offer.Sha256, StringComparison.Ordinal)) throw new CryptographicException("Update checksum mismatch.");
            }
            // Rewinds after hashing and leaves the stream open, so the same opened file is both
            // hashed and listed.
            archive.Position = 0;
            using (ZipArchive zip = new ZipArchive(archive, ZipArchiveMode.Read, true)) {
                HashSet<string> expected = new HashSet<string>(BundleEntries, StringComparer.Ordinal);
                long expanded = 0;
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // Remove also rejects duplicate names. Subtracting instead of adding avoids
                    // overflow: with 10 MiB already counted, an entry above 6 MiB fails.
                    if (!expected.Remove(entry.FullName) || entry.Length < 1 || entry.Length > ExtractedLimit - expanded)
                        throw new InvalidDataException("Unexpected preview update file.");
                    expanded += entry.Length;
                }
                if (expected.Count != 0) throw new InvalidDataException("Incomplete preview update package.");
            }
        }
    }

    /// <summary>
    /// Writes at most maximum bytes to destination; redirects are refused and a single 45-second
    /// timer covers both the connection and the whole body.
    /// </summary>
    static async System.Threading.Tasks.Task DownloadAsync(Uri uri, Stream destination, long maximum) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.AllowAutoRedirect = false;
        request.AutomaticDecompression = DecompressionMethods.None;
        request.UseDefaultCredentials = false;
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
        using (timeout.Token.Register(request.Abort))
        using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
        using (Stream input = response.GetResponseStream()) {
            // ContentLength is -1 when the server omits it, which passes here, so the read loop
            // enforces the limit anyway.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum || input == null) throw new InvalidDataException("Invalid preview download response.");
            byte[] buffer = new byte[32 * 1024];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) != 0) {
                total += read;
                // Throws before writing the chunk that crosses the limit, so destination never
                // receives more than maximum bytes.
                if (total > maximum) throw new InvalidDataException("Preview update exceeds expected size.");
                await destination.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
            }
        }
    }

    static string ReadResource(string name) {
        using (Stream input = typeof(PreviewUpdates).Assembly.GetManifestResourceStream(name)) {
            // Returns null for a missing resource; the callers decide whether that is an error.
            if (input == null) return null;
            using (StreamReader reader = new StreamReader(input, new UTF8Encoding(false, true))) return reader.ReadToEnd();
        }
    }
    static string ReadText(Dictionary<string, object> fields, string key) {
        object value;
        if (fields == null || !fields.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("Invalid preview manifest text.");
        return (string)value;
    }
    static long ReadInteger(Dictionary<string, object> fields, string key) {
        object value;
        // The serializer gives int or long for JSON integers; decimals, strings and other types
        // are rejected.
        if (fields == null || !fields.TryGetValue(key, out value) || !(value is int || value is long)) throw new InvalidDataException("Invalid preview manifest integer.");
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
    static Version ParseVersion(string text) {
        Version parsed;
        // Allows exactly three parts, each 0 or one to four digits without leading zeros: "1.2.10"
        // passes, "01.2.3" and "1.2" throw.
        if (!System.Text.RegularExpressions.Regex.IsMatch(text ?? "", "\\A(?:0|[1-9]\\d{0,3})\\.(?:0|[1-9]\\d{0,3})\\.(?:0|[1-9]\\d{0,3})\\z")
            || !Version.TryParse(text, out parsed)) throw new InvalidDataException("Invalid preview version.");
        return parsed;
    }
    /// <summary>
    /// Walks from the directory up to the drive root; any missing or reparse-point level throws.
    /// </summary>
    static void ValidatePlainDirectory(string directory) {
        for (DirectoryInfo walk = new DirectoryInfo(directory); walk != null; walk = walk.Parent)
            if (!walk.Exists || (walk.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The preview update path is not a plain directory.");
    }
}
/// <summary>
/// Runs the staged script and waits for it to confirm the files: the script must create a "ready"
/// file within 15 seconds while still running, and LaunchAsync answers by creating an "apply" file.
/// It throws if the process exits early or the deadline passes. The process ID is passed so the
/// script can tell which process launched it.
/// </summary>
sealed class PreparedPreviewUpdate {
    readonly string target;
    readonly string stage;
    readonly Version current;
    internal PreparedPreviewUpdate(string target, string stage, Version current) { this.target = target; this.stage = stage; this.current = current; }
    public async System.Threading.Tasks.Task LaunchAsync() {
        string script = Path.Combine(stage, "apply.ps1");
        string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
        using (Process parent = Process.GetCurrentProcess()) {
            ProcessStartInfo startInfo = new ProcessStartInfo(powershell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script)
                + " -Root " + Quote(target) + " -Stage " + Quote(stage)
                + " -InstalledVersion " + Quote(current.ToString()) + " -ParentPid " + parent.Id.ToString(CultureInfo.InvariantCulture));
            startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true; startInfo.WorkingDirectory = target;
            using (Process installer = Process.Start(startInfo)) {
                if (installer == null) throw new IOException("Preview installer could not start.");
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                while (!File.Exists(Path.Combine(stage, "ready"))) {
                    if (installer.HasExited || DateTime.UtcNow >= deadline) throw new IOException("Preview installer did not verify the staged files.");
                    await System.Threading.Tasks.Task.Delay(150).ConfigureAwait(false);
                }
                // CreateNew makes this fail if an "apply" file already exists; the empty file
                // itself is the signal.
                using (File.Open(Path.Combine(stage, "apply"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { }
            }
        }
    }

    static string Quote(string value) {
        // Quoted arguments cannot contain a quote, and a trailing backslash would escape the
        // closing quote under Windows command-line parsing, so both are refused.
        if (string.IsNullOrWhiteSpace(value) || value.Contains("\"") || value.EndsWith("\\")) throw new IOException("Invalid preview installer argument.");
        return "\"" + value + "\"";
    }
}
