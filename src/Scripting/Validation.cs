using System.Text;
using GameCommons.CustomContent;
using GameCommons.Lua;

namespace NoQuarter.Scripting;

/// <summary>How much review a package gets before placement.</summary>
public enum ValidationLevel
{
    /// <summary>Spec size limits, archive shape and manifest vocabulary.</summary>
    Package = 1,
    /// <summary>Package plus a clean top-level load and the world budget.</summary>
    Load = 2,
    /// <summary>Load plus a separate bounded match smoke test.</summary>
    Smoke = 3,
    Static = Package,
    Direct = Load,
    Simulation = Smoke,
}

public sealed class ValidationOptions
{
    public PackageLimits Limits = PackageLimits.Protocol;

    /// <summary>Parse script files through the Lua front end.</summary>
    public bool ParseLua = true;

    /// <summary>Decode image files as untrusted PNG data.</summary>
    public bool DecodeImages = true;

    /// <summary>Limits for the load and smoke stages.</summary>
    public LuaLimits LuaLimits = LuaLimits.Default;

    public ContentSmokeTest.Options Smoke = new();

    /// <summary>Sprite keys the game itself provides.</summary>
    public ICollection<string>? KnownBaseTextures;

    /// <summary>Game-specific checks run after the common content ones.</summary>
    public Func<ContentDatabase, IEnumerable<string>>? ExtraChecks;

    public ILuaLog? Log;
}

public sealed class ValidationReport
{
    public ValidationLevel Level;
    public readonly List<string> Errors = [];
    public readonly List<string> Warnings = [];
    public GameTypeSummary? Summary;
    public ContentSmokeTest.Result? Smoke;

    /// <summary>
    /// Warnings never block acceptance; only errors do.
    /// </summary>
    public bool Accepted => Errors.Count == 0;

    public string ToText()
    {
        var sb = new StringBuilder();
        // The header line shows the level as its number, such as "(level 2)".
        sb.Append(Accepted ? "Accepted" : "Rejected").Append(" (level ").Append((int)Level).Append(")\n");
        foreach (var e in Errors) sb.Append("error: ").Append(e).Append('\n');
        foreach (var w in Warnings) sb.Append("warning: ").Append(w).Append('\n');
        if (Smoke != null)
            sb.Append($"smoke: {Smoke.Ticks} ticks, p99 {Smoke.P99TickMs:0.00} ms/tick, peak {Smoke.PeakActors} actors, " +
                      $"peak {Smoke.PeakCallInstructions:N0} instructions/call and {Smoke.PeakTickInstructions:N0}/tick\n");
        return sb.ToString();
    }

    /// <summary>
    /// The same report cut to fit within maxBytes of UTF-8. Errors come
    /// first, then warnings.
    /// </summary>
    public string ToShortText(int maxBytes = 2000)
    {
        var sb = new StringBuilder();
        foreach (var line in Errors.Select(e => "error: " + e).Concat(Warnings.Select(w => "warning: " + w)))
        {
            string next = line + "\n";
            // Keeps 8 bytes spare so the closing "…" line, 4 bytes in UTF-8, still fits within
            // maxBytes.
            if (Encoding.UTF8.GetByteCount(sb.ToString() + next) > maxBytes - 8)
            {
                sb.Append("…\n");
                break;
            }
            sb.Append(next);
        }
        // The last newline is trimmed, so the result never ends in an empty line.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Repeated messages are kept once, so the same error found twice reads once.
    /// </summary>
    internal void Error(string message) { if (!Errors.Contains(message)) Errors.Add(message); }
    internal void Warning(string message) { if (!Warnings.Contains(message)) Warnings.Add(message); }
}
