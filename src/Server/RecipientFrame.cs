namespace NoQuarter.Server
{
    /// <summary>The bytes to send to one player.</summary>
    public readonly struct RecipientFrame
    {
        public readonly ushort PlayerId;
        /// <summary>
        /// Held by reference; the array is not copied, so the caller must not reuse it after
        /// handing it over.
        /// </summary>
        public readonly byte[] Bytes;
        public RecipientFrame(ushort playerId, byte[] bytes)
        {
            PlayerId = playerId;
            Bytes = bytes;
        }
    }
}
