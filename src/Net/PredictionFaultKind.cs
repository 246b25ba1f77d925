/*
 * Fault kinds with explicit byte values 0 to 7, LuaFault being zero.
 */
using System.Security.Cryptography;

namespace NoQuarter.Net;

public enum PredictionFaultKind : byte
{
    LuaFault = 0,
    Budget = 1,
    Timeout = 2,
    Crash = 3,
    Memory = 4,
    SafetyCheck = 5,
    CrashSentinel = 6,
    Exception = 7,
}
