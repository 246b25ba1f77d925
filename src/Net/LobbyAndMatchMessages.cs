/*
 * Defines lobby, content, match, mode-UI and directory messages as structs. Each struct's Write
 * and Read handle the same fields in the same order over a BitWriter or BitReader, and its static
 * MaxBits adds up the worst-case bit widths in that order, so a change to one of the three needs
 * the matching change in the other two. Lists go on the wire as a range-coded count with a fixed
 * cap, followed by the elements. Read methods throw NetProtocolException when decoded values break
 * a rule the sender keeps, and MatchStart and Input also throw InvalidOperationException from
 * Write when asked to send such values. Input sends its prediction mode first and passes the
 * resulting flag to InputSample, whose optional fields depend on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using GameCommons.CustomContent;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Net
{
    // ---- lobby ------------------------------------------------------------

    public struct ListGames : INetMessage
    {
        public ushort Cursor;
        public MsgType Type => MsgType.ListGames;
        /// <summary>
        /// The whole payload is the single 16-bit Cursor.
        /// </summary>
        public static int MaxBits => 16;
        public void Write(BitWriter w) => w.WriteUShort(Cursor);
        public void Read(BitReader r) => Cursor = r.ReadUShort();
    }

    public struct GameList : INetMessage
    {
        public ushort Cursor;
        public ushort NextCursor;
        public ushort Total;
        public RoomSummary[] Rooms;

        public MsgType Type => MsgType.GameList;
        /// <summary>
        /// 48 bits cover the three ushort paging fields. The rest is the count prefix plus 32 rooms
        /// at their worst case, which is the same cap Write applies.
        /// </summary>
        public static int MaxBits => 48 + Wire.RangeBits(0, 32)
                                        + 32 * RoomSummary.MaxBits;
        public void Write(BitWriter w)
        {
            w.WriteUShort(Cursor); w.WriteUShort(NextCursor); w.WriteUShort(Total);
            // At most 32 rooms are sent. Read sizes its array from the count it receives, so the
            // receiver's Rooms length is the sent n and not the length of the sender's array.
            int n = Wire.ListCount(Rooms, 32);
            Wire.WriteRange(w, n, 0, 32);
            for (int i = 0; i < n; i++) Rooms[i].Write(w);
        }
        public void Read(BitReader r)
        {
            Cursor = r.ReadUShort(); NextCursor = r.ReadUShort(); Total = r.ReadUShort();
            // The count comes from a range read capped at 32, so this allocation stays bounded
            // whatever bytes arrive.
            Rooms = new RoomSummary[Wire.ReadRange(r, 0, 32)];
            for (int i = 0; i < Rooms.Length; i++) Rooms[i].Read(r);
        }
    }

    public struct ListGameTypes : INetMessage
    {
        public ushort Cursor;
        public MsgType Type => MsgType.ListGameTypes;
        public static int MaxBits => 16;
        public void Write(BitWriter w) => w.WriteUShort(Cursor);
        public void Read(BitReader r) => Cursor = r.ReadUShort();
    }

    public struct GameTypeList : INetMessage
    {
        public ushort Cursor;
        public ushort NextCursor;
        public ushort Total;
        public GameTypeRef[] Types;

        public MsgType Type => MsgType.GameTypeList;
        /// <summary>
        /// Same layout as GameList: three ushorts, a count capped at 32, then that many GameTypeRef
        /// entries.
        /// </summary>
        public static int MaxBits => 48 + Wire.RangeBits(0, 32)
                                        + 32 * GameTypeRef.MaxBits;
        public void Write(BitWriter w)
        {
            w.WriteUShort(Cursor); w.WriteUShort(NextCursor); w.WriteUShort(Total);
            // Types beyond the 32nd are not sent, and Read allocates exactly the count it decodes.
            int n = Wire.ListCount(Types, 32);
            Wire.WriteRange(w, n, 0, 32);
            for (int i = 0; i < n; i++) Types[i].Write(w);
        }
        public void Read(BitReader r)
        {
            Cursor = r.ReadUShort(); NextCursor = r.ReadUShort(); Total = r.ReadUShort();
            Types = new GameTypeRef[Wire.ReadRange(r, 0, 32)];
            for (int i = 0; i < Types.Length; i++) Types[i].Read(r);
        }
    }

    public struct CreateGame : INetMessage
    {
        public ushort Seq;
        public RoomSettings Settings;
        public string Password;

        public MsgType Type => MsgType.CreateGame;
        /// <summary>
        /// Write and Read both pass the same 96 and 32 to the string helpers. StrMaxBits(96)
        /// budgets the password at its 96 limit.
        /// </summary>
        public static int MaxBits => 16 + RoomSettings.MaxBits + Wire.StrMaxBits(96);
        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq); Settings.Write(w);
            Wire.WriteStr(w, Password, 96, 32);
        }
        public void Read(BitReader r)
        {
            Seq = r.ReadUShort(); Settings.Read(r);
            Password = Wire.ReadStr(r, 96, 32);
        }
    }

    public struct JoinGame : INetMessage
    {
        public ushort Seq;
        public ushort RoomId;
        public string Password;
        public bool AsSpectator;

        public MsgType Type => MsgType.JoinGame;
        /// <summary>
        /// 16 for Seq, 16 for RoomId, the password budget, and 1 bit for AsSpectator, in that wire
        /// order.
        /// </summary>
        public static int MaxBits => 16 + 16 + Wire.StrMaxBits(96) + 1;
        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq); w.WriteUShort(RoomId);
            Wire.WriteStr(w, Password, 96, 32);
            w.WriteBool(AsSpectator);
        }
        public void Read(BitReader r)
        {
            Seq = r.ReadUShort(); RoomId = r.ReadUShort();
            Password = Wire.ReadStr(r, 96, 32);
            AsSpectator = r.ReadBool();
        }
    }

    public struct QuickMatch : INetMessage
    {
        public ushort Seq;
        public bool SkipScripted;
        public MsgType Type => MsgType.QuickMatch;
        /// <summary>
        /// Seq's 16 bits plus one bit for SkipScripted.
        /// </summary>
        public static int MaxBits => 16 + 1;
        public void Write(BitWriter w) { w.WriteUShort(Seq); w.WriteBool(SkipScripted); }
        public void Read(BitReader r) { Seq = r.ReadUShort(); SkipScripted = r.ReadBool(); }
    }

    public struct LeaveGame : INetMessage
    {
        public MsgType Type => MsgType.LeaveGame;
        /// <summary>
        /// This message has no fields and writes zero payload bits. Everything it says is carried
        /// by its message type.
        /// </summary>
        public static int MaxBits => 0;
        public void Write(BitWriter w) { }
        public void Read(BitReader r) { }
    }

    public struct GameJoined : INetMessage
    {
        public ushort Seq;
        public ushort RoomId;
        public bool IsHost;
        public GameTypeRef GameType;

        public MsgType Type => MsgType.GameJoined;
        /// <summary>
        /// 16 + 16 for Seq and RoomId, 1 for IsHost, then the GameTypeRef's worst case.
        /// </summary>
        public static int MaxBits => 16 + 16 + 1 + GameTypeRef.MaxBits;
        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq); w.WriteUShort(RoomId); w.WriteBool(IsHost);
            GameType.Write(w);
        }
        public void Read(BitReader r)
        {
            Seq = r.ReadUShort(); RoomId = r.ReadUShort(); IsHost = r.ReadBool();
            GameType.Read(r);
        }
    }

    public struct GameLeft : INetMessage
    {
        public ushort RoomId;
        public GameLeftReason Reason;
        public string Text;

        public MsgType Type => MsgType.GameLeft;
        /// <summary>
        /// Reason is coded over 0 to GameLeftReason.Error, so Error has to remain the enum's
        /// highest value. A member above it would not fit the width Write and Read use.
        /// </summary>
        public static int MaxBits => 16 + Wire.RangeBits(0, (int)GameLeftReason.Error)
                                        + Wire.StrMaxBits(128);
        public void Write(BitWriter w)
        {
            w.WriteUShort(RoomId);
            Wire.WriteRange(w, (byte)Reason, 0, (int)GameLeftReason.Error);
            Wire.WriteStr(w, Text, 128);
        }
        public void Read(BitReader r)
        {
            RoomId = r.ReadUShort();
            // A decoded value outside 0..Error cannot come out of ReadRange, so the cast can only
            // yield values within that bound.
            Reason = (GameLeftReason)Wire.ReadRange(r, 0, (int)GameLeftReason.Error);
            Text = Wire.ReadStr(r, 128);
        }
    }

    // ---- content and moderation -------------------------------------------

    public struct GetGameTypeInfo : INetMessage
    {
        public ushort Seq;
        public Hash32 ContentHash;
        public MsgType Type => MsgType.GetGameTypeInfo;
        /// <summary>
        /// 16 bits for Seq plus 256 for the content hash. Every hash-carrying message here budgets
        /// the hash at 256.
        /// </summary>
        public static int MaxBits => 16 + 256;
        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq); Wire.WriteHash(w, ContentHash);
        }
        public void Read(BitReader r)
        {
            Seq = r.ReadUShort(); ContentHash = Wire.ReadHash(r);
        }
    }

    public struct GameTypeInfo : INetMessage
    {
        public ushort Seq;
        public GameTypeRef GameType;
        public string Description;

        public MsgType Type => MsgType.GameTypeInfo;
        /// <summary>
        /// The description gets the largest string budget in this file, with a limit of 1500 on
        /// both sides.
        /// </summary>
        public static int MaxBits => 16 + GameTypeRef.MaxBits + Wire.StrMaxBits(1500);
        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq); GameType.Write(w);
            Wire.WriteStr(w, Description, 1500);
        }
        public void Read(BitReader r)
        {
            Seq = r.ReadUShort(); GameType.Read(r);
            Description = Wire.ReadStr(r, 1500);
        }
    }

    public struct ReportGameType : INetMessage
    {
        public ushort Seq;
        public Hash32 ContentHash;
        public ReportReason Reason;
        public string Text;

        public MsgType Type => MsgType.ReportGameType;
        /// <summary>
        /// Seq, the 256-bit hash, the reason's range width bounded by ReportReason.Other, and the
        /// text at a limit of 256.
        /// </summary>
        public static int MaxBits => 16 + 256
                                        + Wire.RangeBits(0, (int)ReportReason.Other)
                                        + Wire.StrMaxBits(256);
        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq); Wire.WriteHash(w, ContentHash);
            Wire.WriteRange(w, (byte)Reason, 0, (int)ReportReason.Other);
            Wire.WriteStr(w, Text, 256);
        }
        public void Read(BitReader r)
        {
            Seq = r.ReadUShort(); ContentHash = Wire.ReadHash(r);
            // ReportReason.Other bounds the range in MaxBits, Write and Read alike. It must stay
            // the enum's highest value.
            Reason = (ReportReason)Wire.ReadRange(r, 0, (int)ReportReason.Other);
            Text = Wire.ReadStr(r, 256);
        }
    }

    public struct PublishGameType : INetMessage
    {
        public ushort Seq;
        public Hash32 ContentHash;
        public MsgType Type => MsgType.PublishGameType;
        public static int MaxBits => 16 + 256;
        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq); Wire.WriteHash(w, ContentHash);
        }
        public void Read(BitReader r)
        {
            Seq = r.ReadUShort(); ContentHash = Wire.ReadHash(r);
        }
    }

    public struct DownloadGameType : INetMessage
    {
        public ushort Seq;
        public Hash32 ContentHash;
        public MsgType Type => MsgType.DownloadGameType;
        public static int MaxBits => 16 + 256;
        public void Write(BitWriter w)
        {
            w.WriteUShort(Seq); Wire.WriteHash(w, ContentHash);
        }
        public void Read(BitReader r)
        {
            Seq = r.ReadUShort(); ContentHash = Wire.ReadHash(r);
        }
    }

    // ---- match: start ------------------------------------------------------

    public struct RosterEntry
    {
        public ushort PlayerId;
        public string Name;
        public string ClassId;
        public int Slot;
        public bool IsBot;
        /// <summary>
        /// PlayerId's 16 bits, the name at 48 and class id at 32, Slot's width for 0..8, and one
        /// bit for IsBot.
        /// </summary>
        public static int MaxBits => 16 + Wire.StrMaxBits(48)
                                       + Wire.StrMaxBits(32)
                                       + Wire.RangeBits(0, 8) + 1;
        public void Write(BitWriter w)
        {
            w.WriteUShort(PlayerId);
            Wire.WriteStr(w, Name, 48);
            Wire.WriteStr(w, ClassId, 32);
            // Slot must lie in 0..8 when written; Read can only produce values in that range.
            Wire.WriteRange(w, Slot, 0, 8);
            w.WriteBool(IsBot);
        }
        public void Read(BitReader r)
        {
            PlayerId = r.ReadUShort();
            Name = Wire.ReadStr(r, 48);
            ClassId = Wire.ReadStr(r, 32);
            Slot = Wire.ReadRange(r, 0, 8);
            IsBot = r.ReadBool();
        }
    }

    public struct MatchStart : INetMessage
    {
        public ushort MatchSerial;
        public ushort RoomId;
        public uint StartTick;
        public ushort YourPlayerId;
        public Hash32 ContentKey;
        public ulong SchemaHash;

        // the level
        public string ArenaId;

        // the mode
        public int MatchType;
        public string CustomMode;               // the content id of a custom mode; empty for a core one
        public ushort ScoreToWin;
        public byte Lives;
        public ushort RespawnTicks;
        public bool Competitive;
        public ModeTuning Mode;

        // the world
        public float BaseSizeMultiplier;
        public float XMin, YMin, XMax, YMax;
        public byte TickRate;

        // the quantization table
        public QuantTable Quant;

        // the pacing
        public int FullEvery;
        public int EventWindow;
        public int MinInterpTicks;

        // roster
        public RosterEntry[] Roster;

        // the prediction switch and lag compensation
        public bool PredictAllowed;
        public bool LagComp;

        /// <summary>
        /// Sent through WriteIds with a limit of 256, the same limit ReadIds and MaxBits use.
        /// </summary>
        public int[] LevelObjects;

        public MsgType Type => MsgType.MatchStart;
        /// <summary>
        /// Unity's Rect.MinMaxRect builds the rectangle from the min and max corners that
        /// WorldProblem has already checked are finite and ordered.
        /// </summary>
        public Rect Bounds => Rect.MinMaxRect(XMin, YMin, XMax, YMax);

        /// <summary>
        /// 400 = MatchSerial 16 + RoomId 16 + StartTick 32 + YourPlayerId 16 + ContentKey 256 +
        /// SchemaHash 64. The 160 is the five float world fields at 32 bits each, and the 8 is
        /// TickRate.
        /// </summary>
        public static int MaxBits => 400                       // the fixed header fields
            + Wire.StrMaxBits(32) + Wire.RangeBits(0, 9) + Wire.StrMaxBits(32)
            + 16 + 8 + 16 + 1 + ModeTuningWire.MaxBits
            + 160 + 8
            + Wire.RangeBits(1, 4) + Wire.RangeBits(1, 8)
            + Wire.RangeBits(1, 12)
            + QuantTable.MaxBits
            + Wire.RangeBits(0, 16) + 16 * RosterEntry.MaxBits
            + 2                                                  // prediction flags
            + Wire.IdsMaxBits(256);

        public void Write(BitWriter w)
        {
            // Both checks run before anything is written, so a rejected start leaves nothing of
            // itself in the writer.
            if (Quant == null) throw new InvalidOperationException("MatchStart needs its QuantTable");
            string problem = WorldProblem();
            if (problem != null) throw new InvalidOperationException("MatchStart: " + problem);

            w.WriteUShort(MatchSerial); w.WriteUShort(RoomId);
            Wire.WriteU32(w, StartTick); w.WriteUShort(YourPlayerId);
            Wire.WriteHash(w, ContentKey); Wire.WriteU64(w, SchemaHash);

            Wire.WriteStr(w, ArenaId, 32);

            Wire.WriteRange(w, MatchType, 0, 9);
            // The custom id is sent only for match type 9. For any other type an empty string is
            // written whatever CustomMode holds, which is the pairing Read insists on. A type-9
            // start with a null or empty CustomMode is written as empty and then rejected by the
            // receiver.
            Wire.WriteStr(w, MatchType == 9 ? CustomMode ?? "" : "",
                32);
            w.WriteUShort(ScoreToWin); w.WriteByte(Lives); w.WriteUShort(RespawnTicks);
            w.WriteBool(Competitive); ModeTuningWire.Write(w, in Mode);

            Wire.WriteF32(w, BaseSizeMultiplier);
            Wire.WriteF32(w, XMin); Wire.WriteF32(w, YMin);
            Wire.WriteF32(w, XMax); Wire.WriteF32(w, YMax);
            w.WriteByte(TickRate);

            // FullEvery, EventWindow and MinInterpTicks must fall in 1..4, 1..8 and 1..12. Read
            // decodes them over the same ranges.
            Wire.WriteRange(w, FullEvery, 1, 4);
            Wire.WriteRange(w, EventWindow, 1, 8);
            Wire.WriteRange(w, MinInterpTicks, 1, 12);

            Quant.Write(w);

            // The roster is capped at 16 entries, matching the 16 * RosterEntry.MaxBits budget.
            int n = Wire.ListCount(Roster, 16);
            Wire.WriteRange(w, n, 0, 16);
            for (int i = 0; i < n; i++) Roster[i].Write(w);

            w.WriteBool(PredictAllowed);
            w.WriteBool(LagComp);
            Wire.WriteIds(w, LevelObjects, 256);
        }

        public void Read(BitReader r)
        {
            MatchSerial = r.ReadUShort(); RoomId = r.ReadUShort();
            StartTick = Wire.ReadU32(r); YourPlayerId = r.ReadUShort();
            ContentKey = Wire.ReadHash(r); SchemaHash = Wire.ReadU64(r);

            ArenaId = Wire.ReadStr(r, 32);

            MatchType = Wire.ReadRange(r, 0, 9);
            // A retired type stops decoding here, before the custom mode id is read.
            if (MatchModes.IsRetired(MatchType))
                throw new NetProtocolException($"match type {MatchType} is retired");
            CustomMode = Wire.ReadStr(r, 32);
            // Example: type 9 with an empty id fails, and so does type 3 with any non-empty id.
            if ((MatchType == 9) != CustomMode.Length > 0)
                throw new NetProtocolException("a custom mode needs its id, and only it");
            ScoreToWin = r.ReadUShort(); Lives = r.ReadByte(); RespawnTicks = r.ReadUShort();
            Competitive = r.ReadBool(); Mode = ModeTuningWire.Read(r);

            BaseSizeMultiplier = Wire.ReadF32(r);
            XMin = Wire.ReadF32(r); YMin = Wire.ReadF32(r);
            XMax = Wire.ReadF32(r); YMax = Wire.ReadF32(r);
            TickRate = r.ReadByte();
            // The world block is checked with the same WorldProblem the sender ran, as soon as it
            // is read and before the pacing values, table and roster.
            string bad = WorldProblem();
            if (bad != null) throw new NetProtocolException(bad);

            FullEvery = Wire.ReadRange(r, 1, 4);
            EventWindow = Wire.ReadRange(r, 1, 8);
            MinInterpTicks = Wire.ReadRange(r, 1, 12);

            // QuantTable.Read supplies the table, so Quant is set after every successful Read,
            // which Write requires.
            Quant = QuantTable.Read(r);

            int n = Wire.ReadRange(r, 0, 16);
            Roster = new RosterEntry[n];
            // Each entry is compared with all earlier ones. With at most 16 entries that is no
            // more than 120 comparisons.
            for (int i = 0; i < n; i++)
            {
                Roster[i].Read(r);
                for (int j = 0; j < i; j++)
                    if (Roster[j].PlayerId == Roster[i].PlayerId)
                        throw new NetProtocolException($"player {Roster[i].PlayerId} twice in the roster");
            }

            PredictAllowed = r.ReadBool();
            LagComp = r.ReadBool();
            LevelObjects = Wire.ReadIds(r, 256);
        }

        // what wrong could a join's world need to fear? NaN coordinates, zero or
        // absurd sizes, and rates that would loop without ever simulating.
        private string WorldProblem()
        {
            // Written as a negated "greater than" so a NaN multiplier fails as well. Any value
            // above 0 and up to 16 passes.
            if (!(BaseSizeMultiplier > 0f) || BaseSizeMultiplier > 16f)
                return $"base size multiplier {BaseSizeMultiplier}";
            if (!SimLimits.IsFinite(XMin) || !SimLimits.IsFinite(YMin)
                || !SimLimits.IsFinite(XMax) || !SimLimits.IsFinite(YMax))
                return "non-finite bounds";
            // Once finiteness holds, this rejects zero-width or inverted bounds. For example, XMin
            // 100 with XMax 100 is "empty bounds".
            if (!(XMax > XMin) || !(YMax > YMin)) return "empty bounds";
            // Example: XMin -10000 and XMax 10000 give a width of 20000 and are rejected. A width
            // of exactly 16384 passes.
            if (XMax - XMin > 16384f || YMax - YMin > 16384f) return "bounds over 16384 px";
            if (TickRate == 0) return "tick rate 0";
            return null;
        }
    }

    public struct MatchEnd : INetMessage
    {
        public ushort MatchSerial;
        public MatchEndReason Reason;
        public bool HasWinner;
        public int WinTeam;                     // a team's code when there's a winner

        public MsgType Type => MsgType.MatchEnd;
        /// <summary>
        /// Every enum field is bounded by its last member; adding a member after ContentFault means
        /// changing the bound here and in Write and Read together.
        /// </summary>
        public static int MaxBits => 16 + Wire.RangeBits(0, (int)MatchEndReason.ContentFault)
                                        + 1 + Wire.RangeBits(0, 6);
        public void Write(BitWriter w)
        {
            w.WriteUShort(MatchSerial);
            Wire.WriteRange(w, (byte)Reason, 0, (int)MatchEndReason.ContentFault);
            w.WriteBool(HasWinner);
            // WinTeam is sent even when HasWinner is false, so it must lie in 0..6 either way.
            Wire.WriteRange(w, WinTeam, 0, 6);
        }
        public void Read(BitReader r)
        {
            MatchSerial = r.ReadUShort();
            Reason = (MatchEndReason)Wire.ReadRange(r, 0, (int)MatchEndReason.ContentFault);
            HasWinner = r.ReadBool();
            WinTeam = Wire.ReadRange(r, 0, 6);
        }
    }

    // ---- match: play -------------------------------------------------------

    public struct InputSample
    {
        public int MoveX;                       // -1..1
        public int MoveY;                       // -1..1
        public int Action;
        public float AimX;
        public float AimY;
        public float Facing;                    // only when predicting
        public int ViewLag;                     // only when predicting
        public bool HasPos;                     // this frame's position
        public float PosX, PosY;                // only when predicting

        public const int PosBits = 64;          // two floats, when present

        /// <summary>
        /// The position's 64 bits are left out here, and Input adds them once because only one
        /// frame may carry a position. The predicting part is the 12-bit Facing angle, ViewLag's
        /// width for 0..127, and the position flag bit.
        /// </summary>
        public static int MaxBits(bool predicting) => 2 * Wire.RangeBits(-1, 1)
            + Wire.RangeBits(0, 11)
            + 48
            + (predicting ? 12 + Wire.RangeBits(0, 127) + 1 : 0);

        public void Write(BitWriter w, MatchWire wire, bool predicting, bool withPos = true)
        {
            Wire.WriteRange(w, MoveX, -1, 1);
            Wire.WriteRange(w, MoveY, -1, 1);
            Wire.WriteRange(w, Action, 0, 11);
            // Aim goes through the match's MatchWire quantization, so sender and receiver need the
            // same table for AimX and AimY to agree.
            wire.WriteQuant(w, QuantField.AimX, AimX);
            wire.WriteQuant(w, QuantField.AimY, AimY);
            // Without prediction, only moves, action and aim are written, and Read stops at the
            // same point.
            if (!predicting) return;
            Wire.WriteAngle(w, Facing, 12);
            Wire.WriteRange(w, ViewLag, 0, 127);
            // A position that is not finite is dropped by sending the flag as false instead of
            // failing. withPos lets the caller suppress the position on every frame but the first.
            bool hasPos = withPos && HasPos
                          && SimLimits.IsFinite(PosX) && SimLimits.IsFinite(PosY);
            w.WriteBool(hasPos);
            if (!hasPos) return;
            w.WriteFloat(PosX); w.WriteFloat(PosY);
        }

        public void Read(BitReader r, MatchWire wire, bool predicting)
        {
            MoveX = Wire.ReadRange(r, -1, 1);
            MoveY = Wire.ReadRange(r, -1, 1);
            Action = Wire.ReadRange(r, 0, 11);
            AimX = wire.ReadQuant(r, QuantField.AimX);
            AimY = wire.ReadQuant(r, QuantField.AimY);
            // Prediction-only fields are zeroed when not predicting, so the struct keeps nothing
            // from an earlier Read.
            Facing = predicting ? Wire.ReadAngle(r, 12) : 0f;
            ViewLag = predicting ? Wire.ReadRange(r, 0, 127) : 0;
            HasPos = predicting && r.ReadBool();
            PosX = HasPos ? r.ReadFloat() : 0f;
            PosY = HasPos ? r.ReadFloat() : 0f;
            // Read rejects what Write never sends, so a non-finite position can only arrive from a
            // different sender.
            if (HasPos && (!SimLimits.IsFinite(PosX) || !SimLimits.IsFinite(PosY)))
                throw new NetProtocolException("a predicted position is not finite");
        }
    }

    /// <summary>
    /// Up to four input frames, ending at <see cref="NewestSeq"/>; only the
    /// first frame may carry a position.
    /// </summary>
    public struct Input : IMatchMessage
    {
        public uint NewestSeq;
        public PredMode PredMode;
        public InputSample[] Frames;

        public MsgType Type => MsgType.Input;
        /// <summary>
        /// Every mode other than Off, including Shadow, turns on the predicting fields.
        /// </summary>
        public bool Predicting => PredMode != PredMode.Off;

        /// <summary>
        /// The trailing 64 is InputSample.PosBits, counted once for the single frame allowed a
        /// position.
        /// </summary>
        public static int MaxBits => 48 + Wire.RangeBits(0, (int)PredMode.Shadow)
            + Wire.RangeBits(1, 4) + 4 * InputSample.MaxBits(true) + 64;

        public void Write(BitWriter w, MatchWire wire)
        {
            int n = Wire.ListCount(Frames, 4);
            // Frames end at NewestSeq, so n frames span NewestSeq - n + 1 through NewestSeq, and n
            // must not exceed NewestSeq. Example: NewestSeq 2 with 3 frames throws, while 2 frames
            // are fine. An empty or null Frames also throws.
            if (n == 0 || n > (long)NewestSeq)
                throw new InvalidOperationException($"{n} input frames for seq {NewestSeq}");
            Wire.WriteU32(w, NewestSeq);
            // PredMode.Shadow must remain that enum's highest value for this range to cover every
            // mode.
            Wire.WriteRange(w, (int)PredMode, 0, (int)PredMode.Shadow);
            Wire.WriteRange(w, n, 1, 4);
            // Only frame 0 may send a position, which is the rule Read enforces from the other
            // side.
            for (int i = 0; i < n; i++) Frames[i].Write(w, wire, Predicting, withPos: i == 0);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            NewestSeq = Wire.ReadU32(r);
            PredMode = (PredMode)Wire.ReadRange(r, 0, (int)PredMode.Shadow);
            // The count's range starts at 1, so a message with no frames cannot be decoded.
            int n = Wire.ReadRange(r, 1, 4);
            if (n > (long)NewestSeq)
                throw new NetProtocolException($"{n} frames but the newest seq is {NewestSeq}");
            Frames = new InputSample[n];
            for (int i = 0; i < n; i++)
            {
                Frames[i].Read(r, wire, Predicting);
                // Frame 0 is the only one allowed a position. A later frame with its flag set ends
                // decoding.
                if (i > 0 && Frames[i].HasPos)
                    throw new NetProtocolException("only the newest input frame carries a position");
            }
        }
    }

    // ---- prediction --------------------------------------------------------

    public struct PredictionFault : INetMessage
    {
        public PredictionFaultKind Kind;
        public Hash32 PackageHash;

        public MsgType Type => MsgType.PredictionFault;
        /// <summary>
        /// The kind's range width, bounded by PredictionFaultKind.Exception, plus the 256-bit
        /// package hash.
        /// </summary>
        public static int MaxBits => Wire.RangeBits(0, (int)PredictionFaultKind.Exception) + 256;
        public void Write(BitWriter w)
        {
            Wire.WriteRange(w, (byte)Kind, 0, (int)PredictionFaultKind.Exception);
            Wire.WriteHash(w, PackageHash);
        }
        public void Read(BitReader r)
        {
            Kind = (PredictionFaultKind)Wire.ReadRange(r, 0, (int)PredictionFaultKind.Exception);
            PackageHash = Wire.ReadHash(r);
        }
    }

    // ---- mode UI -----------------------------------------------------------

    public struct ModeUiEntry
    {
        public string Key;
        public HudValue Value;

        public ModeUiEntry(string key, HudValue value) { Key = key; Value = value; }
    }

    /// <summary>
    /// The mode's UI entries, at most 48 per message.
    /// </summary>
    public struct ModeUi : INetMessage
    {
        public ushort MatchSerial;
        public ModeUiEntry[] Entries;

        public MsgType Type => MsgType.ModeUi;
        /// <summary>
        /// Up to 48 entries, each a key at limit 32 and a HudValue at limit 240. Write and Read
        /// pass the same 240.
        /// </summary>
        public static int MaxBits => 16 + Wire.RangeBits(0, 48)
            + 48 * (Wire.StrMaxBits(32)
                                      + HudValue.MaxBits(240));

        public void Write(BitWriter w)
        {
            w.WriteUShort(MatchSerial);
            // Entries past the 48th are not sent. Chunks splits a longer list into several
            // messages.
            int n = Wire.ListCount(Entries, 48);
            Wire.WriteRange(w, n, 0, 48);
            for (int i = 0; i < n; i++)
            {
                Wire.WriteStr(w, Entries[i].Key, 32);
                Entries[i].Value.Write(w, 240);
            }
        }

        public void Read(BitReader r)
        {
            MatchSerial = r.ReadUShort();
            int n = Wire.ReadRange(r, 0, 48);
            Entries = new ModeUiEntry[n];
            for (int i = 0; i < n; i++)
            {
                string key = Wire.ReadStr(r, 32);
                // The key is checked before its value is read, so an unknown key stops decoding at
                // that entry.
                if (!MatchUi.IsKey(key))
                    throw new NetProtocolException($"mode UI key '{key}' is not a key");
                var value = new HudValue();
                value.Read(r, 240);
                Entries[i] = new ModeUiEntry(key, value);
            }
        }

        /// <summary>
        /// The entries split into chunks of at most 48.
        /// </summary>
        public static IEnumerable<ModeUi> Chunks(ushort matchSerial, IReadOnlyList<ModeUiEntry> entries)
        {
            // Example: 100 entries yield chunks of 48, 48 and 4, all with the same serial. An
            // empty list yields no messages.
            for (int start = 0; start < entries.Count; start += 48)
            {
                int n = Math.Min(48, entries.Count - start);
                var chunk = new ModeUiEntry[n];
                for (int i = 0; i < n; i++) chunk[i] = entries[start + i];
                yield return new ModeUi { MatchSerial = matchSerial, Entries = chunk };
            }
        }
    }

    public struct ModeCommand : INetMessage
    {
        public ushort MatchSerial;
        public string Command;
        public string Arg;

        public MsgType Type => MsgType.ModeCommand;
        public static int MaxBits => 16 + Wire.StrMaxBits(24)
                                       + Wire.StrMaxBits(48);

        public void Write(BitWriter w)
        {
            w.WriteUShort(MatchSerial);
            Wire.WriteStr(w, Command, 24);
            // A null Arg goes out as an empty string, and Read then checks it like any other
            // argument.
            Wire.WriteStr(w, Arg ?? "", 48);
        }

        public void Read(BitReader r)
        {
            MatchSerial = r.ReadUShort();
            Command = Wire.ReadStr(r, 24);
            // The command is checked before its argument is read, so an unknown command stops
            // decoding there.
            if (!ModeCommands.IsCommand(Command))
                throw new NetProtocolException($"'{Command}' is not a mode command");
            Arg = Wire.ReadStr(r, 48);
            if (!ModeCommands.IsArg(Arg))
                throw new NetProtocolException("a mode command's argument has characters it may not");
        }
    }

    // ---- directory ---------------------------------------------------------

    /// <summary>
    /// An IPv4 endpoint on the wire: 4 bytes of address, 2 of port.
    /// </summary>
    public struct WireEndPoint : IEquatable<WireEndPoint>
    {
        /// <summary>
        /// The address holds its four bytes with the first octet in the top 8 bits, as ToEndPoint
        /// unpacks them.
        /// </summary>
        public uint Address;
        public ushort Port;

        public const int Bits = 48;
        /// <summary>
        /// True only for a default value. From(null) returns exactly that.
        /// </summary>
        public bool IsEmpty => Address == 0 && Port == 0;

        /// <summary>
        /// A null endpoint maps to the default, empty value. Otherwise the port is narrowed to
        /// ushort and the address converted by IPv4.Key.
        /// </summary>
        public static WireEndPoint From(IPEndPoint endPoint)
            => endPoint == null ? default(WireEndPoint)
                : new WireEndPoint { Address = IPv4.Key(endPoint.Address), Port = (ushort)endPoint.Port };

        /// <summary>
        /// The shifts take bits 31–24 as the first byte and bits 7–0 as the last, undoing the
        /// packing described for Address.
        /// </summary>
        public IPEndPoint ToEndPoint() => new IPEndPoint(
            new IPAddress(new byte[] {
                (byte)(Address >> 24), (byte)(Address >> 16), (byte)(Address >> 8), (byte)Address }),
            Port);

        public void Write(BitWriter w) { Wire.WriteU32(w, Address); w.WriteUShort(Port); }

        public void Read(BitReader r)
        {
            Address = Wire.ReadU32(r);
            Port = r.ReadUShort();
            // a zero address or a zero port is no endpoint
            if (Address == 0 || Port == 0) throw new NetProtocolException("empty endpoint");
        }

        public bool Equals(WireEndPoint other) => Address == other.Address && Port == other.Port;
        public override bool Equals(object obj) => obj is WireEndPoint e && Equals(e);
        /// <summary>
        /// The port is moved into the upper 16 bits before the XOR, so it mixes with the address's
        /// high half.
        /// </summary>
        public override int GetHashCode() => (int)Address ^ (Port << 16);
        public override string ToString() => ToEndPoint().ToString();

        // a count-prefixed run of at most 4, so the message's worst case is a number
        internal static void WriteList(BitWriter w, WireEndPoint[] list)
        {
            // A null list is sent as empty, and only the first four entries are kept. For example,
            // six endpoints send a count of 4.
            int n = Math.Min(list != null ? list.Length : 0, 4);
            Wire.WriteRange(w, n, 0, 4);
            for (int i = 0; i < n; i++) list[i].Write(w);
        }

        internal static WireEndPoint[] ReadList(BitReader r)
        {
            int n = Wire.ReadRange(r, 0, 4);
            var list = new WireEndPoint[n];
            for (int i = 0; i < n; i++) list[i].Read(r);
            return list;
        }

        /// <summary>
        /// The count prefix plus four endpoints at 48 bits each.
        /// </summary>
        internal static int ListMaxBits => Wire.RangeBits(0, 4) + 4 * Bits;
    }

    public struct HostRegister : INetMessage
    {
        public RoomSummary Room;
        public WireEndPoint[] LanEndPoints;    // the host's own interfaces

        public MsgType Type => MsgType.HostRegister;
        /// <summary>
        /// The room summary's worst case plus a list of at most four endpoints.
        /// </summary>
        public static int MaxBits => RoomSummary.MaxBits + WireEndPoint.ListMaxBits;

        public void Write(BitWriter w)
        {
            Room.Write(w);
            WireEndPoint.WriteList(w, LanEndPoints);
        }

        public void Read(BitReader r)
        {
            Room.Read(r);
            LanEndPoints = WireEndPoint.ReadList(r);
        }
    }

    public struct HostRegistered : INetMessage
    {
        public ErrorCode Code;
        public string Detail;
        public ushort ListedRoomId;            // ok only: the id the directory assigned
        public WireEndPoint Public;            // the address the directory observed

        public MsgType Type => MsgType.HostRegistered;
        /// <summary>
        /// ErrorCode.UnknownMessage bounds the code's range and must stay the enum's highest value.
        /// </summary>
        public static int MaxBits => Wire.RangeBits(0, (int)ErrorCode.UnknownMessage)
            + Wire.StrMaxBits(128) + 16 + WireEndPoint.Bits;

        public void Write(BitWriter w)
        {
            Wire.WriteRange(w, (byte)Code, 0, (int)ErrorCode.UnknownMessage);
            Wire.WriteStr(w, Detail, 128);
            w.WriteUShort(ListedRoomId);
            Public.Write(w);
        }

        public void Read(BitReader r)
        {
            Code = (ErrorCode)Wire.ReadRange(r, 0, (int)ErrorCode.UnknownMessage);
            Detail = Wire.ReadStr(r, 128);
            ListedRoomId = r.ReadUShort();
            // Public is read even for a refusal, and WireEndPoint.Read rejects an empty one, so
            // the sender must fill it on every reply.
            Public.Read(r);
            // Example: Ok with room id 0 is rejected, and so is any other code with room id 7.
            if ((Code == ErrorCode.Ok) != (ListedRoomId != 0))
                throw new NetProtocolException("a listed room needs an id, a refusal none");
        }
    }

    public struct JoinerIntro : INetMessage
    {
        public uint IntroId;
        public uint RelayId;
        public WireEndPoint Joiner;

        public MsgType Type => MsgType.JoinerIntro;
        /// <summary>
        /// Two 32-bit ids plus the 48-bit endpoint.
        /// </summary>
        public static int MaxBits => 32 + 32 + WireEndPoint.Bits;

        public void Write(BitWriter w)
        {
            Wire.WriteU32(w, IntroId); Wire.WriteU32(w, RelayId);
            Joiner.Write(w);
        }

        public void Read(BitReader r)
        {
            IntroId = Wire.ReadU32(r); RelayId = Wire.ReadU32(r);
            Joiner.Read(r);
            // Only IntroId is checked for zero, and only after the joiner endpoint has been read
            // and validated. A RelayId of 0 is accepted.
            if (IntroId == 0) throw new NetProtocolException("introduction id 0");
        }
    }
}
