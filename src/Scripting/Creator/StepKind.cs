namespace NoQuarter.Scripting.Creator;

/// <summary>One thing a move does, as the catalog offers it.</summary>
public sealed class StepKind
{
    /// <summary>
    /// Hits is true only when the catalog gave a JSON boolean true.
    /// </summary>
    public readonly string Id, Name, Blurb, Icon, Role;
    public readonly bool Hits;
    /// <summary>The fields of the kind's drawer.</summary>
    public readonly IReadOnlyList<MoveField> Fields;

    public StepKind(string id, string name, string blurb, string icon, string role,
                    bool hits, IReadOnlyList<MoveField> fields)
    {
        // The fields list is kept as passed, not copied.
        Id = id; Name = name; Blurb = blurb; Icon = icon; Role = role;
        Hits = hits; Fields = fields;
    }

    /// <summary>
    /// Returns the first field with that key, or null when there is none.
    /// </summary>
    public MoveField Field(string key)
    { return Fields.FirstOrDefault(f => f.Key == key); }
}

/// <summary>One thing that can happen to a player.</summary>
public sealed class EffectKind
{
    public readonly string Id, Name, Blurb;
    public readonly IReadOnlyList<MoveField> Fields;
    public EffectKind(string id, string name, string blurb, IReadOnlyList<MoveField> fields)
    { Id = id; Name = name; Blurb = blurb; Fields = fields; }
}
