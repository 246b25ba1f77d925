/*
 * One per-source hit immunity entry, counted down by Entity.TickImmunities.
 */
namespace NoQuarter.Model
{
    public sealed class Immunity
    {
        public Entity Source;

        public int TicksLeft;
    }
}
