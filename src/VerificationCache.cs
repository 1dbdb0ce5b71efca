/*
 * Keeps an on-disk record of the manifest files that were verified, storing each file's expected
 * hash, size and UTC timestamps so fresh metadata from MetadataPath can be compared with Same.
 * Save serializes the record, wraps it in an envelope with a SHA-256 of that payload, and writes
 * it through Atomic. Load undoes this, and any size, digest, schema, version, revision,
 * fingerprint or per-file mismatch, or any exception, gives null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public class CachedFile { public string path; public string sha256; public long size; public long modified; public long created; }
public class VerifiedCache { public int schema; public long revision; public string version; public string manifest; public CachedFile[] files; }
public class CacheEnvelope { public string payload; public string sha256; }

public static class VerificationCache
{
    /// <summary>
    /// Gives 64 lowercase hex characters with no dashes; comparisons elsewhere use ordinal
    /// equality, so case matters.
    /// </summary>
    public static string Digest(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    public static CachedFile Metadata(string root, UpdateFile f) { return MetadataPath(UpdateCore.SafePath(root, f.path), f); }
    public static CachedFile MetadataPath(string validatedPath, UpdateFile f)
    {
        FileInfo info = new FileInfo(validatedPath);
        if (!info.Exists) throw new IOException("Fichier manquant : " + f.path);
        // Refuses a path whose entry is a reparse point, such as a symbolic link.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Lien de fichier interdit.");
        // The hash is copied from the manifest entry, not computed from the file.
        return new CachedFile { path = f.path, sha256 = f.sha256, size = info.Length, modified = info.LastWriteTimeUtc.Ticks, created = info.CreationTimeUtc.Ticks };
    }
    /// <summary>
    /// Path is not compared, so callers must pair entries for the same file.
    /// </summary>
    public static bool Same(CachedFile a, CachedFile b) { return a.size == b.size && a.modified == b.modified && a.created == b.created && a.sha256 == b.sha256; }
    public static VerifiedCache Load(string path, UpdateManifest m, string fingerprint)
    {
        try
        {
            // A missing file or one over 16,777,216 bytes is treated as no record, before any
            // read.
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024) return null;
            CacheEnvelope envelope = UpdateCore.Json.Deserialize<CacheEnvelope>(File.ReadAllText(path));
            // Hashes the UTF-8 bytes of the payload string exactly as Save does, so any edit or
            // truncation fails this check.
            if (envelope == null || envelope.payload == null || Digest(Encoding.UTF8.GetBytes(envelope.payload)) != envelope.sha256) return null;
            VerifiedCache cache = UpdateCore.Json.Deserialize<VerifiedCache>(envelope.payload);
            if (cache == null || cache.schema != 1 || cache.version != m.version || cache.revision != m.revision || cache.manifest != fingerprint || cache.files == null || cache.files.Length != m.files.Length) return null;
            // Two paths that differ only in case make ToDictionary throw, which the catch turns
            // into null.
            Dictionary<string, CachedFile> entries = cache.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            // Zero or negative ticks are rejected, so an entry must carry real timestamps.
            foreach (UpdateFile f in m.files) { CachedFile entry; if (!entries.TryGetValue(f.path, out entry) || entry.sha256 != f.sha256 || entry.size != f.size || entry.modified <= 0 || entry.created <= 0) return null; }
            return cache;
        }
        catch { return null; }
    }
    public static void Atomic(string path, string text)
    {
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Lien de cache interdit.");
        // The temporary file sits beside the target, so Replace or Move stays on one volume.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Flush(true) forces the bytes to disk before the swap; Replace is used when the target
        // exists, because Move would fail there.
        try { byte[] bytes = new UTF8Encoding(false).GetBytes(text); using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// One serialized string is both hashed and embedded, which keeps Load's digest check
    /// consistent.
    /// </summary>
    public static void Save(string path, VerifiedCache cache) { string payload = UpdateCore.Json.Serialize(cache); Atomic(path, UpdateCore.Json.Serialize(new CacheEnvelope { payload = payload, sha256 = Digest(Encoding.UTF8.GetBytes(payload)) })); }
}
