/*
 * Builds and reads chunked update catalogs and rebuilds a release from them. IndexFiles cuts every
 * file under a source tree into fixed-size pieces and hashes each with SHA-256. Pieces of at most
 * 4096 bytes are stored inline as Base64, and larger ones are deflated into a "chunks" folder
 * beside the catalog. Install downloads the release's catalogs, checks them through ReadCatalog,
 * and indexes an earlier installed folder by chunk hash. It then writes each file into staging,
 * taking each chunk inline, from that folder, from the cache or from the server, and commits and
 * clears the cache.
 */
using System; using System.IO; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

// Delta update structures
internal sealed class DeltaDescriptor
{
    /// <summary>
    /// Only the path of this URL is used, joined to Playtest.Origin; the catalog must match bytes
    /// and sha256 before it is parsed.
    /// </summary>
    public string url { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
}

internal sealed class DeltaChunk
{
    /// <summary>
    /// SHA-256 of the uncompressed chunk, which also names the chunk in the store and the cache.
    /// </summary>
    public string hash { get; set; }
    public int bytes { get; set; }
    /// <summary>
    /// Deflated length, passed as the expected download size; it stays 0 for inline chunks.
    /// </summary>
    public int packed { get; set; }
    public string inline { get; set; }
}

internal sealed class DeltaFile
{
    public long bytes { get; set; }
    public string sha256 { get; set; }
    /// <summary>
    /// Listed in file order, and their bytes must add up to the file's bytes.
    /// </summary>
    public List<DeltaChunk> chunks { get; set; }
}

internal sealed class DeltaCatalog
{
    public int schema { get; set; }
    public string chunker { get; set; }
    /// <summary>
    /// Keys are paths relative to the source root with '/' separators; chunker is "fixed-" followed
    /// by the chunk size in bytes.
    /// </summary>
    public Dictionary<string, DeltaFile> files { get; set; }
}

internal sealed class LocalChunk
{
    /// <summary>
    /// A byte range of a file on disk, used to reread seed data when one of its hashes is needed.
    /// </summary>
    public string path;
    public long offset;
    public int bytes;
}

// Catalogs list each game file as fixed-size chunks; a chunk comes inline, from an installed earlier version, from the cache, or from the server once.
internal static class DeltaUpdater
{
    const int InlineBytes = 4096;
    static string CacheFolder(string root) { return Path.Combine(root, ".obtenix-cache"); }
    /// <summary>
    /// Hashes are compared as strings from Playtest.Hex, so catalog and local hashes must come from
    /// the same formatting.
    /// </summary>
    static string Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return Playtest.Hex(sha.ComputeHash(data)); }
    static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

    /// <summary>
    /// The length is read once and the last piece is shorter; a 2.5 MiB file with 1 MiB pieces
    /// gives 1, 1 and 0.5 MiB. An empty file yields no pieces.
    /// </summary>
    static IEnumerable<LocalChunk> Pieces(string path, int size)
    {
        long length = new FileInfo(path).Length;
        for (long offset = 0; offset < length; offset += size) yield return new LocalChunk { path = path, offset = offset, bytes = (int)Math.Min(size, length - offset) };
    }

    static byte[] Read(LocalChunk piece)
    {
        byte[] data = new byte[piece.bytes];
        // Stream.Read may return fewer bytes than asked, so it loops; a return of 0 means the file
        // is now shorter than the range.
        using (FileStream stream = File.OpenRead(piece.path)) { stream.Position = piece.offset; for (int read = 0, count; read < data.Length; read += count) if ((count = stream.Read(data, read, data.Length - read)) == 0) throw new IOException("A local file ended early: " + piece.path); }
        return data;
    }

    public static void IndexFiles(string source, string output, bool assets)
    {
        // Asset catalogs use 8 MiB pieces and others 1 MiB. The trailing separator is trimmed so
        // that Substring(source.Length + 1) below removes exactly the root and one separator.
        int size = assets ? 8388608 : 1048576; source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        // Matches Install, which fetches chunks from the catalog URL's folder plus "chunks/" and
        // the hash.
        string store = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "chunks"); Directory.CreateDirectory(store);
        DeltaCatalog catalog = new DeltaCatalog { schema = 1, chunker = "fixed-" + size, files = new Dictionary<string, DeltaFile>() };
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
            DeltaFile entry = new DeltaFile { bytes = new FileInfo(file).Length, sha256 = Playtest.HashFile(file), chunks = new List<DeltaChunk>() };
            foreach (LocalChunk piece in Pieces(file, size)) {
                byte[] data = Read(piece); DeltaChunk chunk = new DeltaChunk { hash = Hash(data), bytes = data.Length };
                if (data.Length <= InlineBytes) chunk.inline = Convert.ToBase64String(data);
                else using (MemoryStream packed = new MemoryStream()) {
                    // leaveOpen is true so packed can still be read after disposing the
                    // DeflateStream, which flushes it.
                    using (DeflateStream deflate = new DeflateStream(packed, CompressionLevel.Optimal, true)) deflate.Write(data, 0, data.Length);
                    // The store is keyed by hash, so a chunk shared by several files is written
                    // only once.
                    chunk.packed = (int)packed.Length; string target = Path.Combine(store, chunk.hash); if (!File.Exists(target)) File.WriteAllBytes(target, packed.ToArray());
                }
                entry.chunks.Add(chunk);
            }
            catalog.files.Add(file.Substring(source.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), entry);
        }
        File.WriteAllText(output, Serializer().Serialize(catalog));
    }

    /// <summary>
    /// When a release has both catalogs, the assets catalog is the one returned.
    /// </summary>
    public static DeltaCatalog ReadCatalog(string path, Release release) { return ReadCatalog(path, release, release.assets ?? release.delta); }

    static DeltaCatalog ReadCatalog(string path, Release release, DeltaDescriptor descriptor)
    {
        if (descriptor == null) throw new Exception("The release names no update catalog.");
        if (new FileInfo(path).Length != descriptor.bytes || Playtest.HashFile(path) != descriptor.sha256) throw new IOException("The update catalog does not match the signed release.");
        DeltaCatalog catalog = Serializer().Deserialize<DeltaCatalog>(File.ReadAllText(path)); int size;
        // The chunk size is taken from the chunker string and must be at least 1.
        if (catalog == null || catalog.schema != 1 || catalog.files == null || catalog.chunker == null || !catalog.chunker.StartsWith("fixed-") || !int.TryParse(catalog.chunker.Substring(6), out size) || size < 1) throw new IOException("Unsupported update catalog.");
        foreach (KeyValuePair<string, DeltaFile> file in catalog.files) {
            Playtest.SafePath(Path.GetTempPath(), file.Key); string expected; long total = 0;
            // Each catalog file must be listed in release.files with the same SHA-256.
            if (!release.files.TryGetValue(file.Key, out expected) || file.Value.sha256 != expected) throw new IOException("The update catalog does not match the release's file: " + file.Key);
            // A missing chunk list counts as empty, so only a zero-byte file then passes the total
            // check below.
            foreach (DeltaChunk chunk in file.Value.chunks ?? new List<DeltaChunk>()) { if (!Playtest.IsHash(chunk.hash) || chunk.bytes < 1 || chunk.bytes > size) throw new IOException("Invalid chunk in update catalog: " + file.Key); total += chunk.bytes; }
            if (total != file.Value.bytes) throw new IOException("The update catalog's chunks do not add up for " + file.Key + ".");
        }
        return catalog;
    }

    public static void ClearCache(string root, ICollection<string> keep)
    {
        string cache = CacheFolder(Installation.ValidateRoot(root)); if (!Directory.Exists(cache)) return;
        Installation.CheckTree(cache);
        // keep is matched on file names, and a null keep deletes every file. Subfolders are left
        // alone, so the folder is removed only when nothing remains.
        foreach (string file in Directory.GetFiles(cache)) if (keep == null || !keep.Contains(Path.GetFileName(file))) File.Delete(file);
        if (Directory.GetFileSystemEntries(cache).Length == 0) Directory.Delete(cache);
    }

    // Public HTTPS install of CurrentRelease from its catalogs, seeded by an earlier installed version folder.
    internal static void Install(Action<string, int> progress, string root, CancellationToken cancellation, string seed)
    {
        Release release = Playtest.CurrentRelease; string staging = Playtest.Staging(root), cache = CacheFolder(root);
        var sources = new Dictionary<string, KeyValuePair<DeltaFile, string>>(); var sizes = new HashSet<int>();
        foreach (DeltaDescriptor descriptor in new[] { release.delta, release.assets }) {
            if (descriptor == null) continue;
            // The catalog is saved under its own hash in the work folder; folder is the URL up to
            // and including its last '/'.
            string path = Path.Combine(Playtest.WorkFolder(root), descriptor.sha256 + ".json"), folder = descriptor.url.Substring(0, descriptor.url.LastIndexOf('/') + 1);
            progress("Reading the update catalog…", 0); Playtest.DownloadArchive(Playtest.Origin + new Uri(descriptor.url).AbsolutePath, path, descriptor.bytes, delegate { }, cancellation);
            DeltaCatalog catalog = ReadCatalog(path, release, descriptor); sizes.Add(int.Parse(catalog.chunker.Substring(6)));
            // Both catalogs go into one map, so a path present in both takes the assets entry.
            foreach (KeyValuePair<string, DeltaFile> file in catalog.files) sources[file.Key] = new KeyValuePair<DeltaFile, string>(file.Value, folder);
        }
        foreach (string file in release.files.Keys) if (!sources.ContainsKey(file)) throw new IOException("The update catalogs do not cover " + file + ".");
        var local = new ConcurrentDictionary<string, LocalChunk>();
        // The seed is indexed once per chunk size, since hashes only line up with pieces cut at
        // the same size. TryAdd keeps the first piece found for a hash.
        if (seed != null) foreach (int size in sizes) Parallel.ForEach(Directory.GetFiles(Path.Combine(seed, "Obtenix"), "*", SearchOption.AllDirectories), new ParallelOptions { CancellationToken = cancellation }, delegate (string file) { foreach (LocalChunk piece in Pieces(file, size)) local.TryAdd(Hash(Read(piece)), piece); });
        long total = 0, done = 0; foreach (var source in sources.Values) total += source.Key.bytes;
        Directory.CreateDirectory(cache);
        foreach (KeyValuePair<string, KeyValuePair<DeltaFile, string>> file in sources) {
            string target = Playtest.SafePath(Path.Combine(staging, "Obtenix"), file.Key); Directory.CreateDirectory(Path.GetDirectoryName(target));
            // CreateNew throws if the staging path already exists.
            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                foreach (DeltaChunk chunk in file.Value.Key.chunks ?? new List<DeltaChunk>()) {
                    cancellation.ThrowIfCancellationRequested();
                    byte[] data = Chunk(chunk, file.Value.Value, local, cache, cancellation);
                    // With done 3 MiB of total 12 MiB, this reports 25; the long product avoids
                    // overflow, and an all-empty release reports 100.
                    output.Write(data, 0, data.Length); done += data.Length; progress("Updating " + file.Key + "…", total == 0 ? 100 : (int)(done * 100 / total));
                }
        }
        Playtest.Commit(root, staging); ClearCache(root, null);
    }

    /// <summary>
    /// Sources are tried in order: inline, seed piece, cache, then download; each result is checked
    /// against chunk.hash before use.
    /// </summary>
    static byte[] Chunk(DeltaChunk chunk, string folder, ConcurrentDictionary<string, LocalChunk> local, string cache, CancellationToken cancellation)
    {
        byte[] data; LocalChunk piece;
        if (chunk.inline != null) { data = Convert.FromBase64String(chunk.inline); if (Hash(data) != chunk.hash) throw new IOException("An inline chunk failed verification."); return data; }
        // The seed piece is reread and hashed again because the file may have changed since it was
        // indexed.
        if (local.TryGetValue(chunk.hash, out piece) && piece.bytes == chunk.bytes && Hash(data = Read(piece)) == chunk.hash) return data;
        string cached = Path.Combine(cache, chunk.hash), next = cached + ".next";
        // A cached file that fails to inflate, is too long or hashes wrong falls through to a
        // fresh download.
        if (File.Exists(cached) && (data = Inflate(cached, chunk.bytes)) != null && Hash(data) == chunk.hash) return data;
        // Downloading to ".next" keeps a failed transfer from replacing the cached file.
        Playtest.DownloadArchive(Playtest.Origin + new Uri(folder + "chunks/" + chunk.hash).AbsolutePath, next, chunk.packed, delegate { }, cancellation);
        if ((data = Inflate(next, chunk.bytes)) == null || Hash(data) != chunk.hash) { File.Delete(next); throw new IOException("A downloaded chunk failed verification."); }
        // File.Move throws if the target exists, so the old cache entry is deleted first.
        if (File.Exists(cached)) File.Delete(cached);
        File.Move(next, cached); return data;
    }

    /// <summary>
    /// Returns null for corrupt deflate data or output longer than bytes; shorter output is
    /// returned and caught by the caller's hash check.
    /// </summary>
    static byte[] Inflate(string path, int bytes)
    {
        using (DeflateStream inflate = new DeflateStream(File.OpenRead(path), CompressionMode.Decompress)) using (MemoryStream data = new MemoryStream()) {
            byte[] buffer = new byte[81920]; int count;
            try { while ((count = inflate.Read(buffer, 0, buffer.Length)) > 0) { data.Write(buffer, 0, count); if (data.Length > bytes) return null; } } catch (InvalidDataException) { return null; }
            return data.ToArray();
        }
    }
}
