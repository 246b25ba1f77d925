using System.Collections.Generic;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Scripting;

// ---------------------------------------------------------------------------
// What a config's scripts are handed: plain values, arena objects as read-only
// views exposing query methods, and read-only windows onto var tables. No
// entity, no arena object, no shared table is ever handed to a script.
// ---------------------------------------------------------------------------

// A read-only window onto a table a script doesn't own (an actor's vars): reads
// work, assignments raise a Lua error, and __len/pairs/ipairs behave as rawget.
public sealed class ReadOnlyTable : IUserDataType
{
    private readonly Table table;
    private readonly BotLua owner;

    public ReadOnlyTable(Table table, BotLua owner)
    {
        this.table = table;
        this.owner = owner;
    }

    /// <summary>
    /// Every value read passes through Wrap, so a nested table comes back as another read-only
    /// window and never as the raw table.
    /// </summary>
    public DynValue Index(Script script, DynValue index, bool isDirectIndexing) => Wrap(table.Get(index));

    public bool SetIndex(Script script, DynValue index, DynValue value, bool isDirectIndexing)
        => throw new ScriptRuntimeException("bot scripts can't change game state: this table is read-only");

    /// <summary>
    /// Returning null for any other metamethod leaves it undefined on the userdata.
    /// </summary>
    public DynValue MetaIndex(Script script, string metaname) => metaname switch
    {
        "__len" => DynValue.NewCallback((c, a) => DynValue.NewNumber(table.Length)),
        "__pairs" => DynValue.NewCallback(Pairs),
        "__ipairs" => DynValue.NewCallback(IPairs),
        _ => null
    };

    // Nested tables come out read-only, entities as views.
    private DynValue Wrap(DynValue v)
    {
        switch (v.Type)
        {
            case DataType.Table: return UserData.Create(new ReadOnlyTable(v.Table, owner));
            // Without an owner, as with the tuning window, userdata always reads as nil, and so
            // does any userdata that isn't an EntityLua.
            case DataType.UserData: return owner != null && v.UserData.Object is EntityLua e ? owner.View(e.Entity) : DynValue.Nil;
            case DataType.Function:
            case DataType.Thread:
            case DataType.ClrFunction: return DynValue.Nil;   // functions don't cross into tables
            default: return v;                                // nil / bool / number / string copy as values (immutable)
        }
    }

    private DynValue Pairs(ScriptExecutionContext ctx, CallbackArguments args)
    {
        var keys = new List<DynValue>();
        // Keys are snapshotted when pairs is called; keys added later are not visited, and ones
        // removed since are skipped by the nil check below.
        foreach (var key in table.Keys) keys.Add(key);
        int i = 0;
        var next = DynValue.NewCallback((c, a) =>
        {
            while (i < keys.Count)
            {
                var key = keys[i++];
                var value = table.Get(key);
                if (!value.IsNil()) return DynValue.NewTuple(key, Wrap(value));
            }
            return DynValue.Nil;
        });
        return DynValue.NewTuple(next, DynValue.Nil, DynValue.Nil);
    }

    private DynValue IPairs(ScriptExecutionContext ctx, CallbackArguments args)
    {
        int i = 0;
        var next = DynValue.NewCallback((c, a) =>
        {
            // Iteration stops at the first nil, so a hole in the array part ends ipairs there,
            // just as in Lua.
            var value = table.Get(++i);
            return value.IsNil() ? DynValue.Nil : DynValue.NewTuple(DynValue.NewNumber(i), Wrap(value));
        });
        return DynValue.NewTuple(next, DynValue.Nil, DynValue.Nil);
    }
}

// ---------------------------------------------------------------------------
// A fighter as scripts see it: id, team, position, velocity, facing, health,
// abilities, busy/idle, statuses. Read-only.
// ---------------------------------------------------------------------------
public sealed class BotFighterView
{
    private readonly Fighter f;
    private readonly BotLua owner;

    internal BotFighterView(Fighter f, BotLua owner)
    {
        this.f = f;
        this.owner = owner;
    }

    [MoonSharpHidden] public Fighter Fighter => f;

    private PlayerBot Bot => owner.Bot;
    private BotTrack Track => Bot.Senses.Track(f);
    /// <summary>
    /// Other fighters report what Senses tracked, not their true position; only when nothing is
    /// tracked does it fall back to the live value.
    /// </summary>
    private Vector2 Pos => isMe ? f.Position : (Track?.Position ?? f.Position);
    /// <summary>
    /// An untracked fighter other than self reads as standing still.
    /// </summary>
    private Vector2 Vel => isMe ? Bot.Senses.SelfVelocity : (Track?.Velocity ?? Vector2.zero);
    private BotStyle Style => owner.Library.Tactics(f.Def.Id)?.Style;

    public int id => f.Id;
    public string classId => f.Def.Id;
    public string name => f.Name;
    public int team => (int)f.Team;
    public bool isMe => ReferenceEquals(f, Bot.Self);
    public bool isEnemy => f.Team != Bot.Self.Team;
    public bool isAlly => !isMe && f.Team == Bot.Self.Team;

    public float x => Pos.x;
    public float y => Pos.y;
    public float vx => Vel.x;
    public float vy => Vel.y;
    public float speedNow => Vel.magnitude;
    public float rotation => f.Rotation;
    public float facingX => Mathf.Cos(f.Rotation);
    public float facingY => Mathf.Sin(f.Rotation);

    // Geometry.
    public float radius => f.HitBox.Radius;
    public float finalSize => f.FinalSizeMultiplier;
    /// <summary>
    /// This uses self's true position while Pos may be a tracked one, so the distance from a
    /// fighter's own view is 0.
    /// </summary>
    public float distance => (Pos - Bot.Self.Position).magnitude;              // to SELF
    public float angle => SimMath.Angle(Pos - Bot.Self.Position);               // direction from SELF

    // Linear extrapolation; returns predicted x, y.
    public DynValue predict(float ticks)
    {
        // Ticks scale velocity as-is: with velocity (2, -1) and 10 ticks, (100, 50) predicts (120,
        // 40).
        var p = Pos + Vel * ticks;
        return DynValue.NewTuple(DynValue.NewNumber(p.x), DynValue.NewNumber(p.y));
    }

    public float distanceTo(float px, float py) => (Pos - new Vector2(px, py)).magnitude;

    // Is (px,py) within `arc` radians of straight ahead?
    public bool facing(float px, float py, float arc)
    {
        // Measured from the true position, not Pos; a target exactly on the fighter gives false.
        var d = new Vector2(px, py) - f.Position;
        return d != Vector2.zero && Mathf.Abs(SimMath.AngleDelta(f.Rotation, SimMath.Angle(d))) < arc;
    }

    public bool facingMe(float arc = 0.5f) => facing(Bot.Self.Position.x, Bot.Self.Position.y, arc);

    public bool backTurnedTo(float px, float py, float arc)
        => SimMath.IsBackTurnedTo(f.Position, f.Rotation, new Vector2(px, py), arc);

    // Stats and state.
    public float health => f.Health;
    public float maxHealth => f.MaxHealth;
    public float healthPercent => f.HealthPercent;
    public float energy => f.Energy;
    public float maxEnergy => f.MaxEnergy;
    public bool ultReady => f.UltReady;
    public bool ult => f.IsUlt;
    public float charge => f.Charge;
    public float maxCharge => f.MaxCharge;
    /// <summary>
    /// A fighter without charge (MaxCharge 0) reads 0 rather than dividing by zero; 30 of 40 reads
    /// 0.75.
    /// </summary>
    public float chargePercent => f.MaxCharge > 0f ? Mathf.Clamp01(f.Charge / f.MaxCharge) : 0f;
    public bool busy => f.Busy;
    public bool ghost => f.IsGhost;
    /// <summary>
    /// Self always counts as visible, whatever IsVisible says.
    /// </summary>
    public bool visible => isMe || f.IsVisible;

    // Statuses.
    public bool stunned => f.HasStatus("stun");
    public bool slowed => f.HasStatus("slow");
    public bool dumb => f.HasStatus("dumb");
    public bool etheral => f.HasStatus("etheral");
    public bool invulnerable => f.IsInvulnerable;
    public bool canAct => f.CanAct;
    public bool canMove => f.CanMove;
    public bool canRotate => f.CanRotate;
    public int lives => f.Lives;
    public DynValue label => f.TickLabel != null ? DynValue.NewString(f.TickLabel) : DynValue.Nil;
    public int frameCol => f.FrameCol;
    public int frameRow => f.FrameRow;

    public DynValue action => FighterLua.Of(f).currentAction;
    public bool isPerforming(string actionName) => FighterLua.Of(f).isPerforming(actionName);
    public bool hasStatus(string statusId) => f.HasStatus(statusId);
    public int statusTime(string statusId) => f.FindStatus(statusId)?.TicksLeft ?? 0;

    // Tactics library, per class; classes without an entry answer 300 / false / 280.
    public float reach => Style?.Reach ?? 300f;
    public bool melee => Style?.Melee ?? false;
    public float preferredRange => Style?.Range ?? 280f;

    // Actors tied to this fighter, optionally filtered by kind or tag.
    public Table actors(string idOrTag = null) => owner.ActorList(f, idOrTag);

    // A live read-only window onto this fighter's own var table (`self.vars`);
    // for anyone else it's nothing.
    public DynValue vars => isMe
        ? UserData.Create(new ReadOnlyTable(EntityLua.Wrap(f).vars, owner))
        : DynValue.Nil;

    /// <summary>
    /// Another fighter's cursor is never exposed; it reads as 0, 0.
    /// </summary>
    public float aimX => isMe ? f.Cursor.x : 0f;
    public float aimY => isMe ? f.Cursor.y : 0f;

    // Movement bookkeeping.
    public float speed => f.TickSpeed;
    public float runSpeed => f.RunSpeed;
    public bool idle => f.WasIdle;

    public override string ToString() => $"view:{f}";
}

// ---------------------------------------------------------------------------
// Projectiles, standing effects, and other arena actors. Read-only.
// ---------------------------------------------------------------------------
public sealed class BotActorView
{
    private readonly Actor a;
    private readonly BotLua lua;

    internal BotActorView(Actor a, BotLua owner)
    {
        this.a = a;
        lua = owner;
    }

    [MoonSharp.Interpreter.MoonSharpHidden] public Actor Actor => a;

    /// <summary>
    /// Projectiles report their intended velocity; other actors report how far they moved since the
    /// last position.
    /// </summary>
    private Vector2 Vel => a.Def.Movement == MovementMode.Projectile
        ? (a.Moving ? a.Direction * a.Speed : Vector2.zero)
        : a.Position - a.LastPosition;

    public int id => a.Id;
    public string kind => a.Def.Id;
    public int team => (int)a.Team;
    public bool isEnemy => a.Team != lua.Bot.Self.Team;
    public bool isMine => ReferenceEquals(a.Owner, lua.Bot.Self);
    public DynValue owner => lua.View(a.Owner);

    public bool hasTag(string tag) => a.HasTag(tag);

    public float x => a.Position.x;
    public float y => a.Position.y;
    public float vx => Vel.x;
    public float vy => Vel.y;
    public float dirX => a.Direction.x;
    public float dirY => a.Direction.y;
    public float speed => a.Speed;
    public float rotation => a.Rotation;
    public float width => a.Width;
    public float length => a.Length;
    /// <summary>
    /// A circle's HalfWidth is its radius; for other shapes the larger half-extent is used, a bound
    /// that covers the shape.
    /// </summary>
    public float radius => a.HitBox.Kind == ShapeKind.Circle ? a.HitBox.HalfWidth : Mathf.Max(a.HitBox.HalfWidth, a.HitBox.HalfLength);
    public float time => a.Time;
    public float totalTime => a.TotalTime;
    public float damage => a.Damage;
    public bool moving => a.Moving;
    public bool dead => a.IsDead;
    public float distance => (a.Position - lua.Bot.Self.Position).magnitude;

    public float distanceTo(float px, float py) => (a.Position - new Vector2(px, py)).magnitude;

    // The actor's var table (read-only).
    public DynValue vars => a.ScriptState is Table t ? UserData.Create(new ReadOnlyTable(t, lua)) : DynValue.Nil;

    public override string ToString() => $"view:{a}";
}

// ---------------------------------------------------------------------------
// `AI.world` — arena facts: round timing in ticks, match settings, bounds and
// actor queries.
// ---------------------------------------------------------------------------
public sealed class BotWorldView
{
    private readonly BotLua owner;

    internal BotWorldView(BotLua owner) => this.owner = owner;

    private World World => owner.Bot.World;
    private Rect Bounds => World.Config.Bounds;

    public int tick => World.Tick;
    public bool harmless => World.Harmless;
    /// <summary>
    /// Bots that don't mind friendly fire see 0 whatever the match setting.
    /// </summary>
    public int friendlyFire => owner.Bot.MindsFriendlyFire ? World.FriendlyFirePercent : 0;
    public string matchType => World.MatchType == MatchType.Custom && World.CustomMode != null
        ? World.CustomMode.Id
        : MatchModes.Key(World.MatchType);       // custom modes report their own key
    public bool mountsAllowed => World.MountsAllowed;

    // World-space arena rectangle; center likewise.
    public float minX => Bounds.xMin;
    public float minY => Bounds.yMin;
    public float maxX => Bounds.xMax;
    public float maxY => Bounds.yMax;
    public float centerX => Bounds.center.x;
    public float centerY => Bounds.center.y;

    // Global actor query. `idOrTag` is either an exact actor kind or a tag.
    public Table actors(string idOrTag) => owner.ActorsNear(owner.Bot.Self.Position, float.MaxValue, idOrTag);

    // Range-limited form. `idOrTag` may be nil.
    public Table actorsNear(float x, float y, float r, string idOrTag = null)
        => owner.ActorsNear(new Vector2(x, y), r, idOrTag);

    // Is (x,y) blocked for something of the given radius? Pass `radius` 0 for a bare point.
    public bool blocked(float x, float y, float radius = 14f)
        => owner.Bot.Senses.Blocked(new Vector2(x, y), radius);

    /// <summary>
    /// A positive margin shrinks the rectangle on every side; points exactly on the shrunken edge
    /// count as inside.
    /// </summary>
    public bool inBounds(float x, float y, float margin = 0f)
        => x >= Bounds.xMin + margin && x <= Bounds.xMax - margin
            && y >= Bounds.yMin + margin && y <= Bounds.yMax - margin;
}
