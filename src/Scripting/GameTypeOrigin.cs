using GameCommons.CustomContent;

namespace NoQuarter.Scripting
{
	/// <summary>where a type's source came from:
	/// standard always wins by name, a "_mine" pack file next, then a
	/// downloaded copy.</summary>
	public enum GameTypeOrigin
	{
		/// <summary>
		/// Earlier members win when two origins give the same name.
		/// </summary>
		Standard,
		Mine,
		Downloaded,
	}
}
