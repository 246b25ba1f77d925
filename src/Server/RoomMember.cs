using NoQuarter.Model;
using NoQuarter.Net;
using System;

namespace NoQuarter.Server
{
    /// <summary>One person in a room: a person who joined it, or a bot the room was filled out with. Both are in the lobby list and both play the match, but a bot has no session and is not sent to.</summary>
    public sealed class RoomMember
    {
        public readonly Session Session;
        public readonly ushort PlayerId;
        public readonly string Name;

        /// <summary>True while ready. A bot is ready from the start.</summary>
        public bool Ready;

        /// <summary>How far the member's content has come. A bot's is always ready.</summary>
        public MemberContent Content = MemberContent.Ready;

        /// <summary>How much is downloaded, while one is still coming: out of 100, and clamped where it is sent.</summary>
        public int ContentPercent;

        /// <summary>The ping shown in the lobby, in milliseconds.</summary>
        public int ShownPingMs;

        /// <summary>The seed a bot plays with.</summary>
        public readonly int BotSeed;

        /// <summary>The class chosen in the lobby, when the game type has one.</summary>
        public string ClassId = "";

        /// <summary>A human, from their session.</summary>
        public RoomMember(Session session)
        {
            // A human needs a session; IsBot and IsHuman rest only on whether Session is null.
            Session = session;
            PlayerId = session.PlayerId;
            Name = session.Name;
        }

        /// <summary>A bot: it has no session and is ready from the start.</summary>
        public RoomMember(ushort botId, string botName, int botSeed)
        {
            // A bot has no Session, and Content starts as Ready, so it never holds up a start.
            PlayerId = botId;
            Name = botName;
            BotSeed = botSeed;
            Ready = true;
        }

        /// <summary>True when there is no session behind the member.</summary>
        public bool IsBot { get { return Session == null; } }

        public bool IsHuman { get { return Session != null; } }

        /// <summary>The member's slot in the room.</summary>
        public int Slot;

        /// <summary>True if their slot is a team slot.</summary>
        public bool IsSeated => RoomSlot.IsTeam(Slot);

        /// <summary>True if they are only watching.</summary>
        public bool IsSpectator { get { return Slot == 1; } }

        public RoomPlayer ToWire()
        {
            return new RoomPlayer
            {
                PlayerId = PlayerId,
                Name = Name,
                IsBot = IsBot,
                Slot = Slot,
                ClassId = ClassId,
                Ready = Ready,
                Content = Content,

                // The percentage only while downloading, and 0 otherwise.
                Percent = Content == MemberContent.Downloading ? Math.Max(0, Math.Min(100, ContentPercent)) : 0,
                PingMs = ShownPingMs
            };
        }

        public override string ToString() { return $"{Name} ({PlayerId}{(IsBot ? ", bot" : "")}, slot {Slot})"; }
    }
}
