namespace NoQuarter.Net
{
	/// <summary>The two token buckets both ends must agree on: the
	/// reliable valve the sender shapes itself to and the server polices.</summary>
	public static class RateLimits
	{
		/// <summary>
		/// Refill rate of 20 tokens a second with room for 40, so a full bucket allows a 40-message
		/// burst and then 20 per second.
		/// </summary>
		public const double ReliablePerSecond = 20;
		public const double ReliableBurst = 40;
		public const int FloodPerSecond = 200;

		public const int ChatLinesPerSession = 5;
		public const int ChatLinesPerIp = 10;
		public const double ChatWindowSeconds = 5;

		/// <summary>
		/// Steady input rate; InputFloodPerSecond is the higher ceiling above it.
		/// </summary>
		public const int InputPerSecond = 90;
		public const int InputFloodPerSecond = 600;

		/// <summary>the listing requests (browse, live browse, url query): all of them
		/// together.</summary>
		public const double ListsPerSecond = 1;
	}
}
