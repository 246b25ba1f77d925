/*
 * A live status on one target; it counts as expired once TicksLeft reaches zero or below, and
 * Entity.TickStatuses then removes it.
 */
namespace NoQuarter.Model
{
    public sealed class StatusInstance
    {
        public StatusDef Def;

        public Entity Target;

        public Entity Source;

        public int TicksLeft;

        public float Value;

        public object ScriptState;

        public object ScriptHandle;

        public bool Expired => TicksLeft <= 0;
    }
}
