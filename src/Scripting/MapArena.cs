namespace NoQuarter.Scripting
{
    /// <summary>
    /// An arena's lobby entry, as far as a server wants it.
    /// </summary>
    public sealed class MapArena
    {
        /// <summary>
        /// Id, name, menu position and the modes the arena offers in the lobby.
        /// </summary>
        public string Id;
        public string Name;

        public int MenuOrder;

        public string[] Modes;
    }
}
