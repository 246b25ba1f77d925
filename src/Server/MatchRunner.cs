/*
 * Plays a single match on the server: it loads the content and simulation, then advances the match
 * one step per Tick call and queues a TickOutput for the caller to collect with TryTakeOutput.
 * Loading runs either inline in Start or on a background thread. A threaded load is polled by
 * Status, Tick, RemovePlayer and AddSpectator, which move the runner from Loading to Ready, or to
 * Faulted. Spectator joins and player removals that arrive during loading are buffered and
 * replayed once the match exists. The first Tick moves the runner to Running, and any fault stops
 * further ticks. MatchStarts then builds each player's start message from a runner that is Ready.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NoQuarter.Model;
using NoQuarter.Net;
using NoQuarter.Scripting;
using UnityEngine;

namespace NoQuarter.Server {
    public sealed class MatchRunner : IMatchRunner, IDisposable {
        /// <summary>
        /// Only the first fault is kept: once status is faulted, later calls return at once, so
        /// Status and the log keep the original cause. The log line reads setup with ?. so it still
        /// formats when setup is null.
        /// </summary>
        private void Fault(RunnerFault fault, string text) {
            if (status.IsFaulted) { return; }
            status = RunnerStatus.Faulted(fault, text);
            options.Log.Warn($"[Match {setup?.MatchSerial}] {status}");
        }
        /// <summary>
        /// Stack size for the loader thread, 16 × 1024 × 1024 bytes. It applies only to the
        /// threaded load; inline loading runs on the caller's stack.
        /// </summary>
        private const int LoaderStackBytes = 16 * 1024 * 1024;

        /// <summary>
        /// Outputs wait here in tick order until TryTakeOutput dequeues them. Dispose drops any
        /// that were not taken.
        /// </summary>
        private readonly Queue<TickOutput> outputs = new Queue<TickOutput>();
        /// <summary>
        /// Reused every tick: it is cleared and refilled from sim.DrainEvents, and it is exposed as
        /// LastTickEvents, so a caller holding the list sees it change on the next tick.
        /// </summary>
        private readonly List<SimEvent> tickEvents = new List<SimEvent>(256);
        /// <summary>
        /// Scratch list reused by the TickInput overload, so converting SeatInput to RunnerInput
        /// does not allocate a new list each tick.
        /// </summary>
        private readonly List<RunnerInput> converted = new List<RunnerInput>(16);
        /// <summary>
        /// Sequence numbers from the current tick only. ApplyHumanInputs clears it first, then
        /// eventLog.Add receives it.
        /// </summary>
        private readonly Dictionary<int, uint> seqOfPlayer = new Dictionary<int, uint>();
        /// <summary>
        /// Last input sequence per player, kept across ticks, so a player who sends nothing keeps
        /// the old value. AckOf reads it for snapshots and prediction blocks, and only RemovePlayer
        /// deletes entries.
        /// </summary>
        private readonly Dictionary<int, uint> ackOfPlayer = new Dictionary<int, uint>();
        /// <summary>
        /// Last prediction mode reported per player. AddPredictionBlock skips any player with no
        /// entry or with Off.
        /// </summary>
        private readonly Dictionary<ushort, PredMode> modeOfPlayer = new Dictionary<ushort, PredMode>();
        private readonly Dictionary<ushort, SeatQueueStats> queueOfPlayer =
                new Dictionary<ushort, SeatQueueStats>();
        private readonly PredictionBlockBuilder blocks = new PredictionBlockBuilder();
        /// <summary>
        /// Removals and spectator joins received before the match loaded. BecomeReady replays the
        /// removals first, then the joins, and clears both.
        /// </summary>
        private readonly HashSet<ushort> leftWhileLoading = new HashSet<ushort>();
        private readonly Dictionary<ushort, string> joinedWhileLoading = new Dictionary<ushort, string>();
        private readonly IContentSource baseSource;
        private readonly MatchRunnerOptions options;
        /// <summary>
        /// Each static actor sent in MatchInfo, together with the record and the frame column, row
        /// and visibility it had when sent. CheckStatics compares against these values every tick.
        /// </summary>
        private readonly List<(Actor actor, StaticRecord record,
                int frame, int row, bool visible)> statics =
                new List<(Actor, StaticRecord, int, int, bool)>();
        private MatchSetup setup;
        private Thread loader;
        private ServerLuaLog luaLog;
        /// <summary>
        /// These three fields are written by the loader thread with Volatile.Write and read by
        /// CollectLoad. loadError is set on both failure paths, so it alone signals failure.
        /// loadFault is set only for a Lua load fault.
        /// </summary>
        private LoadedMatch loadedByThread;
        private string loadError;
        private string loadFault;
        private LoadedMatch match;
        private EventLog eventLog;
        private HudSampler hud;
        private ModeHudSampler modeHud;
        private SnapshotBuilder snapshots;
        private HitBoxHistory history;
        private LagCompensation lagComp;
        private bool started;
        private bool disposed;
        /// <summary>
        /// Counts changed statics so that only the first three are logged.
        /// </summary>
        private int staticWarnings;
        /// <summary>
        /// Commands from the latest TickInput. RunCommands consumes them once and nulls the field
        /// so they cannot run twice.
        /// </summary>
        private IReadOnlyList<RunnerCommand> pendingCommands;
        private RunnerStatus status = RunnerStatus.Loading;

        public MatchRunner(IContentSource baseSource, MatchRunnerOptions options = null) {
            this.baseSource = baseSource ?? throw new ArgumentNullException(nameof(baseSource));
            this.options = options ?? new MatchRunnerOptions();
        }

        /// <summary>
        /// Reading Status polls a threaded load. A finished background load therefore becomes Ready
        /// or Faulted the first time Status, Tick, RemovePlayer or AddSpectator runs after it ends.
        /// </summary>
        public RunnerStatus Status {
            get {
                CollectLoad();
                return status;
            }
        }

        /// <summary>
        /// Set only at the end of BecomeReady. It stays null while loading or after a failed start,
        /// and MatchStarts.For relies on that.
        /// </summary>
        public MatchInfo Info { get; private set; }

        /// <summary>
        /// These pass-throughs return null until a loaded match or its builders exist.
        /// </summary>
        public MatchWire Wire => match?.Wire;

        public int[] LevelObjects => match?.LevelObjects;

        public bool LagCompEnabled => options.LagComp;

        public bool PredictionAllowed => options.AllowPrediction;

        public Simulation Simulation => match?.Sim;

        public ContentDatabase Content => match?.Content;

        public MatchSetup Setup => setup;

        public SnapshotSizes Sizes => snapshots?.Sizes;

        public long PredictionBlocks => blocks.Built;

        public LagCompensation LagCompensation => lagComp;

        public EventLog Events => eventLog;

        public IReadOnlyList<SimEvent> LastTickEvents => tickEvents;

        /// <summary>
        /// Start may be called once; a second call throws even if the first load failed. With
        /// LoadOnThread, which defaults to true, it returns while status is still Loading.
        /// Otherwise it returns already Ready or Faulted.
        /// </summary>
        public void Start(MatchSetup setup) {
            if (this.setup != null) {
                throw new InvalidOperationException("a runner plays one match; make a new one for the next");
            }
            this.setup = setup ?? throw new ArgumentNullException(nameof(setup));
            if (options.LoadOnThread) {
                StartLoaderThread();
                return;
            }
            LoadInline();
        }

        /// <summary>
        /// A LuaLoadFaultException becomes a Lua fault. Any other exception, including one from
        /// BecomeReady, becomes an EngineError prefixed "loading the match:".
        /// </summary>
        private void LoadInline() {
            try {
                luaLog = new ServerLuaLog(options.Log, false);
                BecomeReady(MatchLoader.Load(baseSource, setup, luaLog));
            } catch (LuaLoadFaultException e) {
                Fault(RunnerFault.Lua, e.Message);
            } catch (Exception e) {
                Fault(RunnerFault.EngineError, "loading the match: " + e.Message);
            }
        }

        /// <summary>
        /// The thread only loads. It reaches runner state only through the three volatile writes,
        /// and CollectLoad does everything else on the polling thread. The log is copied into a
        /// local that the lambda captures; CollectLoad later calls GoLive on it. IsBackground keeps
        /// the thread from holding the process open.
        /// </summary>
        private void StartLoaderThread() {
            luaLog = new ServerLuaLog(options.Log, true);
            ServerLuaLog log = luaLog;
            loader = new Thread(() => {
                try {
                    Volatile.Write(ref loadedByThread, MatchLoader.Load(baseSource, setup, log));
                } catch (LuaLoadFaultException e) {
                    Volatile.Write(ref loadFault, e.Message);
                    Volatile.Write(ref loadError, e.Message);
                } catch (Exception e) {
                    Volatile.Write(ref loadError, "loading the match: " + e.Message);
                }
            }, LoaderStackBytes) { IsBackground = true, Name = "NQ match loader" };
            loader.Start();
        }

        /// <summary>
        /// Returns at once unless a threaded load is still outstanding. Clearing loader once a
        /// result appears makes the rest run a single time. If Dispose ran while loading, the
        /// finished simulation is ended instead of used.
        /// </summary>
        private void CollectLoad() {
            if (status.State != RunnerState.Loading || loader == null) { return; }
            string error = Volatile.Read(ref loadError);
            LoadedMatch loaded = Volatile.Read(ref loadedByThread);
            if (error == null && loaded == null) { return; }
            loader = null;
            // GoLive runs on both the success path and the failure path.
            luaLog.GoLive();
            if (error != null) {
                Fault(Volatile.Read(ref loadFault) != null ? RunnerFault.Lua : RunnerFault.EngineError, error);
                return;
            }
            if (disposed) {
                loaded.Content.EndSimulation(loaded.Sim);
                return;
            }
            TryBecomeReady(loaded);
        }

        /// <summary>
        /// If BecomeReady throws, match still holds the loaded match, so Dispose can end its
        /// simulation.
        /// </summary>
        private void TryBecomeReady(LoadedMatch loaded) {
            try {
                BecomeReady(loaded);
            } catch (Exception e) {
                if (match == null) { match = loaded; }
                Fault(RunnerFault.EngineError, "starting the match: " + e.Message);
            }
        }

        /// <summary>
        /// The snapshot builder shares eventLog, hud and modeHud, so they are created first.
        /// lagComp always exists because StepMatch calls it every tick; it is only installed as the
        /// world's hit-box source when LagComp is on. Removals replay before joins. For example, a
        /// player who left and then rejoined as a spectator during loading is removed and then
        /// added back. Status becomes Ready last, so an exception leaves the runner unready.
        /// </summary>
        private void BecomeReady(LoadedMatch loaded) {
            match = loaded;
            eventLog = new EventLog(match.Wire.Index, match.Wire.EventWindow, options.Log);
            hud = new HudSampler(match.Wire.Index);
            modeHud = new ModeHudSampler(match.Wire.ModeHud);
            snapshots = new SnapshotBuilder(match.Wire, eventLog, hud, options.Visibility, options.Log, modeHud);
            history = new HitBoxHistory();
            lagComp = new LagCompensation(history);
            if (options.LagComp) {
                match.Sim.World.HitBoxSource = lagComp;
            }
            foreach (ushort playerId in leftWhileLoading) {
                RemoveFromMatch(playerId);
            }
            leftWhileLoading.Clear();
            foreach (KeyValuePair<ushort, string> joined in joinedWhileLoading) {
                AddSpectatorToMatch(joined.Key, joined.Value);
            }
            joinedWhileLoading.Clear();
            // StartTick 1 is the tick number the first Tick produces.
            Info = new MatchInfo {
                SchemaHash = match.Wire.Index.SchemaHash,
                Bounds = match.Arena.Bounds,
                StartTick = 1u,
                Statics = EncodeStatics()
            };
            status = RunnerStatus.Ready;
        }

        /// <summary>
        /// Selects level objects that come from the arena, are static and are not dead, in
        /// LevelObjects order, up to 256 records. Each one is written to a scratch BitWriter to
        /// measure it, and the budget drops by that size plus a fixed 224 + 40 bits. For example, a
        /// 100-bit record costs 364. The first record that would overrun the budget ends the loop,
        /// and later, smaller records are not tried. SentOnce is set only after the list is final.
        /// </summary>
        private byte[] EncodeStatics() {
            World world = match.Sim.World;
            var message = new MatchStatics();
            // The budget starts from a fixed bit count, less what Wire.RangeBits(0, 256) returns.
            int budget = 127976 - NoQuarter.Net.Wire.RangeBits(0, 256);
            foreach (int id in match.LevelObjects) {
                Actor actor = world.Find(id) as Actor;
                EntityRecord entity;
                if (actor != null && actor.FromArena && actor.Def.Static && !actor.IsDead
                        && message.Records.Count < 256
                        && EntityRecords.TryFull(actor, match.Wire.Index, out entity)) {
                    var record = new StaticRecord {
                        Record = entity,
                        X = actor.Position.x,
                        Y = actor.Position.y,
                        Rotation = actor.Rotation,
                        FinalSize = actor.FinalSizeMultiplier,
                        BaseW = actor.BaseSize.x,
                        BaseL = actor.BaseSize.y,
                        HitBoxResize = actor.HitBoxResize
                    };
                    var writer = new BitWriter(128);
                    entity.Write(writer, match.Wire);
                    budget -= writer.BitLength + 224 + 40;
                    // The subtraction happens before this check, so a record that drives the
                    // budget negative is dropped rather than sent.
                    if (budget < 0) { break; }
                    message.Records.Add(record);
                    statics.Add((actor, record, actor.FrameCol, actor.FrameRow, actor.IsVisible));
                }
            }
            // Null rather than an empty message, so Info.Statics is null when no statics qualify.
            if (statics.Count == 0) { return null; }
            foreach (var entry in statics) {
                entry.actor.SentOnce = true;
            }
            return MessageCodec.Encode(message, match.Wire);
        }

        /// <summary>
        /// Any difference from the sent values clears SentOnce. Later ticks then skip that entry,
        /// so each actor triggers at most one check failure. The post-increment logs only when
        /// staticWarnings is 0, 1 or 2.
        /// </summary>
        private void CheckStatics() {
            foreach (var (actor, record, frame, row, visible) in statics) {
                if (!actor.SentOnce) { continue; }
                bool same = !actor.IsDead
                        && actor.Position.x == record.X
                        && actor.Position.y == record.Y
                        && actor.Rotation == record.Rotation
                        && actor.FrameCol == frame
                        && actor.FrameRow == row
                        && actor.IsVisible == visible
                        && actor.FinalSizeMultiplier == record.FinalSize
                        && actor.BaseSize.x == record.BaseW
                        && actor.BaseSize.y == record.BaseL;
                if (!same) {
                    actor.SentOnce = false;
                    if (staticWarnings++ < 3) {
                        options.Log.Warn($"[Match {setup.MatchSerial}] static {actor} changed at tick {match.Sim.Tick}: it is in the snapshots now (drop \"static\" from its definition)");
                    }
                }
            }
        }

        /// <summary>
        /// Commands are stored before conversion. If this tick is skipped, for example while
        /// loading, the next call replaces them, so they are never run.
        /// </summary>
        public void Tick(in TickInput input) {
            pendingCommands = input.Commands;
            converted.Clear();
            if (input.Inputs != null) {
                foreach (SeatInput seat in input.Inputs) {
                    converted.Add(new RunnerInput(seat.PlayerId, seat.Frame, seat.Prediction, seat.Queue));
                }
            }
            Tick((IReadOnlyList<RunnerInput>)converted, input.Recipients);
        }

        /// <summary>
        /// Runs only when the runner is Ready or Running and not disposed; `&amp;&amp;` binds
        /// tighter than `||`. Any exception in the step becomes an EngineError fault, which blocks
        /// every later tick.
        /// </summary>
        public void Tick(IReadOnlyList<RunnerInput> inputs, IReadOnlyList<Recipient> recipients) {
            CollectLoad();
            if (disposed || status.State != RunnerState.Ready && status.State != RunnerState.Running) { return; }
            try {
                StepMatch(inputs, recipients);
            } catch (Exception e) {
                Fault(RunnerFault.EngineError, $"tick {match.Sim.Tick}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Order matters here. The first step switches to Running. Inputs and rewinds are set
        /// before lua.BeginTick and the mode commands. Reported positions are applied after
        /// sim.Step, so they replace simulated positions before the hit-box history is recorded.
        /// Frames are built before lua.EndTick. If Lua faulted, nothing is enqueued for this tick
        /// even though the simulation advanced.
        /// </summary>
        private void StepMatch(IReadOnlyList<RunnerInput> inputs, IReadOnlyList<Recipient> recipients) {
            Simulation sim = match.Sim;
            LuaHost lua = match.Content.Lua;
            if (!started) { StartRounds(); }
            lagComp.BeginTick(sim.World);
            ApplyHumanInputs(inputs);
            ApplyBotInputs();
            lua.BeginTick();
            RunCommands(sim.Match);
            sim.Step();
            TakeReportedPositions(inputs);
            if (statics.Count > 0) { CheckStatics(); }
            history.Record(sim.World);
            tickEvents.Clear();
            sim.DrainEvents(tickEvents);
            eventLog.Add(sim.Tick, tickEvents, sim.World, seqOfPlayer);
            List<RecipientFrame> frames = BuildFrames(recipients);
            lua.EndTick();
            if (lua.Health.Faulted) {
                Fault(RunnerFault.Lua, lua.Health.Fault.ToString());
                return;
            }
            outputs.Enqueue(new TickOutput((uint)sim.Tick, Summary(sim.Match), frames,
                    TakeSaves(sim.Match, sim.Tick), TakeUi(sim.Match, sim.Tick)));
        }

        private void RunCommands(Match m) {
            IReadOnlyList<RunnerCommand> commands = pendingCommands;
            pendingCommands = null;
            if (commands == null) { return; }
            foreach (RunnerCommand command in commands) {
                m.RunModeCommand(command.PlayerId, command.Command, command.Arg);
            }
        }

        /// <summary>
        /// The final flag is true once the match is in Win or GameOver. The method returns null
        /// rather than an empty list.
        /// </summary>
        private static List<UiUpdate> TakeUi(Match m, int tick) {
            if (!m.Ui.HasPending) { return null; }
            var updates = new List<UiUpdate>();
            m.Ui.TakeUpdates(tick, m.State == MatchState.Win || m.State == MatchState.GameOver, updates);
            return updates.Count > 0 ? updates : null;
        }

        /// <summary>
        /// Saves can be null. Its finished flag is the same as in TakeUi.
        /// </summary>
        private static List<SaveWrite> TakeSaves(Match m, int tick) {
            MatchSaves saves = m.Saves;
            if (saves == null || !saves.HasPending) { return null; }
            var writes = new List<SaveWrite>();
            saves.TakeWrites(tick, m.State == MatchState.Win || m.State == MatchState.GameOver, writes);
            return writes.Count > 0 ? writes : null;
        }

        /// <summary>
        /// Runs once, on the first step. BeginRounds is called only under competitive rules.
        /// </summary>
        private void StartRounds() {
            started = true;
            status = RunnerStatus.Running;
            if (match.Sim.Match.Rules.Competitive) {
                match.Sim.Match.BeginRounds();
            }
        }

        /// <summary>
        /// When prediction is disallowed, each input's prediction is replaced by
        /// PredictedInput.None before anything reads it. The ack, mode and queue bookkeeping
        /// records every input, including inputs for seats with no fighter. Only a non-bot fighter
        /// receives SetInput, so a seat in match.Bots keeps its BotBrain input.
        /// </summary>
        private void ApplyHumanInputs(IReadOnlyList<RunnerInput> inputs) {
            seqOfPlayer.Clear();
            if (inputs == null) { return; }
            Simulation sim = match.Sim;
            foreach (RunnerInput raw in inputs) {
                RunnerInput input = options.AllowPrediction
                        ? raw
                        : new RunnerInput(raw.PlayerId, raw.Frame, PredictedInput.None, raw.Queue);
                ackOfPlayer[input.PlayerId] = input.Frame.Seq;
                seqOfPlayer[input.PlayerId] = input.Frame.Seq;
                modeOfPlayer[input.PlayerId] = input.Prediction.Mode;
                queueOfPlayer[input.PlayerId] = input.Queue;
                blocks.Observe(input.PlayerId, input.Queue);
                Fighter fighter = sim.Match.FindPlayer(input.PlayerId)?.Fighter;
                if (fighter != null && !match.Bots.ContainsKey(input.PlayerId)) {
                    Stamp(fighter, input.Frame.Seq);
                    sim.SetInput(input.PlayerId, input.ToInputFrame(fighter, match.AimBounds));
                    if (input.Prediction.WantsRewind) {
                        lagComp.SetRewind(input.PlayerId, input.Prediction.ViewLag, input.Prediction.LeadTicks);
                    }
                }
            }
        }

        public long PositionsTaken { get; private set; }

        public long PositionsKept { get; private set; }

        /// <summary>
        /// Accepts a client's position only when prediction is allowed, the tolerance is positive
        /// (`!(t &gt; 0f)` also rejects NaN), the input is Full mode with a position and Fresh, and
        /// the fighter is a live, non-ghost, non-bot player. Hit-paused or distant positions are
        /// kept server-side. With tolerance 4 the limit is 16: an offset of (3,3) gives 18 and is
        /// kept, while (2,3) gives 13 and is taken.
        /// </summary>
        private void TakeReportedPositions(IReadOnlyList<RunnerInput> inputs) {
            float tolerance = options.PositionTolerance;
            if (inputs == null || !options.AllowPrediction || !(tolerance > 0f)) { return; }
            Simulation sim = match.Sim;
            foreach (RunnerInput input in inputs) {
                PredictedInput prediction = input.Prediction;
                if (!prediction.HasPos || prediction.Mode != PredMode.Full || input.Queue.Repeat != InputRepeat.Fresh) {
                    continue;
                }
                Fighter fighter = sim.Match.FindPlayer(input.PlayerId)?.Fighter;
                if (fighter == null || fighter.IsDead || fighter.IsGhost || match.Bots.ContainsKey(input.PlayerId)) {
                    continue;
                }
                if (fighter.HitPausedThisTick || (prediction.Pos - fighter.Position).sqrMagnitude > tolerance * tolerance) {
                    PositionsKept++;
                } else {
                    fighter.Position = prediction.Pos;
                    fighter.UpdateHitBox();
                    PositionsTaken++;
                }
            }
        }

        /// <summary>
        /// Sequence 0 and repeats of the current sequence are ignored, so InputOrdinal counts
        /// distinct sequences. For example, 5, 5, 6 adds two.
        /// </summary>
        private static void Stamp(Fighter f, uint seq) {
            if (seq == 0u || seq == f.InputSeq) { return; }
            f.InputSeq = seq;
            f.InputOrdinal++;
        }

        /// <summary>
        /// Every bot's ordinal increases each tick. Its aim is clamped into AimBounds on each axis
        /// before SetInput.
        /// </summary>
        private void ApplyBotInputs() {
            Simulation sim = match.Sim;
            foreach (KeyValuePair<ushort, BotBrain> bot in match.Bots) {
                Fighter fighter = sim.Match.FindPlayer(bot.Key)?.Fighter;
                if (fighter == null) { continue; }
                fighter.InputOrdinal++;
                InputFrame frame = bot.Value.Think(fighter, sim.World);
                Rect bounds = match.AimBounds;
                frame.Aim = new Vector2(Mathf.Clamp(frame.Aim.x, bounds.xMin, bounds.xMax),
                        Mathf.Clamp(frame.Aim.y, bounds.yMin, bounds.yMax));
                sim.SetInput(bot.Key, frame);
            }
        }

        /// <summary>
        /// With no recipients it returns an empty list and skips snapshots.BeginTick. A null
        /// snapshot adds no frame, but a prediction block is still considered whenever Kind reads
        /// Full after that recipient's build.
        /// </summary>
        private List<RecipientFrame> BuildFrames(IReadOnlyList<Recipient> recipients) {
            var frames = new List<RecipientFrame>(recipients != null ? recipients.Count : 0);
            if (recipients == null || recipients.Count == 0) { return frames; }
            Simulation sim = match.Sim;
            snapshots.BeginTick(sim.World, sim.Tick, setup.FullEvery);
            foreach (Recipient recipient in recipients) {
                byte[] snapshot = snapshots.Build(sim.Match, recipient, AckOf(recipient.PlayerId));
                if (snapshot != null) {
                    frames.Add(new RecipientFrame(recipient.PlayerId, snapshot));
                }
                if (snapshots.Kind == FrameKind.Full) {
                    AddPredictionBlock(recipient, frames);
                }
            }
            return frames;
        }

        /// <summary>
        /// Prediction blocks go only to combatant, non-bot, non-spectator players whose reported
        /// mode is not Off. Each gets a lite prediction block, and Full mode also gets an own-state
        /// message that uses the same ExtCause. Each recipient's frames are added in order:
        /// snapshot, lite block, own state.
        /// </summary>
        private void AddPredictionBlock(in Recipient r, List<RecipientFrame> frames) {
            if (!options.AllowPrediction || r.InSpectatorSlot) { return; }
            PredMode mode;
            if (!modeOfPlayer.TryGetValue(r.PlayerId, out mode) || mode == PredMode.Off) { return; }
            Fighter fighter = match.Sim.Match.FindPlayer(r.PlayerId)?.Fighter;
            if (fighter == null || fighter.Def.NonCombatant || match.Bots.ContainsKey(r.PlayerId)) { return; }
            SeatQueueStats queue;
            queueOfPlayer.TryGetValue(r.PlayerId, out queue);
            PredictionState state = blocks.BuildLite(r.PlayerId, fighter, (uint)match.Sim.Tick, AckOf(r.PlayerId), queue);
            frames.Add(new RecipientFrame(r.PlayerId, PredictionCodec.Encode(state, match.Wire)));
            if (mode == PredMode.Full) {
                frames.Add(new RecipientFrame(r.PlayerId, EncodeOwnState(fighter, queue, r.PlayerId, state.ExtCause)));
            }
        }

        private byte[] EncodeOwnState(Fighter f, in SeatQueueStats queue, ushort playerId, ushort extCause) {
            var message = new OwnStateMessage {
                Tick = (uint)match.Sim.Tick,
                AckInputSeq = AckOf(playerId),
                QueueDepth = queue.Depth,
                InputRepeat = (byte)queue.Repeat,
                ExtCause = extCause,
                State = OwnStates.Capture(f)
            };
            return MessageCodec.Encode(message, match.Wire);
        }

        /// <summary>
        /// Returns 0 for a player who never sent input or has been removed.
        /// </summary>
        private uint AckOf(ushort playerId) {
            uint ack;
            return ackOfPlayer.TryGetValue(playerId, out ack) ? ack : 0u;
        }

        /// <summary>
        /// Probes teams 0 through 6 in order, so a team outside that range never appears. The timer
        /// is clamped: -5 becomes 0 and 2000 becomes 1023.
        /// </summary>
        private static MatchSummary Summary(Match m) {
            var scores = new List<TeamScore>(m.Scores.Count);
            for (int team = 0; team < 7; team++) {
                int score;
                if (m.Scores.TryGetValue((Team)team, out score)) {
                    scores.Add(new TeamScore((Team)team, score));
                }
            }
            bool over = m.State == MatchState.GameOver || m.State == MatchState.Win;
            return new MatchSummary(m.State, Mathf.Clamp(m.Timer, 0, 1023), over, m.WinTeam, scores);
        }

        /// <summary>
        /// Per-player prediction state is dropped even after Dispose. While loading, a player who
        /// joined during the load is just taken off the join list; anyone else is queued for
        /// removal.
        /// </summary>
        public void RemovePlayer(ushort playerId) {
            ackOfPlayer.Remove(playerId);
            modeOfPlayer.Remove(playerId);
            queueOfPlayer.Remove(playerId);
            blocks.Forget(playerId);
            if (disposed) { return; }
            CollectLoad();
            if (match != null) {
                RemoveFromMatch(playerId);
                return;
            }
            if (!joinedWhileLoading.Remove(playerId)) {
                leftWhileLoading.Add(playerId);
            }
        }

        /// <summary>
        /// Removes the player, flushes their saves, forgets their UI and drops any bot brain, so
        /// ApplyBotInputs stops driving that seat. A failure faults the whole runner.
        /// </summary>
        private void RemoveFromMatch(ushort playerId) {
            try {
                match.Sim.Match.RemovePlayer(playerId);
                match.Sim.Match.Saves?.Flush(playerId);
                match.Sim.Match.Ui.Forget(playerId);
                match.Bots.Remove(playerId);
            } catch (Exception e) {
                Fault(RunnerFault.EngineError, $"removing player {playerId}: {e.Message}");
            }
        }

        /// <summary>
        /// While loading, a repeated join for the same id replaces the stored name.
        /// </summary>
        public void AddSpectator(ushort playerId, string name) {
            if (disposed) { return; }
            CollectLoad();
            if (match != null) {
                AddSpectatorToMatch(playerId, name);
                return;
            }
            joinedWhileLoading[playerId] = name;
        }

        /// <summary>
        /// An id already in the match is ignored. The empty ClassId is the same marker RosterOf
        /// maps to the spectator slot.
        /// </summary>
        private void AddSpectatorToMatch(ushort playerId, string name) {
            try {
                if (match.Sim.Match.FindPlayer(playerId) != null) { return; }
                RosterPlayer spectator = default(RosterPlayer);
                spectator.PlayerId = playerId;
                spectator.Name = name;
                spectator.ClassId = "";
                MatchLoader.AddPlayer(match, spectator);
            } catch (Exception e) {
                Fault(RunnerFault.EngineError, $"adding spectator {playerId}: {e.Message}");
            }
        }

        /// <summary>
        /// Outputs come out in the order they were produced. Call this until it returns false.
        /// </summary>
        public bool TryTakeOutput(out TickOutput output) {
            if (outputs.Count > 0) {
                output = outputs.Dequeue();
                return true;
            }
            output = default(TickOutput);
            return false;
        }

        /// <summary>
        /// Dispose can safely run more than once. A load still running on the thread is ended by
        /// CollectLoad when it next polls.
        /// </summary>
        public void Dispose() {
            if (disposed) { return; }
            disposed = true;
            outputs.Clear();
            if (match != null) {
                match.Content.EndSimulation(match.Sim);
            }
        }
    }
    /// <summary>
    /// Defaults: lag compensation and prediction off, tolerance 4, threaded loading on, and a null
    /// log.
    /// </summary>
    public sealed class MatchRunnerOptions {
        public bool LagComp;
        public bool AllowPrediction;

        /// <summary>
        /// Trims and lowercases the value, so " ON " gives true. Null is treated as empty and
        /// throws, and the message shows the raw value.
        /// </summary>
        public static bool ParseSwitch(string option, string value) {
            switch ((value ?? "").Trim().ToLowerInvariant()) {
                case "on": return true;
                case "off": return false;
                default: throw new ArgumentException(option + " takes on or off, not '" + value + "'");
            }
        }

        public float PositionTolerance = 4f;
        public bool LoadOnThread = true;
        public VisibilityOptions Visibility = new VisibilityOptions();
        public IServerLog Log = NullServerLog.Instance;
    }

    public static class MatchStarts {
        public const byte TickRate = 60;
        public const int MinInterpTicks = 2;

        /// <summary>the match's start message for one player</summary>
        public static MatchStart For(MatchRunner runner, ushort roomId,
                ushort yourPlayerId, GameCommons.CustomContent.Hash32 contentKey) {
            if (runner == null) { throw new ArgumentNullException(nameof(runner)); }
            // Info is null until BecomeReady completes, so this throws for a runner that is still
            // loading or failed to start. Null rules fall back to a default MatchRules.
            MatchInfo info = runner.Info
                    ?? throw new InvalidOperationException("the runner is not Ready");
            MatchSetup setup = runner.Setup;
            MatchRules rules = setup.Rules ?? new MatchRules();
            if (rules.Type == MatchType.Free) {
                throw new InvalidOperationException("rooms never play Free rules (MatchStart " +
                        "carries Rounds, Stock, Deathmatch or a content mode)");
            }
            // Numeric rules are clamped into their wire types: ScoreToWin -3 becomes 0 and 70000
            // becomes 65535, and Lives 300 becomes 255.
            return new MatchStart {
                MatchSerial = setup.MatchSerial,
                RoomId = roomId,
                StartTick = info.StartTick,
                YourPlayerId = yourPlayerId,
                ContentKey = contentKey,
                SchemaHash = info.SchemaHash,
                ArenaId = setup.ArenaId,
                MatchType = (int)rules.Type,
                CustomMode = setup.CustomMode ?? "",
                ScoreToWin = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, rules.ScoreToWin)),
                Lives = (byte)Math.Max(0, Math.Min(255, rules.Lives)),
                RespawnTicks = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, rules.RespawnTicks)),
                Competitive = rules.Competitive,
                Mode = rules.Mode,
                BaseSizeMultiplier = runner.Content.BaseSizeMultiplier,
                XMin = info.Bounds.xMin,
                YMin = info.Bounds.yMin,
                XMax = info.Bounds.xMax,
                YMax = info.Bounds.yMax,
                TickRate = TickRate,
                FullEvery = setup.FullEvery,
                EventWindow = setup.EventWindow,
                MinInterpTicks = MinInterpTicks,
                Quant = runner.Wire.Quant,
                Roster = RosterOf(setup),
                PredictAllowed = runner.PredictionAllowed,
                LagComp = runner.LagCompEnabled,
                LevelObjects = runner.LevelObjects
            };
        }

        /// <summary>the roster's wire tuples; ClassId "" and the spectator slot for an entry without a class</summary>
        public static RosterEntry[] RosterOf(MatchSetup setup) {
            // One entry per roster player, in roster order.
            var entries = new RosterEntry[setup.Roster.Count];
            for (int i = 0; i < entries.Length; i++) {
                RosterPlayer player = setup.Roster[i];
                // An empty class id makes the entry go to the spectator slot instead of a team slot;
                // IsBot is still passed through as set.
                bool bot = string.IsNullOrEmpty(player.ClassId);
                entries[i] = new RosterEntry {
                    PlayerId = player.PlayerId,
                    Name = player.Name,
                    ClassId = bot ? "" : player.ClassId,
                    Slot = bot ? RoomSlot.Spectator : RoomSlot.ForTeam(player.Team),
                    IsBot = player.IsBot
                };
            }
            return entries;
        }
    }
}
