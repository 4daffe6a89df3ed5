/*
 * Fetches, checks and installs signed game releases. Latest downloads the manifest envelope;
 * ParseManifest checks its RSA signature against Build.PublicKey and then every payload field;
 * ReadManifest stores the result in CurrentRelease and Build. Most other methods read
 * CurrentRelease, so a manifest must be read before CheckSequence, Verify, Install, Commit or
 * PrepareRelease. PrepareRelease downloads the full archive (on the home network, or when the
 * release names no delta catalog) or passes the work to DeltaUpdater. An archive is extracted into
 * a staging folder under the work folder, and Commit checks every listed file hash before moving
 * it into a folder named by the archive hash and raising latest-sequence.txt. SafePath keeps every
 * path from a release inside its root folder.
 */
using System;
using System.IO; using System.IO.Compression; using System.Net; using System.Collections.Generic; using System.Security.Cryptography; using System.Text.RegularExpressions; using System.Threading; using System.Web.Script.Serialization;

static class Playtest {
    /// <summary>
    /// Every URL in a manifest must begin with this prefix (see Served). Downloads keep only the
    /// URL's path and join it to Origin (see PrepareRelease).
    /// </summary>
    const string AssetsUrl="https://updates.example/assets/godtier/";
    /// <summary>
    /// The environment variables are read on each access, so setting them redirects both origins at
    /// once; the tests point both at their local server.
    /// </summary>
    public static string HomeOrigin { get { return Environment.GetEnvironmentVariable("GODTIER_HOME_ORIGIN") ?? "http://192.168.1.229"; } }
    public static string PublicOrigin { get { return Environment.GetEnvironmentVariable("GODTIER_PUBLIC_ORIGIN") ?? "https://updates.example"; } }
    /// <summary>
    /// Chosen per call from OnHomeNetwork, which DetectNetwork sets, so the origin can change
    /// between calls.
    /// </summary>
    public static string Origin { get { return OnHomeNetwork?HomeOrigin:PublicOrigin; } }
    public static bool OnHomeNetwork;
    public static string ManifestPath="/assets/godtier/stable.json";
    public static Release CurrentRelease;
    /// <summary>
    /// Set together with CurrentRelease by ReadManifest. Commit stores it as release.json, so
    /// Newest can check the signature again later without a network.
    /// </summary>
    static string currentEnvelope;

    /// <summary>
    /// Exactly 64 lowercase hex digits, the length of a SHA-256 value; uppercase is refused, which
    /// matches Hex's lowercase output.
    /// </summary>
    public static bool IsHash(string s) { return s!=null && Regex.IsMatch(s,"^[a-f0-9]{64}$"); }
    /// <summary>
    /// Example: bytes {0xAB, 0x01} become "AB-01" from BitConverter, then "ab01".
    /// </summary>
    public static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-","").ToLowerInvariant(); }
    public static string HashFile(string path) { using (SHA256 sha=SHA256.Create()) using (FileStream stream=File.OpenRead(path)) return Hex(sha.ComputeHash(stream)); }

    /// <summary>
    /// Rules: the relative path is non-empty, not rooted, has no backslash, colon or NUL, and is
    /// made of '/'-separated parts, none of them empty, "." or "..". The full path must also begin
    /// with the root plus a separator, compared without regard to case. Examples: "Data/world.pak"
    /// becomes &lt;root&gt;\Data\world.pak; "../escape.dll" and "a//b" fail the part check; "C:x"
    /// fails on its colon.
    /// </summary>
    public static string SafePath(string root, string relative) {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOfAny(new[] {'\\',':','\0'})>=0) throw new IOException("Unsafe path in release: "+relative);
        foreach (string part in relative.Split('/')) if (part=="" || part=="." || part=="..") throw new IOException("Unsafe path in release: "+relative);
        // Appending the separator to the root stops a sibling folder such as "<root>X" from
        // passing the StartsWith test.
        string folder=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar, full=Path.GetFullPath(Path.Combine(folder,relative.Replace('/',Path.DirectorySeparatorChar)));
        if (!full.StartsWith(folder,StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe path in release: "+relative);
        return full;
    }

    // Windows command-line quoting (CommandLineToArgvW rules), so that a handed-off argument arrives unchanged.
    public static string QuoteArgument(string argument) {
        // A non-empty argument with no space, tab, newline, vertical tab or quote is returned as
        // it is; an empty one becomes "".
        if (argument.Length>0 && argument.IndexOfAny(new[] {' ','\t','\n','\v','"'})<0) return argument;
        var quoted=new System.Text.StringBuilder("\""); int slashes=0;
        foreach (char c in argument) {
            if (c=='\\') { slashes++; continue; }
            // Backslashes are counted. Before a quote they are doubled and one more is added to
            // escape the quote; before any other character they stay as they are. Example: a\"b
            // becomes "a\\\"b".
            quoted.Append('\\',c=='"' ? slashes*2+1 : slashes).Append(c); slashes=0;
        }
        // Trailing backslashes are doubled because the closing quote follows them. Example: my
        // dir\ becomes "my dir\\".
        return quoted.Append('\\',slashes*2).Append('"').ToString();
    }

    /// <summary>
    /// The URL must have the required prefix and equal its own normalised AbsoluteUri. A URL that
    /// holds dot segments or escapes that normalise to a different string is therefore refused.
    /// </summary>
    static bool Served(string url) { Uri uri; return url!=null && url.StartsWith(AssetsUrl) && Uri.TryCreate(url,UriKind.Absolute,out uri) && uri.AbsoluteUri==url; }

    public static Release ParseManifest(string envelope) {
        // A cap of 1 MiB is applied before any parsing.
        if (envelope.Length>1048576) throw new Exception("Release manifest is too large.");
        var serializer=new JavaScriptSerializer(); var signed=serializer.Deserialize<SignedRelease>(envelope);
        // The envelope is JSON with base64 payload and signature fields; both must be present.
        if (signed==null || signed.payload==null || signed.signature==null) throw new Exception("Release manifest is not signed.");
        byte[] payload=Convert.FromBase64String(signed.payload);
        // The signature is checked over the raw payload bytes with SHA-256 and the public key
        // built into the launcher. Only after that are the payload's contents parsed.
        using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(Build.PublicKey); if (!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(signed.signature))) throw new Exception("Release manifest signature is invalid."); }
        var release=serializer.Deserialize<Release>(System.Text.Encoding.UTF8.GetString(payload));
        // The sequence and byte count must be at least 1, and the hash and URL must pass their
        // checks. The file list must name Obtenix.exe, the file that PlayGame starts.
        if (release==null || release.sequence<1 || !IsHash(release.sha256) || release.bytes<1 || !Served(release.url) || release.files==null || !release.files.ContainsKey("Obtenix.exe")) throw new Exception("Invalid release manifest.");
        // Each file name is checked with SafePath against the temp folder only as a sample root,
        // so names that would leave any root fail here, before anything is downloaded.
        foreach (var file in release.files) { SafePath(Path.GetTempPath(),file.Key); if (!IsHash(file.Value)) throw new Exception("Invalid file hash in release: "+file.Key); }
        // The delta and resource catalogs are optional, but a catalog that is present needs a
        // hash, a positive size and an allowed URL.
        foreach (DeltaDescriptor catalog in new[] {release.delta,release.assets}) if (catalog!=null && (!IsHash(catalog.sha256) || catalog.bytes<1 || !Served(catalog.url))) throw new Exception("Invalid update catalog in release.");
        return release;
    }

    public static Release ReadManifest(string envelope) {
        Release release=ParseManifest(envelope); CurrentRelease=release; currentEnvelope=envelope;
        Build.Url=release.url; Build.Hash=release.sha256; Build.Version=release.version; Build.Bytes=release.bytes; Build.Sequence=release.sequence;
        return release;
    }

    /// <summary>
    /// A missing record passes, as on a fresh install, and so does an equal sequence. An unreadable
    /// record throws IOException. A lower sequence throws a plain Exception, so Check's IOException
    /// handling does not catch it. Example: recorded 5, offered 4 gives the "older release" error.
    /// </summary>
    public static void CheckSequence(string root) {
        string record=Path.Combine(Installation.ValidateRoot(root),"latest-sequence.txt"); long recorded;
        if (!File.Exists(record)) return;
        if (!long.TryParse(File.ReadAllText(record).Trim(),out recorded)) throw new IOException("The installed release sequence is unreadable.");
        if (CurrentRelease.sequence<recorded) throw new Exception("The server offered an older release ("+CurrentRelease.sequence+") than the installed one ("+recorded+").");
    }

    internal static string WorkFolder(string root) { return Path.Combine(root,".obtenix-work"); }
    public static void CleanupWork(string root) { string work=WorkFolder(Installation.ValidateRoot(root)); if (Directory.Exists(work)) { Installation.CheckTree(work); Directory.Delete(work,true); } }

    /// <summary>
    /// Size and hash are checked before the zip is opened. Directory entries are skipped, and an
    /// entry the release does not list stops the install. Listed files that are missing from the
    /// archive are caught later by Commit's VerifyFiles.
    /// </summary>
    public static void Install(string archive, string root) {
        Release release=CurrentRelease; root=Installation.ValidateRoot(root);
        if (new FileInfo(archive).Length!=release.bytes || HashFile(archive)!=release.sha256) throw new IOException("The downloaded archive does not match the signed release.");
        string staging=Staging(root);
        try {
            using (ZipArchive zip=ZipFile.OpenRead(archive)) foreach (ZipArchiveEntry entry in zip.Entries) {
                if (entry.FullName.EndsWith("/")) continue;
                if (!release.files.ContainsKey(entry.FullName)) throw new IOException("The archive holds a file that the release does not list: "+entry.FullName);
                string target=SafePath(Path.Combine(staging,"Obtenix"),entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target);
            }
            Commit(root,staging);
        } finally { if (Directory.Exists(staging)) Directory.Delete(staging,true); }
    }

    // A fresh work folder for CurrentRelease; Commit verifies it and only then moves it into place as the version folder.
    internal static string Staging(string root) {
        // The staging folder is named by the release hash; an old one with the same hash is wiped
        // first.
        Directory.CreateDirectory(root); Installation.CheckTree(root);
        string staging=Path.Combine(WorkFolder(root),CurrentRelease.sha256); if (Directory.Exists(staging)) Directory.Delete(staging,true);
        Directory.CreateDirectory(Path.Combine(staging,"Obtenix")); return staging;
    }

    internal static void Commit(string root, string staging) {
        // All listed files must verify before anything is moved. The "complete" marker and the
        // signed envelope are written into staging so they move with it.
        Release release=CurrentRelease; VerifyFiles(Path.Combine(staging,"Obtenix"),release);
        File.WriteAllText(Path.Combine(staging,"complete"),release.sha256); File.WriteAllText(Path.Combine(staging,"release.json"),currentEnvelope);
        string version=Path.Combine(root,release.sha256);
        // An existing folder for the same hash, for example one that failed Verify, is replaced as
        // a whole.
        if (Directory.Exists(version)) { Installation.CheckTree(version); Directory.Delete(version,true); }
        Directory.Move(staging,version);
        string record=Path.Combine(root,"latest-sequence.txt"); long recorded;
        // The sequence record only moves up: it is written when it is missing, unreadable or
        // lower. Example: recorded 5 and release 4 leaves it at 5.
        if (!File.Exists(record) || !long.TryParse(File.ReadAllText(record).Trim(),out recorded) || recorded<release.sequence) LauncherUpdate.Atomic(record,release.sequence.ToString());
    }

    static void VerifyFiles(string game, Release release) {
        // Only listed files are checked, so extra files in the game folder, such as a player's
        // save, do not fail verification.
        foreach (var file in release.files) { string path=SafePath(game,file.Key); if (!File.Exists(path) || HashFile(path)!=file.Value) throw new IOException("Installed file failed verification: "+file.Key); }
    }

    public static void Verify(string root) { VerifyFiles(Path.Combine(Installation.ValidateRoot(root),CurrentRelease.sha256,"Obtenix"),CurrentRelease); }

    internal static HttpWebRequest Request(string url, int timeout) {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);
        // A proxy is never used. The same timeout covers the connection and each read and write.
        // Redirects are not followed, so a response from another place is never used in place of
        // the one asked for.
        request.Proxy=null; request.Timeout=timeout; request.ReadWriteTimeout=timeout; request.AllowAutoRedirect=false;
        request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        return request;
    }

    static byte[] Fetch(string url, int timeout, int limit) {
        HttpWebRequest request=Request(url,timeout);
        // The timer aborts the request after timeout milliseconds as a deadline for the whole
        // exchange, because the request's own timeouts apply to each operation separately.
        using (Timer timer=new Timer(delegate { request.Abort(); },null,timeout,Timeout.Infinite))
        using (WebResponse response=request.GetResponse()) using (Stream stream=response.GetResponseStream()) using (MemoryStream body=new MemoryStream()) {
            byte[] buffer=new byte[4096]; int count;
            // Reading stops with an error as soon as the collected body grows past the limit.
            while ((count=stream.Read(buffer,0,buffer.Length))>0) { body.Write(buffer,0,count); if (body.Length>limit) throw new Exception("The server's answer is too large."); }
            return body.ToArray();
        }
    }

    public static void DetectNetwork() {
        OnHomeNetwork=false;
        // The home network is detected when the SHA-256 of the home origin's network-identity file
        // equals Build.NetworkIdentity. The check uses a 1.5 s deadline and a 64 KiB cap, and any
        // failure leaves OnHomeNetwork false.
        try { using (SHA256 sha=SHA256.Create()) OnHomeNetwork=Hex(sha.ComputeHash(Fetch(HomeOrigin+"/assets/godtier/network-identity",1500,65536)))==Build.NetworkIdentity; }
        catch (Exception) {}
    }

    /// <summary>
    /// The ticks query value makes each URL unique, so no cache can return an older manifest; the 1
    /// MiB cap matches ParseManifest.
    /// </summary>
    public static Release Latest() { return ReadManifest(System.Text.Encoding.UTF8.GetString(Fetch(Origin+ManifestPath+"?t="+DateTime.UtcNow.Ticks,4000,1048576))); }

    public static void DownloadArchive(string url, string path, long bytes, Action<string,int> progress, CancellationToken cancellation) {
        HttpWebRequest request=Request(url,15000);
        try {
            using (cancellation.Register(delegate { request.Abort(); }))
            using (WebResponse response=request.GetResponse()) using (Stream input=response.GetResponseStream()) using (FileStream output=new FileStream(path,FileMode.Create,FileAccess.Write)) {
                byte[] buffer=new byte[81920]; long total=0; int count, reported=-1;
                while ((count=input.Read(buffer,0,buffer.Length))>0) {
                    cancellation.ThrowIfCancellationRequested(); total+=count;
                    // Checked before writing, so the file never grows beyond the announced size.
                    if (total>bytes) throw new IOException("The download is larger than the release announced.");
                    // Progress is reported only when the integer percentage changes. Example: 250
                    // of 1000 bytes gives 25. ParseManifest requires bytes of at least 1, so there
                    // is no division by zero.
                    output.Write(buffer,0,count); int percent=(int)(total*100/bytes); if (percent!=reported) progress("Downloading…",reported=percent);
                }
            }
        } catch (WebException) when (cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
    }

    // The installed version with the highest signed sequence, or null.
    internal static string Newest(string root) {
        string newest=null; long sequence=0;
        foreach (string version in Installation.Versions(root)) {
            // A version without a receipt counts as sequence 0; a receipt that fails ParseManifest
            // throws. Example: A with no receipt and B with sequence 3 gives B; on a tie the first
            // one listed stays.
            string receipt=Path.Combine(version,"release.json"); long installed=File.Exists(receipt)?ParseManifest(File.ReadAllText(receipt)).sequence:0;
            if (newest==null || installed>sequence) { newest=version; sequence=installed; }
        }
        return newest;
    }

    public static void Prepare(Action<string,int> progress, string root, CancellationToken cancellation) {
        // DetectNetwork runs before Latest so that Origin points at the right server.
        progress("Checking for updates…",0); DetectNetwork(); Latest();
        root=root ?? Installation.Load(); CheckSequence(root);
        // The newest installed version is passed on as the seed that DeltaUpdater starts from.
        PrepareRelease(progress,root,cancellation,Newest(root));
    }

    public static void PrepareRelease(Action<string,int> progress, string root, CancellationToken cancellation, string seed) {
        Release release=CurrentRelease; root=Installation.ValidateRoot(root);
        // A folder that already verifies is only reported, and the work folder is left alone. A
        // failed verification falls through to a new install into that folder.
        if (Directory.Exists(Path.Combine(root,release.sha256))) try { Verify(root); progress("Obtenix "+release.version+" is installed.",100); return; } catch (IOException) {}
        // Work left from an earlier run is cleared before the download and again in finally,
        // whether the install succeeds or fails.
        CleanupWork(root);
        try {
            if (OnHomeNetwork || release.delta==null) {
                string archive=Path.Combine(WorkFolder(root),release.sha256+".zip"); Directory.CreateDirectory(WorkFolder(root));
                // Only the path of the signed URL is used, joined to the current origin, so the
                // home server can serve the same file.
                DownloadArchive(Origin+new Uri(release.url).AbsolutePath,archive,release.bytes,progress,cancellation);
                progress("Installing…",100); Install(archive,root);
            } else DeltaUpdater.Install(progress,root,cancellation,seed);
            progress("Obtenix "+release.version+" is installed.",100);
        } finally { CleanupWork(root); }
    }
}
