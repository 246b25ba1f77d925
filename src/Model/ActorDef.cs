/*
 * Shared template that an Actor copies its starting stats from, plus flags that Actor and Entity
 * read each tick, such as Movement, OwnerSize, AbsoluteSize and PersistentImmunity.
 */
namespace NoQuarter.Model
{
    public sealed class ActorDef : EntityDef
    {
        public IActorBehaviour Behaviour;

        public string TuningSection;

        public float Damage;

        public float Energy;

        public float Force;

        public float ForceDecay;

        public float Time;

        public float Speed;

        public int ImmunityTime;

        public bool Reflectable;

        public MovementMode Movement;

        public OwnerSizeMode OwnerSize;

        public bool BoundsCheck;

        public bool PersistentImmunity;

        public bool SingleSidedSelfHit;

        public bool AbsoluteSize;

        public bool Solid;

        public bool GhostVisible;

        public bool Static;

        public bool PredictContact;

        /// <summary>
        /// The only flag here that defaults to true.
        /// </summary>
        public bool Guardable = true;
    }
}
