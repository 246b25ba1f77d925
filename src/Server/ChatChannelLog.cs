using System;
using System.Collections.Generic;

using NoQuarter.Net;

namespace NoQuarter.Server
{
    /// <summary>
    /// The last stretch of a channel plus what was said since it was last sent.
    ///
    /// Lines go out in pages of up to twenty when the log is flushed, in order
    /// and in full, and then join the history, which keeps only the newest
    /// lines.
    /// </summary>
    public sealed class ChatChannelLog
    {
        private readonly int historyLines;
        private readonly List<ChatLine> history = new();
        private readonly List<ChatLine> pending = new();

        public ChatChannelLog(ChatChannel channel, int historyLines)
        {
            Channel = channel;
            this.historyLines = historyLines;
        }

        public ChatChannel Channel { get; }
        public IReadOnlyList<ChatLine> History => history;
        public bool HasPending => pending.Count > 0;

        public void Queue(in ChatLine line)
        {
            pending.Add(line);
        }

        public void SendHistory(Outbox outbox, Session to)
        {
            // Pages of 20, e.g. 45 lines go out as 20, 20 and 5.
            for (var start = 0; start < history.Count; start += 20)
            {
                var page = Page(history, start);
                outbox.Send(to, in page);
            }
        }

        public void Flush(Outbox outbox, IReadOnlyList<Session> to)
        {
            for (var start = 0; start < pending.Count; start += 20)
            {
                var page = Page(pending, start);
                outbox.Broadcast(to, in page);
            }

            foreach (var line in pending)
                history.Add(line);
            // A history of zero lines keeps nothing, yet pending lines were still broadcast above.
            if (history.Count > historyLines)
                history.RemoveRange(0, history.Count - historyLines);
            pending.Clear();
        }

        private ChatLines Page(List<ChatLine> lines, int start)
        {
            return new ChatLines
            {
                Channel = Channel,
                Lines = lines.GetRange(start, Math.Min(20, lines.Count - start)).ToArray()
            };
        }
    }
}
