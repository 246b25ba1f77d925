/*
 * Declares an input verdict with pinned values and a byte-sized repeat state.
 */
using NoQuarter.Net;

namespace NoQuarter.Server
{
	public enum InputVerdict
	{
		Accepted = 0,
		BadSeq = 1,
	}

	public enum InputRepeat : byte
	{
		Fresh,
		Starved,
		Cleared,
	}
}
