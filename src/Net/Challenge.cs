/*
 * Approval carries the result of a decision, either accepted with a payload or denied with a
 * reason, and NetStats is a set of running counters for traffic, refusals, hole punches and
 * relaying.
 */
using System;

namespace NoQuarter.Net
{
    public struct Approval
    {
        public bool Accepted;
        public byte[] Payload;
        public string Reason;

        /// <summary>
        /// Accept turns a null payload into an empty array, while Deny leaves Payload null.
        /// </summary>
        public static Approval Accept(byte[] payload = null) => new Approval { Accepted = true, Payload = payload ?? Array.Empty<byte>() };
        public static Approval Deny(string reason) => new Approval { Accepted = false, Reason = reason };
    }

    public sealed class NetStats
    {
        public long DatagramsReceived;
        public long BytesReceived;
        public long DatagramsSent;
        public long BytesSent;
        public long RateLimited;
        public long Malformed;
        public long ChallengesSent;
        public long ConnectsRefused;
        public long PunchesSent;
        public long PunchesAnswered;
        public long RelayedOut;
        public long RelayedIn;
        public long RelayForwarded;
        public long RelayDropped;
    }
}
