namespace NoQuarter.Server;

/// <summary>
/// 16-bit ids, 1..65535, 0 being the protocol's "none". A freed id goes to the back of the line:
/// ids are handed out in turn, so a late packet for an old holder rarely meets a new one.
/// </summary>
public sealed class IdAllocator
{
    private readonly HashSet<ushort> live = new();
    private ushort last;

    /// <summary>How many ids are taken.</summary>
    public int LiveCount => live.Count;

    /// <summary>The next free id after the last one given, or 0 when all 65535 are taken.</summary>
    public ushort Allocate()
    {
        if (live.Count >= ushort.MaxValue) return 0;
        do last = (ushort)(last % ushort.MaxValue + 1);
        while (!live.Add(last));
        return last;
    }

    /// <summary>Gives an id back; an id not taken is ignored.</summary>
    public void Free(ushort id) => live.Remove(id);
}
