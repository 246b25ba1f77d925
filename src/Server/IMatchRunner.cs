using System;

namespace NoQuarter.Server
{
	public interface IMatchRunnerFactory
	{
		/// <summary>
		/// Check CanStart with the same hasScripts first.
		/// </summary>
		IMatchRunner Create(GameCommons.CustomContent.Hash32 packageHash, bool hasScripts);
		bool CanStart(bool hasScripts);
	}

	public interface IMatchRunner : IDisposable
	{
		RunnerStatus Status { get; }
		MatchInfo Info { get; }
		void Start(MatchSetup setup);
		void Tick(in TickInput input);
		void RemovePlayer(ushort playerId);
		void AddSpectator(ushort playerId, string name);
		/// <summary>
		/// False when no output is waiting; call until false to drain.
		/// </summary>
		bool TryTakeOutput(out TickOutput output);
	}

	public enum RunnerState : byte
	{
		Loading = 0,
		Ready = 1,
		Running = 2,
		Slow = 3,
		/// <summary>
		/// Faulted pairs with a RunnerFault other than None.
		/// </summary>
		Faulted = 4,
	}

	public enum RunnerFault : byte
	{
		None = 0,
		EngineError = 1,
		Lua = 2,
		Timeout = 3,
		WorkerExited = 4,
		/// <summary>The worker stopped answering: not ready in time, or too far behind.</summary>
		Unresponsive = 5,
		/// <summary>The worker speaks another wire version than the server.</summary>
		Incompatible = 6,
	}

	/// <summary>everything a server collects off each connection that belongs to a player and
	/// packs together for the engine, with the identity part that is not the connection's to
	/// choose added.</summary>
	public struct RosterPlayer
	{
		public ushort PlayerId;
		public string Name;
		public string ClassId;
		public NoQuarter.Model.Team Team;
		public bool IsBot;
		/// <summary>
		/// Only meaningful when IsBot is set.
		/// </summary>
		public int BotSeed;
		public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>> Saves;
	}
}
