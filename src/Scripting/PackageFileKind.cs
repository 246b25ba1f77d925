namespace NoQuarter.Scripting
{
	/// <summary>one allow-list position of the package compiler (Declarations.lua
	/// 5051-5082): which carrier payloads may be handed over and which only
	/// prepared.</summary>
	public enum PackageFileKind
	{
		/// <summary>
		/// Forbidden is 0, so a defaulted kind refuses the file.
		/// </summary>
		Forbidden,
		Metadata,
		TuningPatch,
		Content,
		Image,
		Model,
	}
}
