/*
 * Byte-sized prediction mode; the default value zero is Off.
 */
namespace NoQuarter.Net;

public enum PredMode : byte { Off, Movement, Full, Shadow }
