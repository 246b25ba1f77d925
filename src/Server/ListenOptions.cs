using GameCommons.CustomContent;
using MoonSharp.Interpreter;
using NoQuarter.Net;
using NoQuarter.Scripting;
using System;

namespace NoQuarter.Server;

/// <summary>
/// What a listen room needs to behave: one directory and one room built with
/// the same rulings they get on a dedicated server, plus the pieces the
/// game provides — an arena source, a way to build the room's scripts, and
/// injectable clock, log, companion and save store.
/// </summary>
public sealed class ListenOptions
{
    public ListenMode Mode;
    public RoomSettings Settings;
    public PackageSnapshot? GameType;
    public IContentSource? BaseSource;
    /// <summary>The lobby name the room is listed under.</summary>
    public string HostName = null!;
    public string Password = "";
    public string ServerVersion = "";
    public StandardContent Content = null!;
    public IMatchRunnerFactory Runners = null!;
    public BadWords BadWords = BadWords.None;
    public IServerLog Log = null!;
    public IServerClock Clock = null!;
    public int PreferredPort = 8088; // falls back quietly when taken
    /// <summary>
    /// Tried in order after PreferredPort.
    /// </summary>
    public int[] FallbackPorts = new[] { 8089, 8090, 8091 };
    /// <summary>The per-launch secret; same ruling as the dedicated server.</summary>
    public byte[]? HostSecret;
    public RendezvousSetup? Rendezvous;
    /// <summary>Room state across hostings on the same machine;
    /// <c>null</c> keeps the room in memory only.</summary>
    public SaveStore? Saves;
    /// <summary>
    /// Lets the game adjust the server config before the room is built.
    /// </summary>
    public Action<ServerConfig>? Tune;
}
