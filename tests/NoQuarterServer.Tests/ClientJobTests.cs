using GameCommons.CustomContent;
using NoQuarter.Net;
using NoQuarter.Server;
using Xunit;

namespace NoQuarterServer.Tests;

/// <summary>Jobs 7 to 12: a client against the server as the program starts it, on 127.0.0.1.</summary>
public class ClientJobTests
{
    [Fact]
    public void ConnectWelcomesCountsAndRefusesAWrongVersionAWrongContentAndAFullServer()
    {
        using var server = new TestServer("--max-connections", "2", "--server-name", "Test Hall", "--motd", "Be kind");
        var ann = server.Connect("Ann");
        Assert.Equal("Ann", ann.Welcome.Name);
        Assert.Equal("Test Hall", ann.Welcome.ServerName);
        Assert.Equal("Be kind", ann.Welcome.Motd);
        Assert.Equal(1, ann.Next(MsgType.OnlineCount).OnlineCount.Players);

        var stale = server.Connect("Old", c => c.Net.ProtocolVersion = Protocol.WireVersion - 1);
        Assert.Equal(Reasons.Version, Reasons.CodeOf(stale.Refused));
        var modded = server.Connect("Mod", c => c.Hello.BaseHash = Hash32.FromPrefix(1));
        Assert.Equal("content: server test", modded.Refused);

        var bob = server.Connect("Bob");
        Assert.NotEqual(ann.Welcome.PlayerId, bob.Welcome.PlayerId);
        Assert.Equal(2, ann.Next(MsgType.OnlineCount).OnlineCount.Players);
        var third = server.Connect("Cid");
        Assert.Equal(Reasons.Full, Reasons.CodeOf(third.Refused));
        Assert.Equal(2, server.Host.Sessions.Count);
    }
}
