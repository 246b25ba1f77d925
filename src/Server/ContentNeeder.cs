using GameCommons.CustomContent;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// The receiving end of one content transfer: asks for every chunk of the offered blob, hands
/// credit back as chunks land, and gives the blob once it is whole and its hash is the offer's.
/// </summary>
public sealed class ContentNeeder
{
    private readonly ContentOffer offer;
    private readonly byte[] blob;
    private readonly bool[] have;
    private int haveCount;
    private int sinceCredit;

    public ContentNeeder(in ContentOffer offer, double now)
    {
        this.offer = offer;
        blob = new byte[offer.BlobSize];
        have = new bool[offer.ChunkCount];
    }

    /// <summary>Every chunk is in.</summary>
    public bool Complete => haveCount == have.Length;

    /// <summary>The opening request: the whole blob, with the largest window.</summary>
    public ContentRequest FirstRequest() => new ContentRequest
    {
        TransferId = offer.TransferId,
        Ranges = new[] { new ChunkRange(0, have.Length) },
        Credit = Limits.MaxCredit,
    };

    /// <summary>
    /// Takes one chunk. An error names a chunk that doesn't belong to this blob. Every half window
    /// received, credit goes back so the sender keeps a full window in flight.
    /// </summary>
    public string OnChunk(in ContentChunk chunk, double now, out ContentCredit? credit)
    {
        credit = null;
        if (chunk.Index < 0 || chunk.Index >= have.Length) return $"chunk {chunk.Index} of a {have.Length}-chunk transfer";
        int start = chunk.Index * offer.ChunkSize;
        int size = Math.Min(offer.ChunkSize, offer.BlobSize - start);
        if (chunk.Data == null || chunk.Data.Length != size) return $"chunk {chunk.Index} has {chunk.Data?.Length ?? 0} bytes, not {size}";
        // A chunk sent again is not counted twice.
        if (have[chunk.Index]) return null;
        Buffer.BlockCopy(chunk.Data, 0, blob, start, size);
        have[chunk.Index] = true;
        haveCount++;
        if (++sinceCredit >= Limits.MaxCredit / 2 && !Complete)
        {
            credit = new ContentCredit { TransferId = offer.TransferId, Credit = sinceCredit };
            sinceCredit = 0;
        }
        return null;
    }

    /// <summary>The whole blob when its hash is the offered one; null when it isn't (or isn't whole).</summary>
    public byte[] VerifiedBlob() => Complete && PackageHash.OfBytes(blob) == offer.BlobHash ? blob : null;
}
