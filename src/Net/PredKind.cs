/*
 * Byte-sized prediction kind; the default value zero is Full.
 */
namespace NoQuarter.Net;

public enum PredKind : byte { Full, Lite }
