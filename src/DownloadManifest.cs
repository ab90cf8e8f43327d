/*
 * Maps a serialized manifest's nested downloads, windows and nativeVersion members onto these
 * classes, so a deserializer exposes the version as Downloads.Windows.NativeVersion.
 */
using System.Runtime.Serialization;

// ═══════════════════════════════════════════════════════════════
// Download Manifest — version metadata per platform
// ═══════════════════════════════════════════════════════════════

[DataContract]
internal sealed class DownloadManifest
{
    [DataMember(Name = "downloads")]
    public DownloadPlatforms Downloads;
}

[DataContract]
internal sealed class DownloadPlatforms
{
    [DataMember(Name = "windows")]
    public DownloadFile Windows;
}

[DataContract]
internal sealed class DownloadFile
{
    /// <summary>
    /// Stays null if the manifest omits this member, as do Downloads and Windows, so readers check
    /// each level.
    /// </summary>
    [DataMember(Name = "nativeVersion")]
    public string NativeVersion;
}
