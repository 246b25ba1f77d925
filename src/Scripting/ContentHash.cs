using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameCommons.CustomContent;

namespace NoQuarter.Scripting
{
    /// <summary>The identities content goes by: the base files, a game type's package, and the two together.</summary>
    public static class ContentHash
    {
        public const string BaseTag = "NQBASE/1\n";
        public const string PackageTag = "NQGT/1\n";
        public const string KeyTag = "NQKEY/1\n";

        /// <summary>Every file of a base source, as its text reads.</summary>
        public static Hash32 OfBase(IContentSource source)
        {
            var paths = source.List("", "", true).OrderBy(p => p, System.StringComparer.Ordinal).ToList();
            return PackageHash.Of(BaseTag, paths, path => Encoding.UTF8.GetBytes(source.ReadText(path)));
        }

        /// <summary>A game type package's files, as stored.</summary>
        public static Hash32 OfPackage(IReadOnlyDictionary<string, byte[]> files) => PackageHash.Of(PackageTag, files);

        /// <summary>The key of base content with a package on it (zero for none).</summary>
        public static Hash32 KeyOf(Hash32 baseHash, Hash32 packageHash) => PackageHash.Of(KeyTag, new Dictionary<string, byte[]>
        {
            ["base"] = baseHash.ToArray(),
            ["package"] = packageHash.ToArray(),
        });
    }
}
