using System;

namespace GameCommons.CustomContent
{
    /// <summary>What a path in an archive is: kept, passed over, or a reason to refuse the archive.</summary>
    public enum PathVerdict
    {
        Keep,
        Skip,
        Refuse,
    }

    /// <summary>
    /// What <see cref="PackageArchive"/> asks of an archive: the caller's limits, the manifest's
    /// name, and what each path is.
    /// </summary>
    public sealed class ArchiveRules
    {
        public string ManifestName;
        public int MaxFiles;
        public int MaxArchiveBytes;
        public long MaxTotalBytes;
        /// <summary>The most one file may unpack to, chosen by its path.</summary>
        public Func<string, int> MaxBytesFor;
        /// <summary>Keep, skip or refuse a path; with none, every path is kept.</summary>
        public Func<string, PathVerdict> Classify;

        public PathVerdict Verdict(string path) { return Classify != null ? Classify(path) : PathVerdict.Keep; }

        public int MaxBytes(string path) { return MaxBytesFor != null ? MaxBytesFor(path) : MaxArchiveBytes; }
    }
}
