/*
 * Bundles what a room shares with its server: config, outbox, player id allocator and stats, plus
 * a services object from which the clock, log, content and runner factory are read on each access.
 * MatchLoads is built once per instance, and draining is asked afresh at every read.
 */
using System;
using NoQuarter.Net;

namespace NoQuarter.Server
{
    // What one match room shares with its server: the match runners, the load
    // gate, the allocator, the clock.
    public sealed class RoomServices
    {
        private readonly Func<bool> draining;

        public RoomServices(ServerConfig config, IServerServices services, Outbox outbox,
            IdAllocator playerIds, ServerStats stats, Func<bool> draining)
        {
            Config = config;
            Services = services;
            Outbox = outbox;
            PlayerIds = playerIds;
            Stats = stats;
            this.draining = draining;
            Loads = new MatchLoads(stats, services.Log);
        }

        public ServerConfig Config { get; }
        public IServerServices Services { get; }
        public Outbox Outbox { get; }
        public IdAllocator PlayerIds { get; }
        public ServerStats Stats { get; }
        public ContentService GameTypes { get; internal set; }
        public IServerClock Clock { get { return Services.Clock; } }
        /// <summary>
        /// Falls back to the null log when the services provide none, so callers can log without a
        /// null check.
        /// </summary>
        public IServerLog Log { get { return Services.Log ?? NullServerLog.Instance; } }
        public StandardContent Content { get { return Services.Content; } }
        public IMatchRunnerFactory Runners { get { return Services.Runners; } }
        public MatchLoads Loads { get; }
        public double Now { get { return Services.Clock.Now; } }
        /// <summary>
        /// Calls the delegate on every read, so it reflects the server's current state rather than
        /// a snapshot.
        /// </summary>
        public bool Draining { get { return draining(); } }

        // A fresh match identity for every match, cycling through 1..65535.
        private ushort lastMatchSerial;
        public ushort NextMatchSerial()
        {
            // Wraps past 0: 65534 becomes 65535, then 65535 % 65535 + 1 gives 1, and the first
            // call from the initial 0 also gives 1.
            lastMatchSerial = (ushort)(lastMatchSerial % ushort.MaxValue + 1);
            return lastMatchSerial;
        }
    }
}
