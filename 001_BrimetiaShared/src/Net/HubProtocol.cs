using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brimetia.Shared.Net;

public sealed record HubIncarnation(Guid Id, string Name, float Hp, float MaxHp, string[] Items);

/// <summary>
/// Discovery and UdpPort are false and 0 when not supplied.
/// </summary>
public sealed record HubResponse(string Name, HubIncarnation[] Incarnations,
                                 bool Discovery = false, int UdpPort = 0);

// --- client distribution ---------------------------------------------------

public sealed record ClientRelease(int Code, string Name)
{
    // Relative path a browser uses to fetch the client for the given
    // platform, or null when the platform has no published client.
    public string? DownloadPath(string platform)
    {
        var file = ClientFiles.For(platform);
        // For release code 7 on "android" this gives "download/chaosward.apk?v=7"; the code in the
        // query makes each release a distinct URL.
        return file == null ? null : $"download/{file}?v={Code}";
    }
}

public static class ClientFiles
{
    public const string Android = "chaosward.apk";

    // The `brimetia.*` names are the older file names; `For` only hands out
    // the current ones.
    public const string Windows    = "chaosward-windows.zip";
    public const string LegacyAndroid = "brimetia.apk";
    public const string LegacyWindows = "brimetia-windows.zip";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Android", "Windows" or any other platform string
    /// maps to null.
    /// </summary>
    public static string? For(string platform) => platform switch
    {
        "android" => Android,
        "windows" => Windows,
        _ => null
    };
}

// --- item tooltips ----------------------------------------------------------

public sealed record ItemLine(string DefId, string Name, int Quantity, int Weight,
                              Guid? ArtifactId = null, bool Bound = false,
                              string? SlotKind = null, int Calibre = 0, int VolumeBonus = 0,
                              string? Rarity = null, Guid? BodyId = null, string? Effects = null);
public sealed record ContainerView(Guid Id, string Kind, string Name, int Used, int Capacity, ItemLine[] Items);
