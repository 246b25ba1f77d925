/*
 * Declares two listen modes and four rendezvous states.
 */
namespace NoQuarter.Server
{
	public enum ListenMode
	{
		Lan,
		Offline,
	}

	public enum RendezvousState
	{
		Connecting,
		Listed,
		Refused,
		Offline,
	}
}
