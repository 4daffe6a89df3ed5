/*
 * Detects a launcher started by an older launcher executable in the Downloads folder or on the
 * Desktop, and overwrites that older copy with the running one. FromParent reads the parent
 * process's executable path and passes it to Identify. Identify accepts the file only if it lies
 * outside the update root, inside one of those two folders, and its hash is listed in an embedded
 * resource. Refresh then copies the running assembly beside the target, checks the copy against
 * latest.json and swaps it in only if the target still has the hash recorded at identification.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

internal sealed class LegacyDownload
{
    readonly string path;
    /// <summary>
    /// Hash taken when the file was identified, so that Refresh leaves alone a file that has
    /// changed since.
    /// </summary>
    readonly string oldHash;

    LegacyDownload(string path, string hash)
    {
        this.path = path;
        oldHash = hash;
    }

    static string Downloads()
    {
        Guid downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        IntPtr result;
        // A nonzero HRESULT yields null, which Inside treats as no match; on success the
        // shell-allocated buffer is freed after copying.
        if (SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out result) != 0)
            return null;
        try { return Marshal.PtrToStringUni(result); }
        finally { Marshal.FreeCoTaskMem(result); }
    }

    static bool Inside(string file, string directory)
    {
        // Trimming and then appending one backslash makes "C:\D" match "C:\D\a.exe" but not
        // "C:\Dx\a.exe"; the comparison ignores case.
        return !String.IsNullOrEmpty(directory) && file.StartsWith(directory.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    internal static LegacyDownload Identify(string candidate, string updateRoot)
    {
        string file = Installation.ValidateRoot(candidate);
        // Files under the update root are rejected, so the managed installation itself is never
        // treated as a legacy copy.
        if (Inside(file, updateRoot))
            return null;
        if (!Inside(file, Downloads()) && !Inside(file, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)))
            return null;
        string hash = Playtest.HashFile(file);
        // Each resource line holds one hash, compared exactly against the HashFile result,
        // including case and whitespace.
        using (Stream manifest = typeof(LegacyDownload).Assembly.GetManifestResourceStream("Launcher.LegacySkylineHashes"))
        using (StreamReader reader = new StreamReader(manifest))
            for (string line; (line = reader.ReadLine()) != null;)
                if (line == hash)
                    return new LegacyDownload(file, hash);
        return null;
    }

    public static LegacyDownload FromParent(string root)
    {
        try
        {
            ProcessInfo info;
            int written;
            Process current = Process.GetCurrentProcess();
            try
            {
                // Information class 0 fills ProcessInfo, whose last field is read as the parent's
                // process ID; a nonzero status gives up.
                if (NtQueryInformationProcess(current.Handle, 0, out info, Marshal.SizeOf(typeof(ProcessInfo)), out written) != 0)
                    return null;
            }
            finally { if (current != null) current.Dispose(); }
            Process parent = Process.GetProcessById(info.parent.ToInt32());
            try { return Identify(parent.MainModule.FileName, root); }
            finally { if (parent != null) parent.Dispose(); }
        }
        catch (System.ComponentModel.Win32Exception) { }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (DllNotFoundException) { }
        return null;
    }

    public bool Refresh(string root)
    {
        LauncherRelease latest = LauncherUpdate.Parse(File.ReadAllText(Path.Combine(root, "latest.json")));
        string current = typeof(LegacyDownload).Assembly.Location;
        // Nothing is copied unless the running launcher is exactly the release that latest.json
        // describes.
        if (Playtest.HashFile(current) != latest.sha256)
            return false;
        Installation.ValidateRoot(path);
        // A missing or already changed target counts as done, so the result is true.
        if (!File.Exists(path) || Playtest.HashFile(path) != oldHash)
            return true;
        // A unique sibling name keeps the copy in the same directory for File.Replace.
        string next = path + "." + Guid.NewGuid().ToString("N") + ".next";
        try
        {
            File.Copy(current, next);
            if (new FileInfo(next).Length != latest.bytes || Playtest.HashFile(next) != latest.sha256)
                throw new IOException("Could not verify the replacement launcher.");
            // Re-hashing just before the swap narrows the window for outside changes; the null
            // argument means no backup is kept.
            if (Playtest.HashFile(path) == oldHash)
                File.Replace(next, path, null);
            return true;
        }
        finally { if (File.Exists(next)) File.Delete(next); }
    }
    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(IntPtr process, int kind, out ProcessInfo info, int size, out int written);
    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr token, out IntPtr result);
    struct ProcessInfo { public IntPtr reserved, peb, reserved2, reserved3, pid, parent; }
}
