/*
 * Frames and encodes the messages that pass over a stream between the lobby and its match workers.
 * WriteFrame and ReadFrame wrap each payload with a length and a Kind. Each Kind has an
 * Encode/Decode pair built on the private Writer and Reader. Every decoder must read the same
 * fields, in the same order, that its encoder wrote. Reader.End rejects leftover bytes, so any
 * drift between the two sides throws InvalidDataException. Decoders also cap list counts and blob
 * sizes and check several enum bytes, so a malformed frame throws instead of growing allocations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameCommons.CustomContent;
using NoQuarter.Model;
using NoQuarter.Net;
using UnityEngine;
namespace NoQuarter.Server
{
    // The pipe protocol between the lobby and its match workers. Every frame is a
    // length and a type, then the payload, read as a whole; a frame out of bounds
    // or torn throws.
    public static class MatchPipe
    {
        // The largest frame either side will read.
        public const int MaxFrameBytes = 16 * 1024 * 1024;

        // What Reader.Str will accept.
        private const int MaxString = 4096;
        /// <summary>
        /// Limit on the roster, seat-input, recipient, score and frame lists when decoding.
        /// Reader.Count throws for a larger count.
        /// </summary>
        private const int MaxList = 64;

        // The cap on one recipient's snapshot in a frames frame.
        private const int MaxSnapshot = 64 * 1024;

        /// <summary>
        /// The numeric value is the fifth header byte on the wire, so both sides must agree on the
        /// numbering. ReadFrame casts that byte without checking it, so a value the enum does not
        /// name still reaches the caller.
        /// </summary>
        public enum Kind : byte
        {
            Setup = 1,          // lobby -> worker
            Ready = 2,          // worker -> lobby
            Tick = 3,           // lobby -> worker
            Remove = 4,         // lobby -> worker: a player left mid-match
            Frames = 5,         // worker -> lobby
            Fault = 6,          // worker -> lobby
            Log = 7,            // worker -> lobby
            Stop = 8,           // lobby -> worker
            AddSpectator = 9,   // lobby -> worker: a mid-match joiner parked as a spectator
        }

        // --- framing --------------------------------------------------------

        // Header then payload, flushed.
        public static void WriteFrame(Stream stream, Kind kind, byte[] payload)
        {
            // The length counts the kind byte plus the payload, so a null or empty payload still
            // gives 1, the smallest length ReadFrame accepts. Example: a 10-byte payload gives
            // length 11, so the header is 0B 00 00 00 followed by the kind.
            var length = 1 + (payload != null ? payload.Length : 0);
            var header = new byte[5];
            // The length is written little-endian byte by byte, matching the shifts ReadFrame uses
            // to rebuild it.
            header[0] = (byte)length;
            header[1] = (byte)(length >> 8);
            header[2] = (byte)(length >> 16);
            header[3] = (byte)(length >> 24);
            header[4] = (byte)kind;
            stream.Write(header, 0, 5);
            if (payload != null && payload.Length > 0) stream.Write(payload, 0, payload.Length);
            // Flushing makes the frame available to the reader at the other end now rather than
            // when a buffer fills.
            stream.Flush();
        }

        // False at a clean end of the stream; throws on a torn one.
        public static bool ReadFrame(Stream stream, out Kind kind, out byte[] payload)
        {
            kind = 0;
            payload = null;
            var header = new byte[4];
            var got = ReadFully(stream, header, 0, 4);
            // Zero bytes means the stream ended between frames, which is the normal close. A
            // partial header means the stream broke mid-frame.
            if (got == 0) return false;
            if (got < 4) throw new InvalidDataException("the pipe ended inside a frame header");
            var length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
            // The length is rebuilt as a signed int, so a top byte of 0x80 or more makes it
            // negative; the < 1 test catches that. The bound is checked before the body is
            // allocated.
            if (length < 1 || length > MaxFrameBytes) throw new InvalidDataException("a frame of " + length + " bytes");
            var body = new byte[length];
            if (ReadFully(stream, body, 0, length) < length) throw new InvalidDataException("the pipe ended inside a frame");
            // The first body byte is the kind; the remaining length - 1 bytes are copied out as
            // the payload.
            kind = (Kind)body[0];
            payload = new byte[length - 1];
            Buffer.BlockCopy(body, 1, payload, 0, payload.Length);
            return true;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until count bytes
        /// arrive or a read returns 0 at the end of the stream. It returns how many bytes it
        /// actually got, which lets ReadFrame tell a clean end (0) from a torn one.
        /// </summary>
        private static int ReadFully(Stream s, byte[] buffer, int offset, int count)
        {
            var at = 0;
            while (at < count)
            {
                var n = s.Read(buffer, offset + at, count - at);
                if (n <= 0) break;
                at += n;
            }
            return at;
        }

        // --- the setup ------------------------------------------------------

        public sealed class SetupMessage
        {
            /// <summary>
            /// These header values are copied through as they are; nothing in this codec compares
            /// them.
            /// </summary>
            public byte WireVersion;
            public Hash32 BaseHash;
            public bool LagComp;
            public bool AllowPrediction;
            public MatchSetup Setup;
        }

        /// <summary>
        /// The order of writes here is the wire layout. DecodeSetup reads the same fields in the
        /// same sequence, so adding, removing or moving a field means changing both.
        /// </summary>
        public static byte[] EncodeSetup(SetupMessage m)
        {
            var w = new Writer();
            w.Byte(m.WireVersion);
            w.Hash(m.BaseHash);
            w.Bool(m.LagComp);
            w.Bool(m.AllowPrediction);
            var s = m.Setup;
            w.U16(s.MatchSerial);
            w.Hash(s.PackageHash);
            w.Bool(s.HasScripts);
            // The map archive, prebuilt by the lobby.
            w.Bytes(s.PackageArchive ?? Array.Empty<byte>());
            w.Str(s.ArenaId);
            // Null rules are encoded as a default MatchRules, so the decoder always produces a
            // Rules object.
            var r = s.Rules ?? new MatchRules();
            w.Byte((byte)r.Type);
            // An empty string stands for no custom mode; DecodeSetup turns it back into null.
            w.Str(s.CustomMode ?? "");
            w.I32(r.ScoreToWin);
            w.I32(r.Lives);
            w.I32(r.RespawnTicks);
            w.Bool(r.Competitive);
            var mode = r.Mode;
            w.I32(mode.MountSpeedPercent);
            w.I32(mode.MountCastTicks);
            w.I32(mode.RingAfterSeconds);
            w.I32(mode.RingCloseSeconds);
            w.I32(mode.RingDamagePerSecond);
            w.I32(mode.Mounts);
            w.I32(mode.RoundWins);
            w.I32(mode.ZoomLimitTenths);
            w.I32(mode.Fog);
            w.I32(mode.FogConeDegrees);
            w.I32(mode.FogConeLength);
            w.I32(mode.FriendlyFire);
            w.I32(mode.FriendlyFirePercent);
            w.I32(mode.HitPause);
            w.I32(mode.RangedPauseTicks);
            w.I32(mode.MeleePauseTicks);
            w.I32(mode.AttackerPauseTicks);
            // Exactly eight setting slots are sent by index, and DecodeSetup reads back exactly
            // eight through SetSetting.
            for (var i = 0; i < 8; i++) w.I32(mode.Setting(i));
            w.I32(s.Seed);
            w.I32(s.FullEvery);
            w.I32(s.EventWindow);
            w.Bool(s.KeepsSaves);
            // Count writes two bytes; DecodeSetup rejects a roster of more than 64 players.
            w.Count(s.Roster.Count);
            foreach (var p in s.Roster)
            {
                w.U16(p.PlayerId);
                w.Str(p.Name);
                w.Str(p.ClassId);
                w.Byte((byte)p.Team);
                w.Bool(p.IsBot);
                w.I32(p.BotSeed);
                // The presence flag keeps null saves apart from an empty list across the round
                // trip.
                w.Bool(p.Saves != null);
                if (p.Saves != null)
                {
                    // DecodeSetup accepts at most 8 saves per player, each value at most 16 KiB of
                    // UTF-8.
                    w.Count(p.Saves.Count);
                    // Each save's JSON carried as its own byte blob, not through Str,
                    // which cuts an overlong string.
                    foreach (var save in p.Saves) { w.Str(save.Key); w.Bytes(Encoding.UTF8.GetBytes(save.Value ?? "")); }
                }
            }
            return w.ToArray();
        }

        public static SetupMessage DecodeSetup(byte[] payload)
        {
            // The Reader throws InvalidDataException on a short read, on a count or blob over its
            // limit, or, at End, on leftover bytes.
            var r = new Reader(payload);
            var m = new SetupMessage();
            m.WireVersion = r.Byte();
            m.BaseHash = r.Hash();
            m.LagComp = r.Bool();
            m.AllowPrediction = r.Bool();
            var s = new MatchSetup();
            s.MatchSerial = r.U16();
            s.PackageHash = r.Hash();
            s.HasScripts = r.Bool();
            // The archive may take up to a whole frame's worth of bytes.
            s.PackageArchive = r.Bytes(MaxFrameBytes);
            if (s.PackageArchive.Length == 0) s.PackageArchive = null;   // no archive sent
            s.ArenaId = r.Str();
            s.Rules = new MatchRules();
            s.Rules.Type = (MatchType)r.Byte();
            s.CustomMode = r.Str();
            if (s.CustomMode.Length == 0) s.CustomMode = null;           // a built-in mode - the enum decides
            s.Rules.ScoreToWin = r.I32();
            s.Rules.Lives = r.I32();
            s.Rules.RespawnTicks = r.I32();
            s.Rules.Competitive = r.Bool();
            var mode = new ModeTuning();
            mode.MountSpeedPercent = r.I32();
            mode.MountCastTicks = r.I32();
            mode.RingAfterSeconds = r.I32();
            mode.RingCloseSeconds = r.I32();
            mode.RingDamagePerSecond = r.I32();
            mode.Mounts = r.I32();
            mode.RoundWins = r.I32();
            mode.ZoomLimitTenths = r.I32();
            mode.Fog = r.I32();
            mode.FogConeDegrees = r.I32();
            mode.FogConeLength = r.I32();
            mode.FriendlyFire = r.I32();
            mode.FriendlyFirePercent = r.I32();
            mode.HitPause = r.I32();
            mode.RangedPauseTicks = r.I32();
            mode.MeleePauseTicks = r.I32();
            mode.AttackerPauseTicks = r.I32();
            for (var i = 0; i < 8; i++) mode.SetSetting(i, r.I32());
            s.Rules.Mode = mode;
            s.Seed = r.I32();
            s.FullEvery = r.I32();
            s.EventWindow = r.I32();
            s.KeepsSaves = r.Bool();
            // More than 64 roster entries rejects the whole setup.
            var n = r.Count(MaxList);
            for (var i = 0; i < n; i++)
            {
                var p = new RosterPlayer();
                p.PlayerId = r.U16();
                p.Name = r.Str();
                p.ClassId = r.Str();
                p.Team = (Team)r.Byte();
                p.IsBot = r.Bool();
                p.BotSeed = r.I32();
                if (r.Bool())
                {
                    var saves = r.Count(8);
                    // When the flag is set with a count of zero, the player gets an empty list;
                    // when the flag is clear, Saves stays null.
                    p.Saves = new List<KeyValuePair<string, string>>(saves);
                    for (var k = 0; k < saves; k++)
                        p.Saves.Add(new KeyValuePair<string, string>(r.Str(), Encoding.UTF8.GetString(r.Bytes(16 * 1024))));
                }
                s.Roster.Add(p);
            }
            // End requires every byte to have been consumed; trailing bytes mean the encoder and
            // decoder disagree on the layout.
            r.End();
            m.Setup = s;
            return m;
        }

        // --- the ready ------------------------------------------------------

        public static byte[] EncodeReady(MatchInfo info)
        {
            var w = new Writer();
            // Schema hash, then the map bounds as four floats, then the start tick and the statics
            // blob.
            w.U64(info.SchemaHash);
            w.F32(info.Bounds.xMin);
            w.F32(info.Bounds.yMin);
            w.F32(info.Bounds.width);
            w.F32(info.Bounds.height);
            w.U32(info.StartTick);
            w.Bytes(info.Statics ?? Array.Empty<byte>());
            return w.ToArray();
        }

        public static MatchInfo DecodeReady(byte[] payload)
        {
            var r = new Reader(payload);
            var info = new MatchInfo();
            info.SchemaHash = r.U64();
            var xMin = r.F32();
            var yMin = r.F32();
            var width = r.F32();
            var height = r.F32();
            // The Rect is rebuilt from the same four values (x, y, width, height) that EncodeReady
            // took from Bounds.
            info.Bounds = new Rect(xMin, yMin, width, height);
            info.StartTick = r.U32();
            // Statics are capped at 16000 bytes. An empty blob means none and becomes null,
            // mirroring the encoder's null-to-empty.
            var statics = r.Bytes(16000);
            info.Statics = statics.Length == 0 ? null : statics;
            r.End();
            return info;
        }

        // --- the tick -------------------------------------------------------

        public static byte[] EncodeTick(in TickInput input)
        {
            var w = new Writer();
            w.U32(input.Tick);
            // A null list is encoded as zero entries, and the same holds for recipients and
            // commands below.
            var inputs = input.Inputs != null ? input.Inputs.Count : 0;
            w.Count(inputs);
            for (var i = 0; i < inputs; i++)
            {
                var si = input.Inputs[i];
                w.U16(si.PlayerId);
                w.U32(si.Frame.Seq);
                // Signed moves travel as raw bytes: -1 is written as 255 and turned back into -1
                // by the sbyte cast in DecodeTick.
                w.Byte((byte)si.Frame.MoveX);
                w.Byte((byte)si.Frame.MoveY);
                w.Byte(si.Frame.Action);
                w.F32(si.Frame.Aim.x);
                w.F32(si.Frame.Aim.y);
                var pr = si.Prediction;
                w.Byte((byte)pr.Mode);
                w.F32(pr.Facing);
                w.I32(pr.ViewLag);
                w.I32(pr.LeadTicks);
                w.Bool(pr.HasPos);
                // The position is written even when HasPos is false, so every seat record has the
                // same layout.
                w.F32(pr.Pos.x);
                w.F32(pr.Pos.y);
                // The seat's repeat mark and its queue's depth and overflow - one
                // byte, a count and a u64.
                var q = si.Queue;
                w.Byte((byte)q.Repeat);
                w.I32(q.Depth);
                // A negative trimmed count is clamped to 0 before it is stored as unsigned.
                w.U64((ulong)Math.Max(0L, q.Trimmed));
            }
            var edge = input.Recipients != null ? input.Recipients.Count : 0;
            w.Count(edge);
            for (var i = 0; i < edge; i++)
            {
                w.U16(input.Recipients[i].PlayerId);
                // Each recipient carries its id and whether it sits in a spectator slot.
                w.Bool(input.Recipients[i].InSpectatorSlot);
            }
            var commands = input.Commands != null ? input.Commands.Count : 0;
            w.Count(commands);
            for (var i = 0; i < commands; i++)
            {
                w.U16(input.Commands[i].PlayerId);
                // Null command or argument strings are sent as empty strings.
                w.Str(input.Commands[i].Command ?? "");
                w.Str(input.Commands[i].Arg ?? "");
            }
            return w.ToArray();
        }

        public static TickInput DecodeTick(byte[] payload)
        {
            var r = new Reader(payload);
            var tick = r.U32();
            // At most 64 seats. Each seat record is 52 bytes: 2 id, 4 seq, 3 move/action, 8 aim, 1
            // mode, 4 facing, 4 lag, 4 lead, 1 flag, 8 position, 1 repeat, 4 depth, 8 trimmed.
            var n = r.Count(MaxList);
            var inputs = new List<SeatInput>(n);
            for (var i = 0; i < n; i++)
            {
                var id = r.U16();
                var f = new WireInputFrame { Seq = r.U32(), MoveX = (sbyte)r.Byte(), MoveY = (sbyte)r.Byte(), Action = r.Byte() };
                f.Aim = new Vector2(r.F32(), r.F32());
                var mode = r.Byte();
                // A mode byte numerically above PredMode.Shadow is rejected before the cast, so no
                // out-of-range mode is built.
                if (mode > (byte)PredMode.Shadow) throw new InvalidDataException("prediction mode " + mode);
                var facing = r.F32();
                var lag = r.I32();
                var lead = r.I32();
                var hasPos = r.Bool();
                var pos = new Vector2(r.F32(), r.F32());
                var pred = new PredictedInput((PredMode)mode, facing, lag, lead, hasPos, pos);
                var rep = r.Byte();
                // Repeat bytes above InputRepeat.Cleared are rejected the same way.
                if (rep > (byte)InputRepeat.Cleared) throw new InvalidDataException("input repeat " + rep);
                var depth = r.I32();
                var trimmed = r.U64();
                // A negative depth becomes 0, and a trimmed count above long.MaxValue is clamped
                // so the cast back to long stays non-negative.
                inputs.Add(new SeatInput(id, f, pred,
                    new SeatQueueStats((InputRepeat)rep, Math.Max(0, depth), (long)Math.Min(trimmed, (ulong)long.MaxValue))));
            }
            var w = r.Count(MaxList);
            var edge = new List<Recipient>(w);
            for (var i = 0; i < w; i++) edge.Add(new Recipient(r.U16(), r.Bool()));
            // Up to 256 commands. Each command and argument must pass the ModeCommands checks, or
            // the whole tick is rejected.
            var c = r.Count(256);
            // Commands stay null when there are none, whereas the inputs and recipients lists are
            // always created, even when empty.
            List<RunnerCommand> commands = null;
            for (var i = 0; i < c; i++)
            {
                var id = r.U16();
                var command = r.Str();
                var arg = r.Str();
                if (!ModeCommands.IsCommand(command) || !ModeCommands.IsArg(arg)) throw new InvalidDataException("a malformed mode command");
                (commands ?? (commands = new List<RunnerCommand>())).Add(new RunnerCommand(id, command, arg));
            }
            r.End();
            return new TickInput(tick, inputs, edge, commands);
        }

        // --- the frames -----------------------------------------------------

        public static byte[] EncodeFrames(in TickOutput output)
        {
            var w = new Writer();
            // Tick, then the match summary, scores, per-recipient snapshots, save writes and UI
            // updates, in the order DecodeFrames reads them.
            w.U32(output.Tick);
            var s = output.Summary;
            w.Byte((byte)s.State);
            w.I32(s.Timer);
            w.Bool(s.HasWinner);
            // The winning team is written even when HasWinner is false, so the summary layout is
            // fixed.
            w.Byte((byte)s.WinTeam);
            var scores = s.Scores != null ? s.Scores.Count : 0;
            w.Count(scores);
            for (var i = 0; i < scores; i++)
            {
                w.Byte((byte)s.Scores[i].Team);
                w.I32(s.Scores[i].Score);
            }
            var frames = output.Frames != null ? output.Frames.Count : 0;
            w.Count(frames);
            for (var i = 0; i < frames; i++)
            {
                w.U16(output.Frames[i].PlayerId);
                // A null snapshot goes out as an empty blob; DecodeFrames caps each snapshot at
                // MaxSnapshot.
                w.Bytes(output.Frames[i].Bytes ?? Array.Empty<byte>());
            }
            // The players' own save writes.
            var saves = output.Saves != null ? output.Saves.Count : 0;
            w.Count(saves);
            for (var i = 0; i < saves; i++)
            {
                var sv = output.Saves[i];
                // The flag records whether Json is present, so a null Json decodes back as null
                // rather than an empty string.
                w.U16(sv.PlayerId); w.Str(sv.Slot ?? ""); w.Bool(sv.Json != null);
                // The blob verbatim - Str would cut a save's JSON longer than MaxString.
                if (sv.Json != null) w.Bytes(Encoding.UTF8.GetBytes(sv.Json));
            }
            // The UI updates, each keyed.
            var uis = output.Ui != null ? output.Ui.Count : 0;
            w.Count(uis);
            for (var i = 0; i < uis; i++)
            {
                var u = output.Ui[i];
                w.U16(u.PlayerId); w.Str(u.Key ?? ""); w.Byte((byte)u.Value.Kind);
                // Absent, and any kind not listed here, writes no value bytes; DecodeFrames reads
                // none for Absent.
                if (u.Value.Kind == UiValue.Kinds.Bool) w.Bool(u.Value.Bool);
                else if (u.Value.Kind == UiValue.Kinds.Number) w.F32(u.Value.Number);
                else if (u.Value.Kind == UiValue.Kinds.Text) w.Bytes(Encoding.UTF8.GetBytes(u.Value.Text ?? ""));
            }
            return w.ToArray();
        }

        public static TickOutput DecodeFrames(byte[] payload)
        {
            var r = new Reader(payload);
            var tick = r.U32();
            var state = (MatchState)r.Byte();
            var timer = r.I32();
            var hasWinner = r.Bool();
            var winTeam = (Team)r.Byte();
            // Scores and recipient frames are each capped at 64 entries.
            var n = r.Count(MaxList);
            var scores = new List<TeamScore>(n);
            for (var i = 0; i < n; i++) scores.Add(new TeamScore((Team)r.Byte(), r.I32()));
            var f = r.Count(MaxList);
            var frames = new List<RecipientFrame>(f);
            for (var i = 0; i < f; i++) frames.Add(new RecipientFrame(r.U16(), r.Bytes(MaxSnapshot)));
            // Up to 512 save writes, each JSON body at most 16 KiB.
            var s = r.Count(512);
            List<SaveWrite> saves = null;
            for (var i = 0; i < s; i++) { var p = r.U16(); var slot = r.Str(); var hasJson = r.Bool(); (saves ?? (saves = new List<SaveWrite>())).Add(new SaveWrite(p, slot, hasJson ? Encoding.UTF8.GetString(r.Bytes(16 * 1024)) : null)); }
            // Up to 16384 UI updates. Each key must pass MatchUi.IsKey.
            var u = r.Count(16384);
            List<UiUpdate> uis = null;
            for (var i = 0; i < u; i++)
            {
                var p = r.U16();
                var key = r.Str();
                if (!MatchUi.IsKey(key)) throw new InvalidDataException("a malformed UI key");
                var kind = (UiValue.Kinds)r.Byte();
                UiValue value;
                if (kind == UiValue.Kinds.Absent) value = UiValue.Absent;
                else if (kind == UiValue.Kinds.Bool) value = UiValue.Of(r.Bool());
                else if (kind == UiValue.Kinds.Number) value = UiValue.Of(r.F32());
                else if (kind == UiValue.Kinds.Text) value = UiValue.Of(Encoding.UTF8.GetString(r.Bytes(240)));
                else throw new InvalidDataException("UI value kind " + (int)kind);
                (uis ?? (uis = new List<UiUpdate>())).Add(new UiUpdate(p, key, value));
            }
            r.End();
            return new TickOutput(tick, new MatchSummary(state, timer, hasWinner, winTeam, scores), frames, saves, uis);
        }

        // --- the fault -------------------------------------------------------

        public static byte[] EncodeFault(RunnerFault fault, string text)
        {
            var w = new Writer();
            w.Byte((byte)fault);
            // The text is cut to 200 characters; at most 3 bytes per character that is at most 600
            // bytes, so Str's own cut never applies.
            w.Str(text == null ? "" : (text.Length > 200 ? text.Substring(0, 200) : text));
            return w.ToArray();
        }

        public static RunnerStatus DecodeFault(byte[] payload)
        {
            var r = new Reader(payload);
            // The fault byte is read before it is checked; the check after End replaces bad
            // values.
            var fault = (RunnerFault)r.Byte();
            var text = r.Str();
            r.End();
            // The enum is not trusted off the wire - anything it cannot name is
            // the worker dying, which is the recoverable fault.
            if ((byte)fault == 0 || !Enum.IsDefined(typeof(RunnerFault), fault)) fault = RunnerFault.WorkerExited;
            return RunnerStatus.Faulted(fault, text);
        }

        // --- the log ---------------------------------------------------------

        public static byte[] EncodeLog(int level, string text)
        {
            var w = new Writer();
            // Only the low 8 bits of the level survive: 258 is sent as 2, and -1 as 255.
            w.Byte((byte)level);
            // Log text is cut to 400 characters before encoding.
            w.Str(text == null ? "" : (text.Length > 400 ? text.Substring(0, 400) : text));
            return w.ToArray();
        }

        public static (int Level, string Text) DecodeLog(byte[] payload)
        {
            var r = new Reader(payload);
            // The level comes back widened from a byte, so it is always within 0–255.
            var level = r.Byte();
            var text = r.Str();
            r.End();
            return (level, text);
        }

        // --- removal ---------------------------------------------------------

        // A player left mid-match while their runner was up.
        public static byte[] EncodeRemove(ushort playerId)
        {
            var w = new Writer();
            w.U16(playerId);
            return w.ToArray();
        }

        public static ushort DecodeRemove(byte[] payload)
        {
            var r = new Reader(payload);
            var id = r.U16();
            r.End();
            return id;
        }

        // A mid-match joiner parked as a spectator on a running arena - the lobby forwards
        // it the new match player's id and name.
        public static byte[] EncodeAddSpectator(ushort playerId, string name)
        {
            var w = new Writer();
            w.U16(playerId);
            // A null name is sent as an empty string.
            w.Str(name ?? "");
            return w.ToArray();
        }

        public static (ushort PlayerId, string Name) DecodeAddSpectator(byte[] payload)
        {
            var r = new Reader(payload);
            var id = r.U16();
            var name = r.Str();
            r.End();
            return (id, name);
        }

        // --- plumbing ---------------------------------------------------------

        private sealed class Writer
        {
            /// <summary>
            /// Encodes into memory; ToArray flushes the BinaryWriter before copying the bytes out.
            /// </summary>
            private readonly MemoryStream ms = new MemoryStream();
            private readonly BinaryWriter w;
            /// <summary>
            /// BinaryWriter writes integers and floats little-endian, which is the byte order the
            /// Reader rebuilds by hand.
            /// </summary>
            public Writer() { w = new BinaryWriter(ms, Encoding.UTF8); }
            public void Byte(byte v) { w.Write(v); }
            public void Bool(bool v) { w.Write((byte)(v ? 1 : 0)); }
            public void U16(ushort v) { w.Write(v); }
            public void U32(uint v) { w.Write(v); }
            public void I32(int v) { w.Write(v); }
            public void U64(ulong v) { w.Write(v); }
            public void F32(float v) { w.Write(v); }
            /// <summary>
            /// Counts are two bytes, matching Reader.Count.
            /// </summary>
            public void Count(int n) { w.Write((ushort)n); }
            /// <summary>
            /// The hash goes out as raw bytes without a length prefix; Reader.Hash reads exactly
            /// Hash32.Length bytes.
            /// </summary>
            public void Hash(Hash32 h) { var b = h.ToArray(); w.Write(b, 0, b.Length); }
            /// <summary>
            /// A four-byte signed length, then the bytes themselves.
            /// </summary>
            public void Bytes(byte[] b) { w.Write(b.Length); w.Write(b, 0, b.Length); }
            public void Str(string s)
            {
                var b = Encoding.UTF8.GetBytes(s ?? "");
                // An overlong string is cut to its first 1024 characters and re-encoded,
                // rather than cut mid-sequence.
                if (b.Length > MaxString) b = Encoding.UTF8.GetBytes((s ?? "").Substring(0, Math.Min(s.Length, 1024)));
                // After the cut the string is at most 3072 bytes, because each UTF-16 character
                // encodes to at most 3 UTF-8 bytes. Example: 2000 three-byte characters make 6000
                // bytes, which is cut to 1024 characters, or 3072 bytes.
                w.Write((ushort)b.Length);
                w.Write(b, 0, b.Length);
            }
            public byte[] ToArray() { w.Flush(); return ms.ToArray(); }
        }

        private sealed class Reader
        {
            private readonly byte[] b;
            private int p;
            /// <summary>
            /// A null payload is read as empty: any read on it throws, and End passes only if
            /// nothing was read.
            /// </summary>
            public Reader(byte[] payload) { b = payload ?? Array.Empty<byte>(); }
            /// <summary>
            /// Every typed read calls this first; a negative length is rejected along with one past
            /// the end.
            /// </summary>
            private void Need(int n) { if (n < 0 || p + n > b.Length) throw new InvalidDataException("a pipe frame is too short"); }
            public byte Byte() { Need(1); return b[p++]; }
            public bool Bool() { return Byte() != 0; }
            public ushort U16() { Need(2); var v = (ushort)(b[p] | (b[p + 1] << 8)); p += 2; return v; }
            /// <summary>
            /// Rebuilt little-endian from four bytes, matching BinaryWriter and WriteFrame.
            /// </summary>
            public uint U32() { Need(4); uint v = (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24)); p += 4; return v; }
            /// <summary>
            /// The unsigned bits are reinterpreted, so a negative int written by BinaryWriter comes
            /// back unchanged.
            /// </summary>
            public int I32() { return (int)U32(); }
            /// <summary>
            /// The low 32-bit word comes first, as BinaryWriter writes a ulong.
            /// </summary>
            public ulong U64() { return (ulong)U32() | ((ulong)U32() << 32); }
            public float F32() { Need(4); var v = BitConverter.ToSingle(b, p); p += 4; return v; }
            public int Count(int max) { var n = U16(); if (n > max) throw new InvalidDataException("a pipe list of " + n + " entries"); return n; }
            public Hash32 Hash() { Need(Hash32.Length); var h = new Hash32(b, p); p += Hash32.Length; return h; }
            /// <summary>
            /// The length is read as a signed int and checked against the caller's max before Need,
            /// so an oversized or negative length throws before any allocation.
            /// </summary>
            public byte[] Bytes(int max) { var n = I32(); if (n < 0 || n > max) throw new InvalidDataException("a pipe blob of " + n + " bytes"); Need(n); var v = new byte[n]; Buffer.BlockCopy(b, p, v, 0, n); p += n; return v; }
            /// <summary>
            /// Strings are limited to MaxString bytes, the same bound Writer.Str keeps.
            /// </summary>
            public string Str() { var n = U16(); if (n > MaxString) throw new InvalidDataException("a pipe string of " + n + " bytes"); Need(n); var s = Encoding.UTF8.GetString(b, p, n); p += n; return s; }
            /// <summary>
            /// Called last by every decoder, so a payload longer than its fields is rejected.
            /// </summary>
            public void End() { if (p != b.Length) throw new InvalidDataException((b.Length - p) + " bytes left in a pipe frame"); }
        }
    }
}
