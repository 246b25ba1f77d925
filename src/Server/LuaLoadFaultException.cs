using System;

namespace NoQuarter.Server
{
    /// <summary>Lua content failed to load at top level.</summary>
    public sealed class LuaLoadFaultException : Exception
    {
        /// <summary>
        /// The message carries the Lua fault text as reported by the content loader.
        /// </summary>
        public LuaLoadFaultException(string message)
            : base(message)
        {
        }
    }
}
