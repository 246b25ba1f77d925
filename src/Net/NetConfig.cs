using System;
using System.Net;
namespace NoQuarter.Net;

/// <summary>
/// Per-peer configuration. A peer on the server passes the server values, a client the
/// client values.
/// Transport-level only: the game-specific limits live in the layer above.
/// </summary>
public sealed class NetConfig
{
	/// <summary>
	/// Session identity, stamped into every handshake datagram and refused on mismatch, so two
	/// games sharing the default ports can never meet.
	/// </summary>
	public string AppId = "NoQuarter";
	/// <summary>
	/// The netcode's own protocol version. Not the game version and never negotiated: peers
	/// sharing an <see cref="AppId"/> but not a version refuse each other.
	/// </summary>
	public byte ProtocolVersion = 1;
	/// <summary>Address to bind; <see cref="IPAddress.Any"/> takes any interface.</summary>
	public IPAddress BindAddress = IPAddress.Any;
	/// <summary>UDP port to bind; 0 lets the OS pick (a test).</summary>
	public int Port;
	/// <summary>Whether to take new connection attempts (a server peer).</summary>
	public bool AcceptConnections;
	/// <summary>Whether to answer discovery requests.</summary>
	public bool AnswerDiscovery;
	/// <summary>Refuse new connections beyond this count.</summary>
	public int MaxConnections = 16;
	/// <summary>Datagram MTU the send budget packing targets.</summary>
	public int Mtu = 1200;
	/// <summary>Seconds of silence before a connection times out.</summary>
	public double TimeoutSeconds = 10.0;
	/// <summary>Seconds between keepalive sweeps.</summary>
	public double KeepAliveSeconds = 0.1;
	/// <summary>Seconds after sending a handshake packet before that packet may go out again.</summary>
	public double HandshakeResendSeconds = 0.5;
	/// <summary>Not-yet-granted handshakes one source may hold within <see cref="HandshakeWindowSeconds"/>.</summary>
	public int MaxHandshakesPerSource = 5;
	/// <summary>The window <see cref="MaxHandshakesPerSource"/> counts over.</summary>
	public double HandshakeWindowSeconds = 10.0;
	/// <summary>Granted connections one source may hold at a time; 0 refuses connections outright.</summary>
	public int MaxConnectionsPerSource = 4;
	/// <summary>A connection handshaking longer than this is timed out, so a source that never completes the handshake cannot hold a slot forever.</summary>
	public double ConnectTimeoutSeconds = 8.0;
	/// <summary>Simulated datagram loss, 0-1, debug and tests only.</summary>
	public double SimulatedLoss;
	/// <summary>Simulated latency in seconds, debug and tests only.</summary>
	public double SimulatedLatency;
	/// <summary>Simulated jitter in seconds added to each delayed datagram, debug and tests only.</summary>
	public double SimulatedJitter;
	/// <summary>
	/// Caps on inbound messages and fragments; see <see cref="InboundLimits.Server"/> and
	/// <see cref="InboundLimits.Client"/>.
	/// </summary>
	public InboundLimits Inbound;
	/// <summary>
	/// Injected clock (seconds since a stable origin); tests set their own.
	/// </summary>
	public Func<double> Clock;
	/// <summary>Hook invoked with each peer as it is created, before that peer takes a packet.</summary>
	internal Action<NetPeer> Created;
}

/// <summary>
/// What one peer may receive. Lengths are the whole message's length; a claim over either is a
/// bad packet.
/// </summary>
public sealed class InboundLimits
{
	/// <summary>A reliable message's length ceiling.</summary>
	public int MaxReliableMessageBytes;
	/// <summary>An unreliable message's length ceiling.</summary>
	public int MaxUnreliableMessageBytes;
	/// <summary>The most fragments one message may claim.</summary>
	public int MaxFragments;
	/// <summary>Whether an unreliable message may be fragmented at all.</summary>
	public bool AcceptUnreliableFragments;
	/// <summary>Most open (partly reassembled) messages per sender.</summary>
	public int MaxOpenReassemblies = 8;
	/// <summary>Bytes held across open reassemblies.</summary>
	public int MaxBufferedBytes = 65536;
	/// <summary>Sustained packets-per-second one remote address may send.</summary>
	public double PacketsPerSecond;
	/// <summary>Burst a fresh remote address may spend at once.</summary>
	public double PacketBurst;
	/// <summary>Sustained bytes-per-second per remote address.</summary>
	public double BytesPerSecond;
	/// <summary>Burst in bytes a fresh remote address may spend at once.</summary>
	public double ByteBurst;
	/// <summary>A reliable message must complete within this after its first fragment.</summary>
	public double ReliableReassemblySeconds = 5.0;
	/// <summary>An unreliable message likewise.</summary>
	public double UnreliableReassemblySeconds = 1.0;

	/// <summary>The server's limits: small messages, no unreliable fragments.</summary>
	public static InboundLimits Server() => new InboundLimits
	{
		MaxReliableMessageBytes = 2048,
		MaxUnreliableMessageBytes = 128,
		MaxFragments = 2,
		AcceptUnreliableFragments = false,
		PacketsPerSecond = 200,
		PacketBurst = 400,
		BytesPerSecond = 300 * 1024,
		ByteBurst = 600 * 1024,
	};

	/// <summary>The client's limits: room for full snapshots from its one server.</summary>
	public static InboundLimits Client() => new InboundLimits
	{
		MaxReliableMessageBytes = 16384,
		MaxUnreliableMessageBytes = 16384,
		MaxFragments = 16,
		AcceptUnreliableFragments = true,
		PacketsPerSecond = 2000,
		PacketBurst = 4000,
		BytesPerSecond = 4 * 1024 * 1024,
		ByteBurst = 8 * 1024 * 1024,
	};
}
