/*
 * Downloads a signed manifest, checks every file it lists under the client folder, and replaces
 * missing or mismatched files through a journaled transaction that can be rolled back. Update
 * fetches the manifest and its base64 signature, then calls UpdateVerified with a callback that
 * streams single files. UpdateVerified first recovers leftover transactions and verifies the
 * manifest. It then hashes each file, or reuses cached metadata, and downloads damaged files into
 * a transaction folder before calling Apply. Apply writes a journal before moving anything, and
 * Rollback and Recover use it to restore backups after a failure or crash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class UpdateCore
{
    public const string ManifestUrl = "https://launcher-host.example/updates/windows/manifest.json";
    /// <summary>
    /// 16 MB matches the manifest limits in Verify and Update, so any manifest accepted there also
    /// fits the deserializer.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 };
    /// <summary>
    /// Nested paths must start with one of these folder names, and root-level paths must be one of
    /// these file names. Both sets compare without regard to case, as Windows paths do.
    /// </summary>
    static readonly HashSet<string> TopFolders = new HashSet<string>(new[] { "audio", "clips", "css", "data", "fonts", "js", "loadingbanners", "modules", "styles", "svg" }, StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> RootFiles = new HashSet<string>(new[] { "Emperor.exe", "loader.swf", "preloader.swf", "loadingbanners.xml", "config.xml" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Turns a forward-slash manifest path into a full path under root, or throws
    /// InvalidDataException. It refuses backslashes, leading slashes, colons, and segments that are
    /// empty, made of dots, end in a dot or space, or contain invalid characters. For example,
    /// "data/x.swf" passes, "data/../config.xml" fails on "..", and "audio/nul.mp3" fails as
    /// reserved. With inspect set, each existing segment is tested for a reparse point.
    /// checkedParents lets a loop over many files skip parent folders it has already tested.
    /// </summary>
    public static string SafePath(string root, string relative, bool inspect = true, HashSet<string> checkedParents = null)
    {
        if (string.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.StartsWith("/") || relative.Contains(":")) throw new InvalidDataException("Chemin de mise à jour invalide.");
        string[] parts = relative.Split('/');
        foreach (string part in parts)
        {
            if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Chemin de mise à jour invalide.");
            // The stem before the first dot is compared, so "com1.log" yields "COM1" and matches
            // the regex.
            string reserved = part.Split('.')[0].ToUpperInvariant();
            if (reserved == "CON" || reserved == "PRN" || reserved == "AUX" || reserved == "NUL" || Regex.IsMatch(reserved, "^(COM|LPT)[1-9]$")) throw new InvalidDataException("Nom Windows réservé.");
        }
        if (!(parts.Length == 1 ? RootFiles.Contains(parts[0]) : TopFolders.Contains(parts[0]))) throw new InvalidDataException("Ce fichier ne fait pas partie du client.");
        // The trailing separator keeps a sibling folder such as root plus "-old" from passing the
        // prefix test.
        string baseFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Chemin hors du client.");
        if (inspect)
        {
            string current = root;
            for (int i = 0; i < parts.Length; i++)
            {
                current = Path.Combine(current, parts[i]);
                // Add returns false for a parent folder already in the set, so its attribute read
                // is skipped. The last segment is never skipped.
                if (i < parts.Length - 1 && checkedParents != null && !checkedParents.Add(Path.GetFullPath(current))) continue;
                // A missing file or folder is accepted because a file being installed may not
                // exist yet.
                try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Lien de fichiers interdit pour une mise à jour."); }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            }
        }
        return full;
    }

    /// <summary>
    /// Calls to Hash are counted with Interlocked, and HashReads reads the total.
    /// </summary>
    static long hashReads;
    public static long HashReads { get { return System.Threading.Interlocked.Read(ref hashReads); } }
    /// <summary>
    /// Returns lowercase hex without dashes, the form Verify's regex requires, so the two can be
    /// compared as plain strings.
    /// </summary>
    public static string Hash(string file)
    {
        System.Threading.Interlocked.Increment(ref hashReads);
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The RSA SHA-256 signature is checked over the raw bytes before any JSON is parsed. The
    /// manifest then needs schema 1, a positive revision, a version, and 1 to 50000 files. baseUrl
    /// must use https on the manifest's host and default port, with no user info, query or
    /// fragment, and a path under /updates/windows/files/ ending in "/".
    /// </summary>
    public static UpdateManifest Verify(byte[] bytes, byte[] signature, string key)
    {
        if (bytes.Length > 16 * 1024 * 1024 || signature.Length > 1024) throw new InvalidDataException("Manifeste trop volumineux.");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key);
            if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("La signature de la mise à jour est invalide.");
        }
        UpdateManifest m = Json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(bytes));
        if (m == null || m.schema != 1 || m.revision <= 0 || string.IsNullOrWhiteSpace(m.version) || m.files == null || m.files.Length == 0 || m.files.Length > 50000) throw new InvalidDataException("Manifeste invalide.");
        Uri expected = new Uri(ManifestUrl), baseUri = new Uri(m.baseUrl);
        if (baseUri.Scheme != "https" || baseUri.Host != expected.Host || !baseUri.IsDefaultPort || baseUri.UserInfo != "" || baseUri.Query != "" || baseUri.Fragment != "" || !baseUri.AbsolutePath.StartsWith("/updates/windows/files/") || !baseUri.AbsolutePath.EndsWith("/")) throw new InvalidDataException("Adresse de téléchargement invalide.");
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (UpdateFile f in m.files)
        {
            // Duplicates are found without regard to case. Each size must be 0–512 MB, and the
            // hash must be 64 lowercase hex characters.
            if (f == null || !paths.Add(f.path) || f.size < 0 || f.size > 512L * 1024 * 1024 || !Regex.IsMatch(f.sha256 ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Liste de fichiers invalide.");
            // This uses a throwaway root with inspect off, so only the name and allow-list rules
            // apply and the disk is not read.
            SafePath(Path.Combine(Path.GetTempPath(), "Emperor-validation"), f.path, false);
            total += f.size;
        }
        if (total > 4L * 1024 * 1024 * 1024 || !paths.Contains("Emperor.exe") || !paths.Contains("modules/core.swf") || !paths.Contains("config.xml")) throw new InvalidDataException("Client incomplet.");
        return m;
    }

    /// <summary>
    /// Refuses an update folder that is a reparse point before creating it or using it.
    /// </summary>
    static string Work(string root)
    {
        string work = Path.Combine(root, ".emperor-update");
        if (Directory.Exists(work) && (File.GetAttributes(work) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Dossier de mise à jour invalide.");
        Directory.CreateDirectory(work);
        return work;
    }
    /// <summary>
    /// Maps a manifest path into the transaction's download or backup subfolder, creating that
    /// subfolder and rejecting any result that falls outside it.
    /// </summary>
    static string Local(string transaction, string folder, string relative)
    {
        string baseDir = Path.Combine(transaction, folder);
        Directory.CreateDirectory(baseDir);
        string full = Path.GetFullPath(Path.Combine(baseDir, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Chemin de transaction invalide.");
        return full;
    }
    /// <summary>
    /// Undoes records newest first. A file that existed before is moved back from its backup. A new
    /// file's target is deleted only once its download has been moved in. For example, if Apply
    /// moved two of three downloads, the third download still exists and its target is left alone.
    /// </summary>
    static void Rollback(string root, string transaction, UpdateJournal journal)
    {
        foreach (UpdateRecord r in journal.records.Reverse())
        {
            string target = SafePath(root, r.path), backup = Local(transaction, "backup", r.path), downloaded = Local(transaction, "download", r.path);
            if (r.original && File.Exists(backup)) { if (File.Exists(target)) File.Delete(target); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Move(backup, target); }
            else if (!r.original && !File.Exists(downloaded) && File.Exists(target)) File.Delete(target);
        }
    }
    /// <summary>
    /// Every transaction folder is deleted. A folder with a journal but no committed file is rolled
    /// back first.
    /// </summary>
    public static void Recover(string root)
    {
        string work = Work(root);
        foreach (string transaction in Directory.GetDirectories(work, "transaction-*"))
        {
            if ((File.GetAttributes(transaction) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Transaction invalide.");
            string journalPath = Path.Combine(transaction, "journal.json");
            if (File.Exists(journalPath) && !File.Exists(Path.Combine(transaction, "committed")))
            {
                UpdateJournal j = Json.Deserialize<UpdateJournal>(File.ReadAllText(journalPath));
                if (j == null || j.records == null || j.records.Length > 50000) throw new InvalidDataException("Journal de mise à jour invalide.");
                Rollback(root, transaction, j);
            }
            Directory.Delete(transaction, true);
        }
    }
    public static void Apply(string root, string transaction, UpdateFile[] changed, Action<int> afterFile)
    {
        // The journal records which targets already existed, so Rollback knows whether to restore
        // or delete. It is flushed to disk before any file moves, and CreateNew fails if a journal
        // already exists.
        UpdateJournal j = new UpdateJournal { records = changed.Select(f => new UpdateRecord { path = f.path, original = File.Exists(SafePath(root, f.path)) }).ToArray() };
        byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Serialize(j));
        using (FileStream journal = new FileStream(Path.Combine(transaction, "journal.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { journal.Write(bytes, 0, bytes.Length); journal.Flush(true); }
        bool committed = false;
        try
        {
            for (int i = 0; i < changed.Length; i++)
            {
                UpdateFile f = changed[i];
                string target = SafePath(root, f.path), download = Local(transaction, "download", f.path), backup = Local(transaction, "backup", f.path);
                // Each download is checked again against the manifest just before it replaces the
                // target.
                if (!File.Exists(download) || new FileInfo(download).Length != f.size || Hash(download) != f.sha256) throw new InvalidDataException("Fichier téléchargé invalide : " + f.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The old file is moved into backup rather than deleted, so Rollback can move it
                // back.
                if (j.records[i].original) { Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Move(target, backup); }
                File.Move(download, target);
                if (afterFile != null) afterFile(i);
            }
            // After this file exists, Recover deletes the transaction without rolling it back.
            File.WriteAllText(Path.Combine(transaction, "committed"), "ok");
            committed = true;
        }
        catch { if (!committed) { Rollback(root, transaction, j); Directory.Delete(transaction, true); } throw; }
    }

    /// <summary>
    /// With redirects turned off, a 3xx response reaches the status checks below instead of being
    /// followed.
    /// </summary>
    static HttpClient Client()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpClient c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        c.Timeout = TimeSpan.FromSeconds(15); return c;
    }
    /// <summary>
    /// If a read is still pending after 15 seconds, the stream is disposed and a TimeoutException
    /// is thrown.
    /// </summary>
    static int ReadWithTimeout(Stream source, byte[] buffer)
    {
        var read = source.ReadAsync(buffer, 0, buffer.Length);
        if (!read.Wait(TimeSpan.FromSeconds(15))) { source.Dispose(); throw new TimeoutException("Le serveur de mise à jour ne répond pas."); }
        return read.GetAwaiter().GetResult();
    }
    /// <summary>
    /// Reads the body in 64 KB chunks. It throws when the declared length or the bytes received go
    /// past maximum.
    /// </summary>
    static byte[] Fetch(HttpClient client, Uri uri, int maximum)
    {
        using (HttpResponseMessage r = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
        {
            r.EnsureSuccessStatusCode(); if ((int)r.StatusCode >= 300 || (r.Content.Headers.ContentLength.HasValue && r.Content.Headers.ContentLength.Value > maximum)) throw new InvalidDataException("Réponse serveur invalide.");
            using (Stream stream = r.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) using (MemoryStream data = new MemoryStream())
            {
                byte[] buffer = new byte[65536]; int count;
                while ((count = ReadWithTimeout(stream, buffer)) > 0) { if (data.Length + count > maximum) throw new InvalidDataException("Réponse trop volumineuse."); data.Write(buffer, 0, count); }
                return data.ToArray();
            }
        }
    }

    public static string Update(string root, string key, Action<string, int> report, Func<bool> clientRunning, bool full = false)
    {
        using (HttpClient client = Client())
        {
            report("Recherche de mise à jour…", 0);
            byte[] bytes = Fetch(client, new Uri(ManifestUrl), 16 * 1024 * 1024);
            // The signature file is base64 text of at most 4096 bytes, and Verify rejects a
            // decoded signature over 1024 bytes.
            byte[] signature = Convert.FromBase64String(Encoding.ASCII.GetString(Fetch(client, new Uri(ManifestUrl + ".sig"), 4096)).Trim());
            return UpdateVerified(root, key, bytes, signature, report, clientRunning, full, (uri, dest, f) =>
            {
                HttpResponseMessage response = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                try
                {
                    response.EnsureSuccessStatusCode(); if ((int)response.StatusCode >= 300) throw new InvalidDataException("Redirection refusée.");
                    using (Stream source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) using (FileStream output = new FileStream(dest, FileMode.CreateNew))
                    {
                        byte[] data = new byte[65536]; int count; long total = 0;
                        // The download stops as soon as more than f.size bytes arrive. A short
                        // file fails after the loop.
                        while ((count = ReadWithTimeout(source, data)) > 0) { total += count; if (total > f.size) throw new InvalidDataException("Taille invalide."); output.Write(data, 0, count); }
                        if (total != f.size) throw new InvalidDataException("Téléchargement incomplet."); output.Flush(true);
                    }
                }
                finally { response.Dispose(); }
            });
        }
    }

    /// <summary>
    /// The order of steps matters here. A leftover marker or transaction folder counts as a crash,
    /// which deletes the cache and forces a full hash. Recover runs before the manifest is checked.
    /// The revision check refuses an older manifest than the one last saved. A file whose metadata
    /// matches its cached entry is not hashed again.
    /// </summary>
    public static string UpdateVerified(string root, string key, byte[] bytes, byte[] signature, Action<string, int> report, Func<bool> clientRunning, bool full, Action<Uri, string, UpdateFile> download)
    {
        if (clientRunning()) throw new IOException("Ferme Emperor avant de vérifier les mises à jour.");
        string work = Work(root);
        string cachePath = Path.Combine(work, "verified-cache.json"), markerPath = Path.Combine(work, "verification-pending"), revisionPath = Path.Combine(work, "revision.txt");
        bool crashed = File.Exists(markerPath) || Directory.GetDirectories(work, "transaction-*").Length > 0;
        if (crashed && File.Exists(cachePath)) File.Delete(cachePath);
        Recover(root); UpdateManifest manifest = Verify(bytes, signature, key);
        long previousRevision = 0;
        if (File.Exists(revisionPath) && !long.TryParse(File.ReadAllText(revisionPath), out previousRevision)) throw new InvalidDataException("État de révision invalide.");
        // An equal revision is accepted, so the same manifest can be checked again.
        if (manifest.revision < previousRevision) throw new InvalidDataException("Une version plus ancienne a été refusée.");
        // The digest of the manifest bytes is passed to Load and saved with the cache. A null mode
        // means no cache is loaded.
        string fingerprint = VerificationCache.Digest(bytes), mode = full || crashed ? null : "Vérification rapide";
        VerifiedCache cache = mode == null ? null : VerificationCache.Load(cachePath, manifest, fingerprint);
        Dictionary<string, CachedFile> cached = cache == null ? new Dictionary<string, CachedFile>(StringComparer.OrdinalIgnoreCase) : cache.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
        // The marker is written before any file is checked and deleted only at the end, so an
        // interrupted run is seen as crashed next time.
        VerificationCache.Atomic(markerPath, "Vérification en cours");
        List<UpdateFile> damaged = new List<UpdateFile>(); Dictionary<string, CachedFile> checkedFiles = new Dictionary<string, CachedFile>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string phase = cache == null ? "Vérification complète" : "Vérification rapide";
        report(phase + " : 0 / " + manifest.files.Length, 5);
        for (int i = 0; i < manifest.files.Length; i++)
        {
            UpdateFile f = manifest.files[i]; string path = SafePath(root, f.path, true, parents);
            if (!File.Exists(path)) { damaged.Add(f); }
            else
            {
                CachedFile metadata = VerificationCache.MetadataPath(path, f); CachedFile reference;
                bool trusted = cached.TryGetValue(f.path, out reference) && VerificationCache.Same(metadata, reference);
                if (metadata.size != f.size) damaged.Add(f);
                else if (!trusted && Hash(path) != f.sha256) damaged.Add(f);
                else
                {
                    // A file that was hashed has its metadata read again. A difference from the
                    // first read means the file changed during hashing.
                    CachedFile stored = trusted ? metadata : VerificationCache.MetadataPath(path, f);
                    if (!VerificationCache.Same(metadata, stored)) throw new IOException("Fichier modifié pendant la vérification : " + f.path);
                    checkedFiles.Add(f.path, stored);
                }
            }
            // Progress for the scan runs from 5 to 40. For example, with 1000 files and i at 499,
            // 5 + 500 * 35 / 1000 gives 22.
            if (i % 100 == 0 || i == manifest.files.Length - 1) report(phase + " : " + (i + 1) + " / " + manifest.files.Length, 5 + (i + 1) * 35 / manifest.files.Length);
        }
        if (damaged.Count > 0)
        {
            if (clientRunning()) throw new IOException("Ferme Emperor avant la réparation.");
            string transaction = Path.Combine(work, "transaction-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(transaction);
            try
            {
                    for (int i = 0; i < damaged.Count; i++)
                    {
                        UpdateFile f = damaged[i]; report("Téléchargement : " + (i + 1) + " / " + damaged.Count + " — " + f.path, 40 + (i * 45) / damaged.Count);
                        // Each segment is escaped on its own and the parts are rejoined with "/",
                        // so "data/a b.swf" becomes "data/a%20b.swf". The result is resolved
                        // against baseUrl, which must end in "/".
                        string dest = Local(transaction, "download", f.path), uri = string.Join("/", f.path.Split('/').Select(Uri.EscapeDataString));
                        var parent = Path.GetDirectoryName(dest); if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
                        download(new Uri(new Uri(manifest.baseUrl), uri), dest, f);
                        // Whatever the callback wrote is checked here again for size and hash.
                        if (!File.Exists(dest) || new FileInfo(dest).Length != f.size || Hash(dest) != f.sha256) throw new InvalidDataException("Contrôle d'intégrité échoué : " + f.path);
                    }
                    // The client is checked once more because downloads can take a long time
                    // before files are moved.
                    if (clientRunning()) throw new IOException("Ferme Emperor avant d'appliquer la réparation.");
                    report("Réparation / installation…", 90);
                    Apply(root, transaction, damaged.ToArray(), null);
                    foreach (UpdateFile f in damaged)
                    {
                        CachedFile metadata = VerificationCache.Metadata(root, f); string path = SafePath(root, f.path);
                        if (metadata.size != f.size || Hash(path) != f.sha256) throw new InvalidDataException("Installation incomplète : " + f.path);
                        CachedFile installed = VerificationCache.Metadata(root, f);
                        if (!VerificationCache.Same(metadata, installed)) throw new IOException("Fichier modifié pendant l'installation.");
                        checkedFiles.Add(f.path, installed);
                    }
                    Directory.Delete(transaction, true);
            }
            catch { if (Directory.Exists(transaction) && !File.Exists(Path.Combine(transaction, "journal.json"))) Directory.Delete(transaction, true); throw; }
        }
        report("Finalisation de la vérification…", 96);
        // A new parent set makes the reparse checks run again in this last pass.
        HashSet<string> finalParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (UpdateFile f in manifest.files)
        {
            // Every listed file must still match the metadata recorded during the scan or the
            // install.
            if (!VerificationCache.Same(checkedFiles[f.path], VerificationCache.MetadataPath(SafePath(root, f.path, true, finalParents), f))) throw new IOException("Le client a changé pendant la vérification : " + f.path);
        }
        // The revision and the cache are written before the marker is removed. A crash before
        // removal makes the next run a full check.
        VerificationCache.Atomic(revisionPath, manifest.revision.ToString());
        VerificationCache.Save(cachePath, new VerifiedCache { schema = 1, revision = manifest.revision, version = manifest.version, manifest = fingerprint, files = manifest.files.Select(f => checkedFiles[f.path]).ToArray() });
        File.Delete(markerPath);
        report("Prêt à jouer — " + manifest.version, 100); return "Prêt à jouer — " + manifest.version;
    }
}
