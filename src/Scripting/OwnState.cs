using NoQuarter.Model;

namespace NoQuarter.Scripting;

/// <summary>
/// One job's game state, copied off before the parallel AI phase so that
/// the Lua half of the job can run against it with no lock at all.
/// </summary>
public sealed class OwnState
{
    public int Tick;

    public int FighterId;

    public string ClassId = null!;

    public readonly List<OwnImmunity> Immunities = new();

    public int PlayerId;

    public string? Name;
    public FighterState Fighter;
    public readonly List<OwnStatus> Statuses = new();
    public readonly List<ForceState> Forces = new();
    /// <summary>
    /// Null when the fighter has no captured variables.
    /// </summary>
    public LuaData? Vars;
    public readonly List<OwnTrack> Tracks = new();

    public readonly List<OwnActor> Actors = new();

    /// <summary>
    /// Actors not owned by this fighter, kept apart from the fighter's own list.
    /// </summary>
    public readonly List<OwnActor> Others = new();

    /// <summary>
    /// Non-null marks state the AI phase could not copy ahead of time.
    /// </summary>
    public string? Unpredictable;
}

public sealed class OwnActor
{
    public int Id;
    public string DefId = null!;
    /// <summary>
    /// Pending actors are copied alongside the fighter's actors and can be told apart by this flag.
    /// </summary>
    public bool Pending;
    public int OwnerId;
    public ActorState State;
    public LuaData Vars = null!;
    public readonly List<OwnStatus> Statuses = new();
    public readonly List<ForceState> Forces = new();
    public readonly List<OwnImmunity> Immunities = new();
}

public sealed class OwnTrack
{
    public string Name = null!;
    public string ActionName = null!;
    public string Phase = null!;
    public bool Exclusive;
    public bool Persistent;
    public bool Started;
    public int PhaseTicks;
    public LuaData State = null!;
    public LuaData StartArgs = null!;
}
