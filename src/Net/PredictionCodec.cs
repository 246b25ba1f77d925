using System;
using NoQuarter.Model;

namespace NoQuarter.Net;

/// <summary>Puts a <see cref="PredictionState"/> on the wire, and takes one off.</summary>
public static class PredictionCodec
{
    /// <summary>Writes the state, <b>fitting it to the datagram first</b>.
    /// <para>
    /// Fitting is ordinary operation, not an error path: a script's vars are unbounded, so the state handed in may be larger than
    /// one datagram. The state is trimmed in place until it fits.</para></summary>
    public static byte[] Encode(PredictionState state, MatchWire wire)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        Fit(state, wire);
        return MessageCodec.Encode(state, wire);
    }

    public static MatchDecode TryDecode(in MatchPacket packet, MatchWire wire, PredictionState into, out string error)
    {
        if (into == null) throw new ArgumentNullException(nameof(into));
        return MessageCodec.TryDecodeMatch(packet, wire, ref into, out error);
    }

    /// <summary>How long the block would be, without writing it anywhere.</summary>
    public static int SizeOf(PredictionState state, MatchWire wire)
    {
        var w = new BitWriter(256);
        // The type byte and match serial are counted ahead of the block, so the 640-byte limit
        // covers the whole message and not just the payload.
        w.WriteByte(55);                       // the message's type byte
        w.WriteUShort(wire.MatchSerial);
        state.Write(w, wire);
        return w.ByteLength;
    }

    /// <summary>Trims a prediction until it fits in 640 bytes, and says what it trimmed.
    /// <para>
    /// The order: var tables are first cut to their budgets, then the farthest actors go, then the fighter's vars, then the
    /// largest status var table, and finally the slowest forces.</para></summary>
    public static FitResult Fit(PredictionState state, MatchWire wire)
    {
        var result = default(FitResult);

        // Budgets come first: 384 for the fighter's vars and 48 for each status's and actor's
        // vars. Only then does whole-item dropping begin.
        FitVarBudgets(state, wire, ref result);

        // Each pass encodes the state again to measure it, and each pass removes one thing, so the
        // loop ends once there is nothing left to drop.
        while (SizeOf(state, wire) > 640)
        {
            // the coarsest loss first: a whole body is more than a var
            if (DropFarthestActor(state)) { result.Actors++; continue; }
            // One fighter var goes per pass, the one NextToDrop picks.
            if (state.Vars.Count > 0) { state.Vars.Drop(state.Vars.NextToDrop(wire.VarKeys), wire.VarKeys); result.Vars++; continue; }

            // then a status's vars, the largest table first
            if (DropLargestStatusVars(state, wire)) { result.StatusVars++; continue; }

            // the last rung: the slowest forces
            if (DropSlowest(state, ext: false) || DropSlowest(state, ext: true)) { result.Forces++; continue; }

            // This is reached only when actors, fighter vars, status vars and forces are all gone
            // and the block is still too big.
            throw new InvalidOperationException(
                $"a prediction block of {SizeOf(state, wire)} bytes cannot be trimmed to {640}");
        }

        return result;
    }

    private static void FitVarBudgets(PredictionState state, MatchWire wire, ref FitResult result)
    {
        result.Vars += state.Vars.FitTo(384, wire.VarKeys);
        foreach (var sp in state.Statuses) result.StatusVars += sp.Vars?.FitTo(48, wire.VarKeys) ?? 0;
        foreach (var ap in state.Actors) result.ActorVars += ap.SmallVars?.FitTo(48, wire.VarKeys) ?? 0;
    }

    private static bool DropFarthestActor(PredictionState state)
    {
        if (state.Actors.Count == 0) return false;
        var far = 0;
        // The comparison is strict, so among equally far actors the first one found is removed.
        for (var i = 1; i < state.Actors.Count; i++) if (state.Actors[i].DistanceSquared > state.Actors[far].DistanceSquared) far = i;
        state.Actors.RemoveAt(far);
        // Once one actor is gone, the list no longer claims to be complete.
        state.ActorsComplete = false;
        return true;
    }

    /// <summary>Empties the largest status var table whole, so each step of <see cref="Fit"/> makes the block smaller.</summary>
    private static bool DropLargestStatusVars(PredictionState state, MatchWire wire)
    {
        VarTable worst = null;
        var worstBits = -1;
        foreach (var sp in state.Statuses)
        {
            if (sp.Vars == null || sp.Vars.Count == 0) continue;
            var bits = sp.Vars.EncodedBits(wire.VarKeys);
            if (bits > worstBits) { worst = sp.Vars; worstBits = bits; }
        }
        if (worst == null) return false;
        while (worst.Count > 0) worst.Drop(worst.Count - 1, wire.VarKeys);
        return true;
    }

    private static bool DropSlowest(PredictionState state, bool ext)
    {
        var forces = ext ? state.ExtForces : state.Forces;
        if (forces.Count == 0) return false;
        var slow = 0;
        // The speed is taken by its magnitude, so a fast negative speed counts as fast. On a tie,
        // the first force found is the one dropped.
        for (var i = 1; i < forces.Count; i++) if (Math.Abs(forces[i].Speed) < Math.Abs(forces[slow].Speed)) slow = i;
        forces.RemoveAt(slow);
        state.ForcesOverflow = true;
        return true;
    }

    public struct FitResult
    {
        public int Actors, Vars, StatusVars, ActorVars, Forces;
        /// <summary>
        /// True when any step of fitting, budget cuts included, removed something.
        /// </summary>
        public bool Trimmed => Actors + Vars + StatusVars + ActorVars + Forces > 0;
    }
}

/// <summary>One force as a client gets it: a direction, a speed and a decay.</summary>
public struct ForceWire
{
    public float DirX, DirY, Speed, Decay;
    public ForceWire(float dirX, float dirY, float speed, float decay) { DirX = dirX; DirY = dirY; Speed = speed; Decay = decay; }

    public void Write(BitWriter w)
    {
        Wire.WriteF32(w, DirX); Wire.WriteF32(w, DirY); Wire.WriteF32(w, Speed); Wire.WriteF32(w, Decay);
    }
    public void Read(BitReader r)
    {
        DirX = Wire.ReadF32(r); DirY = Wire.ReadF32(r); Speed = Wire.ReadF32(r); Decay = Wire.ReadF32(r);
    }
}

/// <summary>A track's name on the wire: an index into the match's action list, or a background track's name by hash.</summary>
public struct TrackName
{
    public bool IsAction;
    public int ActionIndex;     // 0..63, when IsAction
    public uint NameHash;       // when a background track

    public static TrackName Action(int index) => new() { IsAction = true, ActionIndex = index };
    public static TrackName Background(uint nameHash) => new() { NameHash = nameHash };

    public void Write(BitWriter w)
    {
        w.WriteBool(IsAction);
        // The index must lie in 0..63; WriteRange and ReadRange agree on that span.
        if (IsAction) Wire.WriteRange(w, ActionIndex, 0, 63);
        else Wire.WriteU32(w, NameHash);
    }
    public void Read(BitReader r)
    {
        IsAction = r.ReadBool();
        ActionIndex = IsAction ? Wire.ReadRange(r, 0, 63) : 0;
        NameHash = IsAction ? 0 : Wire.ReadU32(r);
    }
}

public struct TrackPrint
{
    public TrackName Name;
    public bool Exclusive, Persistent;
    public int StartSeqDelta;
    public int Steps;
    public uint SiteHash;      // the coroutine's source location: the site that started it

    public void Write(BitWriter w)
    {
        Name.Write(w);
        w.WriteBool(Exclusive); w.WriteBool(Persistent);
        Wire.WriteZVar(w, StartSeqDelta);
        Wire.WriteVarInt(w, Steps);
        Wire.WriteU32(w, SiteHash);
    }
    public void Read(BitReader r)
    {
        Name.Read(r);
        Exclusive = r.ReadBool(); Persistent = r.ReadBool();
        StartSeqDelta = Wire.ReadZVar(r);
        Steps = Wire.ReadVarInt(r);
        SiteHash = Wire.ReadU32(r);
    }
}

public struct StatusPred
{
    public int Def;          // an index into the match's status list
    public int TicksLeft;
    public float Value;
    public StatusSource Source;
    public bool Reapplied;
    public VarTable Vars;    // the script's per-instance vars on this status, when any

    public void Write(BitWriter w, MatchWire wire)
    {
        // Def is an index into wire.Index.Statuses, so both ends need the same status list.
        Wire.WriteIndex(w, Def, wire.Index.Statuses.Count, "status");
        Wire.WriteZVar(w, TicksLeft);
        Wire.WriteF32(w, Value);
        Wire.WriteRange(w, (byte)Source, 0, 2);
        w.WriteBool(Reapplied);
        w.WriteBool(Vars != null);
        Vars?.Write(w, wire.VarKeys);
    }
    public void Read(BitReader r, MatchWire wire)
    {
        // With no statuses the range would be 0..-1, so an empty list is refused up front.
        if (wire.Index.Statuses.Count == 0) throw new NetProtocolException("no status definitions to index");
        Def = Wire.ReadRange(r, 0, wire.Index.Statuses.Count - 1);
        TicksLeft = Wire.ReadZVar(r);
        Value = Wire.ReadF32(r);
        Source = (StatusSource)Wire.ReadRange(r, 0, 2);
        Reapplied = r.ReadBool();
        // 48 is the same per-status budget FitVarBudgets applies.
        Vars = r.ReadBool() ? VarTable.Read(r, wire.VarKeys, 48) : null;
    }
}
