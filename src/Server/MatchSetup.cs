using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Server
{
    /// <summary>How a runner's conclusion should be reported.</summary>
    public readonly struct RunnerStatus
    {
        /// <summary>The longest text a fault carries.</summary>
        public const int MaxTextLength = 200;

        public readonly RunnerState State;
        public readonly RunnerFault Fault;
        public readonly string Text;

        private RunnerStatus(RunnerState state, RunnerFault fault, string text)
        {
            State = state;
            Fault = fault;
            Text = text;
        }

        public static RunnerStatus Loading => new RunnerStatus(RunnerState.Loading, RunnerFault.None, null);
        public static RunnerStatus Ready => new RunnerStatus(RunnerState.Ready, RunnerFault.None, null);
        public static RunnerStatus Running => new RunnerStatus(RunnerState.Running, RunnerFault.None, null);
        public static RunnerStatus Slow => new RunnerStatus(RunnerState.Slow, RunnerFault.None, null);

        public static RunnerStatus Faulted(RunnerFault fault, string text)
        {
            // A faulted status must say what kind of fault it is.
            if (fault == RunnerFault.None) { throw new ArgumentException("a fault needs a kind", nameof(fault)); }
            if (text == null) { text = ""; }
            // Text is cut to 200 characters so a long exception message cannot bloat the report.
            if (text.Length > MaxTextLength) { text = text.Substring(0, MaxTextLength); }
            return new RunnerStatus(RunnerState.Faulted, fault, text);
        }

        public bool IsFaulted => State == RunnerState.Faulted;

        /// <summary>True when the room should close: any fault but an engine error.</summary>
        public bool ClosesRoom => IsFaulted && Fault != RunnerFault.EngineError;

        public override string ToString() => IsFaulted ? $"Faulted({Fault}, {Text})" : State.ToString();
    }

    /// <summary>What a match is started with.</summary>
    public sealed class MatchSetup
    {
        public ushort MatchSerial;         // The room mints one per reservation, so a straggler from the match before cannot be taken for part of this one.
        public Hash32 PackageHash;         // A custom package's contents.
        public byte[] PackageArchive;      // The same files, carried over the wire.
        public bool HasScripts;            // Some part of the package may compile to a module.
        public string ArenaId;             // A map id.
        public MatchRules Rules;
        public string CustomMode;          // A content mode's id, for the match record.
        public int Seed;
        public bool KeepsSaves;
        public readonly List<RosterPlayer> Roster = new List<RosterPlayer>();
        public int FullEvery = 2;          // Frames between full messages.
        public int EventWindow = 4;        // Frames each event is repeated for: what a lost datagram can cost, in match time.
    }

    /// <summary>What a panel is told about a match once it has started.</summary>
    public sealed class MatchInfo
    {
        public ulong SchemaHash;           // This match's content identity.
        public Rect Bounds;                // The room's own stage in the match simulation's coordinates.
        public uint StartTick;             // Where the simulation stands, so a watcher's first tick does not need the one it is currently at.
        public byte[] Statics;             // What the arena shows — tiles, walls, props — for a panel's wall cache and its hit testing.
    }

    /// <summary>One input frame as it crosses the wire.</summary>
    public struct WireInputFrame
    {
        public const int MaxAction = 11;

        public uint Seq;
        public sbyte MoveX, MoveY;         // -1, 0 or 1.
        public byte Action;
        public Vector2 Aim;                // The mouse, in a fighter's own coordinates.

        public InputFrame ToInputFrame(Fighter fighter, Rect aimBounds) => ToInputFrame(fighter, aimBounds, float.NaN);

        /// <summary>The frame with the facing the seat's panel simulated it with. NaN is the fallback,
        /// for a caller with no facing to report.</summary>
        public InputFrame ToInputFrame(Fighter fighter, Rect aimBounds, float facing)
        {
            // Movement and action are bounded by MaxAction, and the aim by the given bounds,
            // inside FromWire.
            return InputFrame.FromWire(MoveX, MoveY, Action, MaxAction, Aim, facing, fighter, aimBounds);
        }
    }

    /// <summary>One seat's frame for this tick, and what the server says about it: the prediction
    /// measured against it and the state of the seat's queue.</summary>
    public readonly struct SeatInput
    {
        public readonly ushort PlayerId;
        public readonly WireInputFrame Frame;
        public readonly PredictedInput Prediction;
        public readonly SeatQueueStats Queue;

        public SeatInput(ushort playerId, WireInputFrame frame) : this(playerId, frame, PredictedInput.None, SeatQueueStats.None)
        {
        }

        public SeatInput(ushort playerId, WireInputFrame frame, PredictedInput prediction, SeatQueueStats queue)
        {
            PlayerId = playerId;
            Frame = frame;
            Prediction = prediction;
            Queue = queue;
        }
    }
}
