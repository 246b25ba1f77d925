/*
 * Catalogs every message type by its type byte, recording direction, delivery mode, a byte bound
 * and a match-traffic flag. The static constructor fills two parallel 256-slot arrays once, and
 * TryGet, Get and All read them afterwards. IsReceivedBy lets a receiver reject a message that
 * arrived at the wrong side. Reasons holds short code strings, with helpers that join a code to
 * detail text and split the two apart again.
 */
using System;
using NoQuarter.Model;
using NoQuarter.Scripting;
using UnityEngine;

namespace NoQuarter.Net
{
    /// <summary>
    /// BothWays is accepted by either side; the other two values each admit exactly one receiving
    /// side.
    /// </summary>
    public enum Route : byte { ServerToClient, ClientToServer, BothWays }

    public enum Delivery : byte { Reliable, Unreliable }

    public readonly struct MessageInfo
    {
        public readonly MsgType Type;
        public readonly Route Route;
        public readonly Delivery Delivery;

        /// <summary>The per-message byte bound: one type byte plus the worst-case body
        /// bits rounded up to whole bytes.</summary>
        public readonly int MaxBytes;

        /// <summary>Whether the message carries a running match: input, snapshots,
        /// prediction and own state, and the match statics.</summary>
        public readonly bool IsMatchTraffic;

        /// <summary>
        /// Indexed by the type byte, so 256 slots cover every possible byte. Slots with no
        /// registration hold a default struct, which is why Known is kept alongside.
        /// </summary>
        private static readonly MessageInfo[] Table = new MessageInfo[256];
        /// <summary>
        /// True only for slots written by Put. This is the sole way to tell a registered entry from
        /// a default one.
        /// </summary>
        private static readonly bool[] Known = new bool[256];

        private MessageInfo(MsgType type, Route route, Delivery delivery, int maxBodyBits,
                            bool matchTraffic)
        {
            Type = type;
            Route = route;
            Delivery = delivery;
            // Integer division rounds the bits up to whole bytes, and one byte is added for the
            // type. For example, 7992 bits gives (7992 + 7) / 8 = 999, so the bound is 1000.
            // 131064 bits gives 16384 bytes, 127992 gives 16000, and zero body bits gives 1.
            MaxBytes = 1 + (maxBodyBits + 7) / 8;
            IsMatchTraffic = matchTraffic;
        }

        /// <summary>Whether a message of this type may legally be received by the given
        /// side. Table-driven enforcement: a direction-violating message is a typed
        /// boundary error, never a handler branch.</summary>
        public bool IsReceivedBy(Side side)
        {
            // Checked first, so a BothWays entry needs no side test.
            if (Route == Route.BothWays) return true;
            // Any side other than Client is treated as the server. For example, ChatSend
            // (ClientToServer) arriving at the client returns false.
            return side == Side.Client ? Route == Route.ServerToClient
                                       : Route == Route.ClientToServer;
        }

        /// <summary>
        /// Runs once before any static member of the struct is first used. Registration order has
        /// no effect because each entry lands at its own byte index.
        /// </summary>
        static MessageInfo()
        {
            Add(MsgType.ServerWelcome, Route.ServerToClient, Delivery.Reliable, ServerWelcome.MaxBits);
            Add(MsgType.ServerNotice, Route.ServerToClient, Delivery.Reliable, ServerNotice.MaxBits);
            Add(MsgType.CommandResult, Route.ServerToClient, Delivery.Reliable, CommandResult.MaxBits);
            Add(MsgType.OnlineCount, Route.ServerToClient, Delivery.Reliable, OnlineCount.MaxBits);
            Add(MsgType.ChatSend, Route.ClientToServer, Delivery.Reliable, ChatSend.MaxBits);
            Add(MsgType.ChatLines, Route.ServerToClient, Delivery.Reliable, ChatLines.MaxBits);
            Add(MsgType.ListGames, Route.ClientToServer, Delivery.Reliable, ListGames.MaxBits);
            Add(MsgType.GameList, Route.ServerToClient, Delivery.Reliable, GameList.MaxBits);
            Add(MsgType.ListGameTypes, Route.ClientToServer, Delivery.Reliable, ListGameTypes.MaxBits);
            Add(MsgType.GameTypeList, Route.ServerToClient, Delivery.Reliable, GameTypeList.MaxBits);
            Add(MsgType.CreateGame, Route.ClientToServer, Delivery.Reliable, CreateGame.MaxBits);
            Add(MsgType.JoinGame, Route.ClientToServer, Delivery.Reliable, JoinGame.MaxBits);
            Add(MsgType.QuickMatch, Route.ClientToServer, Delivery.Reliable, QuickMatch.MaxBits);
            Add(MsgType.LeaveGame, Route.ClientToServer, Delivery.Reliable, LeaveGame.MaxBits);
            Add(MsgType.GameJoined, Route.ServerToClient, Delivery.Reliable, GameJoined.MaxBits);
            Add(MsgType.GameLeft, Route.ServerToClient, Delivery.Reliable, GameLeft.MaxBits);
            Add(MsgType.GetGameTypeInfo, Route.ClientToServer, Delivery.Reliable, GetGameTypeInfo.MaxBits);
            Add(MsgType.GameTypeInfo, Route.ServerToClient, Delivery.Reliable, GameTypeInfo.MaxBits);
            Add(MsgType.ReportGameType, Route.ClientToServer, Delivery.Reliable, ReportGameType.MaxBits);
            Add(MsgType.RoomState, Route.ServerToClient, Delivery.Reliable, RoomState.MaxBits);
            Add(MsgType.RoomCommand, Route.ClientToServer, Delivery.Reliable, RoomCommand.MaxBits);
            Add(MsgType.ContentWanted, Route.ServerToClient, Delivery.Reliable, ContentWanted.MaxBits);
            Add(MsgType.ContentOffer, Route.BothWays, Delivery.Reliable, ContentOffer.MaxBits);
            Add(MsgType.ContentRequest, Route.BothWays, Delivery.Reliable, ContentRequest.MaxBits);
            Add(MsgType.ContentChunk, Route.BothWays, Delivery.Reliable, ContentChunk.MaxBits);
            Add(MsgType.ContentCredit, Route.BothWays, Delivery.Reliable, ContentCredit.MaxBits);
            Add(MsgType.ContentDone, Route.BothWays, Delivery.Reliable, ContentDone.MaxBits);
            Add(MsgType.ValidationStatus, Route.ServerToClient, Delivery.Reliable, ValidationStatus.MaxBits);
            Add(MsgType.MatchStart, Route.ServerToClient, Delivery.Reliable, MatchStart.MaxBits);
            Add(MsgType.MatchEnd, Route.ServerToClient, Delivery.Reliable, MatchEnd.MaxBits);
            Add(MsgType.PredictionFault, Route.ClientToServer, Delivery.Reliable, PredictionFault.MaxBits);
            Add(MsgType.ModeUi, Route.ServerToClient, Delivery.Reliable, ModeUi.MaxBits);
            Add(MsgType.ModeCommand, Route.ClientToServer, Delivery.Reliable, ModeCommand.MaxBits);
            // Most match traffic is unreliable; MatchStatics below is the exception. The snapshot,
            // prediction and own-state entries give their body bounds as literal bit counts
            // instead of a MaxBits member.
            AddMatchTraffic(MsgType.Input, Route.ClientToServer, Delivery.Unreliable, Input.MaxBits);
            AddMatchTraffic(MsgType.SnapshotFull, Route.ServerToClient, Delivery.Unreliable, 131064);
            AddMatchTraffic(MsgType.SnapshotPose, Route.ServerToClient, Delivery.Unreliable, 131064);
            AddMatchTraffic(MsgType.PredictionState, Route.ServerToClient, Delivery.Unreliable,
                7992);
            AddMatchTraffic(MsgType.OwnState, Route.ServerToClient, Delivery.Unreliable, 127992);
            // Sent reliably even though it is flagged as match traffic.
            AddMatchTraffic(MsgType.MatchStatics, Route.ServerToClient, Delivery.Reliable, 127992);
            Add(MsgType.HostRegister, Route.ClientToServer, Delivery.Reliable, HostRegister.MaxBits);
            Add(MsgType.HostRegistered, Route.ServerToClient, Delivery.Reliable, HostRegistered.MaxBits);
            Add(MsgType.JoinerIntro, Route.ServerToClient, Delivery.Reliable, JoinerIntro.MaxBits);
            Add(MsgType.HostIntro, Route.ServerToClient, Delivery.Reliable, HostIntro.MaxBits);
            Add(MsgType.PublishGameType, Route.ClientToServer, Delivery.Reliable, PublishGameType.MaxBits);
            Add(MsgType.DownloadGameType, Route.ClientToServer, Delivery.Reliable, DownloadGameType.MaxBits);
        }

        /// <summary>
        /// Registers a message that is not match traffic. AddMatchTraffic differs only in setting
        /// the flag.
        /// </summary>
        private static void Add(MsgType type, Route route, Delivery delivery, int maxBodyBits)
            => Put(new MessageInfo(type, route, delivery, maxBodyBits, false));

        private static void AddMatchTraffic(MsgType type, Route route, Delivery delivery, int maxBodyBits)
            => Put(new MessageInfo(type, route, delivery, maxBodyBits, true));

        /// <summary>
        /// A second registration of the same type byte silently overwrites the first.
        /// </summary>
        private static void Put(MessageInfo info)
        {
            Table[(byte)info.Type] = info;
            Known[(byte)info.Type] = true;
        }

        /// <summary>
        /// For an unregistered type, info comes back as the default struct and the result is false,
        /// so callers must check the return value before using info.
        /// </summary>
        public static bool TryGet(MsgType type, out MessageInfo info)
        {
            info = Table[(byte)type];
            return Known[(byte)type];
        }

        /// <summary>
        /// Throws ArgumentException for a type missing from the catalog, where TryGet would return
        /// false.
        /// </summary>
        public static MessageInfo Get(MsgType type)
        {
            if (!TryGet(type, out var info))
                throw new ArgumentException($"message type {(byte)type} is not in the catalog", nameof(type));
            return info;
        }

        /// <summary>Every cataloged message, in type-byte order.</summary>
        public static MessageInfo[] All()
        {
            // The first pass counts the entries so that the returned array is exactly sized. The
            // second pass fills it in ascending byte order. Each call builds a new array.
            int count = 0;
            for (int type = 0; type < 256; type++)
                if (Known[type]) count++;
            var all = new MessageInfo[count];
            int at = 0;
            for (int type = 0; type < 256; type++)
                if (Known[type]) all[at++] = Table[type];
            return all;
        }
    }

    /// <summary>Stable reason strings: decisions and log lines match on
    /// these codes, never on display text.</summary>
    public static class Reasons
    {
        public const string Version = "version";
        public const string Content = "content";
        public const string Name = "name";
        public const string Hello = "hello";
        public const string Full = "full";
        public const string Busy = "busy";
        public const string Banned = "banned";
        public const string Duplicate = "duplicate";
        public const string Shutdown = "shutdown";
        public const string Kicked = "kicked";
        public const string Protocol = "protocol";
        public const string Flood = "flood";
        public const string HostQuit = "host_quit";
        public const string Replaced = "replaced";
        public const string InternalError = "internal error";
        public const string NoWelcome = "no welcome";
        public const string Bye = "bye";

        /// <summary>
        /// A null or empty text yields the bare code. For example, Make(Full, "") returns "full",
        /// and Make(Version, "protocol 39") returns "version: protocol 39".
        /// </summary>
        public static string Make(string code, string text)
            => string.IsNullOrEmpty(text) ? code : code + ": " + text;

        /// <summary>The code half of a reason string ("version: protocol 39 versus 38" ->
        /// "version"); decisions and case matching key on this, never on the text.</summary>
        public static string CodeOf(string reason)
        {
            // Null or empty input gives an empty code rather than throwing.
            if (string.IsNullOrEmpty(reason)) return "";
            // Only the first colon splits, so codes themselves must not contain one. "internal
            // error" has a space but no colon, so it still round-trips.
            int colon = reason.IndexOf(':');
            // Trimming and lowercasing make " Busy : x" yield "busy", so matching tolerates
            // spacing and case.
            return (colon < 0 ? reason : reason.Substring(0, colon)).Trim().ToLowerInvariant();
        }

        public static string DetailOf(string reason)
        {
            // Null or empty input gives an empty detail.
            if (string.IsNullOrEmpty(reason)) return "";
            int colon = reason.IndexOf(':');
            // With no colon the detail is empty. Text after the first colon is kept whole, so
            // "version: a: b" yields "a: b".
            return colon < 0 ? "" : reason.Substring(colon + 1).Trim();
        }
    }
}
