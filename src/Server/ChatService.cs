using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using NoQuarter.Net;

namespace NoQuarter.Server
{
    /// <summary>
    /// Everything chat on a server: the general channel and game channels,
    /// plus the join and leave lines, and the error lines that say what was
    /// wrong with a message.
    /// </summary>
    public sealed class ChatService
    {
        private const int MaxMarksInARow = 3;

        private readonly ServerConfig config;
        private readonly SessionTable sessions;
        private readonly IpLimits ipLimits;
        private readonly Outbox outbox;
        private readonly IServerClock clock;
        private readonly IServerLog log;
        private readonly ServerStats stats;
        private readonly ChatChannelLog general;
        private readonly Dictionary<PlayerKey, double> lastJoinLine = new();
        private readonly Dictionary<PlayerKey, double> lastLeaveLine = new();

        public ChatService(ServerConfig config, SessionTable sessions, IpLimits ipLimits, Outbox outbox,
            IServerClock clock, IServerLog log, ServerStats stats)
        {
            this.config = config;
            this.sessions = sessions;
            this.ipLimits = ipLimits;
            this.outbox = outbox;
            this.clock = clock;
            this.log = log;
            this.stats = stats;
            general = new ChatChannelLog(ChatChannel.General, config.ChatHistoryLines);
        }

        public IReadOnlyList<ChatLine> History => general.History;

        internal int TrackedJoinLeaveKeys => lastJoinLine.Count + lastLeaveLine.Count;

        public void SendHistory(Session to)
        {
            general.SendHistory(outbox, to);
        }

        public void Say(Session from, in ChatSend message)
        {
            var room = from.Room;
            // Rejected before any rate limit is spent.
            if (message.Channel == ChatChannel.Game && room == null)
            {
                Reject(from, "You're not in a game.");
                return;
            }

            var text = CheckLine(from, message.Text);
            if (text == null)
                return;

            var line = NewLine(ChatLineKind.Player, from.PlayerId, from.Name, text);
            if (message.Channel == ChatChannel.Game)
                room.Chat.Queue(in line);
            else
                general.Queue(in line);
            // Only a player in a room counts as active, whichever channel was used.
            room?.NoteActivity(from);

            log.Info($"chat {message.Channel} {from.Name} (#{from.Id}): {LogText.Clean(text, 400)}");
        }

        /// <summary>
        /// The join line, unless the same player was shown within the server's
        /// join-leave window, so one player reconnecting cannot flood the
        /// channel.
        /// </summary>
        public void PlayerJoined(Session session)
        {
            if (ShownRecently(lastJoinLine, session.Key))
                return;
            Announce(session.Name + " has connected");
        }

        public void PlayerLeft(Session session)
        {
            if (ShownRecently(lastLeaveLine, session.Key))
                return;
            Announce(session.Name + " has disconnected");
        }

        public void Announce(string text)
        {
            var line = NewLine(ChatLineKind.System, 0, "", text);
            general.Queue(in line);
        }

        public void Flush()
        {
            general.Flush(outbox, sessions.All);
        }

        public void Prune()
        {
            PruneTimes(lastJoinLine);
            PruneTimes(lastLeaveLine);
        }

        private string CheckLine(Session from, string raw)
        {
            // Null text throws here; an all-space line is dropped silently, without an error line
            // or a rate-limit charge.
            var text = raw.Trim();
            if (text.Length == 0)
                return null;

            var now = clock.Now;
            // The per-session check runs first and short-circuits, so a rejected session does not
            // spend the address budget.
            if (!from.Limits.TryChat(now) || !ipLimits.TryChat(from.Address, now))
            {
                Reject(from, "Slow down a little.");
                return null;
            }

            if (!config.BadWords.TryFilter(text, out text))
            {
                Reject(from, "That message couldn't be sent.");
                return null;
            }

            // Marks are capped before cleaning, and the result is trimmed again since cleaning can
            // leave edge spaces or nothing.
            text = WireText.Clean(LimitMarks(text), 480, 160).Trim();
            return text.Length == 0 ? null : text;
        }

        private ChatLine NewLine(ChatLineKind kind, ushort fromPlayerId, string name, string text)
        {
            // Counted for system lines too, not only player lines.
            stats.ChatLines++;
            return new ChatLine
            {
                UnixTime = clock.UnixTime,
                Kind = kind,
                FromPlayerId = fromPlayerId,
                Name = name,
                Text = text
            };
        }

        /// <summary>Error lines back to the sender, one a second each: a client
        /// that keeps sending what it is told is wrong should not be able to use
        /// the server to send the player a stream of their own status line.</summary>
        private void Reject(Session to, string text)
        {
            // Counted even when the error line itself is suppressed.
            stats.ChatRejected++;
            var now = clock.Now;
            if (now < to.NextErrorLineAt)
                return;
            to.NextErrorLineAt = now + 1.0;
            var line = new ChatLine { UnixTime = clock.UnixTime, Kind = ChatLineKind.Error, Name = "", Text = text };
            outbox.Send(to, new ChatLines { Channel = ChatChannel.General, Lines = new[] { line } });
        }

        /// <summary>
        /// Keeps at most <see cref="MaxMarksInARow"/> combining marks
        /// (non-spacing or enclosing) after each base character, so a line
        /// cannot stack marks into a glyph far taller than the line.
        /// </summary>
        internal static string LimitMarks(string text)
        {
            var kept = new StringBuilder(text.Length);
            // Marks already at the current base character; resets at every base.
            var marks = 0;
            for (var index = 0; index < text.Length;)
            {
                var characters = char.IsSurrogatePair(text, index) ? 2 : 1;
                switch (CharUnicodeInfo.GetUnicodeCategory(text, index))
                {
                    case UnicodeCategory.NonSpacingMark:
                    case UnicodeCategory.EnclosingMark:
                        marks++;
                        break;
                    default:
                        marks = 0;
                        break;
                }
                // The base character always survives; only the fourth and later marks after it are
                // dropped.
                if (marks <= MaxMarksInARow)
                    kept.Append(text, index, characters);
                index += characters;
            }
            return kept.ToString();
        }

        private bool ShownRecently(Dictionary<PlayerKey, double> times, PlayerKey key)
        {
            var now = clock.Now;
            // A repeat within the window does not refresh the time, so the window runs from the
            // last line actually shown.
            if (times.TryGetValue(key, out var last) && now - last < config.JoinLeaveRepeatSeconds)
                return true;
            times[key] = now;
            return false;
        }

        /// <summary>
        /// A key lives only so long as the window needs it, so a server left
        /// running for weeks does not keep one entry per distinct player it has
        /// ever seen.
        /// </summary>
        private void PruneTimes(Dictionary<PlayerKey, double> times)
        {
            var now = clock.Now;
            // Collected first because a Dictionary cannot be changed while enumerated.
            var stale = new List<PlayerKey>();
            foreach (var held in times)
                if (now - held.Value >= config.JoinLeaveRepeatSeconds)
                    stale.Add(held.Key);
            foreach (var key in stale)
                times.Remove(key);
        }
    }
}
