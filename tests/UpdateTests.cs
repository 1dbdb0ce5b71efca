/*
 * Each test gets its own temporary folder holding a served copy of four client files and an empty
 * client folder. Manifest describes the served files, Check signs that manifest and runs the
 * update with a download delegate that copies from the served folder. The fields running and
 * tamper are set by a test before Check, and downloads counts every copy. Snapshot compares
 * folders by content digest and ignores the work folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Runs UpdateCore.UpdateVerified, the entry that UpdateCore.Update hands the fetched manifest to,
/// on a temporary install folder. Manifests are signed with a key made here, and downloads copy
/// from a served folder. One class, so the tests that read UpdateCore.HashReads never run in
/// parallel.
/// </summary>
public class UpdateTests : IDisposable
{
    const string FilesUrl = "https://launcher-host.example/updates/windows/files/";
    /// <summary>
    /// One 2048-bit key for the whole run. Check passes its public part as XML to UpdateVerified,
    /// so a signature made with any other key must fail.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    readonly string root, served;
    int downloads;
    bool running, tamper;

    public UpdateTests()
    {
        // The GUID in "N" format has no dashes, so each test instance works in a fresh folder.
        // Dispose removes this whole folder, client and served together.
        string temp = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        root = Path.Combine(temp, "client"); served = Path.Combine(temp, "served");
        Directory.CreateDirectory(root);
        // The manifest lists these four files, so download counts in the tests are counted against
        // them.
        Write(served, "Emperor.exe", "game"); Write(served, "config.xml", "<config/>"); Write(served, "modules/core.swf", "core"); Write(served, "data/map.dat", "map data");
    }

    /// <summary>
    /// Deletes the parent of root, which is the temporary folder that also holds served.
    /// </summary>
    public void Dispose() { Directory.Delete(Path.GetDirectoryName(root), true); }

    static void Write(string folder, string relative, string text)
    {
        string path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Client files under folder, by manifest path, with the digest of their content.
    /// </summary>
    static Dictionary<string, string> Snapshot(string folder)
    {
        // Strips the folder and its separator and turns the rest into a manifest path. For
        // example, root\data\map.dat becomes data/map.dat.
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(p => p.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).Where(p => !p.StartsWith(".emperor-update/")).ToDictionary(p => p, p => VerificationCache.Digest(File.ReadAllBytes(Path.Combine(folder, p))));
    }

    byte[] Manifest(long revision, string baseUrl = FilesUrl, string skip = null)
    {
        // skip leaves one served path out of the manifest, which builds an incomplete client.
        // Sizes are read from the served files.
        UpdateFile[] files = Snapshot(served).Where(p => p.Key != skip).Select(p => new UpdateFile { path = p.Key, sha256 = p.Value, size = new FileInfo(Path.Combine(served, p.Key)).Length }).ToArray();
        // The version is "1." plus the revision, so revision 1 shows as "1.1" in the ready
        // message.
        return Encoding.UTF8.GetBytes(UpdateCore.Json.Serialize(new UpdateManifest { schema = 1, revision = revision, version = "1." + revision, baseUrl = baseUrl, files = files }));
    }

    string Check(bool full = false, long revision = 1, RSACryptoServiceProvider signer = null)
    {
        byte[] bytes = Manifest(revision);
        // The signature covers exactly these manifest bytes. The running lambda reads the field
        // each time it is called, so a test can set it before Check.
        return UpdateCore.UpdateVerified(root, Key.ToXmlString(false), bytes, (signer ?? Key).SignData(bytes, "SHA256"), (text, percent) => { }, () => running, full, (uri, dest, f) =>
        {
            downloads++;
            // Maps the download URI back to a served file by cutting off FilesUrl and unescaping
            // the rest. This only works when the manifest's baseUrl is FilesUrl.
            File.Copy(Path.Combine(served, Uri.UnescapeDataString(uri.AbsoluteUri.Substring(FilesUrl.Length))), dest);
            // Appending one character after the copy makes the downloaded file's digest differ
            // from the manifest.
            if (tamper) File.AppendAllText(dest, "!");
        });
    }

    [Fact]
    public void CheckRepairsMissingAndDamagedFiles()
    {
        // Emperor.exe matches and config.xml is damaged. core.swf and map.dat are missing, so
        // three files are downloaded.
        Write(root, "Emperor.exe", "game"); Write(root, "config.xml", "<damaged/>");
        Assert.Equal("Prêt à jouer — 1.1", Check());
        Assert.Equal(3, downloads);
        Assert.Equal(Snapshot(served), Snapshot(root));
        string work = Path.Combine(root, ".emperor-update");
        Assert.Equal("1", File.ReadAllText(Path.Combine(work, "revision.txt")));
        Assert.True(File.Exists(Path.Combine(work, "verified-cache.json")));
        Assert.Empty(Directory.GetDirectories(work, "transaction-*"));
    }

    [Fact]
    public void QuickCheckTrustsTheCacheUntilAFileChanges()
    {
        Check();
        long reads = UpdateCore.HashReads;
        // No file changed, so this second check hashes nothing and trusts the cache.
        Check();
        Assert.Equal(reads, UpdateCore.HashReads);
        // Same size, other bytes: only the changed timestamp tells the quick check.
        string map = Path.Combine(root, "data", "map.dat");
        File.WriteAllText(map, "map DATA"); File.SetLastWriteTimeUtc(map, new DateTime(2020, 1, 1));
        Check();
        Assert.Equal("map data", File.ReadAllText(map));
        // Four downloads from the empty first check plus one for map.dat.
        Assert.Equal(5, downloads);
        reads = UpdateCore.HashReads;
        Check(true);
        // A full check hashes all four files whatever the cache says.
        Assert.Equal(reads + 4, UpdateCore.HashReads);
    }

    [Fact]
    public void CheckRollsBackAnInterruptedUpdateBeforeItScans()
    {
        Check();
        // What a crash in Apply leaves: the journal, the original under backup/, the new bytes in
        // place and no committed marker.
        string transaction = Path.Combine(root, ".emperor-update", "transaction-crashed");
        Write(transaction, "backup/config.xml", "<config/>"); Write(root, "config.xml", "<new/>"); Write(root, "data/added.dat", "added");
        File.WriteAllText(Path.Combine(transaction, "journal.json"), UpdateCore.Json.Serialize(new UpdateJournal { records = new[] { new UpdateRecord { path = "config.xml", original = true }, new UpdateRecord { path = "data/added.dat", original = false } } }));
        Check();
        // The first check downloaded four files. Restoring config.xml from backup and dropping
        // data/added.dat makes the client match the manifest again, so the second check downloads
        // nothing.
        Assert.Equal(4, downloads);
        Assert.Equal(Snapshot(served), Snapshot(root));
        Assert.False(Directory.Exists(transaction));
    }

    [Theory]
    [InlineData("signature", "La signature de la mise à jour est invalide.")]
    [InlineData("revision", "Une version plus ancienne a été refusée.")]
    [InlineData("download", "Contrôle d'intégrité échoué : config.xml")]
    [InlineData("running", "Ferme Emperor avant de vérifier les mises à jour.")]
    public void RefusalsLeaveTheInstallAsItWas(string refusal, string message)
    {
        // Installs revision 2 first, so that the revision case offers an older revision 1. The
        // damaged config.xml then gives the download case a file to fetch.
        Check(revision: 2);
        Write(root, "config.xml", "<damaged/>");
        Dictionary<string, string> before = Snapshot(root);
        tamper = refusal == "download"; running = refusal == "running";
        // Record.Exception returns null when nothing is thrown, so a missing refusal fails on the
        // message comparison.
        Assert.Equal(message, Record.Exception(() => Check(revision: refusal == "revision" ? 1 : 2, signer: refusal == "signature" ? new RSACryptoServiceProvider(2048) : Key))?.Message);
        // The damaged config.xml must still be there: a refusal must change no client file.
        Assert.Equal(before, Snapshot(root));
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, ".emperor-update"), "transaction-*"));
    }

    [Theory]
    [InlineData("../Emperor.exe")]
    [InlineData("data\\map.dat")]
    [InlineData("/data/map.dat")]
    [InlineData("data/con.txt")]
    [InlineData("data/map.")]
    [InlineData("saves/map.dat")]
    public void SafePathRefusesPathsOutsideTheClient(string relative)
    {
        // The paths use, in turn, a parent step, a backslash, a leading slash, the name con, a
        // trailing dot, and a top folder that no served file uses.
        Assert.Throws<InvalidDataException>(() => UpdateCore.SafePath(root, relative));
    }

    /// <summary>
    /// The first two rows change the host or the scheme of baseUrl. The third leaves core.swf out
    /// of the manifest.
    /// </summary>
    [Theory]
    [InlineData("https://elsewhere.example/updates/windows/files/", null, "Adresse de téléchargement invalide.")]
    [InlineData("http://launcher-host.example/updates/windows/files/", null, "Adresse de téléchargement invalide.")]
    [InlineData(FilesUrl, "modules/core.swf", "Client incomplet.")]
    public void VerifyRefusesForeignDownloadsAndPartialClients(string baseUrl, string skip, string message)
    {
        byte[] bytes = Manifest(1, baseUrl, skip);
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => UpdateCore.Verify(bytes, Key.SignData(bytes, "SHA256"), Key.ToXmlString(false))).Message);
    }

    [Fact]
    public void DamagedCacheIsIgnored()
    {
        Check();
        // A payload changed behind its hash, in a way that no other rule of Load would catch.
        string path = Path.Combine(root, ".emperor-update", "verified-cache.json");
        CacheEnvelope envelope = UpdateCore.Json.Deserialize<CacheEnvelope>(File.ReadAllText(path));
        VerifiedCache cache = UpdateCore.Json.Deserialize<VerifiedCache>(envelope.payload);
        // Changes the first entry so the payload no longer matches the hash stored in its
        // envelope, which makes Load return null.
        cache.files[0].created++;
        envelope.payload = UpdateCore.Json.Serialize(cache);
        File.WriteAllText(path, UpdateCore.Json.Serialize(envelope));
        byte[] bytes = Manifest(1);
        Assert.Null(VerificationCache.Load(path, UpdateCore.Verify(bytes, Key.SignData(bytes, "SHA256"), Key.ToXmlString(false)), VerificationCache.Digest(bytes)));
        long reads = UpdateCore.HashReads;
        Assert.Equal("Prêt à jouer — 1.1", Check());
        // With the cache ignored, all four files are hashed again.
        Assert.Equal(reads + 4, UpdateCore.HashReads);
    }
}
