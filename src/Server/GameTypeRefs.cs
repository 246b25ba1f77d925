using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server;

/// <summary>A package as the catalogue and the wire show it.</summary>
public static class GameTypeRefs
{
    public static GameTypeRef From(PackageSnapshot package, GameTypeSummary summary)
    {
        GameTypeManifest manifest = package.Manifest;
        return new GameTypeRef
        {
            ContentHash = package.Hash,
            Name = manifest.Name ?? "",
            Author = manifest.Author ?? "",
            Version = manifest.Version ?? "",
            ArchiveBytes = (uint)Math.Max(0, summary.ArchiveBytes),
            HasScripts = summary.HasScripts,
            TuningChanges = (ushort)Math.Clamp(summary.TuningChanges, 0, ushort.MaxValue),
            LuaFiles = Count(summary.LuaFiles),
            JsonFiles = Count(summary.JsonFiles),
            Removed = Count(summary.Removed),
            SpriteFiles = Count(summary.ImageFiles),
            // A type that names one view only says so; any other list plays in both.
            Views = manifest.Views.Count != 1 ? default
                : manifest.Views[0] == "2d" ? GameTypeViews.Only2D
                : manifest.Views[0] == "3d" ? GameTypeViews.Only3D : default,
        };
    }

    /// <summary>The package's own description, or "".</summary>
    public static string Description(PackageSnapshot package) => package?.Manifest.Description ?? "";

    private static byte Count(int value) => (byte)Math.Clamp(value, 0, byte.MaxValue);
}
