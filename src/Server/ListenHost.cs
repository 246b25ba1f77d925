using System.Net;
using NoQuarter.Net;
using NoQuarter.Scripting;

namespace NoQuarter.Server;

/// <summary>
/// A listen server hosted by a player on their own PC: one <see cref="ServerHost"/> on its own
/// thread with a single room the host starts in. LAN hosts bind all interfaces and answer
/// discovery; other hosts bind loopback.
/// </summary>
public sealed class ListenHost : IDisposable
{
    public const int MaxConnections = 18;

    private readonly ServerHost host;
    private readonly ServerRunner runner;
    private bool stopped;

    private ListenHost(ServerHost host, ServerRunner runner, ListenMode mode,
        IReadOnlyList<IPAddress> lan)
    {
        this.host = host;
        this.runner = runner;
        Mode = mode;
        LanAddresses = lan;
    }

    public ListenMode Mode { get; }
    /// <summary>The port actually taken (the preferred one or the first free fallback).</summary>
    public int Port => host.Port;
    /// <summary>The addresses a LAN invite offers, best first (auto-detected LAN hosts only).</summary>
    public IReadOnlyList<IPAddress> LanAddresses { get; }
    public bool IsRunning => runner.IsRunning;
    public Exception? Crash => runner.Crash;

    /// <summary>The host link's standing with the service (see <see cref="RendezvousLink.Current"/>).</summary>
    public RendezvousStatus? Rendezvous => host.RendezvousLink?.Current;
    internal ServerHost Host => host;

    // =================================================================================
    // Starting
    // =================================================================================

    /// <summary>Builds, starts and thread-runs a listen server: the settings get the same checks
    /// joining clients get, a scripted game type goes into a store of its own, and the preferred
    /// port is tried first, then each of the fallback ports.</summary>
    public static ListenHost Start(ListenOptions options, out string? error)
    {
        // The secret feeds PlayerKey.Derive for the host key, so a missing or short one is a
        // caller error and throws rather than coming back as a user-facing error.
        ArgumentNullException.ThrowIfNull(options);
        if (options.Content == null)
            throw new ArgumentException("a listen host needs its content", nameof(options));
        if (options.HostSecret == null || options.HostSecret.Length < 16)
            throw new ArgumentException("a listen host needs the host's install secret", nameof(options));

        var settings = options.Settings;
        MemoryGameTypeStore? store = null;
        GameTypeContent content = options.Content;
        // A zero hash means the stock game type; only a scripted one needs the local package, and
        // its hash must match the settings, or joiners would be offered a different game.
        if (!settings.GameType.IsZero)
        {
            if (options.GameType == null || options.GameType.Hash != settings.GameType || options.BaseSource == null)
            {
                error = "That game type isn't available on this PC.";
                return null;
            }
            // The scripted content is checked for load errors before the settings, because
            // Normalize checks them against this content, not the stock one.
            content = GameTypeContent.Load(options.BaseSource, options.GameType);
            if (!content.Database.Report.IsUsable)
            {
                error = "That game type doesn't load: " + (content.Database.Report.Issues
                    .FirstOrDefault(i => i.Severity == IssueSeverity.Error)?.Message ?? "it has errors");
                return null;
            }
            store = StoreFor(options.GameType, options.BaseSource);
        }
        // Normalize may rewrite the settings in place; the host's settings go through the same
        // rules a joining client's would, and any message it returns stops the start.
        error = RoomSettingsRules.Normalize(ref settings, content, options.BadWords ?? BadWords.None, playersInRoom: 0);
        if (error != null) return null;

        var clock = options.Clock ?? new StopwatchClock();
        var log = options.Log ?? NullServerLog.Instance;
        var lan = options.Mode == ListenMode.Lan ? LocalAddresses.PrivateIPv4() : new List<IPAddress>();
        // An invite listed online carries the same addresses, unless the caller already gave some.
        if (options.Rendezvous is { LanAddresses.Count: 0 })
            options.Rendezvous.LanAddresses.AddRange(lan);

        var ports = new List<int> { options.PreferredPort };
        if (options.FallbackPorts != null) ports.AddRange(options.FallbackPorts);
        string? failure = null;
        // Each candidate gets a fresh config and ServerHost, since a host whose Start threw is not
        // reused; only the last socket error is kept for the message.
        foreach (var candidate in ports)
        {
            var config = BuildConfig(options, settings, candidate);
            var instance = new ServerHost(config, new ServerServices(
                clock, log, options.Content, options.Runners, store, null, options.BaseSource));
            try
            {
                instance.Start();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                failure = $"UDP {candidate}: {e.Message}";
                continue;
            }
            // The host key is derived only after Start succeeds, because it depends on the port
            // actually taken.
            config.ListenRoom!.HostKey = PlayerKey.Derive(options.HostSecret, IPAddress.Loopback.ToString(), instance.Port);
            log.Info($"listen host on {config.BindAddress}:{instance.Port} ({options.Mode}{(options.Rendezvous != null ? ", listed online" : "")})");
            var run = ServerRunner.Start(instance, clock, 0, log, "NQ listen server");
            return new ListenHost(instance, run, options.Mode, lan);
        }
        // Reached only when every candidate failed to bind, e.g. "tried UDP 8088, 8089" followed
        // by the last socket error.
        error = "No free port for the game (tried UDP " + string.Join(", ", ports) + "). " + failure;
        return null;
    }

    // =================================================================================
    // The store for a scripted game type
    // =================================================================================

    /// <summary>The store holding the scripted game type a listen host runs, as a curated entry
    /// so the trust model still decides what a joiner may download.</summary>
    public static MemoryGameTypeStore? StoreFor(PackageSnapshot? gameType, IContentSource? baseSource)
    {
        if (gameType == null) return null;
        // Curated policy keeps the download trust decision in the store even though the config
        // sets GameTypePolicy.Off.
        var store = new MemoryGameTypeStore(GameTypePolicy.Curated, PackageLimits.Protocol);
        store.AddCurated(gameType, gameType.Summarize(baseSource));
        return store;
    }

    internal static ServerConfig BuildConfig(ListenOptions options, RoomSettings settings, int port)
    {
        var discoverable = options.Mode == ListenMode.Lan;
        var config = new ServerConfig
        {
            Kind = ServerKind.Listen,
            Port = port,
            BindAddress = discoverable ? IPAddress.Any : IPAddress.Loopback,
            MaxConnections = MaxConnections,
            ServerName = string.IsNullOrWhiteSpace(options.HostName) ? "A player's PC" : options.HostName + "'s PC",
            ServerVersion = options.ServerVersion ?? "",
            BaseHash = options.Content.BaseHash,
            GameTypePolicy = GameTypePolicy.Off,
            MaxRooms = 1,
            // Every snapshot is a full one on a LAN host that isn't listed online.
            FullEvery = discoverable && options.Rendezvous == null ? 1 : 2,
            AnswerDiscovery = discoverable,
            ListenRoom = new ListenRoomSetup { Settings = settings, Password = options.Password ?? "" },
            Rendezvous = discoverable ? options.Rendezvous : null,
            BadWords = options.BadWords ?? BadWords.None,
            MaxHostedRooms = 0,
            Saves = options.Saves,
        };
        // Tune runs last, so it can override anything set above; the result isn't validated here.
        options.Tune?.Invoke(config);
        return config;
    }

    // =================================================================================
    // Stopping
    // =================================================================================

    /// <summary>Stops the server thread and then disposes the host.</summary>
    public void Stop()
    {
        if (stopped) return;
        stopped = true;
        runner.Abort();
        // The host is disposed only if the thread ends within two seconds; otherwise it is left
        // alone, and stopped stays set, so a second Stop does nothing.
        if (runner.Join(TimeSpan.FromSeconds(2)))
            host.Dispose();
    }

    public void Dispose() => Stop();
}
