using System;
using System.Collections.Generic;
using NoQuarter.Model;
namespace NoQuarter.Net;

/// <summary>
/// One world snapshot after decode: the whole match-level &amp; own-fighter block, the scoreboard, the feed
/// events and EITHER the full entity records OR the pose + life records of an interim frame. Only the fields of
/// the present kind are filled; the lists are cleared before reuse.
/// Encoding never mutates this, so one frame feeds every member's write.
/// </summary>
public sealed class WorldFrame : Net.IMatchMessage
{
	public FrameKind Kind; //interpretation header: full or pose-only
	public uint Tick;
	public uint AckInputSeq;

	//match-level, full frames
	public MatchState State;
	public int Timer; //snapped to a second
	public bool HasWinner;
	public int WinTeam;
	public readonly List<TeamScore> Scores = new();
	public bool HasRing; //set only while a Ring is open
	public float RingX;
	public float RingY;
	public float RingRadius;

	//world-relative fighters, full frames
	public bool HasStats; public readonly StatsBlock Stats = new();
	public int OwnFighterId; //0 when the recipient has none
	public int ViewTargetId;
	public int AimOriginId;

	//entities, full frames only
	public readonly List<EntityRecord> Entities = new();

	//watched fighter and the mode HUD, full frames only
	public bool HasWatched;
	public WatchedBlock Watched;
	public bool HasHud;
	public readonly List<HudValue> Hud = new(); //schema length, declaration order; full frames only
	public bool HasModeHud;
	public readonly List<HudValue> ModeHud = new();

	//pose & life frame
	public readonly List<PoseRecord> Poses = new();

	//events, both kinds, newest first
	public readonly List<EventRecord> Events = new();

	public MsgType Type => Kind == FrameKind.Full ? MsgType.SnapshotFull : MsgType.SnapshotPose;

	public void Clear()
	{
		Tick = AckInputSeq = 0;
		State = MatchState.Lobby; Timer = 0;
		HasWinner = false; WinTeam = 0; Scores.Clear();
		HasRing = false; RingX = RingY = RingRadius = 0;
		HasStats = false; Stats.Clear();
		OwnFighterId = ViewTargetId = AimOriginId = 0;
		Entities.Clear();
		HasWatched = false; Watched = default(WatchedBlock);
		HasHud = false; Hud.Clear();
		HasModeHud = false; ModeHud.Clear();
		Poses.Clear();
		Events.Clear();
	}

	/// <summary>
	/// Index of the entity record with this id, or negative. The entities are id-ascending (the id deltas force it).
	/// </summary>
	public int IndexOfEntity(int id)
	{
		int lo = 0, hi = Entities.Count - 1;
		while (lo <= hi)
		{
			int mid = (lo + hi) / 2, v = Entities[mid].Id;
			if (v == id) return mid;
			if (v < id) lo = mid + 1;
			else hi = mid - 1;
		}
		return -1;
	}

	public void Write(BitWriter w, MatchWire wire)
	{
		Wire.WriteU32(w, Tick);
		Wire.WriteU32(w, AckInputSeq);
		if (Kind == FrameKind.Full)
		{
			WriteMatchHeader(w, wire);
			w.WriteBool(HasStats);
			if (HasStats) Stats.Write(w, wire.Index.Actors);
			Wire.WriteVarInt(w, OwnFighterId);
			Wire.WriteVarInt(w, ViewTargetId);
			Wire.WriteVarInt(w, AimOriginId);
			WriteEntities(w, wire);
			WriteWatched(w, wire);
			WriteModeHud(w, wire);
		}
		else WritePoses(w, wire);
		WriteEvents(w, wire);
	}

	public void Read(BitReader r, MatchWire wire)
	{
		// Read overwrites everything but the kind: the caller sets Kind from the message type
		// before decoding, and Clear would otherwise lose it.
		var keepKind = Kind;
		Clear();
		Kind = keepKind;
		Tick = Wire.ReadU32(r);
		AckInputSeq = Wire.ReadU32(r);
		if (Kind == FrameKind.Full)
		{
			ReadMatchHeader(r, wire);
			HasStats = r.ReadBool();
			if (HasStats) Stats.Read(r, wire.Index.Actors);
			// Ids are bounded only by int range here; the entity and pose ids use their own delta
			// encoding.
			OwnFighterId = Wire.ReadVarInt(r, int.MaxValue);
			ViewTargetId = Wire.ReadVarInt(r, int.MaxValue);
			AimOriginId = Wire.ReadVarInt(r, int.MaxValue);
			ReadEntities(r, wire);
			ReadWatched(r, wire);
			ReadModeHud(r, wire);
		}
		else ReadPoses(r, wire);
		ReadEvents(r, wire);
	}

	//match-level header, full frames only
	void WriteMatchHeader(BitWriter w, MatchWire wire)
	{
		// Fixed-width ranges must match the reader's exactly, or every later field shifts: state
		// 0-5, timer 0-1023, teams 0-6, up to seven scores.
		Wire.WriteRange(w, (int)State, 0, 5);
		Wire.WriteRange(w, Timer, 0, 1023);
		w.WriteBool(HasWinner);
		if (HasWinner) Wire.WriteRange(w, WinTeam, 0, 6);
		int n = Wire.ListCount(Scores, 7);
		Wire.WriteRange(w, n, 0, 7);
		for (int i = 0; i < n; i++)
		{
			// Teams strictly ascending means at most one score per team; the reader rejects any
			// other order, so it is refused here before anything malformed goes out.
			if (i > 0 && Scores[i].Team <= Scores[i - 1].Team)
				throw new InvalidOperationException("scores must be sorted by team, one per team");
			Wire.WriteRange(w, Scores[i].Team, 0, 6);
			Wire.WriteZVar(w, Scores[i].Score);
			Wire.WriteRange(w, Scores[i].Sixtieths, 0, 59);
		}
		w.WriteBool(HasRing);
		if (HasRing)
		{
			wire.WriteQuant(w, QuantField.PosX, RingX);
			wire.WriteQuant(w, QuantField.PosY, RingY);
			// The radius travels in half units, so 0.25 precision is lost: 37.3 becomes 75 and
			// reads back as 37.5; anything over 16383.5 is clamped.
			Wire.WriteRange(w, RingRadiusHalfPx(RingRadius), 0, 32767);
		}
	}

	static int RingRadiusHalfPx(float radius)
	{
		// NaN would make the clamp and the cast meaningless, so it is sent as a zero radius.
		if (float.IsNaN(radius)) return 0;
		return (int)System.Math.Round(Math.Clamp((double)radius * 2.0, 0, 32767));
	}

	void ReadMatchHeader(BitReader r, MatchWire wire)
	{
		State = (MatchState)Wire.ReadRange(r, 0, 5);
		Timer = Wire.ReadRange(r, 0, 1023);
		HasWinner = r.ReadBool();
		WinTeam = HasWinner ? Wire.ReadRange(r, 0, 6) : 0;
		int n = Wire.ReadRange(r, 0, 7);
		for (int i = 0; i < n; i++)
		{
			int team = Wire.ReadRange(r, 0, 6);
			// A repeated or descending team is a malformed message, not a state to keep.
			if (i > 0 && team <= Scores[i - 1].Team) throw new NetProtocolException("scores out of team order");
			int score = Wire.ReadZVar(r);
			Scores.Add(new TeamScore(team, score, Wire.ReadRange(r, 0, 59)));
		}
		HasRing = r.ReadBool();
		if (HasRing)
		{
			RingX = wire.ReadQuant(r, QuantField.PosX);
			RingY = wire.ReadQuant(r, QuantField.PosY);
			RingRadius = Wire.ReadRange(r, 0, 32767) / 2.0f;
		}
	}

	void WriteEntities(BitWriter w, MatchWire wire)
	{
		int n = Wire.ListCount(Entities, 1023);
		Wire.WriteRange(w, n, 0, 1023);
		// Ids go as deltas from the previous one starting at 0, which is why the list has to be
		// id-ascending and why IndexOfEntity may binary-search it.
		int previous = 0;
		for (int k = 0; k < n; k++)
		{
			Wire.WriteIdDelta(w, Entities[k].Id, ref previous);
			Entities[k].Write(w, wire);
		}
	}

	void ReadEntities(BitReader r, MatchWire wire)
	{
		int n = Wire.ReadRange(r, 0, 1023);
		int previous = 0;
		for (int k = 0; k < n; k++)
		{
			var record = new EntityRecord { Id = Wire.ReadIdDelta(r, ref previous) };
			record.Read(r, wire);
			Entities.Add(record);
		}
	}

	void WriteWatched(BitWriter w, MatchWire wire)
	{
		w.WriteBool(HasWatched);
		if (HasWatched) Watched.Write(w, wire);
		//hud values follow their target: one per schema key
		bool hasHud = HasWatched && HasHud;
		w.WriteBool(hasHud);
		if (!hasHud) return;
		var schema = WatchedSchema(wire);
		// No count goes on the wire, so the reader takes the schema length; a mismatch here would
		// misalign the whole rest of the frame.
		if (Hud.Count != schema.Count) throw new InvalidOperationException($"{Hud.Count} hud values for a schema of {schema.Count} keys");
		foreach (var value in Hud) value.Write(w, 32);
	}

	void ReadWatched(BitReader r, MatchWire wire)
	{
		HasWatched = r.ReadBool();
		if (HasWatched) Watched.Read(r, wire);
		HasHud = r.ReadBool();
		if (!HasHud) return;
		// Without a watched fighter there is no schema to size the values, so this is rejected
		// rather than guessed.
		if (!HasWatched) throw new NetProtocolException("hud values without a watched fighter");
		//an unknown target id is a protocol error, not a state
		var schema = WatchedSchema(wire);
		// The schema is resolved from entities already read, so ReadEntities must run before
		// ReadWatched.
		for (int k = 0; k < schema.Count; k++)
		{
			var value = new HudValue();
			value.Read(r, 32);
			Hud.Add(value);
		}
	}

	//the mode's own readouts, also on the full frame only: the encoder emits them exactly when the mode declared
	//some
	void WriteModeHud(BitWriter w, MatchWire wire)
	{
		// Dropped when the match declares no mode HUD keys, matching the reader, which refuses
		// values in that case.
		bool has = HasModeHud && wire.ModeHud.Count > 0;
		w.WriteBool(has);
		if (!has) return;
		if (ModeHud.Count != wire.ModeHud.Count)
			throw new InvalidOperationException($"{ModeHud.Count} mode hud values for a schema of {wire.ModeHud.Count} keys");
		foreach (var value in ModeHud) value.Write(w, 96);
	}

	void ReadModeHud(BitReader r, MatchWire wire)
	{
		HasModeHud = r.ReadBool();
		if (!HasModeHud) return;
		if (wire.ModeHud.Count == 0) throw new NetProtocolException("mode hud values in a match without a mode HUD");
		for (int k = 0; k < wire.ModeHud.Count; k++)
		{
			var value = new HudValue();
			value.Read(r, 96);
			ModeHud.Add(value);
		}
	}

	/// <summary>
	/// The watched fighter's record must be in the frame and be a fighter: this is the def the client resolves
	/// the schema from.
	/// </summary>
	HudSchema WatchedSchema(MatchWire wire)
	{
		int at = IndexOfEntity(Watched.WatchedId);
		// Either a missing record or one failing the IsActor check is thrown as a protocol error,
		// on the write side too.
		if (at < 0 || Entities[at].IsActor) throw new NetProtocolException($"watched fighter {Watched.WatchedId} is not a fighter in the frame");
		return wire.Index.HudOf(Entities[at].Def);
	}

	void WritePoses(BitWriter w, MatchWire wire)
	{
		int n = Wire.ListCount(Poses, 1023);
		Wire.WriteRange(w, n, 0, 1023);
		int previous = 0;
		for (int k = 0; k < n; k++)
		{
			Wire.WriteIdDelta(w, Poses[k].Id, ref previous);
			Poses[k].Write(w, wire);
		}
	}

	void ReadPoses(BitReader r, MatchWire wire)
	{
		int n = Wire.ReadRange(r, 0, 1023);
		int previous = 0;
		for (int k = 0; k < n; k++)
		{
			var record = new PoseRecord { Id = Wire.ReadIdDelta(r, ref previous) };
			record.Read(r, wire);
			Poses.Add(record);
		}
	}

	void WriteEvents(BitWriter w, MatchWire wire)
	{
		int n = Wire.ListCount(Events, 64);
		Wire.WriteRange(w, n, 0, 64);
		for (int k = 0; k < n; k++)
		{
			// ComesBefore must be strict so that equal neighbours, i.e. duplicates, are refused as
			// well as reversed ones.
			if (k > 0 && !Events[k - 1].ComesBefore(Events[k]))
				throw new InvalidOperationException("events must be newest first, then by seq, without duplicates");
			Events[k].Write(w, wire);
		}
	}

	void ReadEvents(BitReader r, MatchWire wire)
	{
		int n = Wire.ReadRange(r, 0, 64);
		for (int k = 0; k < n; k++)
		{
			var e = new EventRecord();
			e.Read(r, wire);
			if (k > 0 && !Events[k - 1].ComesBefore(e)) throw new NetProtocolException("events out of order or duplicated");
			Events.Add(e);
		}
	}
}
