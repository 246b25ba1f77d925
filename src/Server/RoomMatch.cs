using NoQuarter.Model;
using NoQuarter.Net;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace NoQuarter.Server
{

    /// <summary>One game in progress, or one queued to start: the runner, the wire, the seats and their input queues, and the bookkeeping kept per match.</summary>
    internal sealed class RoomMatch : IDisposable
    {
        private readonly RoomServices s;
        private readonly MatchSetup setup;
        private readonly RoomSaves saves;

        /// <summary>The match's serial number, from its setup.</summary>
        public ushort Serial { get { return setup.MatchSerial; } }

        private MatchWire wire;
        private MatchInfo info;
        private MatchSummary lastSummary;
        private Input staging;
        private string brokenBy;
        private readonly List<RunnerCommand> commands = new List<RunnerCommand>();
        private readonly Dictionary<ushort, Dictionary<string, HudValue>> ui = new Dictionary<ushort, Dictionary<string, HudValue>>();
        private readonly List<ModeUiEntry> uiEntries = new List<ModeUiEntry>();

        // Everyone in the match, and the input queue of every human among them.
        private readonly HashSet<ushort> roster = new HashSet<ushort>();
        private readonly Dictionary<ushort, InputQueue> seats = new Dictionary<ushort, InputQueue>();

        private RoomMatch(RoomServices services, MatchSetup setup, RoomSaves saves)
        {
            s = services;
            this.setup = setup;
            this.saves = saves;
            foreach (RosterPlayer player in setup.Roster) roster.Add(player.PlayerId);
        }

        /// <summary>A match waiting for its turn to load.</summary>
        public static RoomMatch Queue(RoomServices services, MatchSetup setup, RoomSaves saves = null) { return new RoomMatch(services, setup, saves); }

        /// <summary>The runner. Null while the match waits for an earlier load to finish.</summary>
        public IMatchRunner Runner { get; private set; }

        /// <summary>True until the match's turn comes: it has not made its runner yet.</summary>
        public bool IsWaitingForSlot { get { return Runner == null; } }

        /// <summary>When the runner was made.</summary>
        public double LoadStartedAt { get; private set; }

        /// <summary>How many players are in the match's roster, its spectators included.</summary>
        public int RosterCount { get { return roster.Count; } }

        /// <summary>The name the match is logged under.</summary>
        public string Label { get { return "match " + Serial; } }

        /// <summary>The match's own view of itself, while it has one to give: a runner that threw is broken even if it still reported Ready.</summary>
        public RunnerStatus Status
        {
            get
            {
                if (brokenBy != null) return RunnerStatus.Faulted(RunnerFault.EngineError, brokenBy);
                return Runner != null ? Runner.Status : RunnerStatus.Loading;
            }
        }

        /// <summary>
        /// Make and start the runner once the load queue allows it. Returns an error to report, or null.
        /// </summary>
        public string TryStartLoad()
        {
            // Returns null both when already started and when the load queue refuses, so a refused
            // match is tried again on a later call.
            if (Runner != null || !s.Loads.TryStart(this, s.Now)) return null;

            // Creating or starting the runner can throw, and a half-made one is disposed.
            IMatchRunner made = null;
            try
            {
                // A null runner becomes an exception so it takes the same path as a failed start.
                made = s.Runners.Create(setup.PackageHash, setup.HasScripts) ?? throw new InvalidOperationException("the runner factory returned no runner");
                made.Start(setup);
            }
            catch (Exception e)
            {
                // Only the half-made runner is disposed. Runner stays null, so the match still
                // reads as waiting.
                if (made != null) s.Loads.Dispose(made, Label);
                return Label + ": the match runner could not start: " + e;
            }
            // Runner is set only after Start succeeded.
            Runner = made;
            LoadStartedAt = s.Now;
            s.Loads.Started(made, Label, s.Now);
            return null;
        }

        public bool IsReady { get { RunnerState state = Status.State; return state == RunnerState.Ready || state == RunnerState.Running || state == RunnerState.Slow; } }

        /// <summary>When somebody first won, against the room's clock. Null while nobody has won.</summary>
        public double? WonAt { get; private set; }

        /// <summary>True when the runner's last summary has a winner.</summary>
        public bool HasWinner { get { return lastSummary.HasWinner; } }

        /// <summary>That the players have been told this match is taking a while, so the message goes out once rather than every tick.</summary>
        public bool SlowNoticeSent { get; set; }

        /// <summary>The statics the runner reported. Null until the match has begun.</summary>
        public byte[] Statics { get { return info?.Statics; } }

        /// <summary>True while this player is in the match's roster.</summary>
        public bool InRoster(ushort playerId) { return roster.Contains(playerId); }

        public MatchSetup Setup { get { return setup; } }

        /// <summary>
        /// Take what the runner reports once it is Ready, and make the wire from it. Returns an error when
        /// the runner's info is missing or does not fit the content, or null.
        /// </summary>
        public string Begin(GameTypeContent content)
        {
            info = Runner.Info;
            if (info == null) return "the runner is Ready but reported no match info";
            // Packets and frames are read against this schema, so a mismatch is refused before any
            // seat exists.
            if (info.SchemaHash != content.Index.SchemaHash) return $"the runner's schema hash {info.SchemaHash:x16} is not the room's {content.Index.SchemaHash:x16}";

            // Receive and AddLateSpectator do nothing until the wire exists. Bots get no seat and
            // so no input queue.
            wire = new MatchWire(Serial, content.QuantFor(setup.ArenaId), content.Index, setup.EventWindow, null, setup.CustomMode);
            foreach (RosterPlayer player in setup.Roster)
                if (!player.IsBot) seats[player.PlayerId] = new InputQueue(s.Now);
            return null;
        }

        /// <summary>
        /// Valid only after Begin: info and wire are null until then.
        /// </summary>
        public MatchStart BuildStart(ushort roomId, ushort you, IReadOnlyList<RoomMember> members, GameTypeContent content, ServerConfig config)
        {
            MatchRules rules = setup.Rules;
            Rect bounds = info.Bounds;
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
                XMin = bounds.xMin,
                YMin = bounds.yMin,
                XMax = bounds.xMax,
                YMax = bounds.yMax,
                TickRate = 60,
                FullEvery = setup.FullEvery,
                EventWindow = setup.EventWindow,
                MinInterpTicks = config.MinInterpTicks,
                Quant = wire.Quant,
                Roster = RosterOf(members),
                PredictAllowed = config.PredictsIn(setup.HasScripts),
                LagComp = false,
                LevelObjects = System.Array.Empty<int>()
            };
        }

        private static RosterEntry[] RosterOf(IReadOnlyList<RoomMember> members)
        {
            List<RosterEntry> wire = new List<RosterEntry>(members.Count);
            foreach (RoomMember m in members)
            {
                if (m.Slot == 0) continue;
                // A class is sent only for team slots, and slot 0 members are left out entirely.
                wire.Add(new RosterEntry { PlayerId = m.PlayerId, Name = m.Name, ClassId = m.IsSeated ? m.ClassId : "", Slot = m.Slot, IsBot = m.IsBot });
            }
            return wire.ToArray();
        }

        /// <summary>
        /// One input packet from a player. A packet from a player without a seat, or one meant for
        /// another match, is ignored; an invalid packet or an impossible seq is an error.
        /// </summary>
        public bool Receive(ushort playerId, in MatchPacket packet, out string error)
        {
            error = null;
            // A packet with no wire yet or no seat is ignored without an error.
            if (wire == null || !seats.TryGetValue(playerId, out InputQueue seat)) return true;

            // staging is reused across packets and holds the decoded input until the seat takes
            // it.
            MatchDecode yours = MessageCodec.TryDecodeMatch(in packet, wire, ref staging, out error);
            if (yours == MatchDecode.Invalid) return false;
            if (yours == MatchDecode.Stale)
            {
                // A packet for another match is counted as stale, not treated as an error.
                s.Stats.StaleInputs++;
                return true;
            }
            if (seat.Receive(in staging, s.Now) == InputVerdict.BadSeq)
            {
                error = "input seq";
                return false;
            }
            return true;
        }

        public void Tick(uint tick, IReadOnlyList<RoomMember> members, double now)
        {
            // The input of every human seat for this tick, then the tick itself.
            List<SeatInput> inputs = new List<SeatInput>(seats.Count);
            List<Recipient> recipients = new List<Recipient>(members.Count);
            foreach (RoomMember member in members)
            {
                if (member.IsBot) continue;
                if (seats.TryGetValue(member.PlayerId, out InputQueue queue)) inputs.Add(NextInput(member, queue));
                // Only sessions in the match get frames; spectators are marked so the runner can
                // tell them apart.
                if (member.Session.State == SessionState.InMatch) recipients.Add(new Recipient(member.PlayerId, member.IsSpectator));
            }

            RunnerCommand[] tickCommands = commands.Count > 0 ? commands.ToArray() : null;
            commands.Clear();
            // Commands are taken and cleared before the tick runs, so any queued during it wait
            // for the next tick. They are dropped if the tick throws. Once a call throws, no
            // output is read and every later call returns false at once.
            if (!Call(() => { TickInput input = new TickInput(tick, inputs, recipients, tickCommands); Runner.Tick(in input); }, "Tick")) return;

            while (Runner.TryTakeOutput(out TickOutput output)) Forward(in output, members, now);
        }

        private static SeatInput NextInput(RoomMember m, InputQueue seat)
        {
            WireInputFrame wire = seat.Next();

            // A repeated input carries no position to predict from.
            PredictedInput prediction = seat.LastPrediction;
            if (seat.LastRepeat != InputRepeat.Fresh) prediction = prediction.WithoutPos();

            // The prediction leads by what this seat's round trip and queue depth measure.
            if (prediction.Mode != PredMode.Off) prediction = prediction.WithLead(LagCompensation.MeasuredLeadTicks(m.Session.Connection.RoundTrip, seat.Depth));
            return new SeatInput(m.PlayerId, wire, prediction, SeatQueueStats.Of(seat));
        }

        private void Forward(in TickOutput output, IReadOnlyList<RoomMember> members, double now)
        {
            // Keep what the runner hands over to be saved.
            saves?.Keep(output.Saves);

            if (output.Ui is { Count: > 0 }) SendUi(output.Ui, members);
            // The summary is overwritten by every output, so HasWinner and BuildEnd see the
            // latest.
            lastSummary = output.Summary;

            // Only the first win counts as the time the match was won.
            if (output.Summary.State == MatchState.Win && WonAt == null) WonAt = now;

            if (output.Frames == null) return;
            foreach (RecipientFrame recipient in output.Frames)
            {
                RoomMember member = FindHuman(members, recipient.PlayerId);
                // Frames go unreliably, and a member no longer in the match is skipped.
                if (member != null && member.Session.State == SessionState.InMatch) s.Outbox.SendBytes(member.Session, recipient.Bytes, Delivery.Unreliable);
            }
        }

        public void QueueCommand(ushort playerId, string command, string arg)
        {
            // Only humans with a seat can queue commands, so bots never do.
            if (!roster.Contains(playerId) || !seats.ContainsKey(playerId)) return;
            commands.Add(new RunnerCommand(playerId, command, arg));
        }

        private void SendUi(IReadOnlyList<UiUpdate> updates, IReadOnlyList<RoomMember> members)
        {
            ushort player = 0;
            uiEntries.Clear();

            foreach (UiUpdate update in updates)
            {
                // Players outside the roster and unknown keys are dropped before they reach the
                // kept panel.
                if (!roster.Contains(update.PlayerId) || !MatchUi.IsKey(update.Key)) continue;

                // Entries go out in runs, one player's panel at a time.
                if (update.PlayerId != player && uiEntries.Count > 0) { SendUiEntries(player, members); uiEntries.Clear(); }
                player = update.PlayerId;

                HudValue wire = ToHud(update.Value);
                if (!ui.TryGetValue(update.PlayerId, out Dictionary<string, HudValue> panel)) ui[update.PlayerId] = panel = new Dictionary<string, HudValue>(StringComparer.Ordinal);
                // An Absent value removes the kept entry but is still sent, so the client's panel
                // drops it too.
                if (wire.Tag == HudTag.Absent) panel.Remove(update.Key);
                else
                {
                    // A panel keeps at most 256 keys. A new key beyond that is neither kept nor
                    // sent, but existing keys still update.
                    if (panel.Count >= 256 && !panel.ContainsKey(update.Key)) continue;
                    panel[update.Key] = wire;
                }

                uiEntries.Add(new ModeUiEntry(update.Key, wire));
            }
            // This sends the last run, which no player change flushed.
            if (uiEntries.Count > 0) SendUiEntries(player, members);
        }

        private void SendUiEntries(ushort playerId, IReadOnlyList<RoomMember> members)
        {
            RoomMember member = FindHuman(members, playerId);
            if (member == null || member.Session.State != SessionState.InMatch) return;
            foreach (ModeUi chunk in ModeUi.Chunks(Serial, uiEntries)) s.Outbox.Send(member.Session, in chunk);
        }

        /// <summary>
        /// Everything one panel is showing, to one player who has just come back to it. The runner reports
        /// a readout only when it changes, so a panel filled in before somebody reconnected has to be read
        /// back from what was kept.
        /// </summary>
        public void SendUiTo(RoomMember member)
        {
            if (member == null || member.IsBot || !ui.TryGetValue(member.PlayerId, out Dictionary<string, HudValue> panel) || panel.Count == 0) return;
            List<ModeUiEntry> entries = new List<ModeUiEntry>(panel.Count);
            foreach (var item in panel) entries.Add(new ModeUiEntry(item.Key, item.Value));
            foreach (ModeUi chunk in ModeUi.Chunks(Serial, entries)) s.Outbox.Send(member.Session, in chunk);
        }

        private static HudValue ToHud(UiValue value)
        {
            switch (value.Kind)
            {
                case UiValue.Kinds.Bool: return HudValue.Of(value.Bool);
                case UiValue.Kinds.Number: return HudValue.Of(value.Number);
                case UiValue.Kinds.Text: return HudValue.Of(value.Text, 240);
                default: return HudValue.Absent;
            }
        }

        private static RoomMember FindHuman(IReadOnlyList<RoomMember> members, ushort playerId)
        {
            foreach (RoomMember m in members) if (m.IsHuman && m.PlayerId == playerId) return m;
            return null;
        }

        /// <summary>
        /// Somebody who joined as a spectator while the match is running.
        /// </summary>
        public void AddLateSpectator(RoomMember member)
        {
            // roster.Add returns false for someone already in it, so repeated joins do nothing.
            // The seat is made before the runner is told.
            if (wire == null || member.IsBot || !member.IsSpectator || !roster.Add(member.PlayerId)) return;
            seats[member.PlayerId] = new InputQueue(s.Now);
            Call(() => Runner.AddSpectator(member.PlayerId, member.Name), "AddSpectator");
        }

        /// <summary>Somebody left the match, and the runner is told.</summary>
        public void MemberLeft(RoomMember member)
        {
            // The roster and seat are cleared even when the runner is broken; Call then skips the
            // runner.
            if (!roster.Remove(member.PlayerId)) return;
            seats.Remove(member.PlayerId);
            Call(() => Runner.RemovePlayer(member.PlayerId), "RemovePlayer");
        }

        /// <summary>
        /// A runner that throws is a runner no longer to trust, and the match is abandoned, the same as
        /// one that reported its own fault. The room goes back instead of falling over.
        /// </summary>
        private bool Call(Action call, string what)
        {
            // Once broken, the runner is never called again.
            if (brokenBy != null) return false;
            try
            {
                call();
                return true;
            }
            catch (Exception e)
            {
                // Only the exception type is kept for Status; the full text goes to the log, cut
                // to 2000 characters.
                brokenBy = $"{what} threw {e.GetType().Name}";
                s.Log.Error($"match {Serial}: the runner's {what} threw: {LogText.Clean(e.ToString(), 2000)}");
                return false;
            }
        }

        public MatchEnd BuildEnd(MatchEndReason reason)
        {
            // A winner is reported only for Finished, and then only if the last summary had
            // one.
            bool decided = reason == MatchEndReason.Finished && lastSummary.HasWinner;
            return new MatchEnd { MatchSerial = Serial, Reason = reason, HasWinner = decided, WinTeam = decided ? (int)lastSummary.WinTeam : 0 };
        }

        public void Dispose()
        {
            // The load slot is released even when no runner was ever made.
            s.Loads.Release(this);
            if (Runner != null) s.Loads.Retire(Runner, Label, s.Now);
        }
    }
}
