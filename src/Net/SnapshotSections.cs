/*
 * Holds the entity, viewer-meter and HUD-value records of a snapshot, each with a Write and a Read
 * that must visit fields in the same order. EntityRecord sends a fixed header, then six presence
 * bits, then only the optional blocks those bits announce, in the order look, overlays, shape and
 * fighter data. Read resets the optional fields before reading those blocks, so a block that is
 * absent leaves known defaults. The readers also refuse forms such as an empty look mask, an empty
 * or repeated overlay list, a fighter marked as a level object, or a HUD number sent in the form
 * meant for other values.
 */
using System;

namespace NoQuarter.Net
{
	/// <summary>One team's score.</summary>
	public struct TeamScore
	{
		public int Team;
		public int Score;
		public int Sixtieths;

		public TeamScore(int team, int score, int sixtieths = 0)
		{
			Team = team;
			Score = score;
			Sixtieths = sixtieths;
		}
	}

	/// <summary>
	/// One entity as a remote client sees it, quantised to its wire units.
	/// </summary>
	public struct EntityRecord
	{
		/// <summary>The bits of a look mask on the wire.</summary>
		public const int LookBits = 6;
		public const int FighterFlagBits = 5;

		private const int MaxTeam = 6;
		private const int MaxTextBytes = 24;
		private const int MaxOverlays = 8;
		private const int MaxLives = 255;
		private const int MaxPlayerId = 65535;

		public int Id;
		/// <summary>
		/// IsActor picks which definition table Def indexes; IsFighter is its negation, so every
		/// non-actor carries the fighter block.
		/// </summary>
		public bool IsActor;
		public int Def;

		public float X;
		public float Y;
		public float Rotation;
		public int Team;
		public int FrameCol;
		public int FrameRow;
		public float FinalSize;

		public bool Visible;
		public bool Invulnerable;
		/// <summary>Only ever set on actors.</summary>
		public bool LevelObject;

		public LookMask Look;
		public float Spin, VisualScale, VisualAlpha;
		public float TintRed;
		public float TintR, TintG, TintB, TintA;
		public string Label;
		public byte LabelR, LabelG, LabelB;

		/// <summary>Indices into the status table; null when none are visible.</summary>
		public int[] Overlays;

		public bool HasShape;
		public bool ShapeCircle;
		public float BaseW, BaseL, HitBoxResize;

		public int PlayerId;
		public float Health;
		public bool Ghost;
		public bool ShowName, ShowLives, HasMaxHealth;
		public float MaxHealth;
		public int Lives;
		public CursorMode Cursor;
		public float CursorX, CursorY;

		public bool IsFighter { get { return !IsActor; } }

		/// <summary>What this slot sends, given a table of what the wire can name.</summary>
		public void Write(BitWriter w, MatchWire wire)
		{
			ContentIndex index = wire.Index;
			w.WriteBool(IsActor);
			// Def is bounded by the size of the chosen table, and that definition's frame grid
			// then bounds FrameCol and FrameRow, so the reader must decode IsActor and Def before
			// it can read the frame cell.
			Wire.WriteIndex(w, Def, index.DefCount(IsActor), IsActor ? "actor" : "class");
			FrameGrid grid = index.FramesOf(IsActor, Def);
			wire.WriteQuant(w, QuantField.PosX, X);
			wire.WriteQuant(w, QuantField.PosY, Y);
			Wire.WriteAngle(w, Rotation, 12);
			Wire.WriteRange(w, Team, 0, MaxTeam);
			Wire.WriteRange(w, FrameCol, 0, grid.Columns - 1);
			Wire.WriteRange(w, FrameRow, 0, grid.Rows - 1);
			wire.WriteQuant(w, QuantField.Size, FinalSize);

			bool hasOverlays = Overlays != null && Overlays.Length > 0;
			// Bits outside LookMask.All are dropped, so the presence bit and the mask written in
			// WriteLook agree.
			LookMask look = Look & LookMask.All;

			w.WriteBool(Visible);
			w.WriteBool(Invulnerable);
			// A fighter always sends false here, which Read relies on when it refuses a
			// level-object fighter.
			w.WriteBool(LevelObject && IsActor);
			w.WriteBool(look != LookMask.None);
			w.WriteBool(hasOverlays);
			w.WriteBool(HasShape);
			// The optional blocks come after all six presence bits, in this fixed order that Read
			// repeats.
			if (look != LookMask.None) WriteLook(w, wire, look);
			if (hasOverlays) WriteOverlays(w, index);
			if (HasShape) WriteShape(w, wire);
			if (IsFighter) WriteFighter(w, wire);
		}

		public void Read(BitReader r, MatchWire wire)
		{
			ContentIndex index = wire.Index;
			IsActor = r.ReadBool();
			int defs = index.DefCount(IsActor);
			// An empty definition table leaves no valid index, so the stream is refused before
			// ReadRange would get an upper bound of -1.
			if (defs == 0) throw new NetProtocolException("no " + (IsActor ? "actor" : "class") + " definitions to index");
			Def = Wire.ReadRange(r, 0, defs - 1);
			FrameGrid grid = index.FramesOf(IsActor, Def);
			X = wire.ReadQuant(r, QuantField.PosX);
			Y = wire.ReadQuant(r, QuantField.PosY);
			Rotation = Wire.ReadAngle(r, 12);
			Team = Wire.ReadRange(r, 0, MaxTeam);
			FrameCol = Wire.ReadRange(r, 0, grid.Columns - 1);
			FrameRow = Wire.ReadRange(r, 0, grid.Rows - 1);
			FinalSize = wire.ReadQuant(r, QuantField.Size);

			Visible = r.ReadBool();
			Invulnerable = r.ReadBool();
			LevelObject = r.ReadBool();
			bool hasLook = r.ReadBool();
			bool hasOverlays = r.ReadBool();
			HasShape = r.ReadBool();
			if (LevelObject && !IsActor) throw new NetProtocolException("a fighter marked as a level object");

			// ClearOptional does not touch HasShape, which has just been read; absent blocks then
			// read back as scale, alpha and tint of 1, label colour components of 255, no overlays
			// and no cursor.
			ClearOptional();
			if (hasLook) ReadLook(r, wire);
			if (hasOverlays) ReadOverlays(r, index);
			if (HasShape) ReadShape(r, wire);
			if (IsFighter) ReadFighter(r, wire);
		}

		private void WriteLook(BitWriter w, MatchWire wire, LookMask look)
		{
			// The mask goes first so the reader knows which of the following values to expect;
			// each value is present only when its bit is set, in the same order Read tests them.
			w.WriteBits((byte)look, LookBits);
			if ((look & LookMask.Spin) != 0) Wire.WriteAngle(w, Spin, 12);
			if ((look & LookMask.VisualScale) != 0) wire.WriteQuant(w, QuantField.Size, VisualScale);
			if ((look & LookMask.VisualAlpha) != 0) wire.WriteQuant(w, QuantField.Unit, VisualAlpha);
			if ((look & LookMask.TintRed) != 0) wire.WriteQuant(w, QuantField.Unit, TintRed);
			if ((look & LookMask.Tint) != 0)
			{
				wire.WriteQuant(w, QuantField.Tint, TintR);
				wire.WriteQuant(w, QuantField.Tint, TintG);
				wire.WriteQuant(w, QuantField.Tint, TintB);
				wire.WriteQuant(w, QuantField.Tint, TintA);
			}
			if ((look & LookMask.Label) != 0)
			{
				// The label text is limited to 24 bytes and is followed by three raw colour bytes.
				Wire.WriteStr(w, Label, MaxTextBytes, int.MaxValue);
				w.WriteByte(LabelR);
				w.WriteByte(LabelG);
				w.WriteByte(LabelB);
			}
		}

		private void ReadLook(BitReader r, MatchWire wire)
		{
			Look = (LookMask)(byte)r.ReadBits(LookBits);
			// A look block is written only when its mask is non-zero, so an empty mask here is
			// refused.
			if (Look == LookMask.None) throw new NetProtocolException("a look without values");
			if ((Look & LookMask.Spin) != 0) Spin = Wire.ReadAngle(r, 12);
			if ((Look & LookMask.VisualScale) != 0) VisualScale = wire.ReadQuant(r, QuantField.Size);
			if ((Look & LookMask.VisualAlpha) != 0) VisualAlpha = wire.ReadQuant(r, QuantField.Unit);
			if ((Look & LookMask.TintRed) != 0) TintRed = wire.ReadQuant(r, QuantField.Unit);
			if ((Look & LookMask.Tint) != 0)
			{
				TintR = wire.ReadQuant(r, QuantField.Tint);
				TintG = wire.ReadQuant(r, QuantField.Tint);
				TintB = wire.ReadQuant(r, QuantField.Tint);
				TintA = wire.ReadQuant(r, QuantField.Tint);
			}
			if ((Look & LookMask.Label) != 0)
			{
				Label = Wire.ReadStr(r, MaxTextBytes, int.MaxValue);
				LabelR = r.ReadByte();
				LabelG = r.ReadByte();
				LabelB = r.ReadByte();
			}
		}

		private void WriteOverlays(BitWriter w, ContentIndex index)
		{
			// Wire.ListCount with the cap of eight decides how many entries go out; the count
			// travels in 0..8 and each entry as an index into the status table.
			int count = Wire.ListCount(Overlays, MaxOverlays);
			Wire.WriteRange(w, count, 0, MaxOverlays);
			for (int i = 0; i < count; i++) Wire.WriteIndex(w, Overlays[i], index.Statuses.Count, "overlay status");
		}

		private void ReadOverlays(BitReader r, ContentIndex index)
		{
			int count = Wire.ReadRange(r, 0, MaxOverlays);
			// Zero lies inside the count range but is refused, since the presence bit already says
			// the list is not empty.
			if (count == 0) throw new NetProtocolException("an empty overlay list");
			if (index.Statuses.Count == 0) throw new NetProtocolException("no status definitions to index");
			Overlays = new int[count];
			for (int i = 0; i < count; i++)
			{
				Overlays[i] = Wire.ReadRange(r, 0, index.Statuses.Count - 1);
				// Each new entry is compared with every earlier one, at most 28 comparisons for
				// eight entries; any repeated status makes the whole snapshot invalid.
				for (int j = 0; j < i; j++)
					if (Overlays[j] == Overlays[i]) throw new NetProtocolException("overlay " + Overlays[i] + " twice");
			}
		}

		private void WriteShape(BitWriter w, MatchWire wire)
		{
			w.WriteBool(ShapeCircle);
			wire.WriteQuant(w, QuantField.Extent, BaseW);
			wire.WriteQuant(w, QuantField.Extent, BaseL);
			wire.WriteQuant(w, QuantField.Size, HitBoxResize);
		}

		private void ReadShape(BitReader r, MatchWire wire)
		{
			ShapeCircle = r.ReadBool();
			BaseW = wire.ReadQuant(r, QuantField.Extent);
			BaseL = wire.ReadQuant(r, QuantField.Extent);
			HitBoxResize = wire.ReadQuant(r, QuantField.Size);
		}

		private void WriteFighter(BitWriter w, MatchWire wire)
		{
			// ReadFighter accepts player ids only up to 65535.
			Wire.WriteVarInt(w, PlayerId);
			wire.WriteQuant(w, QuantField.Health, Health);
			w.WriteBool(Ghost);
			w.WriteBool(ShowName);
			w.WriteBool(ShowLives);
			// Only the Line and Show bits are kept, which lets the mode fit the two bits written
			// below.
			CursorMode cursor = Cursor & (CursorMode.Line | CursorMode.Show);
			w.WriteBool(HasMaxHealth);
			w.WriteBool(cursor != CursorMode.None);
			// Max health, lives and cursor each follow only when their flag above was set, in the
			// order ReadFighter expects; lives travel in 0..255.
			if (HasMaxHealth) wire.WriteQuant(w, QuantField.Health, MaxHealth);
			if (ShowLives) Wire.WriteRange(w, Lives, 0, MaxLives);
			if (cursor != CursorMode.None)
			{
				w.WriteBits((byte)cursor, 2);
				wire.WriteQuant(w, QuantField.AimX, CursorX);
				wire.WriteQuant(w, QuantField.AimY, CursorY);
			}
		}

		private void ReadFighter(BitReader r, MatchWire wire)
		{
			PlayerId = Wire.ReadVarInt(r, MaxPlayerId);
			Health = wire.ReadQuant(r, QuantField.Health);
			Ghost = r.ReadBool();
			ShowName = r.ReadBool();
			ShowLives = r.ReadBool();
			HasMaxHealth = r.ReadBool();
			bool hasCursor = r.ReadBool();
			if (HasMaxHealth) MaxHealth = wire.ReadQuant(r, QuantField.Health);
			if (ShowLives) Lives = Wire.ReadRange(r, 0, MaxLives);
			if (!hasCursor) return;
			Cursor = (CursorMode)(byte)r.ReadBits(2);
			// A cursor block is written only for a non-empty mode, so None here is refused.
			if (Cursor == CursorMode.None) throw new NetProtocolException("a cursor without a mode");
			CursorX = wire.ReadQuant(r, QuantField.AimX);
			CursorY = wire.ReadQuant(r, QuantField.AimY);
		}

		private void ClearOptional()
		{
			Look = LookMask.None;
			Spin = TintRed = 0f;
			VisualScale = VisualAlpha = 1f;
			TintR = TintG = TintB = TintA = 1f;
			Label = null;
			LabelR = LabelG = LabelB = 255;
			Overlays = null;
			ShapeCircle = false;
			BaseW = BaseL = 0f;
			HitBoxResize = 1f;
			PlayerId = 0;
			Health = MaxHealth = 0f;
			Ghost = ShowName = ShowLives = HasMaxHealth = false;
			Lives = 0;
			Cursor = CursorMode.None;
			CursorX = CursorY = 0f;
		}
	}

	/// <summary>The viewer's own meter line.</summary>
	public struct WatchedBlock
	{
		public int WatchedId;
		public float Energy, Charge;
		public bool HasMaxEnergy, HasMaxCharge;
		public float MaxEnergy, MaxCharge;
		public int RespawnTimer;
		public float Flash;
		public PrivateFlags Flags;

		public void Write(BitWriter w, MatchWire wire)
		{
			Wire.WriteVarInt(w, WatchedId);
			wire.WriteQuant(w, QuantField.Meter, Energy);
			wire.WriteQuant(w, QuantField.Meter, Charge);
			w.WriteBool(HasMaxEnergy);
			// Each maximum is preceded by its flag and sent only when set; Read leaves a missing
			// maximum at 0.
			if (HasMaxEnergy) wire.WriteQuant(w, QuantField.Meter, MaxEnergy);
			w.WriteBool(HasMaxCharge);
			if (HasMaxCharge) wire.WriteQuant(w, QuantField.Meter, MaxCharge);
			Wire.WriteVarInt(w, RespawnTimer);
			wire.WriteQuant(w, QuantField.Unit, Flash);
			// The top bit of the flags byte is cleared before sending; Read refuses a byte with
			// any Reserved flag set.
			w.WriteByte((byte)((byte)Flags & 0x7F));
		}

		public void Read(BitReader r, MatchWire wire)
		{
			WatchedId = Wire.ReadVarInt(r, int.MaxValue);
			Energy = wire.ReadQuant(r, QuantField.Meter);
			Charge = wire.ReadQuant(r, QuantField.Meter);
			HasMaxEnergy = r.ReadBool();
			MaxEnergy = HasMaxEnergy ? wire.ReadQuant(r, QuantField.Meter) : 0f;
			HasMaxCharge = r.ReadBool();
			MaxCharge = HasMaxCharge ? wire.ReadQuant(r, QuantField.Meter) : 0f;
			RespawnTimer = Wire.ReadVarInt(r, int.MaxValue);
			Flash = wire.ReadQuant(r, QuantField.Unit);
			Flags = (PrivateFlags)r.ReadByte();
			if ((Flags & PrivateFlags.Reserved) != 0) throw new NetProtocolException("reserved private flag set");
		}
	}

	/// <summary>
	/// One watched value: absent, a bool, a number or a text.
	/// </summary>
	public struct HudValue
	{
		/// <summary>
		/// Tag says which of Bool, Number or Text is meaningful; Absent is the all-default value.
		/// </summary>
		public HudTag Tag;
		public bool Bool;
		public float Number;
		public string Text;

		/// <summary>Stands in for a line break in text.</summary>
		public const char LineBreak = '\u00b6';

		private const int HudMessageBytes = 32;

		public static HudValue Absent { get { return default(HudValue); } }

		public static HudValue Of(bool value) { return new HudValue { Tag = HudTag.Bool, Bool = value }; }

		public static HudValue Of(float value)
		{
			// NaN and infinities become Absent, the same way Write treats a number it cannot
			// carry.
			return float.IsNaN(value) || float.IsInfinity(value) ? Absent : new HudValue { Tag = HudTag.Number, Number = value };
		}

		public static HudValue Of(string value, int maxBytes = HudMessageBytes)
		{
			// Newlines are swapped for the LineBreak character before cleaning; a null text is
			// passed on to WireText.Clean as null.
			return new HudValue { Tag = HudTag.String, Text = WireText.Clean(value?.Replace('\n', LineBreak), maxBytes, int.MaxValue) };
		}

		private const int SmallIntLimit = 32768;

		/// <summary>What the widest encoding can cost.</summary>
		public static int MaxBits(int maxBytes)
		{
			// The number case costs at most a one-bit form flag plus a 32-bit float, hence 33; the
			// bound is the tag's bits plus whichever of that and the longest string is larger.
			return Wire.RangeBits(0, 3) + Math.Max(33, Wire.StrMaxBits(maxBytes));
		}

		public void Write(BitWriter w, int maxBytes = HudMessageBytes)
		{
			if (Tag == HudTag.Number && (float.IsNaN(Number) || float.IsInfinity(Number)))
			{
				// A number the wire cannot carry is sent as absent.
				Absent.Write(w, maxBytes);
				return;
			}
			Wire.WriteRange(w, (byte)Tag, 0, 3);
			switch (Tag)
			{
				case HudTag.Bool: w.WriteBool(Bool); break;
				case HudTag.Number:
					// Whole numbers below 32768 in magnitude go through WriteZVar and others as a
					// float: 12 takes the short form, while 12.5 and 40000 take the float form.
					bool small = IsSmallInt(Number);
					w.WriteBool(small);
					if (small) Wire.WriteZVar(w, (int)Number);
					else Wire.WriteF32(w, Number);
					break;
				case HudTag.String: Wire.WriteStr(w, Text, maxBytes, int.MaxValue); break;
			}
		}

		public void Read(BitReader r, int maxBytes = HudMessageBytes)
		{
			this = default(HudValue);
			Tag = (HudTag)(byte)Wire.ReadRange(r, 0, 3);
			switch (Tag)
			{
				case HudTag.Bool: Bool = r.ReadBool(); break;
				case HudTag.Number:
					if (r.ReadBool())
					{
						int small = Wire.ReadZVar(r);
						// Only -32767..32767 is accepted, the same set IsSmallInt admits, so a
						// small number has just one valid encoding.
						if (small <= -SmallIntLimit || small >= SmallIntLimit)
							throw new NetProtocolException("small hud number " + small + " is out of range");
						Number = small;
					}
					else
					{
						Number = Wire.ReadF32(r);
						// A float that could have travelled as a small int is refused, keeping
						// each value to one form.
						if (IsSmallInt(Number)) throw new NetProtocolException("hud number " + Number + " must travel as a small int");
					}
					break;
				case HudTag.String: Text = Wire.ReadStr(r, maxBytes, int.MaxValue); break;
			}
		}

		private static bool IsSmallInt(float v)
		{
			// Negative zero is whole and small but is kept out of the short form, because an int
			// has no -0 and the sign would be lost.
			return Math.Floor(v) == v && Math.Abs(v) < SmallIntLimit && !(v == 0f && Wire.SameBits(v, -0f));
		}
	}
}
