using System.Collections.Generic;
using System.Linq;
using GameCommons.Lua;

namespace NoQuarter.Scripting
{
    /// <summary>What <see cref="ContentDatabase.Load"/> reads, and how.</summary>
    public sealed class ContentLoadOptions
    {
        public IContentSource Source;
        public ContentLoadMode Mode = ContentLoadMode.Full;
        /// <summary>Where script output and load problems go; the debug log when null.</summary>
        public ILuaLog Log;
        /// <summary>The scripts' budgets (Full mode); the defaults when null.</summary>
        public LuaLimits Limits;
        /// <summary>Load menus/ too: only a Full (shell) database runs them.</summary>
        public bool IncludeMenus;
    }

    /// <summary>One problem a load found, and in which file (null when none).</summary>
    public sealed class ContentIssue
    {
        public IssueSeverity Severity;
        public string Path;
        public string Message;

        public override string ToString() => Path != null ? Path + ": " + Message : Message;
    }

    /// <summary>What a load found wrong, in the order found; each issue is also written to the log.</summary>
    public sealed class ContentLoadReport
    {
        readonly ILuaLog log;
        readonly List<ContentIssue> issues = new List<ContentIssue>();

        public ContentLoadReport(ILuaLog log) { this.log = log; }

        public IReadOnlyList<ContentIssue> Issues => issues;
        /// <summary>Warnings leave the content usable; any error does not.</summary>
        public bool IsUsable => !issues.Any(i => i.Severity == IssueSeverity.Error);

        public void Error(string path, string message)
        {
            issues.Add(new ContentIssue { Severity = IssueSeverity.Error, Path = path, Message = message });
            log?.Error("[Content] " + message);
        }

        public void Warning(string path, string message)
        {
            issues.Add(new ContentIssue { Severity = IssueSeverity.Warning, Path = path, Message = message });
            log?.Warning("[Content] " + message);
        }
    }
}
