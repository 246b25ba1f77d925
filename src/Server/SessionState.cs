using GameCommons.CustomContent;
using NoQuarter.Net;

namespace NoQuarter.Server
{
	public enum SessionState
	{
		/// <summary>
		/// Moves forward from Online through InRoom and InMatch to Ended.
		/// </summary>
		Online,
		/// <summary>The lobby's name for Online: free to list, create and join.</summary>
		Free = Online,
		InRoom,
		InMatch,
		Ended,
	}
}
