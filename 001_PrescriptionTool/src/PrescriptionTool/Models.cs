/*
 * Holds user settings and the shape of an update manifest, both as plain property bags.
 */
using System;

internal sealed class ToolSettings
{
    public string AppDir { get; set; }
    public string Doctor { get; set; }
    public string OutputDir { get; set; }
    public int ModeIndex { get; set; }
    public int PrintLayoutIndex { get; set; }
    public bool SplitAnesthesia { get; set; }
    public bool PrintSecondCopy { get; set; }
    public string UpdateManifestUrl { get; set; }

    /// <summary>
    /// A serializer that creates the object through this constructor and sets only some properties
    /// leaves the rest at these defaults; AppDir and OutputDir start null.
    /// </summary>
    public ToolSettings()
    {
        Doctor = "";
        ModeIndex = 1;
        PrintLayoutIndex = 1;
        SplitAnesthesia = true;
        PrintSecondCopy = false;
        UpdateManifestUrl = "https://updates.example/prescription-tool/version.json";
    }
}

internal sealed class UpdateManifest
{
    public string Version { get; set; }
    public string DownloadUrl { get; set; }
    public string PageUrl { get; set; }
    public string ReleaseNotes { get; set; }
}
