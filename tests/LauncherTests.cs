/*
 * Checks the launcher end to end: the tests call Program.Main in process through reflection, and
 * call Installation, LauncherUpdate and Playtest directly, against an UpdateServer that publishes
 * generated game folders into a temporary folder. Playtest and Installation keep static state, so
 * the constructor resets it and parallel test runs are turned off. Most tests publish one or more
 * releases, then change a payload and sign it again with Resign, or damage files on disk. They run
 * a command, check its exit code and captured output, and look at what is left in the install
 * root. Some tests read Playtest.CurrentRelease after a run, which works only because Main runs in
 * this process.
 */
using System;
using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Net.Sockets; using System.Reflection; using System.Threading; using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own folder and a stand-in update server on 127.0.0.1; both origins point at it.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and server, and
    /// Dispose removes both.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "godtier-tests-" + Guid.NewGuid().ToString("N"));
    readonly UpdateServer server;
    string Web { get { return Path.Combine(folder, "web"); } }
    string Manifest { get { return Path.Combine(Web, "assets", "godtier", "stable.json"); } }
    string Release(long sequence, string name) { return Path.Combine(Web, "assets", "godtier", "releases", sequence.ToString(), name); }

    public LauncherTests()
    {
        // Binding to port 0 asks the system for a free port; the listener stops again so the
        // update server can take that port number.
        Directory.CreateDirectory(Web); var port = new TcpListener(IPAddress.Loopback, 0); port.Start(); int number = ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
        server = new UpdateServer(Web, number);
        Environment.SetEnvironmentVariable("GODTIER_HOME_ORIGIN", server.Origin); Environment.SetEnvironmentVariable("GODTIER_PUBLIC_ORIGIN", server.Origin);
        // Clears static state that an earlier test may have left, and keeps launcher settings
        // inside the test folder.
        Playtest.ManifestPath = "/assets/godtier/stable.json"; Playtest.OnHomeNetwork = false; Playtest.CurrentRelease = null; Installation.SettingsRoot = Path.Combine(folder, "settings");
    }

    public void Dispose() { server.Dispose(); Directory.Delete(folder, true); }

    static int Run(out string output, params string[] args)
    {
        // Standard output and error go into one writer, so a test can search a single string for
        // either.
        TextWriter outWriter = Console.Out, errorWriter = Console.Error; var captured = new StringWriter(); Console.SetOut(captured); Console.SetError(captured);
        // Main is found by reflection because it is not public. Its int result is the exit code,
        // and an exception it throws reaches the test wrapped in a TargetInvocationException.
        try { return (int)typeof(Playtest).Assembly.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
        finally { Console.SetOut(outWriter); Console.SetError(errorWriter); output = captured.ToString(); }
    }

    static int Run(params string[] args) { string output; return Run(out output, args); }

    // A game folder: Game.dll spans three 1 MiB chunks; Data/ is the resource catalog's part.
    string Game(string name, byte change = 0)
    {
        string game = Path.Combine(folder, name); Directory.CreateDirectory(Path.Combine(game, "Data"));
        // The fixed seed 7 gives the same bytes on every call, and only the last byte of Game.dll
        // depends on change. 2,300,000 bytes are two full 1 MiB chunks (2,097,152 bytes) plus
        // 202,848 bytes, so a change touches only the third chunk.
        var random = new Random(7); byte[] code = new byte[2300000], world = new byte[20000]; random.NextBytes(code); random.NextBytes(world); code[code.Length - 1] = change;
        File.WriteAllText(Path.Combine(game, "Obtenix.exe"), "stand-in game"); File.WriteAllBytes(Path.Combine(game, "Game.dll"), code); File.WriteAllBytes(Path.Combine(game, "Data", "world.pak"), world);
        return game;
    }

    /// <summary>
    /// The source folder is named by sequence and change, so each publish reads its own copy. With
    /// no channels given, both the stable and the candidate manifests are written.
    /// </summary>
    string Publish(long sequence = 1, byte change = 0, params string[] channels) { return UpdateServer.Publish(Game("game" + sequence + "-" + change, change), Web, sequence, channels.Length == 0 ? new[] { "stable", "candidate" } : channels); }

    // Re-signs the published release after changing its fields, as a signed but wrong manifest.
    string Resign(string envelope, Action<Dictionary<string, object>> change)
    {
        // The payload is decoded to a dictionary, changed, and signed again with
        // UpdateServer.Sign. The result has a valid signature but wrong contents, and is written
        // to a fresh file whose path is returned.
        var serializer = new JavaScriptSerializer(); var signed = serializer.Deserialize<SignedRelease>(envelope);
        var release = serializer.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(signed.payload))); change(release);
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json"); File.WriteAllText(path, UpdateServer.Sign(release)); return path;
    }

    static Dictionary<string, object> Files(Dictionary<string, object> release) { return (Dictionary<string, object>)release["files"]; }
    /// <summary>
    /// Counts the chunk downloads the server has seen so far; a test takes the difference before
    /// and after an update.
    /// </summary>
    int ChunkRequests() { return server.Requests.Count(path => path.Contains("/chunks/")); }
    string Installed(string root) { return Path.Combine(root, Playtest.CurrentRelease.sha256); }

    [Fact]
    public void LauncherManifestIsCheckedAgainstTheSigningKey()
    {
        string launcher = Path.Combine(folder, "launcher.exe"); File.WriteAllText(launcher, "launcher"); Directory.CreateDirectory(Web);
        // The url envelope changes the launcher URL and is signed again. bad keeps the payload but
        // flips one bit of the signature.
        string envelope = UpdateServer.PublishLauncher(launcher, Web, 3), good = Path.Combine(folder, "good.json"), url = Resign(envelope, release => release["url"] = "https://updates.example/other/launcher.exe"), bad = Path.Combine(folder, "bad.json"), output;
        File.WriteAllText(good, envelope); var signed = new JavaScriptSerializer().Deserialize<SignedRelease>(envelope); byte[] signature = Convert.FromBase64String(signed.signature); signature[9] ^= 1;
        File.WriteAllText(bad, new JavaScriptSerializer().Serialize(new { signed.payload, signature = Convert.ToBase64String(signature) }));
        Assert.Equal(0, Run("--launcher-manifest-test", good));
        // A signed manifest whose URL is outside the allowed prefix must still be refused.
        Assert.Equal(1, Run(out output, "--launcher-manifest-test", url)); Assert.Contains("Invalid launcher update.", output);
        Assert.Equal(1, Run("--launcher-manifest-test", bad));
    }

    [Fact]
    public void SignedArchiveInstallsVerifiesAndRecordsItsSequence()
    {
        Publish(4); string root = Path.Combine(folder, "root"), output;
        // The manifest test prints the sequence and release hash, which must match the release
        // that Main just read.
        Assert.Equal(0, Run(out output, "--manifest-test", Manifest)); Assert.Contains("SIGNED_RELEASE 4 " + Playtest.CurrentRelease.sha256, output);
        // The self test takes a manifest, an archive and a root, and installs the archive into
        // that root.
        Assert.Equal(0, Run(out output, "--self-test", Manifest, Release(4, "obtenix.zip"), root)); Assert.Contains("Verified archive extraction and every installed file.", output);
        // The "complete" marker in the version folder holds the release hash, and the sequence
        // record holds 4.
        Assert.Equal(Playtest.CurrentRelease.sha256, File.ReadAllText(Path.Combine(Installed(root), "complete")));
        Assert.Equal("4", File.ReadAllText(Path.Combine(root, "latest-sequence.txt")));
        Assert.Equal(0, Run("--verify-install", Manifest, root));
        Assert.Equal(0, Run("--sequence-test", Manifest, root));
    }

    [Fact]
    public void ChangedOrUnsafeManifestsAreRefused()
    {
        string envelope = Publish(), changed = Path.Combine(folder, "changed.json"), output;
        var signed = new JavaScriptSerializer().Deserialize<SignedRelease>(envelope);
        // The sequence is changed from 1 to 9 in the payload without signing it again, so the
        // signature check must fail.
        string payload = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(signed.payload)).Replace("\"sequence\":1", "\"sequence\":9");
        File.WriteAllText(changed, new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload)), signed.signature }));
        Assert.Equal(1, Run(out output, "--manifest-test", changed)); Assert.Contains("signature is invalid", output);
        // A signature of 384 zero bytes must also be refused.
        File.WriteAllText(changed, new JavaScriptSerializer().Serialize(new { signed.payload, signature = Convert.ToBase64String(new byte[384]) }));
        Assert.Equal(1, Run("--manifest-test", changed));
        // A signed file name that climbs out of the game folder is refused while the manifest is
        // parsed, before any download.
        Assert.Equal(1, Run(out output, "--manifest-test", Resign(envelope, release => Files(release)["../escape.dll"] = Files(release)["Game.dll"]))); Assert.Contains("Unsafe path", output);
        // A signed URL on another host fails the allowed-prefix test.
        Assert.Equal(1, Run("--manifest-test", Resign(envelope, release => release["url"] = "https://elsewhere.example/assets/godtier/obtenix.zip")));
    }

    [Fact]
    public void AnArchiveThatDiffersFromItsFilesInstallsNothing()
    {
        string envelope = Publish(), archive = Path.Combine(folder, "bad.zip"), root = Path.Combine(folder, "root"), output;
        File.Copy(Release(1, "obtenix.zip"), archive);
        // Obtenix.exe is rewritten inside a copy of the archive, so the archive no longer matches
        // the file hashes in the manifest.
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update)) using (StreamWriter writer = new StreamWriter(zip.GetEntry("Obtenix.exe").Open())) writer.Write("changed");
        // Re-signs with the changed archive's own hash and size, so the archive check passes and
        // only file verification can catch the change.
        Func<Dictionary<string, object>, Dictionary<string, object>> named = release => { release["sha256"] = Playtest.HashFile(archive); release["bytes"] = new FileInfo(archive).Length; return release; };
        // Extraction succeeds but Commit's verification fails, and no version folder named by the
        // archive's hash is left.
        Assert.Equal(1, Run(out output, "--self-test", Resign(envelope, release => named(release)), archive, root)); Assert.Contains("failed verification: Obtenix.exe", output);
        Assert.False(Directory.Exists(Path.Combine(root, Playtest.HashFile(archive))));
        // With Game.dll removed from the list, extraction stops at the first unlisted entry, and
        // no hash-named folder remains in the root.
        Assert.Equal(1, Run(out output, "--self-test", Resign(envelope, release => Files(named(release)).Remove("Game.dll")), archive, root)); Assert.Contains("does not list: Game.dll", output);
        Assert.DoesNotContain(Directory.GetDirectories(root), path => Playtest.IsHash(Path.GetFileName(path)));
        // The first manifest still names the first archive's hash and size, so the changed archive
        // is refused before extraction.
        Assert.Equal(1, Run("--self-test", Manifest, archive, root));
    }

    [Fact]
    public void AChangedInstalledFileOrAnOlderSequenceIsRefused()
    {
        Publish(5); string root = Path.Combine(folder, "root"), output;
        Assert.Equal(0, Run("--self-test", Manifest, Release(5, "obtenix.zip"), root));
        // One byte is appended to an installed resource file; verification must then name that
        // file.
        File.AppendAllText(Path.Combine(Installed(root), "Obtenix", "Data", "world.pak"), "!");
        Assert.Equal(1, Run(out output, "--verify-install", Manifest, root)); Assert.Contains("Data/world.pak", output);
        // Publishing sequence 4 over the installed 5 makes the server offer an older release.
        Publish(4);
        Assert.Equal(1, Run(out output, "--sequence-test", Manifest, root)); Assert.Contains("older release", output);
    }

    [Fact]
    public void NetworkIsHomeOnlyWhenTheIdentityMatches()
    {
        Publish(); string output;
        // The published identity file matches the launcher's identity hash, so the server counts
        // as the home network.
        Assert.Equal(0, Run(out output, "--network-test")); Assert.Contains("HOME_NETWORK", output);
        // Another identity file makes the same server count as the public origin.
        File.WriteAllText(Path.Combine(Web, "assets", "godtier", "network-identity"), "another network");
        Assert.Equal(0, Run(out output, "--network-test")); Assert.Contains("PUBLIC_HTTPS", output);
    }

    [Fact]
    public void LatestReadsTheCandidateManifest()
    {
        // Stable gets sequence 1 and candidate gets sequence 2; the --candidate flag must read
        // sequence 2.
        Publish(1, 0, "stable"); Publish(2, 1, "candidate"); string output;
        Assert.Equal(0, Run(out output, "--latest-test", "--candidate")); Assert.Contains("LATEST 2 " + Playtest.CurrentRelease.sha256, output);
    }

    [Fact]
    public void DownloadInstallsOnceAndRefusesAnArchiveThatDoesNotMatch()
    {
        Publish(); string root = Path.Combine(folder, "root"), output;
        // The first run downloads the full archive, because the identity file marks the home
        // network; the second run finds a verified folder and downloads nothing.
        Assert.Equal(0, Run(out output, "--download-test", root)); Assert.Contains("% Downloading", output);
        Assert.Equal(0, Run("--verify-install", Manifest, root));
        Assert.Equal(0, Run(out output, "--download-test", root)); Assert.DoesNotContain("Downloading", output); Assert.Contains("is installed", output);
        // The appended bytes make the archive larger than its signed size, so the download stops
        // before any install into the other root.
        string other = Path.Combine(folder, "other"); Publish(2, 1); File.AppendAllText(Release(2, "obtenix.zip"), "tampered");
        Assert.Equal(1, Run("--download-test", other));
        Assert.False(Directory.Exists(Installed(other)));
    }

    [Fact]
    public void AnOlderLauncherReleaseThanTheRecordedOneIsRefusedAndABadRecordDoesNotEndTheHandoff()
    {
        string launcher = Path.Combine(folder, "launcher.exe"); File.WriteAllText(launcher, "launcher");
        string recorded = Path.Combine(Installation.SettingsRoot, "launcher-updates"); Directory.CreateDirectory(recorded);
        // The recorded launcher release has sequence 2, while the server now offers sequence 1.
        File.WriteAllText(Path.Combine(recorded, "latest.json"), UpdateServer.PublishLauncher(launcher, Web, 2)); UpdateServer.PublishLauncher(launcher, Web, 1);
        var refused = Assert.ThrowsAny<Exception>(() => LauncherUpdate.TryUpdate(delegate { }, CancellationToken.None, server.Origin));
        Assert.Equal("The server offered an older launcher update.", refused.Message);
        // A handed-off launcher that finds another one running signals ready and cleans up; a cut-off record is no crash.
        string record = File.ReadAllText(Path.Combine(recorded, "latest.json")); File.WriteAllText(Path.Combine(recorded, "latest.json"), record.Substring(0, record.Length / 2));
        // Holds the mutex whose name comes from the hash of the running executable. The handoff
        // run still exits with 0 and leaves its ready file; LauncherUpdate.Enabled is reset
        // afterwards.
        using (new Mutex(true, @"Local\GodtierPlaytestLauncher-" + Playtest.HashFile(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName)))
            try { Assert.Equal(0, Run("--launcher-handoff", "0123456789abcdef0123456789abcdef")); } finally { LauncherUpdate.Enabled = false; }
        Assert.True(File.Exists(Path.Combine(recorded, "ready-0123456789abcdef0123456789abcdef")));
    }

    [Fact]
    public void IndexedCatalogsVerifyOnlyAgainstTheReleaseThatNamesThem()
    {
        // Catalogs are built from the same game folder and its Data files, then named in a release
        // that is signed again, with URLs under the allowed prefix.
        string envelope = Publish(), game = Game("game1-0"), delta = Path.Combine(folder, "index", "delta.json"), assets = Path.Combine(folder, "index", "assets.json"), resources = Path.Combine(folder, "resources"), output;
        Directory.CreateDirectory(Path.Combine(resources, "Data")); File.Copy(Path.Combine(game, "Data", "world.pak"), Path.Combine(resources, "Data", "world.pak"));
        Assert.Equal(0, Run("--index-files", game, delta)); Assert.Equal(0, Run("--index-assets", resources, assets));
        Func<string, object> describe = path => new Dictionary<string, object> { { "url", "https://updates.example/assets/godtier/index/" + Path.GetFileName(path) }, { "sha256", Playtest.HashFile(path) }, { "bytes", new FileInfo(path).Length } };
        string named = Resign(envelope, release => { release["delta"] = describe(delta); release["assets"] = describe(assets); });
        Assert.Equal(0, Run(out output, "--catalog-test", named, delta)); Assert.Contains("VERIFIED_CATALOG 1", output);
        Assert.Equal(0, Run("--asset-catalog-test", named, assets));
        // The resource catalog given as the delta catalog fails, because its hash is not the one
        // the release names for the delta.
        Assert.Equal(1, Run(out output, "--catalog-test", named, assets)); Assert.Contains("does not match the signed release", output);
        // A file hash of all zeros in the release must make the delta catalog check fail and name
        // Game.dll.
        Assert.Equal(1, Run(out output, "--catalog-test", Resign(envelope, release => { release["delta"] = describe(delta); Files(release)["Game.dll"] = new string('0', 64); }), delta)); Assert.Contains("Game.dll", output);
        // A release with no resource catalog makes the resource catalog test fail.
        Assert.Equal(1, Run(out output, "--asset-catalog-test", Resign(envelope, release => release["assets"] = null), assets)); Assert.Contains("Missing resource catalog.", output);
    }

    [Fact]
    public void PublicInstallFromCatalogsVerifiesAndAnUpdateFetchesOnlyNewChunks()
    {
        Publish(); string root = Path.Combine(folder, "root");
        // A public install built from the catalogs fetches four chunks, which the assertion below
        // records.
        Assert.Equal(0, Run("--public-install-test", root)); int fresh = ChunkRequests();
        Assert.Equal(0, Run("--verify-install", Path.Combine(Web, "assets", "godtier", "candidate.json"), root));
        // The second release changes only the last byte of Game.dll, and the new identity file
        // makes the next run use the public catalogs instead of the archive.
        Publish(2, 1); File.WriteAllText(Path.Combine(Web, "assets", "godtier", "network-identity"), "public");
        Assert.Equal(0, Run("--download-test", root, "--candidate")); int update = ChunkRequests() - fresh;
        // The update must fetch only the one chunk that holds the changed byte.
        Assert.True(fresh == 4 && update == 1, "fresh install fetched " + fresh + " chunks, the update " + update);
        Assert.Equal(0, Run("--verify-install", Path.Combine(Web, "assets", "godtier", "candidate.json"), root));
    }

    [Fact]
    public void AChunkThatDoesNotMatchItsHashInstallsNothing()
    {
        Publish(); string root = Path.Combine(folder, "root"), output;
        // Each chunk is replaced with other valid compressed data, so it decompresses but fails
        // its hash.
        foreach (string chunk in Directory.GetFiles(Release(1, "chunks"))) using (var stream = new FileStream(chunk, FileMode.Create)) using (var deflate = new DeflateStream(stream, CompressionMode.Compress)) deflate.Write(new byte[1000], 0, 1000);
        Assert.Equal(1, Run(out output, "--public-install-test", root)); Assert.Contains("chunk failed verification", output);
        Assert.False(Directory.Exists(Installed(root)));
    }

    [Fact]
    public void BackgroundFrameIsSavedAndATransparentCrestFails()
    {
        string frame = Path.Combine(folder, "frame.png"), crest = Path.Combine(folder, "crest.png"), output;
        Assert.Equal(0, Run("--background-test", frame));
        // The frame must have the atmosphere's full size of 1280×637.
        using (var image = System.Drawing.Image.FromFile(frame)) Assert.Equal(new System.Drawing.Size(1280, 637), image.Size);
        // A new 200×200 bitmap is fully transparent, so the crest leaves no reflection to find.
        using (var clear = new System.Drawing.Bitmap(200, 200)) clear.Save(crest, System.Drawing.Imaging.ImageFormat.Png);
        Assert.Equal(1, Run(out output, "--background-test", frame, crest)); Assert.Contains("The crest reflection is missing.", output);
    }

    string Prepared()
    {
        // Publishes the first release and installs it through the download path, then returns the
        // root for the Installation tests.
        Publish(); string root = Path.Combine(folder, "root"); Assert.Equal(0, Run("--download-test", root)); return root;
    }

    [Fact]
    public void LocateFindsTheInstallationFromItsGameFolder()
    {
        string root = Prepared();
        // Locate must map a version's game folder back to its root; a folder that is not an
        // installation throws.
        Assert.Equal(root, Installation.Locate(Path.Combine(Installed(root), "Obtenix")));
        Assert.Throws<IOException>(() => Installation.Locate(Path.Combine(folder, "web")));
    }

    [Fact]
    public void MoveRefusesAFolderThatIsNotEmptyAndMovesIntoAnEmptyOne()
    {
        string root = Prepared(), busy = Path.Combine(folder, "busy"), target = Path.Combine(folder, "moved"), sha = Playtest.CurrentRelease.sha256;
        Directory.CreateDirectory(busy); File.WriteAllText(Path.Combine(busy, "mine.txt"), "mine");
        // A destination that is not empty is refused, and the source install stays in place.
        Assert.Throws<IOException>(() => Installation.Move(root, busy, delegate { }));
        Assert.True(Directory.Exists(Installed(root)));
        Installation.Move(root, target, delegate { });
        // After the move the destination verifies against the manifest, and the source no longer
        // holds the version folder.
        Assert.Equal(0, Run("--verify-install", Manifest, target)); Assert.False(Directory.Exists(Path.Combine(root, sha)));
    }

    [Fact]
    public void UninstallRemovesTheReleaseAndKeepsTheUsersFiles()
    {
        string root = Prepared(), mine = Path.Combine(Installed(root), "Obtenix", "save.dat"); File.WriteAllText(mine, "progress");
        // The test expects a count of 1 from Uninstall for this single installed release.
        Assert.Equal(1, Installation.Uninstall(root));
        Assert.True(File.Exists(mine));
        // Only the player's file remains inside the version folder, and the sequence record is
        // removed.
        Assert.Equal(new[] { mine }, Directory.GetFiles(Installed(root), "*", SearchOption.AllDirectories));
        Assert.False(File.Exists(Path.Combine(root, "latest-sequence.txt")));
    }
}
