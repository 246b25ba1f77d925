using GameCommons.CustomContent;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// The sending end of one content transfer: the offer, then the chunks the receiver asked for, no
/// more at a time than the credit it gave (ContentRequest, ContentCredit). ContentService paces it.
/// </summary>
public sealed class ContentProvider
{
    private readonly byte[] blob;
    private readonly int chunkCount;
    private readonly Queue<int> wanted = new();
    private readonly bool[] sent;
    private int sentCount;
    private int credit;

    public ContentProvider(ushort transferId, Hash32 contentHash, byte[] blob, ushort luaApi, double now)
    {
        this.blob = blob;
        Offer = new ContentOffer
        {
            TransferId = transferId,
            ContentHash = contentHash,
            BlobHash = PackageHash.OfBytes(blob),
            BlobSize = blob.Length,
            ChunkSize = Limits.ContentChunkBytes,
            LuaApi = luaApi,
        };
        chunkCount = Offer.ChunkCount;
        sent = new bool[chunkCount];
        LastProgressAt = now;
    }

    public readonly ContentOffer Offer;
    public ushort TransferId => Offer.TransferId;

    /// <summary>When the receiver last asked for more.</summary>
    public double LastProgressAt { get; private set; }

    /// <summary>Share of the chunks sent at least once, 0..100.</summary>
    public int Percent => chunkCount == 0 ? 100 : sentCount * 100 / chunkCount;

    /// <summary>The receiver's wanted ranges replace any still queued, and its credit is the new window.
    /// An error names a request no transfer of this blob can answer.</summary>
    public string OnRequest(in ContentRequest request, double now)
    {
        foreach (var range in request.Ranges)
            if (range.First + range.Count > chunkCount)
                return $"chunks {range.First}+{range.Count} asked of a {chunkCount}-chunk transfer";
        wanted.Clear();
        foreach (var range in request.Ranges)
            for (int i = range.First; i < range.First + range.Count; i++) wanted.Enqueue(i);
        credit = Math.Min(Limits.MaxCredit, request.Credit);
        LastProgressAt = now;
        return null;
    }

    /// <summary>More chunks the receiver will take, up to the largest window.</summary>
    public string OnCredit(in ContentCredit more, double now)
    {
        credit = Math.Min(Limits.MaxCredit, credit + more.Credit);
        LastProgressAt = now;
        return null;
    }

    /// <summary>The next chunk asked for, while there is credit for it.</summary>
    public bool TryNextChunk(out ContentChunk chunk)
    {
        chunk = default;
        if (credit <= 0 || wanted.Count == 0) return false;
        int index = wanted.Dequeue();
        int start = index * Offer.ChunkSize;
        var data = new byte[Math.Min(Offer.ChunkSize, blob.Length - start)];
        Buffer.BlockCopy(blob, start, data, 0, data.Length);
        chunk = new ContentChunk { TransferId = TransferId, Index = index, Data = data };
        credit--;
        if (!sent[index]) { sent[index] = true; sentCount++; }
        return true;
    }
}
