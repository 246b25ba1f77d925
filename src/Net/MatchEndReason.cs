/*
 * Byte-sized reasons a match ended; the default value zero means Finished.
 */
namespace NoQuarter.Net;

public enum MatchEndReason : byte
{
    Finished,
    Aborted,
    ServerError,
    ContentFault,
}
