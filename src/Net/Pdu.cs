/*
 * Defines the bit-level wire form of the lobby and room messages, plus the player key and player
 * name rules they rely on. Each message has a Write and a Read that handle the same fields in the
 * same order with the same ranges. Each also has a MaxBits sum that counts the largest form of
 * those fields, so all three must change together. Nested parts such as RoomSettings, ModeTuning
 * and RoomPlayer are written inline by their parents. Several Read methods finish reading every
 * field before they check it and throw NetProtocolException. PlayerKey derives a per-server
 * identity from an install secret, and PlayerNames decides which names are accepted.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using GameCommons.CustomContent;
using NoQuarter.Model;

namespace NoQuarter.Net
{
	/// <summary>Introduces a host to a joining player, with its public and LAN end points.</summary>
	public struct HostIntro : INetMessage
	{
		public ushort Seq;
		public ushort RoomId;
		public uint IntroId;
		public uint RelayId;
		public string HostName;
		public WireEndPoint Host;
		public WireEndPoint[] LanEndPoints;

		public MsgType Type => MsgType.HostIntro;

		/// <summary>
		/// The leading 96 is the two 16-bit fields plus the two 32-bit ids, in the order Write
		/// emits them.
		/// </summary>
		public static int MaxBits => 96 + Wire.StrMaxBits(48) + 48 + WireEndPoint.ListMaxBits;

		public void Write(BitWriter w)
		{
			w.WriteUShort(Seq);
			w.WriteUShort(RoomId);
			Wire.WriteU32(w, IntroId);
			Wire.WriteU32(w, RelayId);
			Wire.WriteStr(w, HostName, 48, int.MaxValue);
			Host.Write(w);
			WireEndPoint.WriteList(w, LanEndPoints);
		}

		/// <summary>
		/// Zero ids are rejected only here, after the whole message has been read. A writer that
		/// leaves IntroId or RoomId at 0 produces a message its peer refuses.
		/// </summary>
		public void Read(BitReader r)
		{
			Seq = r.ReadUShort();
			RoomId = r.ReadUShort();
			IntroId = Wire.ReadU32(r);
			RelayId = Wire.ReadU32(r);
			HostName = Wire.ReadStr(r, 48, int.MaxValue);
			Host.Read(r);
			LanEndPoints = WireEndPoint.ReadList(r);
			if (IntroId == 0u)
			{
				throw new NetProtocolException("introduction id 0");
			}
			if (RoomId == 0)
			{
				throw new NetProtocolException("room id 0");
			}
		}
	}

	/// <summary>The host-chosen settings of a room.</summary>
	public struct RoomSettings
	{
		public string Name;
		public string ArenaId;
		public int MatchType;
		public string CustomMode;
		public int ScoreToWin;
		public int Lives;
		public int RespawnSeconds;
		public int MaxPlayers;
		public int TeamCount;
		public bool AllowSpectators;
		public bool RequireAllReady;
		public Hash32 GameType;
		public ModeTuning Mode;

		/// <summary>
		/// The terms follow the order of Write. The "2 + 256" stands for the two bools and the game
		/// type hash. CustomMode is counted at its full size, even though it is empty unless
		/// MatchType is 9.
		/// </summary>
		public static int MaxBits => Wire.StrMaxBits(96) + Wire.StrMaxBits(32) + Wire.RangeBits(0, 9) + Wire.StrMaxBits(32) + Wire.RangeBits(1, 3000) + Wire.RangeBits(1, 10) + Wire.RangeBits(1, 30) + Wire.RangeBits(2, 16) + Wire.RangeBits(1, 7) + 2 + 256 + ModeTuningWire.MaxBits;

		public void Write(BitWriter w)
		{
			Wire.WriteStr(w, Name, 96, 32);
			Wire.WriteStr(w, ArenaId, 32, int.MaxValue);
			Wire.WriteRange(w, MatchType, 0, 9);
			// The custom mode id goes on the wire only for match type 9, and an empty string is
			// sent otherwise. This keeps the pairing that Read enforces.
			Wire.WriteStr(w, MatchType == 9 ? (CustomMode ?? "") : "", 32, int.MaxValue);
			Wire.WriteRange(w, ScoreToWin, 1, 3000);
			Wire.WriteRange(w, Lives, 1, 10);
			Wire.WriteRange(w, RespawnSeconds, 1, 30);
			Wire.WriteRange(w, MaxPlayers, 2, 16);
			Wire.WriteRange(w, TeamCount, 1, 7);
			w.WriteBool(AllowSpectators);
			w.WriteBool(RequireAllReady);
			Wire.WriteHash(w, GameType);
			ModeTuningWire.Write(w, in Mode);
		}

		public void Read(BitReader r)
		{
			Name = Wire.ReadStr(r, 96, 32);
			ArenaId = Wire.ReadStr(r, 32, int.MaxValue);
			MatchType = Wire.ReadRange(r, 0, 9);
			// This check runs before CustomMode is read, so a retired type fails even when the
			// rest of the message is well formed.
			if (MatchModes.IsRetired(MatchType))
			{
				throw new NetProtocolException($"match type {MatchType} is retired (the objective modes are content modes now)");
			}
			CustomMode = Wire.ReadStr(r, 32, int.MaxValue);
			// Both directions are enforced. Type 9 with an empty id fails, and so does any other
			// type with a non-empty id.
			if ((MatchType == 9) != (CustomMode.Length > 0))
			{
				throw new NetProtocolException("a custom mode needs its id, and only it");
			}
			ScoreToWin = Wire.ReadRange(r, 1, 3000);
			Lives = Wire.ReadRange(r, 1, 10);
			RespawnSeconds = Wire.ReadRange(r, 1, 30);
			MaxPlayers = Wire.ReadRange(r, 2, 16);
			TeamCount = Wire.ReadRange(r, 1, 7);
			AllowSpectators = r.ReadBool();
			RequireAllReady = r.ReadBool();
			GameType = Wire.ReadHash(r);
			Mode = ModeTuningWire.Read(r);
		}
	}

	/// <summary>Wire form of the mode tuning, plus its clamping to sane ranges (0 means off).</summary>
	public static class ModeTuningWire
	{
		/// <summary>
		/// The three pause tick fields share one term, three times RangeBits(0, 16). The settings
		/// are counted as if all eight are present, which is their worst case.
		/// </summary>
		public static int MaxBits => Wire.RangeBits(0, 500) + Wire.RangeBits(0, 600) + Wire.RangeBits(0, 601) + Wire.RangeBits(0, 600) + Wire.RangeBits(0, 500) + Wire.RangeBits(0, 2) + Wire.RangeBits(0, 1) + Wire.RangeBits(0, 10) + Wire.RangeBits(0, 1) + Wire.RangeBits(0, 360) + Wire.RangeBits(0, 3000) + Wire.RangeBits(0, 1) + Wire.RangeBits(0, 100) + Wire.RangeBits(0, 1) + 3 * Wire.RangeBits(0, 16) + Wire.RangeBits(0, 1) + Wire.RangeBits(0, 8) + 8 * Wire.RangeBits(0, 100000);

		/// <summary>
		/// Field order here must match Read and MaxBits exactly, because nothing on the wire marks
		/// where a field starts.
		/// </summary>
		public static void Write(BitWriter w, in ModeTuning m)
		{
			Wire.WriteRange(w, m.MountSpeedPercent, 0, 500);
			Wire.WriteRange(w, m.MountCastTicks, 0, 600);
			Wire.WriteRange(w, m.RingAfterSeconds, 0, 601);
			Wire.WriteRange(w, m.RingCloseSeconds, 0, 600);
			Wire.WriteRange(w, m.RingDamagePerSecond, 0, 500);
			Wire.WriteRange(w, m.Mounts, 0, 2);
			Wire.WriteRange(w, m.RoundWins, 0, 1);
			Wire.WriteRange(w, m.ZoomLimitTenths, 0, 10);
			Wire.WriteRange(w, m.Fog, 0, 1);
			Wire.WriteRange(w, m.FogConeDegrees, 0, 360);
			Wire.WriteRange(w, m.FogConeLength, 0, 3000);
			Wire.WriteRange(w, m.FriendlyFire, 0, 1);
			Wire.WriteRange(w, m.FriendlyFirePercent, 0, 100);
			Wire.WriteRange(w, m.HitPause, 0, 1);
			Wire.WriteRange(w, m.RangedPauseTicks, 0, 16);
			Wire.WriteRange(w, m.MeleePauseTicks, 0, 16);
			Wire.WriteRange(w, m.AttackerPauseTicks, 0, 16);
			Wire.WriteRange(w, m.CleanSweep, 0, 1);
			// Only settings up to the last positive one are sent. For settings 0, 5, 0, 0, 0, 0,
			// 0, 0 the count is 2, and both 0 and 5 are written. Settings that are zero or
			// negative at the tail cost no bits.
			int settingCount = 0;
			for (int i = 0; i < 8; i++)
			{
				if (m.Setting(i) > 0)
				{
					settingCount = i + 1;
				}
			}
			Wire.WriteRange(w, settingCount, 0, 8);
			for (int i = 0; i < settingCount; i++)
			{
				// Each value is forced into 0..100000 before writing, so a negative setting below
				// the last positive one goes out as 0.
				Wire.WriteRange(w, Math.Max(0, Math.Min(100000, m.Setting(i))), 0, 100000);
			}
		}

		/// <summary>
		/// Settings at or past the sent count are never set, so they keep whatever the new
		/// ModeTuning holds.
		/// </summary>
		public static ModeTuning Read(BitReader r)
		{
			ModeTuning tuning = new ModeTuning
			{
				MountSpeedPercent = Wire.ReadRange(r, 0, 500),
				MountCastTicks = Wire.ReadRange(r, 0, 600),
				RingAfterSeconds = Wire.ReadRange(r, 0, 601),
				RingCloseSeconds = Wire.ReadRange(r, 0, 600),
				RingDamagePerSecond = Wire.ReadRange(r, 0, 500),
				Mounts = Wire.ReadRange(r, 0, 2),
				RoundWins = Wire.ReadRange(r, 0, 1),
				ZoomLimitTenths = Wire.ReadRange(r, 0, 10),
				Fog = Wire.ReadRange(r, 0, 1),
				FogConeDegrees = Wire.ReadRange(r, 0, 360),
				FogConeLength = Wire.ReadRange(r, 0, 3000),
				FriendlyFire = Wire.ReadRange(r, 0, 1),
				FriendlyFirePercent = Wire.ReadRange(r, 0, 100),
				HitPause = Wire.ReadRange(r, 0, 1),
				RangedPauseTicks = Wire.ReadRange(r, 0, 16),
				MeleePauseTicks = Wire.ReadRange(r, 0, 16),
				AttackerPauseTicks = Wire.ReadRange(r, 0, 16),
				CleanSweep = Wire.ReadRange(r, 0, 1),
			};
			int settingCount = Wire.ReadRange(r, 0, 8);
			for (int i = 0; i < settingCount; i++)
			{
				tuning.SetSetting(i, Wire.ReadRange(r, 0, 100000));
			}
			return tuning;
		}

		/// <summary>
		/// Clamped starts from default and copies only the listed fields. A field added to
		/// ModeTuning must also be added here, or clamping drops it to its default.
		/// </summary>
		public static ModeTuning Clamped(in ModeTuning m)
		{
			ModeTuning clamped = default(ModeTuning);
			clamped.MountSpeedPercent = Set(m.MountSpeedPercent, 10, 500);
			clamped.MountCastTicks = Set(m.MountCastTicks, 1, 600);
			clamped.RingAfterSeconds = Set(m.RingAfterSeconds, 1, 601);
			clamped.RingCloseSeconds = Set(m.RingCloseSeconds, 5, 600);
			clamped.RingDamagePerSecond = Set(m.RingDamagePerSecond, 1, 500);
			clamped.Mounts = Set(m.Mounts, 1, 2);
			// With a range of 1 to 1, any positive value becomes 1 and anything else becomes 0,
			// which turns the value into an on/off flag. Fog, FriendlyFire, HitPause and
			// CleanSweep work the same way.
			clamped.RoundWins = Set(m.RoundWins, 1, 1);
			clamped.ZoomLimitTenths = Set(m.ZoomLimitTenths, 4, 10);
			clamped.Fog = Set(m.Fog, 1, 1);
			// For example, 5 becomes 20, 400 becomes 360, and -3 or 0 becomes 0.
			clamped.FogConeDegrees = Set(m.FogConeDegrees, 20, 360);
			clamped.FogConeLength = Set(m.FogConeLength, 100, 3000);
			clamped.FriendlyFire = Set(m.FriendlyFire, 1, 1);
			clamped.FriendlyFirePercent = Set(m.FriendlyFirePercent, 5, 100);
			clamped.HitPause = Set(m.HitPause, 1, 1);
			clamped.RangedPauseTicks = Set(m.RangedPauseTicks, 1, 16);
			clamped.MeleePauseTicks = Set(m.MeleePauseTicks, 1, 16);
			clamped.AttackerPauseTicks = Set(m.AttackerPauseTicks, 1, 16);
			clamped.CleanSweep = Set(m.CleanSweep, 1, 1);
			for (int i = 0; i < 8; i++)
			{
				clamped.SetSetting(i, Set(m.Setting(i), 1, 100000));
			}
			return clamped;
		}

		/// <summary>0 or less stays off; anything else is clamped into its range.</summary>
		private static int Set(int value, int min, int max)
		{
			if (value > 0)
			{
				return Math.Min(max, Math.Max(min, value));
			}
			return 0;
		}
	}

	/// <summary>One member of a room as the room state shows it.</summary>
	public struct RoomPlayer
	{
		public ushort PlayerId;
		public string Name;
		public bool IsBot;
		public int Slot;
		public string ClassId;
		public bool Ready;
		public MemberContent Content;
		public int Percent;
		public int PingMs;

		/// <summary>
		/// Percent is counted even though it is sent only while Content is Downloading, so this is
		/// the worst case.
		/// </summary>
		public static int MaxBits => 16 + Wire.StrMaxBits(48) + 1 + Wire.RangeBits(0, 8) + Wire.StrMaxBits(32) + 1 + Wire.RangeBits(0, 3) + Wire.RangeBits(0, 100) + Wire.RangeBits(0, 1023);

		public void Write(BitWriter w)
		{
			w.WriteUShort(PlayerId);
			Wire.WriteStr(w, Name, 48, int.MaxValue);
			w.WriteBool(IsBot);
			Wire.WriteRange(w, Slot, 0, 8);
			Wire.WriteStr(w, ClassId, 32, int.MaxValue);
			w.WriteBool(Ready);
			// The content state takes two bits. Percent follows only for Downloading, and Read
			// depends on the same test to know whether to expect it.
			Wire.WriteRange(w, (byte)Content, 0, 3);
			if (Content == MemberContent.Downloading)
			{
				Wire.WriteRange(w, Percent, 0, 100);
			}
			Wire.WriteRange(w, PingMs, 0, 1023);
		}

		public void Read(BitReader r)
		{
			PlayerId = r.ReadUShort();
			Name = Wire.ReadStr(r, 48, int.MaxValue);
			IsBot = r.ReadBool();
			Slot = Wire.ReadRange(r, 0, 8);
			ClassId = Wire.ReadStr(r, 32, int.MaxValue);
			Ready = r.ReadBool();
			Content = (MemberContent)(byte)Wire.ReadRange(r, 0, 3);
			// For any other content state, Percent reads as 0 whatever the sender held.
			Percent = Content == MemberContent.Downloading ? Wire.ReadRange(r, 0, 100) : 0;
			PingMs = Wire.ReadRange(r, 0, 1023);
		}
	}

	/// <summary>The full state of a room, sent to its members.</summary>
	public struct RoomState : INetMessage
	{
		public ushort RoomId;
		public ushort Serial;
		public ushort HostPlayerId;
		public RoomPhase Phase;
		public int CountdownSeconds;
		public RoomSettings Settings;
		public GameTypeRef GameType;
		public bool HasPassword;
		public int ActiveTeams;
		public bool TeamsLocked;
		public RoomPlayer[] Players;

		public MsgType Type => MsgType.RoomState;

		/// <summary>
		/// The 48 covers the three ushorts, and "1 + 7 + 1" covers HasPassword, the 7-bit
		/// ActiveTeams and TeamsLocked. Sixteen full players give the upper bound.
		/// </summary>
		public static int MaxBits => 48 + Wire.RangeBits(0, 2) + Wire.RangeBits(0, 9) + RoomSettings.MaxBits + GameTypeRef.MaxBits + 1 + 7 + 1 + Wire.RangeBits(0, 16) + 16 * RoomPlayer.MaxBits;

		public void Write(BitWriter w)
		{
			w.WriteUShort(RoomId);
			w.WriteUShort(Serial);
			w.WriteUShort(HostPlayerId);
			Wire.WriteRange(w, (byte)Phase, 0, 2);
			Wire.WriteRange(w, CountdownSeconds, 0, 9);
			Settings.Write(w);
			GameType.Write(w);
			w.WriteBool(HasPassword);
			// Only the low 7 bits survive. For example, 133 (binary 10000101) is sent as 5, so
			// ActiveTeams reads back in 0..127.
			w.WriteBits((uint)(ActiveTeams & 127), 7);
			w.WriteBool(TeamsLocked);
			// Only the first count entries are written. The reader rebuilds an array of exactly
			// that length, so any entries past it are not carried.
			int count = Wire.ListCount(Players, 16);
			Wire.WriteRange(w, count, 0, 16);
			for (int i = 0; i < count; i++)
			{
				Players[i].Write(w);
			}
		}

		public void Read(BitReader r)
		{
			RoomId = r.ReadUShort();
			Serial = r.ReadUShort();
			HostPlayerId = r.ReadUShort();
			Phase = (RoomPhase)(byte)Wire.ReadRange(r, 0, 2);
			CountdownSeconds = Wire.ReadRange(r, 0, 9);
			Settings.Read(r);
			GameType.Read(r);
			HasPassword = r.ReadBool();
			ActiveTeams = (int)r.ReadBits(7);
			TeamsLocked = r.ReadBool();
			// The array length comes from the wire, and it is at most 16.
			Players = new RoomPlayer[Wire.ReadRange(r, 0, 16)];
			for (int i = 0; i < Players.Length; i++)
			{
				Players[i].Read(r);
				// Each new player is compared with all earlier ones. With 16 players that is at
				// most 120 comparisons. A repeated PlayerId rejects the whole state.
				for (int j = 0; j < i; j++)
				{
					if (Players[j].PlayerId == Players[i].PlayerId)
					{
						throw new NetProtocolException($"player {Players[i].PlayerId} twice in the room");
					}
				}
			}
		}
	}

	/// <summary>A member's request to change the room; only the fields its kind needs go on the wire.</summary>
	public struct RoomCommand : INetMessage
	{
		public ushort Seq;
		public RoomCommandKind Kind;
		public string ClassId;
		public int Slot;
		public bool Ready;
		public ushort PlayerId;
		public int Team;
		public bool Locked;
		public RoomSettings Settings;
		public PasswordMode PasswordMode;
		public string Password;

		public MsgType Type => MsgType.RoomCommand;

		/// <summary>
		/// Only the UpdateSettings payload is counted here, on top of Seq and Kind. A kind whose
		/// payload grows past that branch needs this sum raised.
		/// </summary>
		public static int MaxBits => 16 + Wire.RangeBits(0, 14) + RoomSettings.MaxBits + Wire.RangeBits(0, 2) + Wire.StrMaxBits(96);

		public void Write(BitWriter w)
		{
			w.WriteUShort(Seq);
			// The kind is written first because it alone decides which fields follow. Kinds in
			// 0..14 with no case here carry only Seq and Kind.
			Wire.WriteRange(w, (byte)Kind, 0, 14);
			switch (Kind)
			{
				case RoomCommandKind.SetClass:
					Wire.WriteStr(w, ClassId, 32, int.MaxValue);
					return;
				case RoomCommandKind.JoinSlot:
					Wire.WriteRange(w, Slot, 0, 8);
					return;
				case RoomCommandKind.SetReady:
					w.WriteBool(Ready);
					return;
				case RoomCommandKind.MovePlayer:
					w.WriteUShort(PlayerId);
					Wire.WriteRange(w, Slot, 0, 8);
					return;
				case RoomCommandKind.AddTeam:
				case RoomCommandKind.RemoveTeam:
					Wire.WriteRange(w, Team, 0, 6);
					return;
				case RoomCommandKind.LockTeams:
					w.WriteBool(Locked);
					return;
				case RoomCommandKind.Kick:
				case RoomCommandKind.TransferHost:
					w.WriteUShort(PlayerId);
					return;
				case RoomCommandKind.AddBot:
					// Bot slots start at 2, while JoinSlot and MovePlayer allow 0..8.
					Wire.WriteRange(w, Slot, 2, 8);
					Wire.WriteStr(w, ClassId, 32, int.MaxValue);
					return;
				case RoomCommandKind.SetBotClass:
					w.WriteUShort(PlayerId);
					Wire.WriteStr(w, ClassId, 32, int.MaxValue);
					return;
				case RoomCommandKind.UpdateSettings:
					Settings.Write(w);
					Wire.WriteRange(w, (byte)this.PasswordMode, 0, 2);
					Wire.WriteStr(w, Password, 96, 32);
					return;
				default:
					return;
			}
		}

		/// <summary>
		/// Only the fields of the received kind are assigned. Every other field keeps its earlier
		/// value in this struct, so callers should read only the fields that match Kind.
		/// </summary>
		public void Read(BitReader r)
		{
			Seq = r.ReadUShort();
			Kind = (RoomCommandKind)(byte)Wire.ReadRange(r, 0, 14);
			switch (Kind)
			{
				case RoomCommandKind.SetClass:
					ClassId = Wire.ReadStr(r, 32, int.MaxValue);
					return;
				case RoomCommandKind.JoinSlot:
					Slot = Wire.ReadRange(r, 0, 8);
					return;
				case RoomCommandKind.SetReady:
					Ready = r.ReadBool();
					return;
				case RoomCommandKind.MovePlayer:
					PlayerId = r.ReadUShort();
					Slot = Wire.ReadRange(r, 0, 8);
					return;
				case RoomCommandKind.AddTeam:
				case RoomCommandKind.RemoveTeam:
					// Team travels as 0..6, one less than the 1..7 range of
					// RoomSettings.TeamCount.
					Team = Wire.ReadRange(r, 0, 6);
					return;
				case RoomCommandKind.LockTeams:
					Locked = r.ReadBool();
					return;
				case RoomCommandKind.Kick:
				case RoomCommandKind.TransferHost:
					PlayerId = r.ReadUShort();
					return;
				case RoomCommandKind.AddBot:
					Slot = Wire.ReadRange(r, 2, 8);
					ClassId = Wire.ReadStr(r, 32, int.MaxValue);
					return;
				case RoomCommandKind.SetBotClass:
					PlayerId = r.ReadUShort();
					ClassId = Wire.ReadStr(r, 32, int.MaxValue);
					return;
				case RoomCommandKind.UpdateSettings:
					Settings.Read(r);
					this.PasswordMode = (PasswordMode)(byte)Wire.ReadRange(r, 0, 2);
					Password = Wire.ReadStr(r, 96, 32);
					return;
				default:
					return;
			}
		}
	}

	/// <summary>A client's greeting: its build, base content hash, player key and name.</summary>
	public struct Hello
	{
		public string BuildId;
		public Hash32 BaseHash;
		public PlayerKey PlayerKey;
		public string Name;
		public HelloRole Role;

		/// <summary>
		/// The 256 is for BaseHash and the 128 is for the 16-byte PlayerKey.
		/// </summary>
		public static int MaxBits => Wire.StrMaxBits(32) + 256 + 128 + Wire.StrMaxBits(48) + Wire.RangeBits(0, 1);

		public void Write(BitWriter w)
		{
			Wire.WriteStr(w, BuildId, 32, int.MaxValue);
			Wire.WriteHash(w, BaseHash);
			Wire.WriteKey(w, this.PlayerKey);
			Wire.WriteStr(w, Name, 48, int.MaxValue);
			Wire.WriteRange(w, (byte)Role, 0, 1);
		}

		public void Read(BitReader r)
		{
			BuildId = Wire.ReadStr(r, 32, int.MaxValue);
			BaseHash = Wire.ReadHash(r);
			this.PlayerKey = Wire.ReadKey(r);
			Name = Wire.ReadStr(r, 48, int.MaxValue);
			Role = (HelloRole)(byte)Wire.ReadRange(r, 0, 1);
			// The check comes after every field is read. PlayerKey.Derive never yields a zero key,
			// so a zero key here did not come from Derive.
			if (this.PlayerKey.IsZero)
			{
				throw new NetProtocolException("zero player key");
			}
		}
	}

	/// <summary>The server's answer to a greeting.</summary>
	public struct ServerWelcome : INetMessage
	{
		public ushort PlayerId;
		public string Name;
		public ServerKind ServerKind;
		public string ServerName;
		public string Motd;
		public string ServerVersion;
		public uint ServerUnixTime;
		public ushort ListenRoomId;
		public GameTypePolicy GameTypePolicy;
		public int MaxRoomPlayers;

		public MsgType Type => MsgType.ServerWelcome;

		/// <summary>
		/// The 32 and 16 are ServerUnixTime and ListenRoomId.
		/// </summary>
		public static int MaxBits => 16 + Wire.StrMaxBits(48) + Wire.RangeBits(0, 1) + Wire.StrMaxBits(96) + Wire.StrMaxBits(256) + Wire.StrMaxBits(32) + 32 + 16 + Wire.RangeBits(0, 2) + Wire.RangeBits(2, 16);

		public void Write(BitWriter w)
		{
			w.WriteUShort(PlayerId);
			Wire.WriteStr(w, Name, 48, int.MaxValue);
			Wire.WriteRange(w, (byte)this.ServerKind, 0, 1);
			Wire.WriteStr(w, ServerName, 96, int.MaxValue);
			Wire.WriteStr(w, Motd, 256, int.MaxValue);
			Wire.WriteStr(w, ServerVersion, 32, int.MaxValue);
			w.WriteBits(ServerUnixTime, 32);
			w.WriteUShort(ListenRoomId);
			Wire.WriteRange(w, (byte)this.GameTypePolicy, 0, 2);
			Wire.WriteRange(w, MaxRoomPlayers, 2, 16);
		}

		public void Read(BitReader r)
		{
			PlayerId = r.ReadUShort();
			Name = Wire.ReadStr(r, 48, int.MaxValue);
			this.ServerKind = (ServerKind)(byte)Wire.ReadRange(r, 0, 1);
			ServerName = Wire.ReadStr(r, 96, int.MaxValue);
			Motd = Wire.ReadStr(r, 256, int.MaxValue);
			ServerVersion = Wire.ReadStr(r, 32, int.MaxValue);
			ServerUnixTime = r.ReadBits(32);
			ListenRoomId = r.ReadUShort();
			this.GameTypePolicy = (GameTypePolicy)(byte)Wire.ReadRange(r, 0, 2);
			MaxRoomPlayers = Wire.ReadRange(r, 2, 16);
			// PlayerId 0 and an empty name are rejected, so a client can use PlayerId 0 to mean
			// "no id yet" and count on having a visible name.
			if (PlayerId == 0)
			{
				throw new NetProtocolException("player id 0");
			}
			if (Name.Length == 0)
			{
				throw new NetProtocolException("empty name");
			}
		}
	}

	/// <summary>A notice from the server to its players.</summary>
	public struct ServerNotice : INetMessage
	{
		public NoticeKind Kind;
		public ushort Seconds;
		public string Text;

		public MsgType Type => MsgType.ServerNotice;

		public static int MaxBits => Wire.RangeBits(0, 1) + 16 + Wire.StrMaxBits(256);

		public void Write(BitWriter w)
		{
			Wire.WriteRange(w, (byte)Kind, 0, 1);
			w.WriteUShort(Seconds);
			Wire.WriteStr(w, Text, 256, int.MaxValue);
		}

		public void Read(BitReader r)
		{
			Kind = (NoticeKind)(byte)Wire.ReadRange(r, 0, 1);
			Seconds = r.ReadUShort();
			Text = Wire.ReadStr(r, 256, int.MaxValue);
		}
	}

	/// <summary>The server's verdict on a command, matched to it by sequence.</summary>
	public struct CommandResult : INetMessage
	{
		public ushort Seq;
		public ErrorCode Code;
		public string Detail;

		public MsgType Type => MsgType.CommandResult;

		/// <summary>
		/// UnknownMessage is the top of the code range in MaxBits, Write and Read alike. Any code
		/// placed after it in ErrorCode falls outside that range.
		/// </summary>
		public static int MaxBits => 16 + Wire.RangeBits(0, (int)ErrorCode.UnknownMessage) + Wire.StrMaxBits(128);

		public void Write(BitWriter w)
		{
			w.WriteUShort(Seq);
			Wire.WriteRange(w, (byte)Code, 0, (int)ErrorCode.UnknownMessage);
			Wire.WriteStr(w, Detail, 128, int.MaxValue);
		}

		public void Read(BitReader r)
		{
			Seq = r.ReadUShort();
			Code = (ErrorCode)(byte)Wire.ReadRange(r, 0, (int)ErrorCode.UnknownMessage);
			Detail = Wire.ReadStr(r, 128, int.MaxValue);
		}
	}

	/// <summary>A server's advertisement on the local network.</summary>
	public struct LanAdvert
	{
		public byte WireVersion;
		public string ServerName;
		public ushort Port;
		public RoomSummary Room;

		public static int MaxBits => 8 + Wire.StrMaxBits(96) + 16 + RoomSummary.MaxBits;

		public void Write(BitWriter w)
		{
			// The version is sent as a plain first byte, ahead of any ranged or string field.
			w.WriteByte(WireVersion);
			Wire.WriteStr(w, ServerName, 96, int.MaxValue);
			w.WriteUShort(Port);
			Room.Write(w);
		}

		public void Read(BitReader r)
		{
			WireVersion = r.ReadByte();
			ServerName = Wire.ReadStr(r, 96, int.MaxValue);
			Port = r.ReadUShort();
			Room.Read(r);
		}
	}

	/// <summary>How many players are online.</summary>
	public struct OnlineCount : INetMessage
	{
		public ushort Players;

		public MsgType Type => MsgType.OnlineCount;

		public static int MaxBits => 16;

		public void Write(BitWriter w)
		{
			w.WriteUShort(Players);
		}

		public void Read(BitReader r)
		{
			Players = r.ReadUShort();
		}
	}

	/// <summary>A 128-bit player key, derived per server from the install's secret.</summary>
	public readonly struct PlayerKey : IEquatable<PlayerKey>
	{
		/// <summary>
		/// This is the key size in bytes. The constructor, CopyTo and Derive all rely on it.
		/// </summary>
		public const int Length = 16;

		private readonly ulong high;

		private readonly ulong low;

		/// <summary>
		/// Sixteen bytes are read big-endian. Bytes 01 02 03 04 05 06 07 08 at the offset give high
		/// = 0x0102030405060708, and the next eight bytes form low.
		/// </summary>
		public PlayerKey(byte[] bytes, int offset = 0)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			// The test is written as a remaining-length check instead of offset + Length, so a
			// large offset cannot overflow the comparison.
			if (offset < 0 || bytes.Length - offset < Length)
			{
				throw new ArgumentException($"need {Length} bytes at offset {offset}", "bytes");
			}
			high = ReadWord(bytes, offset);
			low = ReadWord(bytes, offset + 8);
		}

		public bool IsZero => (high | low) == 0ul;

		/// <summary>
		/// These are the first 8 hex digits of high, which means the top 32 bits of the key.
		/// </summary>
		public string Short => high.ToString("x16").Substring(0, 8);

		/// <summary>
		/// The key is HMAC-SHA256 over a label built from the normalised host and the port in
		/// decimal. The same secret and server always give the same key, and different servers give
		/// unrelated keys. Only the first 16 of the 32 digest bytes are used.
		/// </summary>
		public static PlayerKey Derive(byte[] installSecret, string host, int port)
		{
			if (installSecret == null || installSecret.Length < Length)
			{
				throw new ArgumentException("the install secret needs at least 16 bytes", "installSecret");
			}
			byte[] label = Encoding.UTF8.GetBytes("nq-player-key|" + NormalizeHost(host) + ":" + port.ToString());
			byte[] digest;
			using (HMACSHA256 mac = new HMACSHA256(installSecret))
			{
				digest = mac.ComputeHash(label);
			}
			// If the first 16 bytes are all zero, setting the first byte to 1 keeps IsZero false,
			// so Hello.Read never rejects a derived key.
			if (IsAllZero(digest, Length))
			{
				digest[0] = 1;
			}
			return new PlayerKey(digest, 0);
		}

		/// <summary>
		/// Null becomes the empty string. " Example.COM " and "example.com" give the same label and
		/// therefore the same key.
		/// </summary>
		public static string NormalizeHost(string host)
		{
			return (host ?? "").Trim().ToLowerInvariant();
		}

		public void CopyTo(byte[] destination, int offset)
		{
			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}
			if (offset < 0 || destination.Length - offset < Length)
			{
				throw new ArgumentException($"need {Length} bytes at offset {offset}", "destination");
			}
			// This uses the same big-endian layout as the constructor, so new PlayerKey(ToArray())
			// equals the original key.
			WriteWord(high, destination, offset);
			WriteWord(low, destination, offset + 8);
		}

		public byte[] ToArray()
		{
			byte[] bytes = new byte[Length];
			CopyTo(bytes, 0);
			return bytes;
		}

		public bool Equals(PlayerKey other)
		{
			return high == other.high && low == other.low;
		}

		public override bool Equals(object obj)
		{
			return obj is PlayerKey other && Equals(other);
		}

		public override int GetHashCode()
		{
			// The hash folds both halves of high with the low 32 bits of low. The upper half of
			// low does not affect it.
			return (int)high ^ (int)(high >> 32) ^ (int)low;
		}

		public static bool operator ==(PlayerKey a, PlayerKey b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(PlayerKey a, PlayerKey b)
		{
			return !a.Equals(b);
		}

		public override string ToString()
		{
			// The output is always 32 lowercase hex digits, high first, with leading zeros kept by
			// the x16 format.
			return high.ToString("x16") + low.ToString("x16");
		}

		private static bool IsAllZero(byte[] bytes, int count)
		{
			for (int i = 0; i < count; i++)
			{
				if (bytes[i] != 0)
				{
					return false;
				}
			}
			return true;
		}

		private static ulong ReadWord(byte[] bytes, int index)
		{
			ulong word = 0ul;
			for (int i = 0; i < 8; i++)
			{
				// Each step shifts in the next byte, so the byte at index ends up as the most
				// significant.
				word = word << 8 | bytes[index + i];
			}
			return word;
		}

		private static void WriteWord(ulong value, byte[] bytes, int index)
		{
			// The loop fills from the last byte backwards, taking the lowest byte of value each
			// time.
			for (int i = 7; i >= 0; i--)
			{
				bytes[index + i] = (byte)value;
				value >>= 8;
			}
		}
	}

	/// <summary>Normalisation and validation of player names.</summary>
	public static class PlayerNames
	{
		/// <summary>
		/// These are compared in lowercase against the whole name only.
		/// </summary>
		private static readonly string[] Reserved = new string[] { "system", "server", "host", "admin" };

		public static bool TryNormalize(string raw, out string name, out string error)
		{
			// Splitting on null separators breaks the name on any whitespace and drops the empty
			// pieces. Joining with single spaces then trims the ends and collapses runs, so "  Ana
			// \t  B " becomes "Ana B".
			name = string.Join(" ", (raw ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
			error = Check(name);
			return error == null;
		}

		public static bool IsAllowedChar(char c)
		{
			// char.IsLetterOrDigit accepts letters from any script. A lone surrogate char is
			// neither, so characters outside the Basic Multilingual Plane fail this test.
			if (char.IsLetterOrDigit(c) && !IsInvisibleLetter(c))
			{
				return true;
			}
			return c == ' ' || c == '_' || c == '-' || c == '.' || c == '\'';
		}

		/// <summary>Hangul fillers: letters that render as nothing.</summary>
		public static bool IsInvisibleLetter(char c)
		{
			return c == '\u115F' || c == '\u1160' || c == '\u3164' || c == '\uFFA0';
		}

		public static bool IsReserved(string name)
		{
			// Null is treated as empty. Only an exact match counts, so "Admin" is reserved but
			// "admin1" is not.
			return Array.IndexOf(Reserved, (name ?? "").ToLowerInvariant()) >= 0;
		}

		private static string Check(string name)
		{
			// The length is counted in UTF-16 chars, after normalisation.
			if (name.Length < 3 || name.Length > 16)
			{
				return "Use 3 to 16 characters.";
			}
			foreach (char c in name)
			{
				if (!IsAllowedChar(c))
				{
					return "Use only letters, digits, spaces and _ - . '";
				}
			}
			// A name of 16 chars can still be too long once encoded by WireText. This keeps it
			// within the 48 used for names in every wire message above.
			if (WireText.Encode(name).Length > 48)
			{
				return "That name is too long.";
			}
			// The reserved check runs last, so a name that fails both length and reservation
			// reports the length error.
			if (IsReserved(name))
			{
				return "That name is reserved.";
			}
			return null;
		}
	}
}
