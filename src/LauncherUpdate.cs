/*
 * Keeps the launcher itself current under the settings folder's launcher-updates directory.
 * TryUpdate fetches a signed release record and checks it against the cached latest.json so that
 * sequence numbers never go backwards. It downloads the executable into versions/<sha256>, starts
 * it with a handoff token and waits for the child to write a ready file holding its process id.
 * Only after that confirmation is latest.json committed, the entry point copy refreshed and old
 * version folders pruned. A named mutex derived from the root serialises TryUpdate and Cleanup
 * across processes, while the child calls ConsumeHandoff at startup and SignalReady once running.
 */
using System;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.IO; using System.Net; using System.Collections.Generic; using System.ComponentModel; using System.Security.Cryptography; using System.Reflection; using System.Threading; using System.Text.RegularExpressions;

/// <summary>
/// Property names match the payload's JSON keys, since JavaScriptSerializer binds by name; Parse
/// checks every field after deserialising.
/// </summary>
sealed class LauncherRelease { public int schema { get; set; } public long sequence { get; set; } public string sha256 { get; set; } public long bytes { get; set; } public string url { get; set; } }
sealed class LauncherHandoff : Exception {}

static class LauncherUpdate {
    const string ManifestPath="/assets/godtier/launcher-stable.json";
    /// <summary>
    /// Stays false in tool modes, so Cleanup returns true without touching disk unless Main starts
    /// the window.
    /// </summary>
    public static bool Enabled;
    /// <summary>
    /// Set by ConsumeHandoff when this process was launched by an updating parent; SignalReady uses
    /// it once and then clears it.
    /// </summary>
    static string readyToken;
    public static bool IsHandoff { get { return readyToken!=null; } }
    static string Root { get {
        return Installation.ValidateRoot(Path.Combine(Installation.SettingsRoot, "launcher-updates"));
    } }
    public static string[] Arguments=new string[0];
    /// <summary>
    /// A fixed copy of the launcher outside the versioned folders, so a shortcut path keeps working
    /// across updates.
    /// </summary>
    public static string EntryPoint { get { return Path.Combine(Root, "entrypoint", "Godtier.exe"); } }

    /// <summary>
    /// The existing entry point is accepted only when entrypoint.json records a well-formed hash
    /// and the file matches it.
    /// </summary>
    public static void InitializeEntryPoint() {
        Directory.CreateDirectory(Path.GetDirectoryName(EntryPoint));
        Installation.CheckTree(Root);
        string current=Process.GetCurrentProcess().MainModule.FileName;
        string record=Path.Combine(Root,"entrypoint.json");
        bool verified=false;
        if (File.Exists(EntryPoint) && File.Exists(record)) {
            var values=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(record));
            string expected; if (values!=null && values.TryGetValue("sha256",out expected))
                verified=Playtest.IsHash(expected) && Playtest.HashFile(EntryPoint)==expected;
        }
        // When running from the entry point itself the file cannot be overwritten, so only the
        // record is rewritten with its current hash.
        if (!verified && !current.Equals(EntryPoint,StringComparison.OrdinalIgnoreCase)) {
            string expected=Playtest.HashFile(current); string tempEntry=EntryPoint+".next";
            // The copy goes to a .next file and is hashed again before it replaces the entry
            // point, so a partial copy never becomes the target.
            File.Copy(current,tempEntry,true);
            if (Playtest.HashFile(tempEntry)!=expected) throw new IOException("Launcher entry point copy failed verification.");
            if (File.Exists(EntryPoint)) File.Replace(tempEntry,EntryPoint,null); else File.Move(tempEntry,EntryPoint);
        }
        if (!verified) Atomic(record,new JavaScriptSerializer().Serialize(new { sha256=Playtest.HashFile(EntryPoint) }));
    }

    /// <summary>
    /// Returns true when the entry point already matches the release or was replaced by a copy of
    /// source that passes both size and hash checks; file and access errors give false instead of
    /// failing the caller.
    /// </summary>
    static bool RefreshEntryPoint(string source, LauncherRelease release) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(EntryPoint));
            Installation.CheckTree(Root);
            if (File.Exists(EntryPoint) && Playtest.HashFile(EntryPoint)==release.sha256) return true;
            string temporaryEntry=EntryPoint+".next";
            File.Copy(source,temporaryEntry,true);
            if (new FileInfo(temporaryEntry).Length!=release.bytes || Playtest.HashFile(temporaryEntry)!=release.sha256)
                throw new IOException("Launcher shortcut target failed verification.");
            if (File.Exists(EntryPoint)) File.Replace(temporaryEntry,EntryPoint,null); else File.Move(temporaryEntry,EntryPoint);
            Atomic(Path.Combine(Root,"entrypoint.json"),new JavaScriptSerializer().Serialize(new { sha256=release.sha256 }));
            return true;
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Lower-casing the root before hashing makes paths differing only in case share one
    /// session-local mutex, and the hex hash keeps backslashes out of the name.
    /// </summary>
    static string MutexName(string root) {
        using (SHA256 sha=SHA256.Create()) {
            return @"Local\GodtierLauncherUpdate-"+BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-","");
        }
    }

    /// <summary>
    /// Accepts the handoff only as the last two arguments with a 32-character lowercase hex token,
    /// the Guid "N" form TryUpdate generates; for example [x, --launcher-handoff, token] returns
    /// [x]. A malformed token throws.
    /// </summary>
    public static string[] ConsumeHandoff(string[] args) {
        if (args.Length>=2 && args[args.Length-2]=="--launcher-handoff") {
            string token=args[args.Length-1]; if (!Regex.IsMatch(token,"^[a-f0-9]{32}$")) throw new Exception("Invalid launcher handoff.");
            readyToken=token; string[] original=new string[args.Length-2]; Array.Copy(args,original,original.Length); return original;
        }
        return args;
    }

    /// <summary>
    /// The process id is written to ready-&lt;token&gt;.next with CreateNew and then moved to its
    /// final name, so the polling parent never reads a half-written file before comparing it with
    /// the child's id.
    /// </summary>
    public static void SignalReady(bool beforeExit=false) {
        if (readyToken==null) return;
        string path=Path.Combine(Root,"ready-"+readyToken);
        Installation.CheckTree(Root);
        using (FileStream stream=new FileStream(path+".next",FileMode.CreateNew,FileAccess.Write)) using (StreamWriter writer=new StreamWriter(stream)) writer.Write(Process.GetCurrentProcess().Id);
        var refresh=LegacyDownload.FromParent(Root); File.Move(path+".next",path); readyToken=null;
        // Retries every 500 ms for up to 30 attempts, because Cleanup returns false while the
        // parent still holds the update mutex; the loop ends once Cleanup and any LegacyDownload
        // refresh succeed, file errors retry and any other exception stops it.
        WaitCallback cleanup=delegate { for (int retry=0; retry<30; retry++) { Thread.Sleep(500); try { if (Cleanup() && (refresh==null || refresh.Refresh(Root))) break; } catch (IOException) {} catch (UnauthorizedAccessException) {} catch (Exception) { break; } } };
        // Just before exit the cleanup runs inline, since a queued work item would end with the
        // process.
        if (beforeExit) cleanup(null); else ThreadPool.QueueUserWorkItem(cleanup);
    }

    public static LauncherRelease Parse(string envelope) {
        // Caps the envelope at 65536 characters before deserialising, matching the limit in Fetch.
        if (envelope.Length>65536) throw new Exception("Launcher update manifest is too large.");
        var serializer=new JavaScriptSerializer(); var signed=serializer.Deserialize<SignedRelease>(envelope);
        byte[] payload=Convert.FromBase64String(signed.payload);
        // The payload bytes are verified with the built-in public key and SHA-256 before they are
        // deserialised, so no field is read from an unsigned payload.
        using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(Build.PublicKey); if (!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(signed.signature))) throw new Exception("Launcher update signature is invalid."); }
        var release=serializer.Deserialize<LauncherRelease>(System.Text.Encoding.UTF8.GetString(payload));
        // The URL must equal the fixed release path built from the release's own hash, and the
        // size must be 1 through 268435456 bytes (256 MiB).
        if (release==null || release.schema!=1 || release.sequence<1 || release.bytes<1 || release.bytes>268435456 || !Playtest.IsHash(release.sha256) || release.url!="https://updates.example/assets/godtier/launchers/"+release.sha256+"/launcher.exe") throw new Exception("Invalid launcher update.");
        return release;
    }

    /// <summary>
    /// Writes beside the target and then swaps it in with File.Replace or File.Move, so readers see
    /// either the old text or the whole new text; a leftover .next is overwritten.
    /// </summary>
    internal static void Atomic(string path, string text) {
        string next=path+".next"; File.WriteAllText(next,text);
        if (File.Exists(path)) File.Replace(next,path,null); else File.Move(next,path);
    }

    static string Fetch(string origin, CancellationToken cancellation) {
        // The tick-based query value and NoCacheNoStore keep caches from serving an old manifest.
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(origin+ManifestPath+"?t="+DateTime.UtcNow.Ticks);
        request.Proxy=null; request.Timeout=4000; request.ReadWriteTimeout=4000;
        request.AllowAutoRedirect=false; request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        // The timer aborts the request after 4 seconds overall, covering slow responses that
        // per-read timeouts miss; cancellation aborts the same way, and both surface as
        // WebException.
        using (Timer timer=new Timer(delegate { request.Abort(); },null,4000,Timeout.Infinite))
        using (cancellation.Register(delegate { request.Abort(); }))
        using (HttpWebResponse response=(HttpWebResponse)request.GetResponse())
        using (StreamReader reader=new StreamReader(response.GetResponseStream())) {
            var text=new System.Text.StringBuilder(); char[] buffer=new char[4096]; int count;
            // Reading stops with an exception once more than 65536 characters have arrived.
            while ((count=reader.Read(buffer,0,buffer.Length))>0) { text.Append(buffer,0,count); if (text.Length>65536) throw new Exception("Launcher update manifest is too large."); }
            return text.ToString();
        }
    }

    public static bool TryUpdate(Action<string,int> progress, CancellationToken cancellation, string testOrigin=null, bool waitForTurn=false) {
        string root=Root; Directory.CreateDirectory(root); Installation.CheckTree(root);
        using (Mutex mutex=new Mutex(false,MutexName(root))) {
            // Without waitForTurn the call gives up at once when another process holds the mutex;
            // an abandoned mutex counts as acquired.
            bool owned=false; try { try { owned=mutex.WaitOne(waitForTurn ? Timeout.Infinite : 0); } catch (AbandonedMutexException) { owned=true; } if (!owned) return false;
            progress("Checking launcher updates…",0);
            string origin=testOrigin ?? Playtest.Origin;
            string latestPath=Path.Combine(root,"latest.json");
            string envelope;
            try { envelope=Fetch(origin,cancellation); }
            catch (WebException) {
                // A cancelled fetch is rethrown as cancellation instead of falling back to the
                // cached record.
                cancellation.ThrowIfCancellationRequested();
                if (!File.Exists(latestPath)) return false;
                // Offline, the last committed record is parsed instead of the server's answer.
                envelope=File.ReadAllText(latestPath);
            }
            LauncherRelease available=Parse(envelope);
            LauncherRelease previous=File.Exists(latestPath)?Parse(File.ReadAllText(latestPath)):null;
            // Example: with a previous sequence of 5 and hash A, an offer of sequence 4, or of
            // sequence 5 with hash B, throws; sequence 5 with hash A, or any sequence above 5,
            // continues.
            if (previous!=null && (available.sequence<previous.sequence || (available.sequence==previous.sequence && available.sha256!=previous.sha256))) throw new Exception("The server offered an older launcher update.");
            string current=Process.GetCurrentProcess().MainModule.FileName;
            // When this process already is the offered release, the record is committed, the entry
            // point refreshed and old folders pruned, and false is returned because no restart is
            // needed.
            if (new FileInfo(current).Length==available.bytes && Playtest.HashFile(current)==available.sha256) { Atomic(latestPath,envelope); RefreshEntryPoint(current,available); Prune(root,available.sha256,null); return false; }
            string versions=Path.Combine(root,"versions"); string directory=Path.Combine(versions,available.sha256); Directory.CreateDirectory(directory); Installation.CheckTree(root);
            // Storing the envelope beside the executable lets Prune later confirm that the folder
            // belongs to its hash.
            string executable=Path.Combine(directory,"Godtier.exe"); Atomic(Path.Combine(directory,"release.json"),envelope);
            if (!File.Exists(executable) || new FileInfo(executable).Length!=available.bytes || Playtest.HashFile(executable)!=available.sha256) {
                string temporaryDownload=executable+".next";
                // The fixed host in the release URL is swapped for the test origin or
                // Playtest.Origin, keeping the hash-based path.
                string downloadUrl=testOrigin!=null ? testOrigin+new Uri(available.url).AbsolutePath : available.url.Replace("https://updates.example",Playtest.Origin);
                try {
                    progress("Updating launcher…",0); Playtest.DownloadArchive(downloadUrl,temporaryDownload,available.bytes,progress,cancellation);
                    if (Playtest.HashFile(temporaryDownload)!=available.sha256) throw new Exception("Launcher download verification failed. The existing launcher is preserved.");
                } catch { if (File.Exists(temporaryDownload)) File.Delete(temporaryDownload); throw; }
                if (File.Exists(executable)) File.Delete(executable); File.Move(temporaryDownload,executable);
            }
            // A fresh 32-hex token per attempt names the ready file and matches the pattern
            // ConsumeHandoff accepts.
            string token=Guid.NewGuid().ToString("N"); string readyPath=Path.Combine(root,"ready-"+token);
            var child=new System.Text.StringBuilder();
            foreach (var argument in Arguments) child.Append(Playtest.QuoteArgument(argument)).Append(' ');
            child.Append("--launcher-handoff ").Append(token);
            progress("Reopening the updated launcher…",100);
            Process process;
            try { process=Process.Start(new ProcessStartInfo(executable,child.ToString()){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=directory}); }
            catch (Win32Exception) { progress("Launcher update could not start; continuing with this launcher.",0); return false; }
            using (process) {
                try {
                    Stopwatch startup=Stopwatch.StartNew();
                    // Polls every 50 ms; a child that exits early or takes more than 30 seconds
                    // counts as a failed restart.
                    while (!File.Exists(readyPath)) {
                        cancellation.ThrowIfCancellationRequested();
                        if (process.HasExited || startup.Elapsed.TotalSeconds>30) throw new IOException("The new launcher could not start. Your current launcher and game are preserved.");
                        Thread.Sleep(50);
                    }
                    // The file must hold exactly this child's process id, so a ready file from any
                    // other process is rejected.
                    if (File.ReadAllText(readyPath)!=process.Id.ToString()) throw new IOException("Launcher restart could not be verified.");
                    // latest.json is committed only after the child has confirmed, so a failed
                    // restart leaves the sequence baseline unchanged.
                    Atomic(latestPath,envelope); RefreshEntryPoint(executable,available);
                    Prune(root,available.sha256,previous==null?null:previous.sha256);
                    return true;
                } catch (IOException) {
                    // Restart failures kill the child and return false; other exceptions, such as
                    // cancellation, also kill it but propagate.
                    try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) {}
                    progress("Launcher restart failed; continuing with this launcher.",0); return false;
                } catch {
                    try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) {}
                    throw;
                } finally { if (File.Exists(readyPath)) File.Delete(readyPath); }
            }
            } finally { if (owned) mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Deletes old version folders, skipping the current hash, names that are not hashes and any
    /// folder a Godtier process is running from; a process whose module cannot be read counts as
    /// running.
    /// </summary>
    static void Prune(string root, string current, string previous) {
        string versions=Path.Combine(root,"versions"); if (!Directory.Exists(versions)) return;
        foreach (string directory in Directory.GetDirectories(versions)) {
            string hash=Path.GetFileName(directory); if (!Playtest.IsHash(hash) || hash==current) continue;
            bool running=false; foreach (Process process in Process.GetProcessesByName("Godtier")) using (process) { try { if (process.MainModule.FileName.StartsWith(directory+@"\",StringComparison.OrdinalIgnoreCase)) running=true; } catch (Win32Exception) { running=true; } catch (InvalidOperationException) {} }
            if (running) continue;
            Installation.CheckTree(directory); string stored=Path.Combine(directory,"release.json");
            // Only folders whose release.json parses and names the same hash are touched, and only
            // the three known files are deleted; Parse errors propagate.
            if (!File.Exists(stored) || Parse(File.ReadAllText(stored)).sha256!=hash) continue;
            foreach (string name in new string[] {"Godtier.exe","Godtier.exe.next","release.json"}) { string path=Path.Combine(directory,name); if (File.Exists(path)) File.Delete(path); }
            // The folder itself is removed only when nothing else is left in it.
            if (Directory.GetFileSystemEntries(directory).Length==0) Directory.Delete(directory);
        }
    }

    /// <summary>
    /// Returns true when disabled; otherwise false while the root is missing, the mutex is held
    /// elsewhere, no record exists or this executable is not the recorded release, which keeps the
    /// loop in SignalReady retrying.
    /// </summary>
    public static bool Cleanup() {
        if (!Enabled) return true;
        string root=Root;
        if (!Directory.Exists(root)) return false;
        using (Mutex mutex=new Mutex(false,MutexName(root))) {
            bool owned=false; try { try { owned=mutex.WaitOne(0); } catch (AbandonedMutexException) { owned=true; }
            if (!owned) return false;
            Installation.CheckTree(root);
            string latestPath=Path.Combine(root,"latest.json");
            if (!File.Exists(latestPath)) return false; LauncherRelease latest=Parse(File.ReadAllText(latestPath));
            string current=Process.GetCurrentProcess().MainModule.FileName;
            if (new FileInfo(current).Length!=latest.bytes || Playtest.HashFile(current)!=latest.sha256) return false;
            // Once this process is the recorded release, older folders are pruned and the result
            // reports whether the entry point now matches.
            Prune(root,latest.sha256,null); return RefreshEntryPoint(current,latest);
            } finally { if (owned) mutex.ReleaseMutex(); }
        }
    }
}
