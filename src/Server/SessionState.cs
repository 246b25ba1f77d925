using GameCommons.CustomContent;
using GameCommons.Protocol;
using NoQuarter.Net;

namespace NoQuarter.Server
{
	public enum SessionState
	{
		/// <summary>
		/// Moves forward from Online through InRoom and InMatch to Ended.
		/// </summary>
		Online,
		InRoom,
		InMatch,
		Ended,
	}
}
