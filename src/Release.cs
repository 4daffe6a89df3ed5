/*
 * Data shapes for release manifests; property names are lowercase to match the JSON keys that
 * JavaScriptSerializer maps by name. Release describes a build with per-file entries, delta and
 * asset descriptors and notes, while SignedRelease pairs a payload string with its signature.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal sealed class Release
{
    public long sequence { get; set; }
    public string version { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
    public Dictionary<string, string> files { get; set; }
    public DeltaDescriptor delta { get; set; }
    public DeltaDescriptor assets { get; set; }
    public PatchNotes notes { get; set; }
}

internal sealed class PatchNotes
{
    public long sequence { get; set; }
    public string title { get; set; }
    public string body { get; set; }
}

internal sealed class SignedRelease
{
    public string payload { get; set; }
    public string signature { get; set; }
}
