/*
 * Represents one room participant, human or bot: a human wraps a Session and copies its player id
 * and name, while a bot has no Session at all and is built from an id, name and seed. Slot decides
 * whether the member is seated on a team or spectating, and ToWire turns the mutable lobby fields
 * into the RoomPlayer that is sent out.
 */
using System;
using NoQuarter.Net;

namespace NoQuarter.Server
{
    public sealed class RoomMember
    {
        public RoomMember(Session session)
        {
            Session = session;
            PlayerId = session.PlayerId;
            Name = session.Name;
        }

        /// <summary>
        /// Session stays null here, which is exactly what IsBot and IsHuman test; a bot starts out
        /// Ready.
        /// </summary>
        public RoomMember(ushort botId, string botName, int botSeed)
        {
            PlayerId = botId;
            Name = botName;
            BotSeed = botSeed;
            Ready = true;
        }

        public readonly Session Session;          // null for bots
        public readonly ushort PlayerId;
        public readonly string Name;
        public readonly int BotSeed;
        public int Slot;
        public string ClassId = "";
        public bool Ready;
        public MemberContent Content = MemberContent.Ready;
        public int ContentPercent;                // download completion, shown in the lobby
        public int ShownPingMs;                   // the number everyone sees

        public bool IsBot { get { return Session == null; } }
        public bool IsHuman { get { return Session != null; } }
        public bool IsSeated { get { return RoomSlot.IsTeam(Slot); } }
        /// <summary>
        /// Slot 1 marks a spectator; slot 0 means no slot at all, which RosterOf skips and
        /// StartConditions reports as "has no team".
        /// </summary>
        public bool IsSpectator { get { return Slot == 1; } }

        public RoomPlayer ToWire()
        {
            // Percent is clamped to 0..100 and sent only while Downloading: a ContentPercent of
            // 130 goes out as 100, and any other content state sends 0.
            return new RoomPlayer
            {
                PlayerId = PlayerId,
                Name = Name,
                IsBot = IsBot,
                Slot = Slot,
                ClassId = ClassId,
                Ready = Ready,
                Content = Content,
                Percent = Content == MemberContent.Downloading ? Math.Max(0, Math.Min(100, ContentPercent)) : 0,
                PingMs = ShownPingMs,
            };
        }

        public override string ToString()
        {
            return Name + " (" + PlayerId + (IsBot ? ", bot" : "") + ", slot " + Slot + ")";
        }
    }
}
