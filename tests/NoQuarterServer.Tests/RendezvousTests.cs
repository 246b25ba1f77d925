/*
 * Checks the server's rendezvous service for games run on players' machines, over loopback, with
 * TestServer's clock driving the server. The first test plays the host link by hand: it registers
 * a room, a joiner lists and joins it, and both ends get matching introductions. The relay then
 * forwards between just those two ends within a byte budget, until the link drops and the listing
 * goes. The second test starts a real ListenHost that registers itself, and a joiner reaches it
 * through a relay route.
 */
using System.Net;
using NoQuarter.Net;
using NoQuarter.Server;
using Xunit;

namespace NoQuarterServer.Tests;

/// <summary>Jobs 17 and 18: games on players' PCs listed by the server as the program starts it, on 127.0.0.1.</summary>
public class RendezvousTests
{
    /// <summary>A client with this key that the test pumps itself (a host link, or the listen host's own player).</summary>
    static TestClient Client(int port, string name, PlayerKey key, Action pump, Func<double> clock = null, HelloRole role = HelloRole.Player)
    {
        // The setup uses the content's base hash; the key and role are overwritten after it, so
        // one helper serves both hosts and players.
        var setup = TestClient.Setup.For(name, ServerRig.Content.BaseHash, clock);
        setup.Hello.PlayerKey = key;
        setup.Hello.Role = role;
        return new TestClient(new IPEndPoint(IPAddress.Loopback, port), setup, pump, ServerRig.Content.Index);
    }

    [Fact]
    public void AHostedGameIsListedItsJoinerIntroducedAndItsRelayKeptToTheTwoEnds()
    {
        using var server = new TestServer();
        // host is declared first so the pump lambda can refer to it; each pump steps the server,
        // then the link.
        TestClient host = null;
        using var link = host = Client(server.Host.Port, "Hana", PlayerKey.Derive(new byte[16], "link", 1),
            () => { server.Pump(); host.Update(); }, () => server.Clock.Now, HelloRole.Host);
        Assert.True(host.Until(() => host.Connection.State == ConnectionState.Connected));
        // The summary names a different host, yet the listing below shows the link's hello name,
        // so the server uses the name from the hello.
        host.Send(new HostRegister
        {
            Room = new RoomSummary { Name = "Den", HostName = "someone else", ArenaName = "Yard", Players = 1, MaxPlayers = 8 },
            LanEndPoints = [],
        });
        var registered = host.Next(MsgType.HostRegistered).HostRegistered;
        // The public endpoint the server reports carries the host's local port, as seen over
        // loopback.
        Assert.Equal((ErrorCode.Ok, host.Peer.LocalPort), (registered.Code, registered.Public.ToEndPoint().Port));

        var joiner = server.Connect("Jonas");
        joiner.Send(new ListGames());
        var row = joiner.Next(MsgType.GameList).GameList.Rooms.Single();
        Assert.Equal((registered.ListedRoomId, "Den", "Hana", true), (row.RoomId, row.Name, row.HostName, row.Hosted));

        joiner.Send(new JoinGame { Seq = 7, RoomId = row.RoomId, Password = "" });
        var toHost = joiner.Next(MsgType.HostIntro).HostIntro;
        var toJoiner = host.Next(MsgType.JoinerIntro).JoinerIntro;
        Assert.Equal((7, host.Peer.LocalPort), (toHost.Seq, toHost.Host.ToEndPoint().Port));
        Assert.Equal((toHost.IntroId, toHost.RelayId, joiner.Peer.LocalPort), (toJoiner.IntroId, toJoiner.RelayId, toJoiner.Joiner.ToEndPoint().Port));
        // Zero is not a valid relay id here.
        Assert.NotEqual(0u, toHost.RelayId);

        // The relay passes a datagram only between its two ends, and within each direction's budget.
        var relay = server.Host.Rendezvous;
        double now = server.Clock.Now;
        var joinerAt = new IPEndPoint(IPAddress.Loopback, joiner.Peer.LocalPort);
        // From the joiner the relay returns the host's endpoint, and from the host the joiner's. A
        // sender at any other port gets null.
        Assert.Equal(host.Peer.LocalPort, relay.Forward(joinerAt, toHost.RelayId, 100, now)?.Port);
        Assert.Equal(joiner.Peer.LocalPort, relay.Forward(new IPEndPoint(IPAddress.Loopback, host.Peer.LocalPort), toHost.RelayId, 100, now)?.Port);
        Assert.Null(relay.Forward(new IPEndPoint(IPAddress.Loopback, 9), toHost.RelayId, 100, now));
        // After 100 bytes in this direction, a datagram the size of the whole per-second budget no
        // longer fits.
        Assert.Null(relay.Forward(joinerAt, toHost.RelayId, server.Host.Config.RelayBytesPerSecond, now));

        // The host's link goes: its game leaves the list at once.
        host.Peer.Disconnect(host.Connection, "bye");
        // Disconnecting the link drops the listing without any further message from the host.
        Assert.True(host.Until(() => relay.LinkCount == 0));
        Assert.False(relay.IsListed(row.RoomId));
    }

    [Fact]
    public void AListenHostOpensItsRoomListsItOnlineAndTakesTheJoinerThroughTheRelay()
    {
        using var server = new TestServer();
        var secret = new byte[16];
        secret[0] = 7;
        var options = new ListenOptions
        {
            Mode = ListenMode.Lan, Settings = ServerRig.Settings(ServerRig.Content), Content = ServerRig.Content,
            HostName = "Hana", HostSecret = secret, PreferredPort = 0, FallbackPorts = [],
            Rendezvous = new RendezvousSetup
            {
                Server = new IPEndPoint(IPAddress.Loopback, server.Host.Port), LanAddresses = [IPAddress.Loopback],
                Hail = RendezvousSetup.HailFor("Hana", ServerRig.Content.BaseHash, "test", secret, "127.0.0.1", server.Host.Port),
            },
            Tune = c => c.BindAddress = IPAddress.Loopback,
        };
        // Start reports failure through the out string; null means the listen host is up.
        using var listen = ListenHost.Start(options, out var error);
        Assert.Null(error);

        // The game's own client joins first, as the host: its room opens. Then the link lists it online.
        TestClient me = null;
        // Until the room opens, only the player's own client is pumped. After that, the pump also
        // steps the TestServer so the listen host's link can be listed.
        Action pump = () => { me.Update(); Thread.Sleep(1); };
        // The key is derived from the host secret with the loopback address and listen port; the
        // GameJoined reply confirms this player is taken as host.
        using var player = me = Client(listen.Port, "Hana", PlayerKey.Derive(secret, "127.0.0.1", listen.Port), () => pump());
        var room = me.Next(MsgType.GameJoined).GameJoined;
        Assert.True(room.IsHost);
        pump = () => { server.Pump(); me.Update(); };
        Assert.True(me.Until(() => listen.Rendezvous.State == RendezvousState.Listed));
        ushort listed = listen.Rendezvous.ListedId;
        Assert.True(server.Host.Rendezvous.IsListed(listed));

        // A joiner on the real clock, like the listen host: it is introduced, and reaches the host through the relay.
        var joiner = server.Connect("Jonas", c => c.Net.Clock = null);
        joiner.Send(new JoinGame { Seq = 3, RoomId = listed, Password = "" });
        var intro = joiner.Next(MsgType.HostIntro).HostIntro;
        Assert.Equal(listen.Port, intro.Host.ToEndPoint().Port);
        Assert.NotEqual(0u, intro.RelayId);
        // The relay route stands in for the host's address; the encoded hello is sent as the
        // connect data.
        joiner.Peer.Connect(joiner.Peer.AddRelayRoute(intro.RelayId, options.Rendezvous.Server), MessageCodec.EncodeHello(joiner.Hello));
        // The joiner also holds a welcome from the rendezvous server, so the filter picks the
        // listen server's welcome.
        var welcome = joiner.Next(MsgType.ServerWelcome, m => m.ServerWelcome.ServerKind == ServerKind.Listen).ServerWelcome;
        Assert.Equal(room.RoomId, welcome.ListenRoomId);

        listen.Stop();
        // Stopping the listen host removes its listing once the server notices.
        Assert.True(joiner.Until(() => !server.Host.Rendezvous.IsListed(listed)));
        Assert.False(listen.IsRunning);
    }
}
