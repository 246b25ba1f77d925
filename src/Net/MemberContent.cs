/*
 * Byte-sized content states, where the default value zero is Missing.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace NoQuarter.Net;

public enum MemberContent : byte { Missing, Downloading, Ready, Failed }
