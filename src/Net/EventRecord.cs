/*
 * Encodes and decodes single match events and entity poses on a bit stream, using MatchWire for
 * quantised floats and the content index to bound sound and effect indices. Write and Read must
 * visit fields in exactly the same order: a header of age, sequence and type, then the fields that
 * type carries, then an optional context block for the four context-taking types, and finally the
 * OnOwn bit. Read clears the record first and rejects values a well-formed stream cannot hold by
 * throwing NetProtocolException. PoseRecord follows the same paired pattern for a position, a
 * rotation and a frame cell.
 */
using System;

namespace NoQuarter.Net
{
	/// <summary>One event as sent to a remote client.</summary>
	public struct EventRecord
	{
		/// <summary>
		/// Inclusive upper bounds handed to WriteRange and ReadRange; the writer and reader pass
		/// the same bound for each field so both sides agree on its encoding.
		/// </summary>
		private const int MaxTeam = 6;
		private const int MaxAge = 7;
		private const int MaxState = 5;

		/// <summary>
		/// Age and Seq together give the order of events, as ComesBefore shows: age first, then
		/// sequence within one age.
		/// </summary>
		public int Age;
		public int Seq;
		public WireEvent Type;

		public int Id;
		public float X, Y, Pitch, Volume;
		public int Amount;
		public int Team;
		public int SourceId;
		public float Dir, Power, Size, Speed, Rotation, Scale;
		public int State;
		public bool Melee;
		public bool HasContext;
		public int ContextId;
		public int ContextSeqDelta;
		public bool OnOwn;

		public const int MaxType = 8;

		/// <summary>
		/// Only these four types carry the optional context block; Write and Read both gate it on
		/// this test, so adding a type here changes the wire format for that type.
		/// </summary>
		public static bool TakesContext(WireEvent type)
		{
			return type == WireEvent.Sound || type == WireEvent.Effect || type == WireEvent.Smoke || type == WireEvent.Hit;
		}

		public void Write(BitWriter w, MatchWire wire)
		{
			ContentIndex index = wire.Index;
			Wire.WriteRange(w, Age, 0, MaxAge);
			Wire.WriteVarInt(w, Seq);
			Wire.WriteRange(w, (byte)Type, 0, MaxType);
			switch (Type)
			{
				case WireEvent.Sound:
					Wire.WriteIndex(w, Id, index.Sounds.Count, "sound");
					wire.WriteQuant(w, QuantField.Pitch, Pitch);
					wire.WriteQuant(w, QuantField.Volume, Volume);
					break;
				case WireEvent.CombatNumber:
					WritePosition(w, wire);
					Wire.WriteZVar(w, Amount);
					Wire.WriteRange(w, Team, 0, MaxTeam);
					Wire.WriteVarInt(w, SourceId);
					break;
				case WireEvent.Blood:
					WritePosition(w, wire);
					Wire.WriteAngle(w, Dir, 8);
					wire.WriteQuant(w, QuantField.BloodPower, Power);
					wire.WriteQuant(w, QuantField.Size, Size);
					Wire.WriteRange(w, Team, 0, MaxTeam);
					break;
				case WireEvent.Smoke:
					WritePosition(w, wire);
					Wire.WriteAngle(w, Dir, 8);
					wire.WriteQuant(w, QuantField.ForceSpeed, Speed);
					break;
				case WireEvent.Effect:
					Wire.WriteIndex(w, Id, index.Effects.Count, "effect");
					WritePosition(w, wire);
					Wire.WriteAngle(w, Rotation, 12);
					wire.WriteQuant(w, QuantField.EffectScale, Scale);
					Wire.WriteRange(w, Team, 0, MaxTeam);
					break;
				case WireEvent.FighterDied:
					// Shifting by one lets an Id of -1 travel: -1 goes out as 0 within a bound of
					// Effects.Count + 1, and Read subtracts one again, so with 5 effects the ids
					// -1..4 are allowed.
					Wire.WriteIndex(w, Id + 1, index.Effects.Count + 1, "death effect (+1)");
					WritePosition(w, wire);
					Wire.WriteAngle(w, Rotation, 12);
					wire.WriteQuant(w, QuantField.Size, Size);
					Wire.WriteRange(w, Team, 0, MaxTeam);
					break;
				case WireEvent.Scored:
					Wire.WriteRange(w, Team, 0, MaxTeam);
					break;
				case WireEvent.MatchState:
					Wire.WriteRange(w, State, 0, MaxState);
					break;
				case WireEvent.Hit:
					WritePosition(w, wire);
					Wire.WriteAngle(w, Dir, 8);
					Wire.WriteZVar(w, Amount);
					Wire.WriteRange(w, Team, 0, MaxTeam);
					Wire.WriteVarInt(w, SourceId);
					w.WriteBool(Melee);
					break;
			}
			// The context block is a presence bit and, when set, an id and a signed sequence
			// delta; the other types send no bits here at all.
			if (TakesContext(Type))
			{
				w.WriteBool(HasContext);
				if (HasContext)
				{
					Wire.WriteVarInt(w, ContextId);
					Wire.WriteZVar(w, ContextSeqDelta);
				}
			}
			w.WriteBool(OnOwn);
		}

		public void Read(BitReader r, MatchWire wire)
		{
			// Resetting first leaves every field this type does not carry at zero or false, so a
			// reused record keeps nothing from the previous event.
			this = default(EventRecord);
			ContentIndex index = wire.Index;
			Age = Wire.ReadRange(r, 0, MaxAge);
			// An age at or beyond the wire's event window is refused even when it fits the 0..7
			// range.
			if (Age >= wire.EventWindow)
				throw new NetProtocolException("event age " + Age + " is outside the window of " + wire.EventWindow);
			Seq = Wire.ReadVarInt(r, int.MaxValue);
			Type = (WireEvent)(byte)Wire.ReadRange(r, 0, MaxType);
			switch (Type)
			{
				case WireEvent.Sound:
					Id = ReadIndex(r, index.Sounds, "sound");
					Pitch = wire.ReadQuant(r, QuantField.Pitch);
					Volume = wire.ReadQuant(r, QuantField.Volume);
					break;
				case WireEvent.CombatNumber:
					ReadPosition(r, wire);
					Amount = Wire.ReadZVar(r);
					Team = Wire.ReadRange(r, 0, MaxTeam);
					SourceId = Wire.ReadVarInt(r, int.MaxValue);
					break;
				case WireEvent.Blood:
					ReadPosition(r, wire);
					Dir = Wire.ReadAngle(r, 8);
					Power = wire.ReadQuant(r, QuantField.BloodPower);
					Size = wire.ReadQuant(r, QuantField.Size);
					Team = Wire.ReadRange(r, 0, MaxTeam);
					break;
				case WireEvent.Smoke:
					ReadPosition(r, wire);
					Dir = Wire.ReadAngle(r, 8);
					Speed = wire.ReadQuant(r, QuantField.ForceSpeed);
					break;
				case WireEvent.Effect:
					Id = ReadIndex(r, index.Effects, "effect");
					ReadPosition(r, wire);
					Rotation = Wire.ReadAngle(r, 12);
					Scale = wire.ReadQuant(r, QuantField.EffectScale);
					Team = Wire.ReadRange(r, 0, MaxTeam);
					break;
				case WireEvent.FighterDied:
					// Mirrors the +1 shift in Write; 0 is always in range here and stands for an
					// Id of -1, so an empty effect table is still readable.
					Id = Wire.ReadRange(r, 0, index.Effects.Count) - 1;
					ReadPosition(r, wire);
					Rotation = Wire.ReadAngle(r, 12);
					Size = wire.ReadQuant(r, QuantField.Size);
					Team = Wire.ReadRange(r, 0, MaxTeam);
					break;
				case WireEvent.Scored:
					Team = Wire.ReadRange(r, 0, MaxTeam);
					break;
				case WireEvent.MatchState:
					State = Wire.ReadRange(r, 0, MaxState);
					break;
				case WireEvent.Hit:
					ReadPosition(r, wire);
					Dir = Wire.ReadAngle(r, 8);
					Amount = Wire.ReadZVar(r);
					Team = Wire.ReadRange(r, 0, MaxTeam);
					SourceId = Wire.ReadVarInt(r, int.MaxValue);
					// A hit must name a source id of 1 or more; zero is refused here, though it is
					// accepted for combat numbers.
					if (SourceId < 1) throw new NetProtocolException("a hit names no fighter");
					Melee = r.ReadBool();
					break;
			}
			if (TakesContext(Type) && r.ReadBool())
			{
				HasContext = true;
				ContextId = Wire.ReadVarInt(r, int.MaxValue);
				// A context id must also be 1 or more.
				if (ContextId < 1) throw new NetProtocolException("event context id 0");
				ContextSeqDelta = Wire.ReadZVar(r);
			}
			OnOwn = r.ReadBool();
		}

		/// <summary>
		/// Equal age and sequence compare false in both directions.
		/// </summary>
		public bool ComesBefore(in EventRecord next)
		{
			return Age < next.Age || (Age == next.Age && Seq < next.Seq);
		}

		private void WritePosition(BitWriter w, MatchWire wire)
		{
			wire.WriteQuant(w, QuantField.PosX, X);
			wire.WriteQuant(w, QuantField.PosY, Y);
		}

		private void ReadPosition(BitReader r, MatchWire wire)
		{
			X = wire.ReadQuant(r, QuantField.PosX);
			Y = wire.ReadQuant(r, QuantField.PosY);
		}

		/// <summary>
		/// An empty table leaves no valid index, so the stream is refused before ReadRange would
		/// get an upper bound of -1.
		/// </summary>
		private static int ReadIndex(BitReader r, IdTable table, string what)
		{
			if (table.Count == 0) throw new NetProtocolException("no " + what + " definitions to index");
			return Wire.ReadRange(r, 0, table.Count - 1);
		}
	}

	/// <summary>One pose: a position, a rotation and a frame.</summary>
	public struct PoseRecord
	{
		private const int MaxFrame = 1023;

		public int Id;
		public float X, Y, Rotation;
		public int FrameCol, FrameRow;

		public void Write(BitWriter w, MatchWire wire)
		{
			wire.WriteQuant(w, QuantField.PosX, X);
			wire.WriteQuant(w, QuantField.PosY, Y);
			Wire.WriteAngle(w, Rotation, 12);
			// Frame cells above 1023 are clamped when sent, matching the cap Read passes to
			// ReadVarInt; Id is not part of the pose encoding.
			Wire.WriteVarInt(w, Math.Min(FrameCol, MaxFrame));
			Wire.WriteVarInt(w, Math.Min(FrameRow, MaxFrame));
		}

		public void Read(BitReader r, MatchWire wire)
		{
			X = wire.ReadQuant(r, QuantField.PosX);
			Y = wire.ReadQuant(r, QuantField.PosY);
			Rotation = Wire.ReadAngle(r, 12);
			FrameCol = Wire.ReadVarInt(r, MaxFrame);
			FrameRow = Wire.ReadVarInt(r, MaxFrame);
		}
	}
}
