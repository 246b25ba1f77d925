/*
 * Byte-sized password action; the default value zero is Keep.
 */
namespace NoQuarter.Net;

public enum PasswordMode : byte { Keep, Clear, Set }
