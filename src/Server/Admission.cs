/*
 * Declares a three-way verdict with no fixed values: accept, drop or flood.
 */
namespace NoQuarter.Server
{
	public enum Admission
	{
		Accept,
		Drop,
		Flood,
	}
}
