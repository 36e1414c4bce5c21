/*
 * The update rules: the signed index that VerifyOffer accepts or refuses, and the archive that
 * VerifyArchive accepts or refuses, with a key pair that the tests make.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Builds signed update indexes and zip archives with a key pair made once for the class. It then
/// checks that VerifyOffer reads back the signed fields and refuses tampered or malformed payloads,
/// and that VerifyArchive accepts only an archive whose entries, size and hash match an offer.
/// </summary>
public class PreviewUpdatesTests
{
    /// <summary>
    /// One 2048-bit key signs every index; Pin is its public half as XML, which VerifyOffer
    /// receives as the key to check against.
    /// </summary>
    private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    private static readonly string Pin = Key.ToXmlString(false);
    /// <summary>
    /// Sixty-four lowercase hex digits, shaped like a SHA-256 hex digest but matching no file built
    /// here.
    /// </summary>
    private static readonly string Digest = new string('a', 64);
    /// <summary>
    /// The exact entry names an archive must hold; VerifyArchive refuses both an extra name and a
    /// missing one.
    /// </summary>
    private static readonly string[] Bundle = {
        "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "SOLNETIA-Light.exe",
        "SOLNETIA-Light.exe.config", "WebView2-SDK-LICENSE.txt", "WebView2Loader.dll", "使用说明.txt"
    };

    private static string Payload(string audience, string version, string sha256)
    {
        // Plain concatenation, so test values go into the JSON unescaped; bytes is always 1234,
        // which the offer test reads back.
        return "{\"schema\":1,\"audience\":\"" + audience + "\",\"version\":\"" + version +
            "\",\"bytes\":1234,\"sha256\":\"" + sha256 + "\"}";
    }

    private static string Index(string payload, string signedPayload)
    {
        // RSA with SHA-256 over the UTF-8 bytes of signedPayload, while the index carries payload,
        // both Base64-encoded, so a test can sign one text and ship another.
        byte[] signature = Key.SignData(Encoding.UTF8.GetBytes(signedPayload), CryptoConfig.MapNameToOID("SHA256"));
        return "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) +
            "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}";
    }

    private static string Signed(string payload) { return Index(payload, payload); }

    [Fact]
    public void VerifyOfferGivesTheSignedVersionSizeAndHash()
    {
        string index = Signed(Payload("windows-light", "0.2.10", Digest));
        PreviewUpdateOffer offer = PreviewUpdates.VerifyOffer(index, Pin);
        Assert.Equal(new Version(0, 2, 10), offer.Version);
        Assert.Equal(1234, offer.Bytes);
        Assert.Equal(Digest, offer.Sha256);
        Assert.Equal(index, offer.SignedIndex);
    }

    [Fact]
    public void VerifyOfferRefusesAChangedOrWrongIndex()
    {
        string good = Payload("windows-light", "0.2.0", Digest);
        // The shipped payload says 9.2.0 but the signature covers 0.2.0, so the signature check
        // fails.
        Assert.Throws<CryptographicException>(() => PreviewUpdates.VerifyOffer(Index(good.Replace("0.2.0", "9.2.0"), good), Pin));
        Assert.Equal("Wrong preview update channel.", Assert.Throws<InvalidDataException>(
            () => PreviewUpdates.VerifyOffer(Signed(Payload("windows-full", "0.2.0", Digest)), Pin)).Message);
        Assert.Equal("Invalid preview version.", Assert.Throws<InvalidDataException>(
            () => PreviewUpdates.VerifyOffer(Signed(Payload("windows-light", "0.2", Digest)), Pin)).Message);
        // Uppercase digits are refused even though the lowercase Digest passes, so the hash's
        // letter case matters.
        Assert.Equal("Invalid preview update artifact.", Assert.Throws<InvalidDataException>(
            () => PreviewUpdates.VerifyOffer(Signed(Payload("windows-light", "0.2.0", new string('A', 64))), Pin)).Message);
    }

    private static string Archive(params string[] names)
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        // Disposing the archive writes its central directory, so the file is complete before
        // OfferFor hashes it.
        using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            foreach (string name in names)
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open())) { writer.Write(name); }
        return file;
    }

    private static PreviewUpdateOffer OfferFor(string file, long extraBytes = 0, string sha256 = null)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Lowercase hex without separators, the same form Digest has.
            string actual = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            return new PreviewUpdateOffer(new Version(0, 2, 0), new FileInfo(file).Length + extraBytes, sha256 ?? actual, "");
        }
    }

    [Fact]
    public void VerifyArchiveAcceptsExactlyTheBundleOfTheOffer()
    {
        string exact = Archive(Bundle);
        PreviewUpdates.VerifyArchive(OfferFor(exact), exact);

        string extra = Archive(Bundle[0], Bundle[1], Bundle[2], Bundle[3], Bundle[4], Bundle[5], Bundle[6], "extra.dll");
        Assert.Equal("Unexpected preview update file.",
            Assert.Throws<InvalidDataException>(() => PreviewUpdates.VerifyArchive(OfferFor(extra), extra)).Message);
        // Only the last bundle name is left out.
        string missing = Archive(Bundle[0], Bundle[1], Bundle[2], Bundle[3], Bundle[4], Bundle[5]);
        Assert.Equal("Incomplete preview update package.",
            Assert.Throws<InvalidDataException>(() => PreviewUpdates.VerifyArchive(OfferFor(missing), missing)).Message);
        Assert.Equal("Update size mismatch.",
            Assert.Throws<InvalidDataException>(() => PreviewUpdates.VerifyArchive(OfferFor(exact, 1), exact)).Message);
        // The size matches but the hash does not, and that is refused with a
        // CryptographicException rather than an InvalidDataException.
        Assert.Throws<CryptographicException>(() => PreviewUpdates.VerifyArchive(OfferFor(exact, 0, Digest), exact));
    }
}
