/*
 * Encodes per-player prediction records and world snapshots to a bit stream and decodes them back.
 * Each Write has a Read that mirrors it field by field, so the two must change together.
 * PredictionState.Read calls Clear first, fills in only the sections present, and throws
 * NetProtocolException when an optional value arrives at its default. A non-full record stops
 * after the box and forces. A full record carries a 16-bit word of state flags and
 * section-presence bits, then the frame, looks, actions, optional sections, tracks, vars and a
 * list of actors, each with an optional SpawnKeyWire. SnapshotCodec puts WorldFrame snapshots
 * through MessageCodec.
 */
using System;
using System.Collections.Generic;
using NoQuarter.Model;

namespace NoQuarter.Net
{
    /// <summary>How a spawned actor is keyed in the wire, so an id the host has recycled cannot be
    ///  confused with last tick's actor.</summary>
    public struct SpawnKeyWire
    {
        /// <summary>
        /// Kind picks which group of fields follows on the wire. Fields that belong to other kinds
        /// are neither written nor read, so after Read they stay zero.
        /// </summary>
        public SpawnKeyKind Kind;
        public TrackName Track;
        public int StartSeqDelta;
        public int Step;
        public int Ordinal;
        public int ParentId;
        public int ChildOrdinal;
        public int SeqDelta;

        /// <summary>
        /// Writes the kind in the range 0..2, then only that kind's fields. For example, a Child
        /// key writes ParentId and ChildOrdinal and nothing else.
        /// </summary>
        public void Write(BitWriter w)
        {
            Wire.WriteRange(w, (byte)Kind, 0, 2);
            switch (Kind)
            {
                case SpawnKeyKind.Track:
                    Track.Write(w);
                    Wire.WriteZVar(w, StartSeqDelta);
                    Wire.WriteVarInt(w, Step);
                    // Ordinal shares the range 0..15 with the Hook case, and Read decodes it with
                    // the same bounds.
                    Wire.WriteRange(w, Ordinal, 0, 15);
                    break;
                case SpawnKeyKind.Child:
                    Wire.WriteVarInt(w, ParentId);
                    Wire.WriteVarInt(w, ChildOrdinal);
                    break;
                case SpawnKeyKind.Hook:
                    Wire.WriteZVar(w, SeqDelta);
                    Wire.WriteRange(w, Ordinal, 0, 15);
                    break;
            }
        }

        public void Read(BitReader r)
        {
            // Resetting the whole struct first means a reused key drops the previous key's fields
            // that the new kind doesn't read.
            this = default;
            Kind = (SpawnKeyKind)Wire.ReadRange(r, 0, 2);
            switch (Kind)
            {
                case SpawnKeyKind.Track:
                    Track.Read(r);
                    StartSeqDelta = Wire.ReadZVar(r);
                    Step = Wire.ReadVarInt(r, int.MaxValue);
                    Ordinal = Wire.ReadRange(r, 0, 15);
                    break;
                case SpawnKeyKind.Child:
                    ParentId = Wire.ReadVarInt(r, int.MaxValue);
                    // A parent id below 1 fails the packet, so a decoded Child key always names a
                    // positive parent.
                    if (ParentId < 1)
                        throw new NetProtocolException("spawn key parent id 0");
                    ChildOrdinal = Wire.ReadVarInt(r, int.MaxValue);
                    break;
                case SpawnKeyKind.Hook:
                    SeqDelta = Wire.ReadZVar(r);
                    Ordinal = Wire.ReadRange(r, 0, 15);
                    break;
            }
        }
    }

    /// <summary>One live actor in a PredictionState. A hidden actor carries
    ///  only its definition and key.</summary>
    public struct ActorPred
    {
        /// <summary>
        /// Neither Write nor Read carries Id. WriteActors and ReadActors send it as a delta before
        /// each actor's body.
        /// </summary>
        public int Id;                        // global actor id; in the section diffed by idDelta
        public int Def;                       // preset index

        public bool Keyed;
        public int SpawnSeqDelta;             // spawn seq MINUS the packet's stateSeq
        public SpawnKeyWire Key;

        public bool Hidden;                   // deeper prints are absent when hidden

        public int Dx, Dy;
        public float Rotation;
        public bool HasDir;
        public float Dir;
        public float Speed;
        public float Time;
        public ActorPredFlags Flags;

        public bool HasTimeScale;
        public float ExtTimeScale;
        /// <summary>
        /// At most two sources travel on the wire. A decoded array has length 0..2 and is set only
        /// when HasTimeScale is true.
        /// </summary>
        public int[] TimeSources;
        public float UpdateBudget;

        public ushort Digest;

        public VarTable SmallVars;           // a present table, or null

        /// <summary>
        /// The order is the definition index, the keyed flag with its key, and the hidden flag; a
        /// hidden actor ends there. Otherwise it continues with the offsets, a 12-bit angle, an
        /// optional direction, speed, time, four flag bits, the optional time-scale block, the
        /// digest and the optional var table.
        /// </summary>
        public void Write(BitWriter w, MatchWire wire)
        {
            Wire.WriteIndex(w, Def, wire.Index.Actors.Count, "actor");
            w.WriteBool(Keyed);
            if (Keyed)
            {
                Wire.WriteZVar(w, SpawnSeqDelta);
                Key.Write(w);
            }
            w.WriteBool(Hidden);
            if (Hidden)
                return;
            Wire.WriteZVar(w, Dx);
            Wire.WriteZVar(w, Dy);
            Wire.WriteAngle(w, Rotation, 12);
            w.WriteBool(HasDir);
            if (HasDir)
                Wire.WriteF32(w, Dir);
            Wire.WriteF32(w, Speed);
            Wire.WriteF32(w, Time);
            // Only the low four bits of Flags are sent, so any higher bit is lost on a round trip.
            w.WriteBits((uint)Flags & 0x0F, 4);
            w.WriteBool(HasTimeScale);
            if (HasTimeScale)
            {
                Wire.WriteF32(w, ExtTimeScale);
                PredictionState.WriteSources(w, TimeSources);
                Wire.WriteF32(w, UpdateBudget);
            }
            w.WriteUShort(Digest);
            w.WriteBool(SmallVars != null);
            SmallVars?.Write(w, wire.VarKeys);
        }

        public void Read(BitReader r, MatchWire wire)
        {
            // Id is kept across the reset because ReadActors assigns it from the id delta before
            // calling Read.
            int id = Id;
            this = default;
            Id = id;
            // Without this check, ReadRange would get an upper bound of -1 when no actor
            // definitions exist.
            if (wire.Index.Actors.Count == 0)
                throw new NetProtocolException("no actor definitions to index");
            Def = Wire.ReadRange(r, 0, wire.Index.Actors.Count - 1);
            Keyed = r.ReadBool();
            if (Keyed)
            {
                SpawnSeqDelta = Wire.ReadZVar(r);
                Key.Read(r);
            }
            Hidden = r.ReadBool();
            if (Hidden)
                return;
            Dx = Wire.ReadZVar(r);
            Dy = Wire.ReadZVar(r);
            Rotation = Wire.ReadAngle(r, 12);
            HasDir = r.ReadBool();
            // When HasDir is false, no direction is on the wire and the decoded Dir equals the
            // decoded Rotation.
            Dir = HasDir ? Wire.ReadF32(r) : Rotation;
            Speed = Wire.ReadF32(r);
            Time = Wire.ReadF32(r);
            Flags = (ActorPredFlags)r.ReadBits(4);
            HasTimeScale = r.ReadBool();
            if (HasTimeScale)
            {
                ExtTimeScale = Wire.ReadF32(r);
                TimeSources = PredictionState.ReadSources(r);
                UpdateBudget = Wire.ReadF32(r);
            }
            Digest = r.ReadUShort();
            // SmallVars stays null when the presence bit is clear, which matches the writer's null
            // test.
            SmallVars = r.ReadBool() ? VarTable.Read(r, wire.VarKeys, 48) : null;
        }

        /// <summary>Squared screen-space distance, "hidden" counted as the maximum. Integer
        ///  arithmetic, so it never returns NaN.</summary>
        public long DistanceSquared
        {
            // The offsets are widened to long before squaring. For example, Dx=3 and Dy=4 give 25,
            // and Dx=100000 gives 10^10, which int could not hold. A hidden actor returns
            // long.MaxValue, so any ordering by this value puts it after visible actors.
            get
            {
                long dx = Dx, dy = Dy;
                return Hidden ? long.MaxValue : dx * dx + dy * dy;
            }
        }
    }

    /// <summary>The per-player prediction record.</summary>
    public sealed class PredictionState : IMatchMessage
    {
        /// <summary>
        /// Only two kinds are encoded, in the range 0..1. The full kind is the only one that
        /// carries LifeSeed and everything after the forces.
        /// </summary>
        public PredKind Kind;
        public uint Tick;
        public uint AckInputSeq;
        public int OwnFighterId;
        /// <summary>Ordinal of the next input from this player.</summary>
        public uint InputOrdinal;
        public ushort ExtCause;

        public ulong LifeSeed;                // full only
        public int InputRepeat, InputDropped, QueueDepth;
        public bool CanMove, CanAct, CanRotate;
        public float TickSpeed;
        public int Updates;

        /// <summary>
        /// These defaults matter because WriteTime omits a scale equal to 1, and Read then leaves
        /// the value Clear set.
        /// </summary>
        public float PendingTimeScale = 1;
        public float ExtTimeScale = 1;
        public int[] TimeSources;
        public float UpdateBudget;
        /// <summary>
        /// HitPause is sent clamped to 0..15.
        /// </summary>
        public int HitPause;

        public float X, Y, Rotation;
        /// <summary>
        /// After Read, this is true only when the sender's box differed from the pose.
        /// </summary>
        public bool HasBox;
        public float BoxX, BoxY;

        public PredFlags Flags;
        public int FrameCol, FrameRow;
        public float FrameTimer;
        public float Health, Energy, Charge;
        public int Lives, RespawnTimer, RespawnTotal;

        public byte TintR = 255, TintG = 255, TintB = 255, TintA = 255;  // full only
        public float TintRed;                                            // full only
        public float VisualScale = 1, VisualAlpha = 1;
        public float SpriteSpin;                                         // full only

        public int Action, LastAction;
        public OverrideMask Overrides;
        public float MaxHealth, MaxEnergy, MaxCharge, RunSpeed, DamageMultiplier;
        public float SizeMultiplier, HitBoxResize, BaseW, BaseL;
        public bool ShapeCircle;
        public float Flash;
        public int ViewTarget;
        /// <summary>
        /// Up to 16 forces and up to 4 external forces go on the wire.
        /// </summary>
        public readonly List<ForceWire> Forces = new();
        public readonly List<ForceWire> ExtForces = new();
        public bool ForcesOverflow;
        public readonly List<StatusPred> Statuses = new();
        public readonly List<TrackPrint> Tracks = new();
        public VarTable Vars = new();
        public bool VarsTooLarge;
        public readonly List<ActorPred> Actors = new();
        /// <summary>
        /// Defaults to true, and both Clear and ClearFullOnly restore true.
        /// </summary>
        public bool ActorsComplete = true;

        public MsgType Type
        {
            get { return MsgType.PredictionState; }
        }

        public bool IsFull
        {
            get { return Kind == PredKind.Full; }
        }

        /// <summary>
        /// Five look flags, one bit each, form the mask that WriteLooks sends ahead of the look
        /// values.
        /// </summary>
        private const int LookBits = 5;
        private const uint LookTint = 1, LookTintRed = 2, LookScale = 4, LookAlpha = 8, LookSpin = 16;
        private const int OverrideBits = 10;
        /// <summary>
        /// These presence bits share the 16-bit word with Flags &amp; PredFlags.StateBits. Read
        /// recovers Flags by masking with StateBits, so these bits must stay outside StateBits.
        /// </summary>
        private const PredFlags HasOverridesBit = (PredFlags)2048;
        private const PredFlags HasFlashBit = (PredFlags)4096;
        private const PredFlags HasViewTargetBit = (PredFlags)8192;
        private const PredFlags HasForcesBit = (PredFlags)16384;
        private const PredFlags HasStatusesBit = (PredFlags)32768;

        /// <summary>Resets every field to its default, so the record can be reused.</summary>
        public void Clear()
        {
            Kind = PredKind.Full;
            Tick = AckInputSeq = InputOrdinal = 0;
            OwnFighterId = 0;
            ExtCause = 0;
            LifeSeed = 0;
            InputRepeat = InputDropped = QueueDepth = 0;
            CanMove = CanAct = CanRotate = false;
            TickSpeed = 0;
            Updates = 0;
            PendingTimeScale = ExtTimeScale = 1;
            TimeSources = null;
            UpdateBudget = HitPause = 0;
            X = Y = Rotation = 0;
            HasBox = false;
            BoxX = BoxY = 0;
            ClearFullOnly();
            Forces.Clear();
            ForcesOverflow = false;
            ExtForces.Clear();
        }

        /// <summary>
        /// Resets the fields that only a full record fills. Vars gets a new table, so a table taken
        /// from an earlier read is not altered by the reset.
        /// </summary>
        private void ClearFullOnly()
        {
            Flags = PredFlags.None;
            FrameCol = FrameRow = 0;
            FrameTimer = Health = Energy = Charge = 0;
            Lives = RespawnTimer = RespawnTotal = 0;
            TintR = TintG = TintB = TintA = 255;
            TintRed = SpriteSpin = 0;
            VisualScale = VisualAlpha = 1;
            Action = LastAction = 0;
            Overrides = OverrideMask.None;
            MaxHealth = MaxEnergy = MaxCharge = RunSpeed = DamageMultiplier =
                SizeMultiplier = HitBoxResize = BaseW = BaseL = 0;
            ShapeCircle = false;
            Flash = 0;
            ViewTarget = 0;
            Statuses.Clear();
            Tracks.Clear();
            Vars = new VarTable();
            VarsTooLarge = false;
            Actors.Clear();
            ActorsComplete = true;
        }

        /// <summary>
        /// The kind, header, input and regime, time, pose and box are written for every record,
        /// plus LifeSeed when full. The rest depends on IsFull.
        /// </summary>
        public void Write(BitWriter w, MatchWire wire)
        {
            Wire.WriteRange(w, (byte)Kind, 0, 1);
            WriteHeader(w);
            if (IsFull)
                Wire.WriteU64(w, LifeSeed);
            WriteInputAndRegime(w);
            WriteTime(w);
            Wire.WriteF32(w, X);
            Wire.WriteF32(w, Y);
            Wire.WriteF32(w, Rotation);
            WriteBox(w);

            // A non-full record has no presence word, so its forces section is written
            // unconditionally, even when empty.
            if (!IsFull)
            {
                WriteForces(w);
                return;
            }

            // The presence bits from HasBits are OR-ed with the state flags so that one 16-bit
            // field carries both.
            PredFlags has = HasBits();
            w.WriteBits((uint)(Flags & PredFlags.StateBits) | (uint)has, 16);
            WriteFrameAndMeters(w);
            WriteLooks(w);
            // Action and LastAction are both limited to the range 0..11.
            Wire.WriteRange(w, Action, 0, 11);
            Wire.WriteRange(w, LastAction, 0, 11);
            if ((has & HasOverridesBit) != 0)
                WriteOverrides(w);
            if ((has & HasFlashBit) != 0)
                Wire.WriteF32(w, Flash);
            if ((has & HasViewTargetBit) != 0)
                Wire.WriteVarInt(w, ViewTarget);
            if ((has & HasForcesBit) != 0)
                WriteForces(w);
            if ((has & HasStatusesBit) != 0)
                WriteStatuses(w, wire);
            // Tracks, vars, the vars-too-large flag and the actor list are always present in a
            // full record, even when empty.
            WriteTracks(w);
            Vars.Write(w, wire.VarKeys);
            w.WriteBool(VarsTooLarge);
            WriteActors(w, wire);
        }

        /// <summary>
        /// Clear runs first so that fields absent from this packet revert to defaults instead of
        /// keeping the last packet's values. It also empties the lists that the section readers
        /// append to.
        /// </summary>
        public void Read(BitReader r, MatchWire wire)
        {
            Clear();
            Kind = (PredKind)Wire.ReadRange(r, 0, 1);
            ReadHeader(r);
            if (IsFull)
                LifeSeed = Wire.ReadU64(r);
            ReadInputAndRegime(r);
            ReadTime(r);
            X = Wire.ReadF32(r);
            Y = Wire.ReadF32(r);
            Rotation = Wire.ReadF32(r);
            ReadBox(r);

            if (!IsFull)
            {
                ReadForces(r);
                return;
            }

            PredFlags has = (PredFlags)r.ReadBits(16);
            // Flags keeps only the state bits, while has keeps the whole word for the presence
            // tests below.
            Flags = (PredFlags)((uint)has & (uint)PredFlags.StateBits);
            ReadFrameAndMeters(r);
            ReadLooks(r);
            Action = Wire.ReadRange(r, 0, 11);
            LastAction = Wire.ReadRange(r, 0, 11);
            if ((has & HasOverridesBit) != 0)
                ReadOverrides(r);
            if ((has & HasFlashBit) != 0)
            {
                Flash = Wire.ReadF32(r);
                // An optional section that arrives at its default fails the packet, which mirrors
                // HasBits leaving the presence bit clear in that case.
                if (Wire.SameBits(Flash, 0))
                    throw new NetProtocolException("flash sent at its default");
            }
            if ((has & HasViewTargetBit) != 0)
            {
                ViewTarget = Wire.ReadVarInt(r, int.MaxValue);
                if (ViewTarget == 0)
                    throw new NetProtocolException("view target 0 sent");
            }
            if ((has & HasForcesBit) != 0)
            {
                ReadForces(r);
                // A forces section flagged as present must hold a force, an external force or the
                // overflow flag.
                if (!HasForceData)
                    throw new NetProtocolException("an empty forces section");
            }
            if ((has & HasStatusesBit) != 0)
                ReadStatuses(r, wire);
            ReadTracks(r);
            // Vars is replaced by the table read from the stream rather than filled in place.
            Vars = VarTable.Read(r, wire.VarKeys, 384);
            VarsTooLarge = r.ReadBool();
            ReadActors(r, wire);
        }

        // -- sections ----------------------------------------------------------

        private void WriteHeader(BitWriter w)
        {
            // The unsigned counters and the fighter id are sent as variable-length integers, while
            // ExtCause is always a fixed 16 bits.
            Wire.WriteVar(w, Tick);
            Wire.WriteVar(w, AckInputSeq);
            Wire.WriteVarInt(w, OwnFighterId);
            Wire.WriteVar(w, InputOrdinal);
            w.WriteUShort(ExtCause);
        }

        private void ReadHeader(BitReader r)
        {
            // The upper bound of uint.MaxValue accepts any 32-bit value.
            Tick = Wire.ReadVar(r, uint.MaxValue);
            AckInputSeq = Wire.ReadVar(r, uint.MaxValue);
            OwnFighterId = Wire.ReadVarInt(r, int.MaxValue);
            InputOrdinal = Wire.ReadVar(r, uint.MaxValue);
            ExtCause = r.ReadUShort();
        }

        private void WriteInputAndRegime(BitWriter w)
        {
            // The ranges are fixed: InputRepeat 0..2, InputDropped 0..15, QueueDepth 0..7 and
            // Updates 0..7. ReadInputAndRegime decodes them with the same bounds.
            Wire.WriteRange(w, InputRepeat, 0, 2);
            Wire.WriteRange(w, InputDropped, 0, 15);
            Wire.WriteRange(w, QueueDepth, 0, 7);
            w.WriteBool(CanMove);
            w.WriteBool(CanAct);
            w.WriteBool(CanRotate);
            Wire.WriteF32(w, TickSpeed);
            Wire.WriteRange(w, Updates, 0, 7);
        }

        private void ReadInputAndRegime(BitReader r)
        {
            InputRepeat = Wire.ReadRange(r, 0, 2);
            InputDropped = Wire.ReadRange(r, 0, 15);
            QueueDepth = Wire.ReadRange(r, 0, 7);
            CanMove = r.ReadBool();
            CanAct = r.ReadBool();
            CanRotate = r.ReadBool();
            TickSpeed = Wire.ReadF32(r);
            Updates = Wire.ReadRange(r, 0, 7);
        }

        /// <summary>
        /// Four presence bits come first, then the payloads in the same order. For example, pending
        /// 1, ext 0.5, budget 0 and HitPause 20 give the bits 0,1,0,1, followed by 0.5, the sources
        /// and 15.
        /// </summary>
        private void WriteTime(BitWriter w)
        {
            bool hasPending = Differs(PendingTimeScale, 1);
            bool hasExt = Differs(ExtTimeScale, 1);
            bool hasBudget = Differs(UpdateBudget, 0);
            // HitPause is clamped, so 20 is sent as 15 and a negative value counts as absent.
            // Because 0 is never sent, the value travels in the range 1..15.
            int hitPause = Math.Max(0, Math.Min(15, HitPause));
            w.WriteBool(hasPending);
            w.WriteBool(hasExt);
            w.WriteBool(hasBudget);
            w.WriteBool(hitPause > 0);
            if (hasPending)
                Wire.WriteF32(w, PendingTimeScale);
            if (hasExt)
            {
                Wire.WriteF32(w, ExtTimeScale);
                // Time sources travel only with a non-default ExtTimeScale. Otherwise they are
                // dropped, and Read leaves TimeSources null.
                WriteSources(w, TimeSources);
            }
            if (hasBudget)
                Wire.WriteF32(w, UpdateBudget);
            if (hitPause > 0)
                Wire.WriteRange(w, hitPause, 1, 15);
        }

        private void ReadTime(BitReader r)
        {
            bool hasPending = r.ReadBool();
            bool hasExt = r.ReadBool();
            bool hasBudget = r.ReadBool();
            bool hasHit = r.ReadBool();
            // ReadNotDefault rejects a payload equal to its default, which enforces the writer's
            // rule of omitting defaults.
            if (hasPending)
                PendingTimeScale = ReadNotDefault(r, 1, "pendingTimeScale");
            if (hasExt)
            {
                ExtTimeScale = ReadNotDefault(r, 1, "extTimeScale");
                TimeSources = ReadSources(r);
            }
            if (hasBudget)
                UpdateBudget = ReadNotDefault(r, 0, "updateBudget");
            if (hasHit)
                HitPause = Wire.ReadRange(r, 1, 15);
        }

        /// <summary>The list of time scale sources.</summary>
        internal static void WriteSources(BitWriter w, int[] sources)
        {
            // The count is written with WriteRange(0, 2), which matches the bound in ReadSources.
            int count = Wire.ListCount(sources, 2);
            Wire.WriteRange(w, count, 0, 2);
            for (int i = 0; i < count; i++)
                Wire.WriteVarInt(w, sources[i]);
        }

        internal static int[] ReadSources(BitReader r)
        {
            // Always returns an array, which is empty when the count is 0.
            var sources = new int[Wire.ReadRange(r, 0, 2)];
            for (int i = 0; i < sources.Length; i++)
                sources[i] = Wire.ReadVarInt(r, int.MaxValue);
            return sources;
        }

        /// <summary>
        /// Returns false for NaN and infinities, so such values are never sent and the receiver
        /// keeps the default.
        /// </summary>
        private static bool Differs(float value, float @default)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && !Wire.SameBits(value, @default);
        }

        private static float ReadNotDefault(BitReader r, float @default, string what)
        {
            var value = Wire.ReadF32(r);
            if (Wire.SameBits(value, @default))
                throw new NetProtocolException(what + " sent at its default");
            return value;
        }

        /// <summary>
        /// The box is sent only when both coordinates are finite and at least one differs from the
        /// pose. For example, with X=10 and Y=5, a box at (10,5) is not sent, and the reader gets
        /// HasBox false.
        /// </summary>
        private bool BoxDiffers
        {
            get
            {
                return SimLimits.IsFinite(BoxX) && SimLimits.IsFinite(BoxY)
                    && (!Wire.SameBits(BoxX, X) || !Wire.SameBits(BoxY, Y));
            }
        }

        private void WriteBox(BitWriter w)
        {
            bool sent = HasBox && BoxDiffers;
            w.WriteBool(sent);
            if (!sent)
                return;
            Wire.WriteF32(w, BoxX);
            Wire.WriteF32(w, BoxY);
        }

        private void ReadBox(BitReader r)
        {
            HasBox = r.ReadBool();
            if (!HasBox)
                return;
            BoxX = Wire.ReadF32(r);
            BoxY = Wire.ReadF32(r);
            // This check relies on X and Y being read before the box.
            if (Wire.SameBits(BoxX, X) && Wire.SameBits(BoxY, Y))
                throw new NetProtocolException("hit box sent at the pose");
        }

        /// <summary>
        /// The respawn counters are sent only for a ghost. ReadFrameAndMeters tests the same flag,
        /// so Flags must be decoded from the presence word before this section is read.
        /// </summary>
        private void WriteFrameAndMeters(BitWriter w)
        {
            Wire.WriteVarInt(w, FrameCol);
            Wire.WriteVarInt(w, FrameRow);
            Wire.WriteF32(w, FrameTimer);
            Wire.WriteF32(w, Health);
            Wire.WriteF32(w, Energy);
            Wire.WriteF32(w, Charge);
            Wire.WriteRange(w, Lives, 0, 255);
            if ((Flags & PredFlags.Ghost) == 0)
                return;
            Wire.WriteVarInt(w, RespawnTimer);
            Wire.WriteVarInt(w, RespawnTotal);
        }

        private void ReadFrameAndMeters(BitReader r)
        {
            FrameCol = Wire.ReadVarInt(r, 1023);
            FrameRow = Wire.ReadVarInt(r, 1023);
            FrameTimer = Wire.ReadF32(r);
            Health = Wire.ReadF32(r);
            Energy = Wire.ReadF32(r);
            Charge = Wire.ReadF32(r);
            Lives = Wire.ReadRange(r, 0, 255);
            if ((Flags & PredFlags.Ghost) == 0)
                return;
            RespawnTimer = Wire.ReadVarInt(r, int.MaxValue);
            RespawnTotal = Wire.ReadVarInt(r, int.MaxValue);
        }

        /// <summary>
        /// Each look value gets a mask bit only when it differs from its default. The tint goes as
        /// four bytes when any channel is not 255.
        /// </summary>
        private void WriteLooks(BitWriter w)
        {
            uint mask = 0;
            if (TintR != 255 || TintG != 255 || TintB != 255 || TintA != 255)
                mask |= LookTint;
            if (Differs(TintRed, 0))
                mask |= LookTintRed;
            if (Differs(VisualScale, 1))
                mask |= LookScale;
            if (Differs(VisualAlpha, 1))
                mask |= LookAlpha;
            if (Differs(SpriteSpin, 0))
                mask |= LookSpin;
            w.WriteBits(mask, LookBits);
            if ((mask & LookTint) != 0)
            {
                w.WriteByte(TintR);
                w.WriteByte(TintG);
                w.WriteByte(TintB);
                w.WriteByte(TintA);
            }
            if ((mask & LookTintRed) != 0)
                Wire.WriteF32(w, TintRed);
            if ((mask & LookScale) != 0)
                Wire.WriteF32(w, VisualScale);
            if ((mask & LookAlpha) != 0)
                Wire.WriteF32(w, VisualAlpha);
            if ((mask & LookSpin) != 0)
                Wire.WriteF32(w, SpriteSpin);
        }

        /// <summary>
        /// The values are read in mask-bit order. A tint of all 255, or any float equal to its
        /// default, fails the packet.
        /// </summary>
        private void ReadLooks(BitReader r)
        {
            uint mask = r.ReadBits(LookBits);
            if ((mask & LookTint) != 0)
            {
                TintR = r.ReadByte();
                TintG = r.ReadByte();
                TintB = r.ReadByte();
                TintA = r.ReadByte();
                if (TintR == 255 && TintG == 255 && TintB == 255 && TintA == 255)
                    throw new NetProtocolException("tint sent at its default");
            }
            if ((mask & LookTintRed) != 0)
                TintRed = ReadNotDefault(r, 0, "tintRed");
            if ((mask & LookScale) != 0)
                VisualScale = ReadNotDefault(r, 1, "visualScale");
            if ((mask & LookAlpha) != 0)
                VisualAlpha = ReadNotDefault(r, 1, "visualAlpha");
            if ((mask & LookSpin) != 0)
                SpriteSpin = ReadNotDefault(r, 0, "spriteSpin");
        }

        /// <summary>
        /// Only bits inside OverrideMask.All are sent, in ten bits, followed by the masked values
        /// in a fixed order that ReadOverrides repeats.
        /// </summary>
        private void WriteOverrides(BitWriter w)
        {
            OverrideMask sent = Overrides & OverrideMask.All;
            w.WriteBits((uint)sent, OverrideBits);
            if ((sent & OverrideMask.MaxHealth) != 0) Wire.WriteF32(w, MaxHealth);
            if ((sent & OverrideMask.MaxEnergy) != 0) Wire.WriteF32(w, MaxEnergy);
            if ((sent & OverrideMask.MaxCharge) != 0) Wire.WriteF32(w, MaxCharge);
            if ((sent & OverrideMask.RunSpeed) != 0) Wire.WriteF32(w, RunSpeed);
            if ((sent & OverrideMask.DamageMultiplier) != 0) Wire.WriteF32(w, DamageMultiplier);
            if ((sent & OverrideMask.SizeMultiplier) != 0) Wire.WriteF32(w, SizeMultiplier);
            if ((sent & OverrideMask.HitBoxResize) != 0) Wire.WriteF32(w, HitBoxResize);
            if ((sent & OverrideMask.BaseW) != 0) Wire.WriteF32(w, BaseW);
            if ((sent & OverrideMask.BaseL) != 0) Wire.WriteF32(w, BaseL);
            if ((sent & OverrideMask.Shape) != 0) w.WriteBool(ShapeCircle);
        }

        private void ReadOverrides(BitReader r)
        {
            Overrides = (OverrideMask)r.ReadBits(OverrideBits);
            // A zero mask fails the packet, because HasBits marks overrides as present only when a
            // bit inside OverrideMask.All is set.
            if (Overrides == OverrideMask.None)
                throw new NetProtocolException("an empty overrides mask");
            if ((Overrides & OverrideMask.MaxHealth) != 0) MaxHealth = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.MaxEnergy) != 0) MaxEnergy = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.MaxCharge) != 0) MaxCharge = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.RunSpeed) != 0) RunSpeed = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.DamageMultiplier) != 0) DamageMultiplier = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.SizeMultiplier) != 0) SizeMultiplier = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.HitBoxResize) != 0) HitBoxResize = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.BaseW) != 0) BaseW = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.BaseL) != 0) BaseL = Wire.ReadF32(r);
            if ((Overrides & OverrideMask.Shape) != 0) ShapeCircle = r.ReadBool();
        }

        /// <summary>
        /// Decides whether a full record sets HasForcesBit, and whether a received forces section
        /// is valid.
        /// </summary>
        private bool HasForceData
        {
            get { return Forces.Count > 0 || ExtForces.Count > 0 || ForcesOverflow; }
        }

        /// <summary>
        /// The layout is a force count of 0..16, the overflow flag, then an external count of 0..4
        /// with its forces.
        /// </summary>
        private void WriteForces(BitWriter w)
        {
            int count = Wire.ListCount(Forces, 16);
            Wire.WriteRange(w, count, 0, 16);
            for (int i = 0; i < count; i++)
                Forces[i].Write(w);
            w.WriteBool(ForcesOverflow);
            int ext = Wire.ListCount(ExtForces, 4);
            Wire.WriteRange(w, ext, 0, 4);
            for (int i = 0; i < ext; i++)
                ExtForces[i].Write(w);
        }

        /// <summary>
        /// Forces are appended, which relies on Clear having emptied both lists first.
        /// </summary>
        private void ReadForces(BitReader r)
        {
            int count = Wire.ReadRange(r, 0, 16);
            for (int i = 0; i < count; i++)
                Forces.Add(ReadForce(r));
            ForcesOverflow = r.ReadBool();
            int ext = Wire.ReadRange(r, 0, 4);
            for (int i = 0; i < ext; i++)
                ExtForces.Add(ReadForce(r));
        }

        private static ForceWire ReadForce(BitReader r)
        {
            var f = default(ForceWire);
            f.Read(r);
            return f;
        }

        private void WriteStatuses(BitWriter w, MatchWire wire)
        {
            int count = Wire.ListCount(Statuses, 8);
            Wire.WriteRange(w, count, 0, 8);
            for (int i = 0; i < count; i++)
                Statuses[i].Write(w, wire);
        }

        private void ReadStatuses(BitReader r, MatchWire wire)
        {
            int count = Wire.ReadRange(r, 0, 8);
            // An empty statuses section fails the packet, because HasBits marks it as present only
            // when Statuses is non-empty.
            if (count == 0)
                throw new NetProtocolException("an empty statuses section");
            for (int i = 0; i < count; i++)
            {
                var s = default(StatusPred);
                s.Read(r, wire);
                Statuses.Add(s);
            }
        }

        /// <summary>
        /// Up to six tracks are written. This section is always present in a full record, even with
        /// a count of 0.
        /// </summary>
        private void WriteTracks(BitWriter w)
        {
            int count = Wire.ListCount(Tracks, 6);
            Wire.WriteRange(w, count, 0, 6);
            for (int i = 0; i < count; i++)
                Tracks[i].Write(w);
        }

        private void ReadTracks(BitReader r)
        {
            int count = Wire.ReadRange(r, 0, 6);
            for (int i = 0; i < count; i++)
            {
                var t = default(TrackPrint);
                t.Read(r);
                Tracks.Add(t);
            }
        }

        /// <summary>
        /// Up to 64 actors are written. Each id goes as a delta through WriteIdDelta, with previous
        /// starting at 0 and passed by ref, so ReadActors must start from 0 and walk in the same
        /// order.
        /// </summary>
        private void WriteActors(BitWriter w, MatchWire wire)
        {
            int count = Wire.ListCount(Actors, 64);
            Wire.WriteRange(w, count, 0, 64);
            int previous = 0;
            for (int i = 0; i < count; i++)
            {
                Wire.WriteIdDelta(w, Actors[i].Id, ref previous);
                Actors[i].Write(w, wire);
            }
            w.WriteBool(ActorsComplete);
        }

        private void ReadActors(BitReader r, MatchWire wire)
        {
            int count = Wire.ReadRange(r, 0, 64);
            int previous = 0;
            for (int i = 0; i < count; i++)
            {
                // Id is set before Read because ActorPred.Read preserves Id across its reset.
                var a = new ActorPred();
                a.Id = Wire.ReadIdDelta(r, ref previous);
                a.Read(r, wire);
                Actors.Add(a);
            }
            ActorsComplete = r.ReadBool();
        }

        /// <summary>The mask of the optional sections that are present.</summary>
        private PredFlags HasBits()
        {
            var bits = PredFlags.None;
            if ((Overrides & OverrideMask.All) != 0) bits |= HasOverridesBit;
            if (Differs(Flash, 0)) bits |= HasFlashBit;
            if (ViewTarget != 0) bits |= HasViewTargetBit;
            if (HasForceData) bits |= HasForcesBit;
            if (Statuses.Count > 0) bits |= HasStatusesBit;
            return bits;
        }
    }

    /// <summary>Encoding and decoding of the two world snapshot shapes.</summary>
    public static class SnapshotCodec
    {
        /// <summary>
        /// Rejects a null frame and leaves all further encoding to MessageCodec.Encode.
        /// </summary>
        public static byte[] Encode(WorldFrame frame, MatchWire wire)
        {
            if (frame == null) throw new ArgumentNullException("frame");
            return MessageCodec.Encode(frame, wire);
        }

        public static bool TryEncode(WorldFrame frame, MatchWire wire, out byte[] bytes)
        {
            // bytes stays null whenever the method returns false.
            bytes = null;
            if (frame == null) throw new ArgumentNullException("frame");
            // The writer starts with 1024 bytes of capacity. The frame body follows the type byte
            // and the 16-bit match serial.
            var w = new BitWriter(1024);
            // The type byte and match serial precede the body; a record's own encode never
            // writes them.
            w.WriteByte((byte)frame.Type);
            w.WriteUShort(wire.MatchSerial);
            frame.Write(w, wire);
            // A packet over 16384 bytes is refused by returning false, with no exception and bytes
            // still null.
            if (w.ByteLength > 16384)
                return false;
            bytes = w.ToArray();
            return true;
        }

        /// <summary>Decode a packet already recognized as one of the two snapshots; reuse the same
        ///  record.</summary>
        public static MatchDecode TryDecode(in MatchPacket packet, MatchWire wire, WorldFrame into, out string error)
        {
            // into.Kind is set from the packet type before decoding so the frame reads the
            // matching shape. Any other packet type throws instead of returning a decode result.
            if (into == null) throw new ArgumentNullException("into");
            if (packet.Type == MsgType.SnapshotFull)
                into.Kind = FrameKind.Full;
            else if (packet.Type == MsgType.SnapshotPose)
                into.Kind = FrameKind.Pose;
            else
                throw new ArgumentException("a " + packet.Type + " packet is not a snapshot", "packet");
            return MessageCodec.TryDecodeMatch(packet, wire, ref into, out error);
        }
    }
}
