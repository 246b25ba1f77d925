using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server;

/// <summary>The '--validate' mode of the server binary: validates one game type and
/// writes the report, so a package that crashes the process does not take the server down.</summary>
public static class ValidatorChild
{
    /// <returns>The process exit code: 0 accepted, 1 refused or bad, 3 the report could not be written.</returns>
    public static int Run(string archivePath, string dataDir, string reportPath, PackageLimits limits)
    {
        // Like a match worker, sheddable by the kernel under memory pressure.
        MatchWorker.VolunteerForOom();
        string text;
        int code;
        try
        {
            var lines = new List<string>();
            // The signature is not checked, because the archive was written by the server from a
            // package it already holds.
            var package = PackageSnapshot.FromArchive(File.ReadAllBytes(archivePath), limits, lines);
            if (package == null)
            {
                // Every loader error goes on its own line with the prefix. Example: two errors
                // give "error: a\nerror: b".
                text = "error: " + string.Join("\nerror: ", lines);
                code = 1;
            }
            else
            {
                var options = new ValidationOptions
                {
                    Limits = limits,
                    ParseLua = true,
                    DecodeImages = true,
                    Log = new GameCommons.Lua.CollectingLuaLog(),
                    // The limits the wire protocol enforces, so a type that would break a
                    // match gets to know when it is still in the queue.
                    ExtraChecks = NetcodeChecks,
                };
                var report = GameTypeValidator.Validate(package, ContentSources.LoadBase(dataDir), ValidationLevel.Smoke, options);
                // An accepted type gets the full report; a refused one gets a short report of up
                // to 2000 characters.
                text = report.Accepted ? report.ToText() : report.ToShortText(2000);
                code = report.Accepted ? 0 : 1;
            }
        }
        catch (Exception ex)
        {
            // Any exception is reported as a refusal with code 1, so only a real crash of the
            // process gives another exit code.
            text = "error: the validator failed: " + ex.Message;
            code = 1;
        }
        try
        {
            // The report goes by file because the parent throws away standard output.
            File.WriteAllText(reportPath, text);
        }
        catch (Exception)
        {
            // Code 3 is neither 0 nor 1, so the parent counts a report that could not be written
            // as a crash.
            return 3;
        }
        return code;
    }

    /// <summary>The limits the network protocol puts on a game type: every quantised
    /// field in at most 24 bits, and content that can be indexed.</summary>
    public static IEnumerable<string> NetcodeChecks(ContentDatabase db)
    {
        var lines = new List<string>();
        foreach (var arena in db.Arenas.All)
        {
            try
            {
                // Each arena is checked on its own, so one failing arena does not hide the
                // problems of the others.
                var table = QuantTable.Build(arena, db);
                foreach (QuantField f in Enum.GetValues(typeof(QuantField)))
                {
                    // Every field of every arena is checked, so one arena can add several lines.
                    if (table[f].Bits > 24)
                        lines.Add($"arena '{arena.id}': {f} would need {table[f].Bits} bits (at most 24): the arena or a number is too big");
                }
            }
            catch (Exception e)
            {
                lines.Add($"arena '{arena.id}' can't be sent over the network: " + e.Message);
            }
        }
        try
        {
            // The index is built only to see whether it throws; what it returns is not used.
            ContentIndex.Build(db, null);
        }
        catch (Exception e)
        {
            lines.Add("the content can't be indexed for the network: " + e.Message);
        }
        // An empty list means the network checks found nothing.
        return lines;
    }
}
