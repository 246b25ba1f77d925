using System;
using System.Collections.Generic;
using NoQuarter.Model;
using NoQuarter.Net;

namespace NoQuarter.Server
{
    // One match on a server room: the runner behind the match protocol, one
    // input queue per human seat, and the bridge that moves finished simulation
    // work to the room's connections. The seat queues are created once the
    // runner is ready and the match begins.
    internal sealed class RoomMatch : IDisposable
    {
        /// <summary>
        /// Caps how many HUD keys one player's state may hold, so a runner cannot grow the room's
        /// memory without bound.
        /// </summary>
        private const int MaxHudKeys = 256;
        /// <summary>
        /// Longest HUD text the wire carries; a longer text is handed to HudValue.Of with this
        /// limit.
        /// </summary>
        private const int MaxHudTextBytes = 240;
        /// <summary>
        /// Bound on the exception text written to the log when a runner call throws.
        /// </summary>
        private const int MaxExceptionBytes = 2000;

        private readonly RoomServices s;
        private readonly MatchSetup setup;
        private readonly RoomSaves saves;
        private MatchWire wire;
        private MatchInfo info;
        private MatchSummary lastSummary;
        private readonly List<RunnerCommand> commands = new List<RunnerCommand>();

        // Each player's HUD, as the runner last reported it: the room keeps it so
        // a member can be sent the whole current state again.
        private readonly Dictionary<ushort, Dictionary<string, HudValue>> ui =
            new Dictionary<ushort, Dictionary<string, HudValue>>();
        private readonly List<ModeUiEntry> uiEntries = new List<ModeUiEntry>();
        private readonly HashSet<ushort> roster = new HashSet<ushort>();
        private readonly Dictionary<ushort, InputQueue> seats = new Dictionary<ushort, InputQueue>();
        private Input staging;
        /// <summary>
        /// Set once by the first runner call that throws; from then on Call refuses every call and
        /// Status reports the fault.
        /// </summary>
        private string brokenBy;                 // a faulted runner stops producing output

        private RoomMatch(RoomServices services, MatchSetup setup, RoomSaves saves)
        {
            s = services;
            this.setup = setup;
            this.saves = saves;
            foreach (var player in setup.Roster) roster.Add(player.PlayerId);
        }

        public IMatchRunner Runner { get; private set; }
        /// <summary>
        /// True until TryStartLoad has built and started a runner, including after a load attempt
        /// that failed.
        /// </summary>
        public bool IsWaitingForSlot { get { return Runner == null; } }
        public double LoadStartedAt { get; private set; }
        public ushort Serial { get { return setup.MatchSerial; } }

        public static RoomMatch Queue(RoomServices services, MatchSetup setup, RoomSaves saves = null)
        {
            return new RoomMatch(services, setup, saves);
        }

        public int RosterCount { get { return roster.Count; } }
        public string Label { get { return "match " + Serial; } }
        public RunnerStatus Status
        {
            get
            {
                return brokenBy != null
                    ? RunnerStatus.Faulted(RunnerFault.EngineError, brokenBy)
                    : (Runner != null ? Runner.Status : RunnerStatus.Loading);
            }
        }

        // Turns the queued match into a running one. Returns null when there is
        // nothing to do yet — not this match's turn, or no slot to build it in.
        public string TryStartLoad()
        {
            // Either a runner already exists or the load gate did not grant a turn; both leave the
            // match queued for a later try.
            if (Runner != null || !s.Loads.TryStart(this, s.Now)) return null;
            IMatchRunner runner = null;
            try
            {
                runner = s.Runners.Create(setup.PackageHash, setup.HasScripts)
                    ?? throw new InvalidOperationException("the runner factory returned no runner");
                runner.Start(setup);
            }
            catch (Exception ex)
            {
                // A runner that was built but failed to start goes back through the load gate, and
                // Runner stays null so the match reads as still waiting.
                if (runner != null) s.Loads.Dispose(runner, Label);
                return Label + ": the match runner could not start: " + ex;
            }
            // Runner is set only after Start succeeded, so a half-started runner is never visible
            // through the property.
            Runner = runner;
            LoadStartedAt = s.Now;
            s.Loads.Started(runner, Label, s.Now);
            return null;
        }

        public bool IsReady
        {
            get
            {
                var state = Status.State;
                // Slow still counts as ready: a lagging runner can be joined and fed input.
                return state == RunnerState.Ready || state == RunnerState.Running || state == RunnerState.Slow;
            }
        }

        public bool SlowNoticeSent { get; set; }
        public double? WonAt { get; private set; }
        /// <summary>
        /// Reads the latest summary from Forward; before any output it holds the default summary.
        /// </summary>
        public bool HasWinner { get { return lastSummary.HasWinner; } }
        public bool InRoster(ushort playerId) { return roster.Contains(playerId); }

        // The static state bytes inside the runner's match info, or null before
        // the match has begun.
        public byte[] Statics { get { return info == null ? null : info.Statics; } }

        // The runner is Ready: build the wire context both sides agree on and the
        // seat queues. Returns an error message instead of throwing — a content
        // or schema disagreement is one match's failure, not the room's.
        public string Begin(GameTypeContent content)
        {
            // Taken once here and kept, so BuildStart and Statics see the info that was checked
            // against the schema.
            info = Runner.Info;
            if (info == null) return "the runner is Ready but reported no match info";
            // A different schema hash means client and runner would decode the wire differently,
            // so the match is refused rather than started.
            if (info.SchemaHash != content.Index.SchemaHash)
            {
                return "the runner's schema hash " + info.SchemaHash.ToString("x16")
                    + " is not the room's " + content.Index.SchemaHash.ToString("x16");
            }
            var quant = content.QuantFor(setup.ArenaId);
            wire = new MatchWire(Serial, quant, content.Index, setup.EventWindow, null, setup.CustomMode);
            foreach (var player in setup.Roster)
            {
                // Only humans get a seat queue, so Receive and QueueCommand ignore a bot id.
                if (player.IsBot) continue;               // a bot has no seat queue of its own
                seats[player.PlayerId] = new InputQueue(s.Now);
            }
            return null;
        }

        public MatchStart BuildStart(ushort roomId, ushort you, IReadOnlyList<RoomMember> members,
            GameTypeContent content, ServerConfig config)
        {
            var rules = setup.Rules;
            var bounds = info.Bounds;
            return new MatchStart
            {
                MatchSerial = Serial,
                RoomId = roomId,
                StartTick = info.StartTick,
                YourPlayerId = you,
                ContentKey = content.ContentKey,
                SchemaHash = info.SchemaHash,
                ArenaId = setup.ArenaId,
                MatchType = (int)rules.Type,
                CustomMode = setup.CustomMode ?? "",
                ScoreToWin = (ushort)rules.ScoreToWin,
                Lives = (byte)rules.Lives,
                RespawnTicks = (ushort)rules.RespawnTicks,
                Competitive = rules.Competitive,
                Mode = rules.Mode,
                BaseSizeMultiplier = content.Database.BaseSizeMultiplier,
                XMin = bounds.xMin, YMin = bounds.yMin, XMax = bounds.xMax, YMax = bounds.yMax,
                TickRate = 60,
                FullEvery = setup.FullEvery,
                EventWindow = setup.EventWindow,
                MinInterpTicks = config.MinInterpTicks,
                Quant = wire.Quant,
                Roster = RosterOf(members),
                PredictAllowed = config.PredictsIn(setup.HasScripts),
                LagComp = false,
                LevelObjects = Array.Empty<int>(),
            };
        }

        // Every member holding a slot in the room, with class and slot as they
        // stand now.
        private static RosterEntry[] RosterOf(IReadOnlyList<RoomMember> members)
        {
            var rows = new List<RosterEntry>(members.Count);
            foreach (var member in members)
            {
                // Slot 0 means no place in the room yet, so that member is left off the roster.
                if (member.Slot == 0) continue;
                rows.Add(new RosterEntry
                {
                    PlayerId = member.PlayerId,
                    Name = member.Name,
                    ClassId = member.IsSeated ? member.ClassId : "",
                    Slot = member.Slot,
                    IsBot = member.IsBot,
                });
            }
            return rows.ToArray();
        }

        // One input packet from a connection, decoded against the match's wire
        // context; the room only checks that the player has a seat here. Returns
        // false when the connection is abusive and should be dropped.
        public bool Receive(ushort playerId, in MatchPacket packet, out string error)
        {
            error = null;
            // Input arriving before Begin, or from a player without a seat, is dropped quietly and
            // the connection is kept.
            if (wire == null || !seats.TryGetValue(playerId, out var queue)) return true;
            var decode = MessageCodec.TryDecodeMatch(in packet, wire, ref staging, out error);
            if (decode == MatchDecode.Invalid) return false;
            // A packet that decodes but is stale or duplicate only counts toward stats and is not
            // an abuse.
            if (decode != MatchDecode.Received) { s.Stats.StaleInputs++; return true; }
            // Only an out-of-order sequence the queue calls BadSeq drops the connection; any other
            // verdict is accepted.
            if (queue.Receive(in staging, s.Now) != InputVerdict.BadSeq) return true;
            error = "input seq";
            return false;
        }

        public void Tick(uint tick, IReadOnlyList<RoomMember> members, double now)
        {
            var inputs = new List<SeatInput>(seats.Count);
            var recipients = new List<Recipient>(members.Count);
            foreach (var member in members)
            {
                // Bots have no seat and no connection, so they neither give input nor receive
                // frames.
                if (member.IsBot) continue;
                if (seats.TryGetValue(member.PlayerId, out var seat))
                    inputs.Add(NextInput(member, seat));
                if (member.Session.State == SessionState.InMatch)
                    recipients.Add(new Recipient(member.PlayerId, member.IsSpectator));
            }
            // Commands are taken and cleared before the tick runs, so a command queued during the
            // runner call waits for the next tick and none is applied twice.
            RunnerCommand[] stepCommands = commands.Count > 0 ? commands.ToArray() : null;
            commands.Clear();

            // If the runner throws here its output is not drained, and every later tick returns at
            // once through Call.
            if (!Call(() =>
            {
                var runner = Runner;
                var stepInput = new TickInput(tick, inputs, recipients, stepCommands);
                runner.Tick(in stepInput);
            }, "Tick")) return;
            while (Runner.TryTakeOutput(out var output)) Forward(in output, members, now);
        }

        // The seat's next input, with its prediction adjusted: a repeated input
        // carries no position, and a prediction gets the member's measured lead.
        private static SeatInput NextInput(RoomMember member, InputQueue seat)
        {
            var frame = seat.Next();
            var predicted = seat.LastPrediction;
            // A repeated input slot is a copy of the last frame, so its position is stripped
            // rather than sent as new.
            if (seat.LastRepeat != InputSlotRepeat.None) predicted = predicted.WithoutPos();
            if (predicted.Mode != PredictedInput.PredictionMode.None)
            {
                // The lead comes from the connection's round trip and the depth of this seat's
                // queue.
                var lead = LagCompensation.MeasuredLeadTicks(member.Session.Connection.RoundTrip, seat.Depth);
                predicted = predicted.WithLead(lead);
            }
            return new SeatInput(member.PlayerId, frame, predicted, SeatQueueStats.Of(seat));
        }

        // One tick's finished work, delivered to the room's connections.
        private void Forward(in TickOutput output, IReadOnlyList<RoomMember> members, double now)
        {
            // Saves are kept before any delivery, so a send failing afterwards does not lose them.
            saves?.Keep(output.Saves);
            if (output.Ui != null && output.Ui.Count > 0) SendUi(output.Ui, members);
            lastSummary = output.Summary;
            // Only the first win is timed; later Win summaries leave WonAt as it is.
            if (output.Summary.State == MatchState.Win && WonAt == null) WonAt = now;
            if (output.Frames == null) return;
            foreach (var recipient in output.Frames)
            {
                var member = FindHuman(members, recipient.PlayerId);
                // A frame for a member who left or is no longer in the match is dropped without an
                // error.
                if (member != null && member.Session.State == SessionState.InMatch)
                    s.Outbox.SendBytes(member.Session, recipient.Bytes, Delivery.Unreliable);
            }
        }

        // A command for the runner. Only a member of the roster with a seat here
        // may queue one.
        public void QueueCommand(ushort playerId, string command, string arg)
        {
            // Both checks are needed: a late spectator is on the roster and has a seat, while a
            // bot is on the roster with no seat.
            if (!roster.Contains(playerId) || !seats.ContainsKey(playerId)) return;
            commands.Add(new RunnerCommand(playerId, command, arg));
        }

        private void SendUi(IReadOnlyList<UiUpdate> updates, IReadOnlyList<RoomMember> members)
        {
            // Updates are grouped by runs of the same player; each run goes out as soon as the
            // player id changes.
            ushort current = 0;
            uiEntries.Clear();
            foreach (var update in updates)
            {
                // Updates for players outside the roster, or with keys MatchUi does not accept,
                // are skipped and neither stored nor sent.
                if (!roster.Contains(update.PlayerId) || !MatchUi.IsKey(update.Key)) continue;
                if (update.PlayerId != current && uiEntries.Count > 0)
                {
                    SendUiEntries(current, members);
                    uiEntries.Clear();
                }
                current = update.PlayerId;
                var value = ToHud(update.Value);
                Dictionary<string, HudValue> mine;
                if (!ui.TryGetValue(update.PlayerId, out mine))
                    ui[update.PlayerId] = mine = new Dictionary<string, HudValue>(StringComparer.Ordinal);
                // An Absent value deletes the key, and the deletion is still sent so the client
                // clears it too.
                if (value.Tag == ModeValueKind.Absent) mine.Remove(update.Key);
                else
                {
                    // One player's HUD holds a bounded number of keys.
                    if (mine.Count >= MaxHudKeys && !mine.ContainsKey(update.Key)) continue;
                    // Replacing an existing key is always allowed even when the cap has been
                    // reached.
                    mine[update.Key] = value;
                }
                uiEntries.Add(new ModeUiEntry(update.Key, value));
            }
            if (uiEntries.Count > 0) SendUiEntries(current, members);
        }

        private void SendUiEntries(ushort playerId, IReadOnlyList<RoomMember> members)
        {
            var member = FindHuman(members, playerId);
            // The stored HUD is already updated, so a member who is not in the match can still get
            // it later through SendUiTo.
            if (member == null || member.Session.State != SessionState.InMatch) return;
            foreach (var packet in ModeUi.Chunks(Serial, uiEntries))
                s.Outbox.Send(member.Session, in packet);
        }

        // Re-sends one member's whole current HUD.
        public void SendUiTo(RoomMember member)
        {
            Dictionary<string, HudValue> mine;
            // A bot, an unknown member or an empty HUD has nothing to re-send.
            if (member == null || member.IsBot || !ui.TryGetValue(member.PlayerId, out mine) || mine.Count == 0) return;
            var entries = new List<ModeUiEntry>(mine.Count);
            foreach (var pair in mine) entries.Add(new ModeUiEntry(pair.Key, pair.Value));
            foreach (var packet in ModeUi.Chunks(Serial, entries))
                s.Outbox.Send(member.Session, in packet);
        }

        // The runner's value as the wire carries it.
        private static HudValue ToHud(UiValue value)
        {
            switch (value.Kind)
            {
                case UiValue.Kinds.Bool: return HudValue.Of(value.Bool);
                case UiValue.Kinds.Number: return HudValue.Of(value.Number);
                case UiValue.Kinds.Text: return HudValue.Of(value.Text, MaxHudTextBytes);
                default: return HudValue.Absent;
            }
        }

        private static RoomMember FindHuman(IReadOnlyList<RoomMember> members, ushort playerId)
        {
            foreach (var member in members)
                if (member.IsHuman && member.PlayerId == playerId) return member;
            return null;
        }

        // A spectator who joins after the match began: this runner hosts them
        // like any other observer. Only spectators take this path.
        public void AddLateSpectator(RoomMember member)
        {
            // roster.Add returning false means the player is already known, so a second join does
            // not make a second seat.
            if (wire == null || member.IsBot || !member.IsSpectator || !roster.Add(member.PlayerId)) return;
            seats[member.PlayerId] = new InputQueue(s.Now);
            Call(() => Runner.AddSpectator(member.PlayerId, member.Name), "AddSpectator");
        }

        // The member is no longer in the room: their seat and their place in the
        // runner go with them.
        public void MemberLeft(RoomMember member)
        {
            // A member who was never on the roster gets no runner call.
            if (!roster.Remove(member.PlayerId)) return;
            seats.Remove(member.PlayerId);
            if (Runner != null) Call(() => Runner.RemovePlayer(member.PlayerId), "RemovePlayer");
        }

        private bool Call(Action call, string what)
        {
            // Once faulted, the runner is never called again.
            if (brokenBy != null) return false;
            try { call(); return true; }
            catch (Exception ex)
            {
                // A throwing runner stops producing output; nothing else is disturbed.
                brokenBy = what + " threw " + ex.GetType().Name;
                s.Log.Error("match " + Serial + ": the runner's " + what + " threw: " + LogText.Clean(ex.ToString(), MaxExceptionBytes));
                return false;
            }
        }

        public MatchEnd BuildEnd(MatchEndReason reason)
        {
            return new MatchEnd
            {
                MatchSerial = Serial,
                Reason = reason,
                HasWinner = reason == MatchEndReason.Normal && lastSummary.HasWinner,
                WinTeam = reason == MatchEndReason.Normal && lastSummary.HasWinner ? (int)lastSummary.WinTeam : 0,
            };
        }

        public void Dispose()
        {
            // The load slot is released first; a runner that exists is handed on for retirement
            // and not disposed here.
            s.Loads.Release(this);
            // A runner that exists is handed over for retirement rather than
            // disposed here.
            if (Runner != null) s.Loads.Retire(Runner, Label, s.Now);
        }
    }
}
