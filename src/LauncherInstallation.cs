/*
 * Manages where the game's installed builds live and every operation on them: finding and
 * remembering the install root, listing hash-named version folders, and locating, moving and
 * uninstalling them. Public entry points pass paths through ValidateRoot, and steps that move or
 * delete run CheckTree first so they never pass through a symbolic link or junction. Versions
 * decides which folders count as installed builds, and Locate, Move and Uninstall act only on that
 * list. Move and Uninstall first check that no Obtenix process runs from the root and build their
 * full plan before changing anything. Move undoes its completed steps if a later one fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class Installation
{
    private const string OwnershipMarker = ".obtenix-install";
    public static string DefaultRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtenixPlaytest"); } }
    /// <summary>
    /// A folder counts as launcher-owned only when the marker exists with exactly this text.
    /// </summary>
    public static bool Managed(string root) { string marker = Path.Combine(root, OwnershipMarker); return File.Exists(marker) && File.ReadAllText(marker) == "Obtenix installation v1"; }
    /// <summary>
    /// If an existing marker is a link, it is refused rather than written through.
    /// </summary>
    public static void Mark(string root) { string marker = Path.Combine(ValidateRoot(root), OwnershipMarker); if (File.Exists(marker) && (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0) throw new IOException("Installation marker cannot be a link."); File.WriteAllText(marker, "Obtenix installation v1"); }

    /// <summary>
    /// Order of lookup: the saved pointer, then a builds folder beside the launcher, then the older
    /// Documents location. The older location counts only if some hash-named folder there contains
    /// the game executable. DefaultRoot is returned without validation.
    /// </summary>
    public static string Load()
    {
        string pointer = Path.Combine(SettingsRoot, "install-location.txt");
        if (File.Exists(pointer)) return ValidateRoot(File.ReadAllText(pointer).Trim());
        string portable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "builds");
        if (Directory.Exists(portable)) return ValidateRoot(portable);
        string oldDefault = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Obtenix", "builds");
        if (Directory.Exists(oldDefault)) foreach (string version in Directory.GetDirectories(oldDefault)) if (Playtest.IsHash(Path.GetFileName(version)) && File.Exists(Path.Combine(version, "Obtenix", "Obtenix.exe"))) return ValidateRoot(oldDefault);
        return DefaultRoot;
    }

    public static void Save(string root)
    {
        root = ValidateRoot(root);
        Directory.CreateDirectory(SettingsRoot);
        string pointer = Path.Combine(SettingsRoot, "install-location.txt"), next = pointer + ".next";
        File.WriteAllText(next, root);
        // The new path is written to a side file and then swapped in, so a failed write leaves the
        // old pointer whole.
        if (File.Exists(pointer)) File.Replace(next, pointer, null); else File.Move(next, pointer);
    }

    public static string ValidateRoot(string path)
    {
        // Rejects empty input, relative paths and paths starting with two backslashes (network
        // shares).
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.StartsWith("\\\\")) throw new IOException("Choose a local drive and a dedicated game folder.");
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // After trimming, "C:\" becomes "C:" (length 2), so drive roots are rejected; "D:\Games"
        // passes.
        if (full.Length < 4 || full.Equals(Path.GetPathRoot(full).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a game folder, not the drive itself.");
        // Walks from the path up through each ancestor to the drive root; any existing one that is
        // a reparse point rejects the path, even if the target itself does not exist yet.
        for (string ancestor = full; !String.IsNullOrEmpty(ancestor); ancestor = Path.GetDirectoryName(ancestor)) if ((Directory.Exists(ancestor) || File.Exists(ancestor)) && (File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a folder without symbolic links or junctions.");
        return full;
    }

    public static void CheckTree(string root)
    {
        ValidateRoot(root);
        // Recursion throws at the first link, so it never descends into one.
        foreach (string entry in Directory.GetFileSystemEntries(root)) {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("An installation contains a link or junction: " + entry);
            if ((attributes & FileAttributes.Directory) != 0) CheckTree(entry);
        }
    }

    public static List<string> Versions(string root)
    {
        List<string> versions = new List<string>(); root = ValidateRoot(root);
        if (!Directory.Exists(root)) return versions;
        foreach (string directory in Directory.GetDirectories(root)) {
            string name = Path.GetFileName(directory);
            // Only direct children named as hashes count, and linked folders are skipped.
            if (!Playtest.IsHash(name) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
            string complete = Path.Combine(directory, "complete"), current = Playtest.CurrentRelease == null ? null : Playtest.CurrentRelease.sha256;
            // A version counts if its complete receipt names the folder itself, or if it is the
            // current release. Either way it must also contain Obtenix\Obtenix.exe.
            bool receipt = File.Exists(complete) && File.ReadAllText(complete).Trim() == name; bool isCurrent = current != null && name == current;
            if ((receipt || isCurrent) && File.Exists(Path.Combine(directory, "Obtenix", "Obtenix.exe"))) versions.Add(directory);
        }
        return versions;
    }

    public static string Locate(string selected)
    {
        string root = ValidateRoot(selected);
        // Accepts the game folder, e.g. "...\builds\<hash>\Obtenix" goes up two levels to
        // "...\builds", or a hash folder, which goes up one level.
        if (File.Exists(Path.Combine(root, "Obtenix.exe")) && Playtest.IsHash(Path.GetFileName(Path.GetDirectoryName(root)))) root = Path.GetDirectoryName(Path.GetDirectoryName(root));
        else if (Playtest.IsHash(Path.GetFileName(root))) root = Path.GetDirectoryName(root);
        // A parent folder that holds a builds subfolder is narrowed to that subfolder.
        if (Directory.Exists(Path.Combine(root, "builds"))) root = Path.Combine(root, "builds");
        if (Versions(root).Count == 0) throw new IOException("No supported Obtenix installation was found in that folder.");
        CheckTree(root); return root;
    }

    public static void RequireStopped(string root)
    {
        // The trailing separator keeps "C:\Games" from matching a process in "C:\Games2".
        root = ValidateRoot(root) + Path.DirectorySeparatorChar;
        foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName("Obtenix")) using (process) {
            if (process.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;
            // A denied module lookup blocks the change, since the process might be running from
            // the root. A process that has already exited is ignored.
            try { if (process.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Close Obtenix before changing its installation."); }
            catch (System.ComponentModel.Win32Exception) { throw new IOException("Could not check the running game. Close it before changing its installation."); }
            catch (InvalidOperationException) { }
        }
    }

    public static void Writable(string root)
    {
        root = ValidateRoot(root); Directory.CreateDirectory(root);
        string probe = Path.Combine(root, ".launcher-write-" + Guid.NewGuid().ToString("N"));
        // Creating and deleting a uniquely named file shows that the folder accepts writes; any
        // failure propagates.
        using (File.Create(probe)) { }
        File.Delete(probe);
    }
    public static void RequireEmptyDestination(string root) { root = ValidateRoot(root); if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length != 0) throw new IOException("Choose an empty destination folder, or use Locate existing game."); Writable(root); }
    /// <summary>
    /// A folder with the ownership marker may already hold files, while any other folder must be
    /// empty.
    /// </summary>
    public static void RequireInstallDestination(string root) { if (Managed(root)) Writable(root); else RequireEmptyDestination(root); }

    public static void Move(string source, string destination, Action<string, int> progress)
    {
        source = ValidateRoot(source); destination = ValidateRoot(destination);
        if (source.Equals(destination, StringComparison.OrdinalIgnoreCase)) return;
        // Prefixes are checked with a backslash, so "D:\Game" and "D:\Game2" are not treated as
        // nested.
        if (destination.StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase) || source.StartsWith(destination + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("The destination cannot be inside the current installation, or its parent.");
        RequireStopped(source); RequireEmptyDestination(destination);
        List<string> versions = Versions(source); foreach (string version in versions) CheckTree(version);
        List<string> moved = new List<string>();
        // Matching path roots allow Directory.Move, which renames in place; other volumes need a
        // verified copy.
        bool sameVolume = Path.GetPathRoot(source).Equals(Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase);
        try {
            // Progress is reported before each version, e.g. 0, 25, 50 and 75 for four versions.
            // Other entries in the source stay where they are.
            foreach (string version in versions) { string target = Path.Combine(destination, Path.GetFileName(version)); progress("Moving installed game…", versions.Count == 0 ? 0 : 100 * moved.Count / versions.Count); if (sameVolume) Directory.Move(version, target); else CopyVerified(version, target); moved.Add(target); }
            string sequence = Path.Combine(source, "latest-sequence.txt"); if (File.Exists(sequence)) File.Copy(sequence, Path.Combine(destination, "latest-sequence.txt"), true);
            // Old copies are removed only after every version and its receipt are in place. A disk failure before this point leaves the original installation untouched.
            Mark(destination); Save(destination);
        } catch {
            // Same-volume versions are renamed back; cross-volume copies are deleted, since their
            // originals were never touched.
            foreach (string target in moved) { string original = Path.Combine(source, Path.GetFileName(target)); if (sameVolume) Directory.Move(target, original); else DeleteOwnedTree(destination, target); }
            foreach (string owned in new[] { OwnershipMarker, "latest-sequence.txt" }) if (File.Exists(Path.Combine(destination, owned))) File.Delete(Path.Combine(destination, owned));
            throw;
        }
        // Same-volume folders are already gone from the source; only cross-volume originals remain
        // to delete.
        if (!sameVolume) foreach (string version in versions) DeleteOwnedTree(source, version);
        if (File.Exists(Path.Combine(source, "latest-sequence.txt"))) File.Delete(Path.Combine(source, "latest-sequence.txt"));
    }

    /// <summary>
    /// Copies subfolders first, then files, hashing each file on both sides. On any failure this
    /// level deletes its partial target and rethrows, so each enclosing level removes its own
    /// target too.
    /// </summary>
    private static void CopyVerified(string source, string target)
    {
        Directory.CreateDirectory(target);
        try {
            foreach (string directory in Directory.GetDirectories(source)) CopyVerified(directory, Path.Combine(target, Path.GetFileName(directory)));
            foreach (string file in Directory.GetFiles(source)) { string destination = Path.Combine(target, Path.GetFileName(file)); File.Copy(file, destination); if (Playtest.HashFile(file) != Playtest.HashFile(destination)) throw new IOException("Move verification failed. Your original installation is preserved."); }
        } catch { CheckTree(target); Directory.Delete(target, true); throw; }
    }

    private static void DeleteOwnedTree(string root, string version)
    {
        root = ValidateRoot(root); version = ValidateRoot(version);
        // Deletes only a direct child of root with a hash name, matched as an exact string after
        // validation.
        if (Path.GetDirectoryName(version) != root || !Playtest.IsHash(Path.GetFileName(version))) throw new IOException("Refusing an invalid game folder.");
        CheckTree(version); Directory.Delete(version, true);
    }

    /// <summary>
    /// Returns the number of versions found. Every version's file list is built first, so a legacy
    /// folder without a manifest, a receipt naming another hash, or a link stops the uninstall
    /// before anything is deleted.
    /// </summary>
    public static int Uninstall(string root)
    {
        root = ValidateRoot(root); RequireStopped(root);
        List<string> versions = Versions(root);
        Dictionary<string, List<string>> owned = new Dictionary<string, List<string>>();
        // Only release-manifest objects plus the launcher's bookkeeping files are owned; every other path is out of scope.
        foreach (string version in versions) {
            CheckTree(version);
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string receipt = Path.Combine(version, "release.json"), game = Path.Combine(version, "Obtenix");
            // Without a release.json receipt, the file list comes from the current release.
            Release release = File.Exists(receipt) ? Playtest.ParseManifest(File.ReadAllText(receipt)) : Playtest.CurrentRelease;
            if (release == null) throw new IOException("Check for updates before uninstalling this legacy installation.");
            if (File.Exists(receipt) && release.sha256 != Path.GetFileName(version)) throw new IOException("Installation receipt does not match its folder.");
            foreach (string relative in release.files.Keys) paths.Add(Playtest.SafePath(game, relative));
            foreach (string relative in new[] { "complete", "release.json", "update-result.json" }) paths.Add(Path.Combine(version, relative));
            owned.Add(version, new List<string>(paths));
        }
        DeltaUpdater.ClearCache(root, null); Playtest.CleanupWork(root);
        foreach (KeyValuePair<string, List<string>> installation in owned) {
            // Only listed files are deleted; anything else keeps its directory alive.
            foreach (string path in installation.Value) if (File.Exists(path)) File.Delete(path);
            RemoveEmptyDirectories(installation.Key);
        }
        if (File.Exists(Path.Combine(root, "latest-sequence.txt"))) File.Delete(Path.Combine(root, "latest-sequence.txt"));
        return versions.Count;
    }

    /// <summary>
    /// Removes children before their parent, so folders emptied by the pass also go, including the
    /// version folder itself.
    /// </summary>
    private static void RemoveEmptyDirectories(string root)
    {
        foreach (string directory in Directory.GetDirectories(root)) RemoveEmptyDirectories(directory);
        if (Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
    }

    /// <summary>
    /// Kept apart from the install root, so the pointer file stays in place when the game is moved.
    /// </summary>
    public static string SettingsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtenixLauncher");
}
