/*
 * Builds the standard game type from a content source: the database is loaded in presentation mode
 * and handed to the base type with its other two arguments null.
 */
using NoQuarter.Scripting;

namespace NoQuarter.Server
{
    // The standard No Quarter game type, loaded from a content source.
    public sealed class StandardContent : GameTypeContent
    {
        public const string TypeName = "Standard";
        public const string TypeAuthor = "No Quarter";
        public const string TypeDescription = "The standard No Quarter rules and classes.";

        public StandardContent(ContentDatabase database) : base(database, null, null) { }

        /// <summary>
        /// When no log is passed, a DebugLuaLog receives the load's messages.
        /// </summary>
        public static StandardContent Load(IContentSource baseSource, GameCommons.Lua.ILuaLog log = null)
        {
            return new StandardContent(ContentDatabase.Load(new ContentLoadOptions
            {
                Source = baseSource,
                Mode = ContentLoadMode.Presentation,
                Log = log ?? new DebugLuaLog(),
            }));
        }
    }
}
