/*
 * Serializes a script's own snapshot to a bit stream and reads it back in exactly the same order.
 * The snapshot holds the tick, the fighter's ids and name, an optional unpredictability note, the
 * fighter struct and its statuses, forces and immunities, Lua vars, running tracks, the fighter's
 * own actors and actors owned by others. Write and Read mirror each other step for step, so a
 * field added to one must be added at the same point in the other. Typed structs go through
 * reflection-built Plans created once in static fields. Lua values go through a recursive
 * tag-and-payload encoder with a per-value node budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NoQuarter.Model;
using NoQuarter.Scripting;

namespace NoQuarter.Net;

/// <summary>Puts a script's own state on the wire, and takes it off again.
/// <para>
/// A script's own state is Lua values plus the simulation's typed structs -- <see cref="Model.ActorState"/>,
/// <see cref="Model.FighterState"/>, <see cref="Model.ForceState"/>. A struct is written field by field in a fixed order, without
/// names. The plan is built once, from the type, and <see cref="Layout"/> hashes it, so two builds that disagree on a struct can
/// be told apart.</para>
/// <para>
/// Lua values ride a Lua-shaped codec: nil, boolean, number, string, an entity by id, a table by its entries.
/// </para></summary>
public static class OwnStateCodec
{
    // The ceilings below are checked while writing as well as while reading, so a bad limit is thrown where it was written, not at
    // the other end of a connection that then gets closed.
    public const int MaxActors = 256;
    public const int MaxStatuses = 32;
    public const int MaxForces = 64;
    public const int MaxImmunities = 64;
    public const int MaxTracks = 16;
    /// <summary>
    /// This limit applies to each table on its own; the 4096-node cap in WriteData and ReadData
    /// bounds a whole value, nested tables included.
    /// </summary>
    public const int MaxTableEntries = 256;
    public const int MaxStringBytes = 256;
    /// <summary>A held var's name, and a status or action's name.</summary>
    public const int MaxNameBytes = 64;

    /// <summary>Fighter, ActorState and ForceState, in order: what a struct is written as.</summary>
    private static readonly Plan FighterPlan = Plan.Of(typeof(FighterState));
    private static readonly Plan ActorPlan = Plan.Of(typeof(ActorState));
    private static readonly Plan ForcePlan = Plan.Of(typeof(ForceState));

    /// <summary>The hash of every plan of this codec. Changing a field of a planned type changes it.</summary>
    public static readonly uint Layout = FighterPlan.Hash(ActorPlan.Hash(ForcePlan.Hash(2166136261u)));

    public static void Write(BitWriter w, OwnState s)
    {
        Wire.WriteVar(w, (uint)s.Tick);
        Wire.WriteVar(w, (uint)s.FighterId);
        Wire.WriteStr(w, s.ClassId, MaxNameBytes);
        Wire.WriteVar(w, (uint)s.PlayerId);
        // A null Name is sent as an empty string, so Read gives back "" rather than null.
        Wire.WriteStr(w, s.Name ?? "", MaxNameBytes);
        // The presence bit lets Read tell a null Unpredictable from an empty one; only non-null
        // text is clipped and written.
        var ended = s.Unpredictable != null;
        w.WriteBool(ended);
        if (ended) Wire.WriteStr(w, Clip(s.Unpredictable), MaxStringBytes);
        FighterPlan.Write(w, s.Fighter);
        WriteLists(w, s.Statuses, s.Forces, s.Immunities);
        WriteData(w, s.Vars);
        // Each list is preceded by its length, and Count throws before writing once the length
        // passes its ceiling; Read passes the same ceiling to ReadVar when it takes the count.
        Count(w, s.Tracks.Count, MaxTracks, "tracks");
        foreach (var t in s.Tracks)
        {
            Wire.WriteStr(w, t.Name, MaxNameBytes);
            Wire.WriteStr(w, t.ActionName, MaxNameBytes);
            // Phase is optional: a bit says whether a name follows, and Read leaves Phase unset
            // when the bit is clear.
            w.WriteBool(t.Phase != null);
            if (t.Phase != null) Wire.WriteStr(w, t.Phase, MaxNameBytes);
            w.WriteBool(t.Exclusive);
            w.WriteBool(t.Persistent);
            w.WriteBool(t.Started);
            // A negative PhaseTicks is sent as 0, because the field goes out as an unsigned
            // varint.
            Wire.WriteVar(w, (uint)Math.Max(0, t.PhaseTicks));
            WriteData(w, t.State);
            WriteData(w, t.StartArgs);
        }
        // Own actors carry no owner on the wire, while each entry of Others is preceded by its
        // owner's id, which Read checks is positive.
        Count(w, s.Actors.Count, MaxActors, "actors");
        foreach (var a in s.Actors) WriteActor(w, a);
        Count(w, s.Others.Count, MaxActors, "others");
        foreach (var a in s.Others) { Wire.WriteVar(w, (uint)a.OwnerId); WriteActor(w, a); }
    }

    /// <summary>
    /// Writes the actor's id, definition id, pending flag, state struct, lists and vars; ReadActor
    /// takes them back in this order and gets the owner from its caller.
    /// </summary>
    private static void WriteActor(BitWriter w, OwnActor a)
    {
        Wire.WriteVar(w, (uint)a.Id);
        Wire.WriteStr(w, a.DefId, MaxNameBytes);
        w.WriteBool(a.Pending);
        ActorPlan.Write(w, a.State);
        WriteLists(w, a.Statuses, a.Forces, a.Immunities);
        WriteData(w, a.Vars);
    }

    public static OwnState Read(BitReader r)
    {
        // Object initializer assignments run in textual order, which here matches the write order
        // of Tick, FighterId, ClassId, PlayerId and Name.
        var s = new OwnState
        {
            Tick = (int)Wire.ReadVar(r, int.MaxValue),
            FighterId = ReadId(r),
            ClassId = Wire.ReadStr(r, MaxNameBytes),
            PlayerId = (int)Wire.ReadVar(r, ushort.MaxValue),
            Name = Wire.ReadStr(r, MaxNameBytes),
        };
        if (r.ReadBool()) s.Unpredictable = Wire.ReadStr(r, MaxStringBytes);
        s.Fighter = (FighterState)FighterPlan.Read(r);
        ReadLists(r, s.Statuses, s.Forces, s.Immunities);
        s.Vars = ReadData(r);
        var nTracks = (int)Wire.ReadVar(r, (uint)MaxTracks);
        for (var i = 0; i < nTracks; i++)
        {
            var t = new OwnTrack { Name = Wire.ReadStr(r, MaxNameBytes), ActionName = Wire.ReadStr(r, MaxNameBytes) };
            if (r.ReadBool()) t.Phase = Wire.ReadStr(r, MaxNameBytes);
            t.Exclusive = r.ReadBool();
            t.Persistent = r.ReadBool();
            t.Started = r.ReadBool();
            t.PhaseTicks = (int)Wire.ReadVar(r, int.MaxValue);
            t.State = ReadData(r);
            t.StartArgs = ReadData(r);
            s.Tracks.Add(t);
        }
        var nActors = (int)Wire.ReadVar(r, (uint)MaxActors);
        // Actors in the fighter's own list get owner 0, since the wire carries no owner for them.
        for (var i = 0; i < nActors; i++) s.Actors.Add(ReadActor(r, 0));
        var nOthers = (int)Wire.ReadVar(r, (uint)MaxActors);
        for (var i = 0; i < nOthers; i++)
        {
            var owner = ReadId(r);
            s.Others.Add(ReadActor(r, owner));
        }
        return s;
    }

    /// <summary>
    /// OwnerId comes from the caller, not the stream: 0 for own actors, the id read just before for
    /// others.
    /// </summary>
    private static OwnActor ReadActor(BitReader r, int ownerId)
    {
        var a = new OwnActor { OwnerId = ownerId, Id = ReadId(r), DefId = Wire.ReadStr(r, MaxNameBytes), Pending = r.ReadBool() };
        a.State = (ActorState)ActorPlan.Read(r);   // the plan works on object
        ReadLists(r, a.Statuses, a.Forces, a.Immunities);
        a.Vars = ReadData(r);
        return a;
    }

    private static int ReadId(BitReader r)
    {
        // FighterId, actor ids and owner ids go through here and must be 1 or more. Status and
        // immunity SourceIds and Lua entity ids are read directly, so 0 is accepted for them.
        var id = (int)Wire.ReadVar(r, int.MaxValue);
        if (id <= 0) throw new NetProtocolException("an entity id is positive");
        return id;
    }

    /// <summary>
    /// Text longer than 120 characters is cut to its first 120, so a 300-character message arrives
    /// as 120 characters.
    /// </summary>
    private static string Clip(string s) => s.Length <= 120 ? s : s[..120];   // a script's own words, and the screen has a width

    // === statuses, forces, immunities === //

    private static void Count(BitWriter w, int count, int max, string what)
    {
        // The writer's limit throws InvalidOperationException, a local failure, unlike the
        // NetProtocolException the reader raises for bad input.
        if (count > max) throw new InvalidOperationException($"an own state holds at most {max} {what} ({count})");
        Wire.WriteVar(w, (uint)count);
    }

    /// <summary>
    /// Writes statuses, then forces, then immunities, each preceded by its count. ReadLists takes
    /// them back in the same order and appends to the lists it is handed rather than replacing
    /// their contents.
    /// </summary>
    private static void WriteLists(BitWriter w, List<OwnStatus> statuses, List<ForceState> forces, List<OwnImmunity> immunities)
    {
        Count(w, statuses.Count, MaxStatuses, "statuses");
        foreach (var s in statuses)
        {
            Wire.WriteStr(w, s.DefId, MaxNameBytes);
            // SourceIds are clamped to 0, so a negative source arrives as 0. TicksLeft goes out as
            // a signed ZVar, so negative values survive.
            Wire.WriteVar(w, (uint)Math.Max(0, s.SourceId));
            Wire.WriteZVar(w, s.TicksLeft);
            w.WriteFloat(s.Value);
            WriteData(w, s.Vars);
        }
        Count(w, forces.Count, MaxForces, "forces");
        // Forces reuse ForcePlan, so a ForceState is encoded field by field in ordinal name order.
        foreach (var f in forces) ForcePlan.Write(w, f);
        Count(w, immunities.Count, MaxImmunities, "immunities");
        foreach (var i in immunities) { Wire.WriteVar(w, (uint)Math.Max(0, i.SourceId)); Wire.WriteZVar(w, i.TicksLeft); }
    }

    private static void ReadLists(BitReader r, List<OwnStatus> statuses, List<ForceState> forces, List<OwnImmunity> immunities)
    {
        var n = (int)Wire.ReadVar(r, (uint)MaxStatuses);
        // Each status's Value passes through Finite, so a NaN or infinity on the wire aborts the
        // read instead of entering the state.
        for (var i = 0; i < n; i++)
            statuses.Add(new OwnStatus
            {
                DefId = Wire.ReadStr(r, MaxNameBytes),
                SourceId = (int)Wire.ReadVar(r, int.MaxValue),
                TicksLeft = Wire.ReadZVar(r),
                Value = Finite(r.ReadFloat()),
                Vars = ReadData(r),
            });
        n = (int)Wire.ReadVar(r, (uint)MaxForces);
        for (var i = 0; i < n; i++) forces.Add((ForceState)ForcePlan.Read(r));
        n = (int)Wire.ReadVar(r, (uint)MaxImmunities);
        for (var i = 0; i < n; i++) immunities.Add(new OwnImmunity { SourceId = (int)Wire.ReadVar(r, int.MaxValue), TicksLeft = Wire.ReadZVar(r) });
    }

    /// <summary>A float that is NaN or infinite is refused rather than carried.</summary>
    private static float Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f)
        ? f : throw new NetProtocolException("a float in an own state is not finite");

    // === a Lua value === //

    private static void WriteData(BitWriter w, LuaData d)
    {
        // Each call from Write or Read starts a fresh budget of 4096 nodes, shared through ref by
        // the whole tree of that one value.
        var nodes = 0;
        WriteData(w, d, 0, ref nodes);
    }

    private static void WriteData(BitWriter w, LuaData d, int depth, ref int nodes)
    {
        // Keys and values both count: a table with two plain entries costs 1 + 2 + 2 = 5 nodes.
        nodes = nodes + 1;
        if (nodes > 4096) throw new InvalidOperationException("an own state value holds at most 4096 Lua values");
        if (d == null) { w.WriteBits(7u, 3); return; }   // 7 marks an absent value, apart from a Lua nil
        // Every value starts with a 3-bit tag, so codes 0 to 7 fit; the payload for that kind
        // follows.
        w.WriteBits((uint)d.Kind, 3);
        switch (d.Kind)
        {
            case LuaData.Kinds.Boolean: w.WriteBool(d.Boolean); break;
            // Numbers travel as the raw 64 bits of the double, so NaN, infinities and negative
            // zero come back bit for bit.
            case LuaData.Kinds.Number: Wire.WriteU64(w, (ulong)BitConverter.DoubleToInt64Bits(d.Number)); break;
            case LuaData.Kinds.String: Wire.WriteStr(w, d.String, MaxStringBytes); break;
            case LuaData.Kinds.Entity:
                Wire.WriteVar(w, (uint)Math.Max(0, d.EntityId));
                w.WriteBool(d.Dead);
                // A dead entity also sends its fighter flag and definition id; a live one sends
                // only the id and a clear bit.
                if (d.Dead) { w.WriteBool(d.DeadFighter); Wire.WriteStr(w, d.DefId, MaxNameBytes); }
                break;
            case LuaData.Kinds.Table:
                // depth counts enclosing tables: the outermost table is at depth 0 and a table at
                // depth 8 throws, so at most eight levels of tables nest. ReadData applies the
                // same rule.
                if (depth >= 8) throw new InvalidOperationException("Lua tables in an own state nest too deep");
                Count(w, d.Keys.Count, MaxTableEntries, "entries in a table");
                // Keys and Values are parallel lists, written as alternating key and value pairs
                // so the reader can rebuild both lists together.
                for (var i = 0; i < d.Keys.Count; i++) { WriteData(w, d.Keys[i], depth + 1, ref nodes); WriteData(w, d.Values[i], depth + 1, ref nodes); }
                break;
        }
    }

    private static LuaData ReadData(BitReader r)
    {
        var nodes = 0;
        return ReadData(r, 0, ref nodes);
    }

    private static LuaData ReadData(BitReader r, int depth, ref int nodes)
    {
        nodes = nodes + 1;
        if (nodes > 4096) throw new NetProtocolException("too many Lua values");
        var kind = r.ReadBits(3);
        switch (kind)
        {
            // The absent marker comes back as null at the top level; inside a table an absent
            // value becomes Lua nil below.
            case 7: return null;
            case (uint)LuaData.Kinds.Nil: return LuaData.Nil;
            case (uint)LuaData.Kinds.Boolean: return LuaData.Of(r.ReadBool());
            case (uint)LuaData.Kinds.Number: return LuaData.Of(BitConverter.Int64BitsToDouble((long)Wire.ReadU64(r)));
            case (uint)LuaData.Kinds.String: return LuaData.Of(Wire.ReadStr(r, MaxStringBytes));
            case (uint)LuaData.Kinds.Entity:
            {
                // Unlike ReadId, this id is not checked, so an entity with id 0 is accepted.
                var entity = LuaData.OfEntity((int)Wire.ReadVar(r, int.MaxValue));
                if (r.ReadBool()) { entity.Dead = true; entity.DeadFighter = r.ReadBool(); entity.DefId = Wire.ReadStr(r, MaxNameBytes); }
                return entity;
            }
            case (uint)LuaData.Kinds.Table:
            {
                // A too deep table is refused, not clamped.
                if (depth >= 8) throw new NetProtocolException("Lua tables nest too deep");
                var table = LuaData.NewTable();
                var n = (int)Wire.ReadVar(r, (uint)MaxTableEntries);
                for (var i = 0; i < n; i++)
                {
                    // A key of nil cannot be written into a table, so a state carrying one cannot have been read back: refusing it
                    // here keeps what comes out of Read the same as what went in.
                    var key = ReadData(r, depth + 1, ref nodes) ?? throw new NetProtocolException("a table key is a value");
                    if (key.Kind == LuaData.Kinds.Nil) throw new NetProtocolException("a table key is not nil");
                    table.Keys.Add(key);
                    // A value written as absent is read back as Lua nil, so a table read here
                    // never holds a null value.
                    table.Values.Add(ReadData(r, depth + 1, ref nodes) ?? LuaData.Nil);
                }
                return table;
            }
            // Any other tag throws, because its payload length cannot be known.
            default: throw new NetProtocolException($"Lua value kind {kind}");
        }
    }

    // === a struct's own plan === //

    /// <summary>One struct's public instance fields, in the order they are written: sorted by name, ordinal.</summary>
    private sealed class Plan
    {
        private enum Kind : byte
        {
            Float, Double, Int, UInt, Long, ULong, Short, UShort, Byte, Bool, Enum, String, Struct, Entity,
        }

        private readonly Type type;
        /// <summary>
        /// Each entry holds the field, how it is encoded, and, for a nested struct, that struct
        /// type's own plan, built recursively by Of.
        /// </summary>
        private readonly List<(FieldInfo Field, Kind Kind, Plan Inner)> fields = new();

        private Plan(Type type) => this.type = type;

        public static Plan Of(Type type)
        {
            var plan = new Plan(type);
            // Sorting by ordinal name fixes the wire order independently of the order reflection
            // returns fields. Hash walks the fields in the same order.
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                var ft = f.FieldType;
                // The tests run in order, so an enum is caught by IsEnum before any later test. A
                // class, array or other unlisted type throws NotSupportedException when the plan
                // is built.
                if (ft == typeof(float)) plan.fields.Add((f, Kind.Float, null));
                else if (ft == typeof(double)) plan.fields.Add((f, Kind.Double, null));
                else if (ft == typeof(int)) plan.fields.Add((f, Kind.Int, null));
                else if (ft == typeof(uint)) plan.fields.Add((f, Kind.UInt, null));
                else if (ft == typeof(long)) plan.fields.Add((f, Kind.Long, null));
                else if (ft == typeof(ulong)) plan.fields.Add((f, Kind.ULong, null));
                else if (ft == typeof(short)) plan.fields.Add((f, Kind.Short, null));
                else if (ft == typeof(ushort)) plan.fields.Add((f, Kind.UShort, null));
                else if (ft == typeof(byte)) plan.fields.Add((f, Kind.Byte, null));
                else if (ft == typeof(bool)) plan.fields.Add((f, Kind.Bool, null));
                else if (ft.IsEnum) plan.fields.Add((f, Kind.Enum, null));
                else if (ft == typeof(string)) plan.fields.Add((f, Kind.String, null));
                // a field holding an entity is not written
                else if (typeof(Entity).IsAssignableFrom(ft)) plan.fields.Add((f, Kind.Entity, null));
                else if (ft.IsValueType && !ft.IsPrimitive) plan.fields.Add((f, Kind.Struct, Of(ft)));
                else throw new NotSupportedException($"{type.Name}.{f.Name}: an own state cannot hold a {ft.Name}");
            }
            return plan;
        }

        public uint Hash(uint h)
        {
            h = Mix(h, type.Name);
            // Each field mixes in its name, then its kind's byte, then its nested plan. Renaming a
            // field, changing its kind, or changing a nested struct's fields therefore changes the
            // hash.
            foreach (var (f, kind, inner) in fields) { h = Mix(h, f.Name); h = (h ^ (byte)kind) * 16777619u; if (inner != null) h = inner.Hash(h); }
            return h;
        }

        /// <summary>
        /// FNV-1a runs over the string's UTF-16 chars and then one more round with 0xFF. That
        /// closing round makes the boundary between consecutive names part of the input.
        /// </summary>
        private static uint Mix(uint h, string s) { foreach (var c in s) h = (h ^ c) * 16777619u; return (h ^ 0xFF) * 16777619u; }

        public void Write(BitWriter w, object value)
        {
            foreach (var (f, kind, inner) in fields)
            {
                // The value is boxed, so GetValue reads from the struct passed in; each case then
                // unboxes with the field's exact type.
                var v = f.GetValue(value);
                switch (kind)
                {
                    case Kind.Float: w.WriteFloat((float)v); break;
                    case Kind.Double: Wire.WriteU64(w, (ulong)BitConverter.DoubleToInt64Bits((double)v)); break;
                    case Kind.Int: Wire.WriteZVar(w, (int)v); break;
                    case Kind.UInt: Wire.WriteVar(w, (uint)v); break;
                    case Kind.Long: Wire.WriteU64(w, (ulong)(long)v); break;
                    case Kind.ULong: Wire.WriteU64(w, (ulong)v); break;
                    case Kind.Short: Wire.WriteZVar(w, (short)v); break;
                    case Kind.UShort: Wire.WriteVar(w, (ushort)v); break;
                    case Kind.Byte: w.WriteByte((byte)v); break;
                    case Kind.Bool: w.WriteBool((bool)v); break;
                    // Enums of any underlying type are widened to long and sent as 64 bits; Read
                    // rebuilds them with Enum.ToObject on the field's own type.
                    case Kind.Enum: Wire.WriteU64(w, (ulong)System.Convert.ToInt64(v)); break;
                    // Strings carry a presence bit so null and "" stay distinct.
                    case Kind.String: w.WriteBool(v != null); if (v != null) Wire.WriteStr(w, (string)v, MaxStringBytes); break;
                    case Kind.Struct: inner.Write(w, v); break;
                    // Entity fields write nothing; Read skips them too, so they keep their
                    // default.
                    case Kind.Entity: break;
                }
            }
        }

        public object Read(BitReader r)
        {
            // CreateInstance gives a boxed default value, and SetValue changes that box in place.
            // This is why fields are set on the object and the caller unboxes only at the end.
            var value = Activator.CreateInstance(type);
            foreach (var (f, kind, inner) in fields)
            {
                object v;
                switch (kind)
                {
                    // Floats go through Finite, so NaN or infinity in any float field, including
                    // nested ones, aborts the read.
                    case Kind.Float: v = OwnStateCodec.Finite(r.ReadFloat()); break;
                    case Kind.Double: v = BitConverter.Int64BitsToDouble((long)Wire.ReadU64(r)); break;
                    case Kind.Int: v = Wire.ReadZVar(r); break;
                    case Kind.UInt: v = Wire.ReadVar(r); break;
                    case Kind.Long: v = (long)Wire.ReadU64(r); break;
                    case Kind.ULong: v = Wire.ReadU64(r); break;
                    case Kind.Short: v = (short)Wire.ReadZVar(r); break;
                    // The value is read with an explicit ceiling of ushort.MaxValue before the
                    // narrowing cast.
                    case Kind.UShort: v = (ushort)Wire.ReadVar(r, ushort.MaxValue); break;
                    case Kind.Byte: v = r.ReadByte(); break;
                    case Kind.Bool: v = r.ReadBool(); break;
                    case Kind.Enum: v = Enum.ToObject(f.FieldType, (long)Wire.ReadU64(r)); break;
                    case Kind.String: v = r.ReadBool() ? Wire.ReadStr(r, MaxStringBytes) : null; break;
                    case Kind.Struct: v = inner.Read(r); break;
                    // Only Kind.Entity reaches here. continue skips SetValue, so the field keeps
                    // its default.
                    default: continue;
                }
                f.SetValue(value, v);
            }
            return value;
        }
    }
}
