using System;

namespace NoQuarter.Net
{
	// ─── wire bytes, second generation, same agreed list ─────

	/// <summary>who sends a message. Enforced at decode: a client never accepts a server
	/// message, and the other way round, exactly as decodeServer/decodeClient rejected the
	/// wrong direction.</summary>
	public enum Side : byte
	{
		Client = 0,
		Server = 1,
	}

	/// <summary>
	/// Bit values combine, so each member must stay a distinct power of two; one byte holds all
	/// eight and Reserved takes the top bit.
	/// </summary>
	[Flags]
	public enum PrivateFlags : byte
	{
		None = 0,
		Blind = 1,
		BlindCursor = 2,
		DrunkCamera = 4,
		DumbSpinCw = 8,
		DumbSpinCcw = 16,
		CanRotate = 32,
		IsControlled = 64,
		Reserved = 128,
	}

	public static class Protocol
	{
		/// <summary>
		/// Both ends compare this byte, so any change to the wire layout must raise it or older
		/// peers misread messages.
		/// </summary>
		public const byte WireVersion = 22;
	}

	public enum PunchState
	{
		Punching,
		Found,
		TimedOut,
	}

	/// <summary>which of a control point's quantized doubles a QUANT[aux] is
	/// (wireConstWire.qto[0..14], Declarations.lua qto_*). Renumbering a wire value breaks
	/// every replay, so the values are fixed; 15 and up are free.</summary>
	public enum QuantField : byte
	{
		/// <summary>
		/// Values count up from 0 in declaration order, so inserting or reordering a member
		/// renumbers every field after it.
		/// </summary>
		PosX,
		PosY,
		AimX,
		AimY,
		Size,
		Health,
		Meter,
		Unit,
		Tint,
		Extent,
		Pitch,
		Volume,
		ForceSpeed,
		BloodPower,
		EffectScale,
	}

	public enum ReportReason : byte
	{
		/// <summary>
		/// Explicit numbers because the reason travels as a byte; new reasons take 4 and up.
		/// </summary>
		Explicit = 0,
		Offensive = 1,
		Broken = 2,
		Other = 3,
	}

	/// <summary>crto_kind (wireConstWire.crto_*).</summary>
	public enum RoomCommandKind : byte
	{
		SetClass,
		JoinSlot,
		SetReady,
		MovePlayer,
		AddTeam,
		RemoveTeam,
		LockTeams,
		Kick,
		AddBot,
		SetBotClass,
		UpdateSettings,
		StartMatch,
		CancelCountdown,
		ReturnToLobby,
		TransferHost,
	}

	/// <summary>rp_phase (wireConstWire.room_phase_*).</summary>
	public enum RoomPhase : byte
	{
		Lobby,
		Countdown,
		InMatch,
	}

	/// <summary>hostingState.isDedicated. A dedicated server is one process; listen-mode is a
	/// player's game that hosts.</summary>
	public enum ServerKind : byte
	{
		/// <summary>
		/// Explicit 0 and 1 keep the byte stable if members are reordered.
		/// </summary>
		Dedicated = 0,
		Listen = 1,
	}

	/// <summary>the end-of-match scoreboard line (st_agg_*). Several lines can name one source;
	/// friendlyKills and friendlyFire are fields, not lines (stLineAdd).</summary>
	public struct StatLine
	{
		public int PlayerId;
		public int Kills;
		public int FriendlyKills;
		public int Deaths;
		public int Damage;
		public int FriendlyFire;
		public int SelfDamage;
		public int DamageTaken;
		/// <summary>
		/// Shares for a line are read from FirstShare onward, ShareCount entries; with -1 there are
		/// none, so ShareCount is expected to be 0.
		/// </summary>
		public int FirstShare;       // index into the share list; -1 for none (st_first)
		public int ShareCount;
	}

	/// <summary>one recorded source of a kill's damage (st_src_*): who, and what it was worth.</summary>
	public struct StatShare
	{
		/// <summary>
		/// Index of the StatLine this share belongs to.
		/// </summary>
		public int Line;
		public int Source;           // display id: 0 falling damage, 1..15 the zone, 16.. entities
		public int Amount;
	}

	/// <summary>static.toRecord's caller (Declarations.lua staticM).
	/// These are the records that ride the match bundle rather than a creating entity's body.</summary>
	public struct StaticRecord
	{
		public EntityRecord Record;
		public float X;
		public float Y;
		public float Rotation;
		/// <summary>
		/// Example: defSize 2 with sizeMul 1.5 gives 3.
		/// </summary>
		public float FinalSize;      // defSize * sizeMul
		public float BaseW;          // the sizeMul=1 size, resize()'s reference
		public float BaseL;
		public float HitBoxResize;
	}

	/// <summary>the status indicator's two readers: you have it, or someone near has it
	/// (statusIndicatorSource).</summary>
	public enum StatusSource : byte
	{
		/// <summary>
		/// None is 0 so a zeroed value means no indicator.
		/// </summary>
		None = 0,
		Own = 1,
		Other = 2,
	}

	public enum ValidationState : byte
	{
		Queued,
		Running,
		Accepted,
		Rejected,
	}

	/// <summary>the value kind carried by a hidden variable (HVT_*).
	/// Values keep the original ordinals because replays and verdicts carry them.</summary>
	public enum VarType : byte
	{
		False,
		True,
		Int,
		Num,
		Str,
		/// <summary>an entity reference stored as its game_id (HVT_ENTITY).</summary>
		Entity,
		/// <summary>written but never visible to components or the save (HVT_HIDDEN).</summary>
		Hidden,
		/// <summary>a frozen Lua table, end of chain only (HVT_TABLE).</summary>
		Table,
	}

	/// <summary>this server's allow-list over WireEvent values (wireEventRate).</summary>
	public enum WireEvent : byte
	{
		/// <summary>
		/// Explicit values because the byte is checked against this list; a value not listed here
		/// is not in the allow-list.
		/// </summary>
		Sound = 0,
		CombatNumber = 1,
		Blood = 2,
		Smoke = 3,
		Effect = 4,
		FighterDied = 5,
		Scored = 6,
		MatchState = 7,
		Hit = 8,
	}
}
