using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

// Delta update structures
internal sealed class DeltaDescriptor
{
    public string url { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
}

internal sealed class DeltaChunk
{
    public string hash { get; set; }
    public int bytes { get; set; }
    public int packed { get; set; }
    public string inline { get; set; }
}

internal sealed class DeltaFile
{
    public long bytes { get; set; }
    public string sha256 { get; set; }
    public List<DeltaChunk> chunks { get; set; }
}

internal sealed class DeltaCatalog
{
    public int schema { get; set; }
    public string chunker { get; set; }
    public Dictionary<string, DeltaFile> files { get; set; }
}

internal sealed class LocalChunk
{
    public string path;
    public long offset;
    public int bytes;
}
