/*
 * Carries the Runner's input for one tick: the seats' inputs, the players who receive frames,
 * whether each sits in a spectator slot, and the commands the host issued for single players.
 */
using NoQuarter.Model;

namespace NoQuarter.Server
{
    public readonly struct Recipient
    {
        public readonly ushort PlayerId;
        public readonly bool InSpectatorSlot;
        public Recipient(ushort playerId, bool inSpectatorSlot)
        {
            PlayerId = playerId;
            InSpectatorSlot = inSpectatorSlot;
        }
    }

    /// <summary>A command the host issued for one player this tick.</summary>
    public readonly struct RunnerCommand
    {
        public readonly ushort PlayerId;
        public readonly string Command;
        public readonly string Arg;     // never null
        public RunnerCommand(ushort playerId, string command, string arg)
        {
            PlayerId = playerId;
            Command = command;
            // A null argument becomes an empty string.
            Arg = arg ?? "";
        }
    }

    /// <summary>One tick's input from the Runner: the seats' inputs, who receives frames, and the host's commands.</summary>
    public readonly struct TickInput
    {
        public readonly uint Tick;
        public readonly System.Collections.Generic.IReadOnlyList<SeatInput> Inputs;
        public readonly System.Collections.Generic.IReadOnlyList<Recipient> Recipients;
        public readonly System.Collections.Generic.IReadOnlyList<RunnerCommand> Commands;
        public TickInput(uint tick, System.Collections.Generic.IReadOnlyList<SeatInput> inputs,
            System.Collections.Generic.IReadOnlyList<Recipient> recipients,
            System.Collections.Generic.IReadOnlyList<RunnerCommand> commands = null)
        {
            Tick = tick;
            Inputs = inputs;
            Recipients = recipients;
            // Commands defaults to null, so a reader must allow for a tick with no command list;
            // the other lists are kept as given, without checks.
            Commands = commands;
        }
    }
}
