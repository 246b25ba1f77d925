using System.Collections.Generic;

namespace NoQuarter.Scripting
{
	/// <summary>What the content loader reads from: the standard install, a game type's own
	/// pack, a stored upload, or — later — a copy fetched from a file service. Only these
	/// read methods differ; the preload and its entry files are shared, so the same type
	/// preloads from all of them.</summary>
	public interface IContentSource
	{
		string Label { get; }
		/// <summary>
		/// Check before ReadText; paths are relative to the source.
		/// </summary>
		bool Exists(string path);
		string ReadText(string path);
		/// <summary>
		/// ext filters by extension; recursive also walks subfolders.
		/// </summary>
		IEnumerable<string> List(string folder, string ext, bool recursive = false);
		/// <summary>names where a file came from when a preload check fails, so the
		/// mistake (a pack file that shadows a standard one) can be told apart from a
		/// genuine miss.</summary>
		string OriginOf(string path);
	}

	/// <summary>How the preload treats which files.</summary>
	public enum ContentLoadMode
	{
		/// <summary>the whole program body: a present component is preloaded
		/// (character_proto.lua, at the menu).</summary>
		Full,
		/// <summary>only what the program's own flow preloads: the class list, the fighters
		/// and their animations, the four mechanisms.</summary>
		Presentation,
	}
}
