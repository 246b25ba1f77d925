/*
 * Starting stats and presentation for fighters, with defaults of 350 health, 60 energy and charge,
 * and a run speed of 5.
 */
namespace NoQuarter.Model
{
    public sealed class FighterDef : EntityDef
    {
        public IFighterBehaviour Behaviour;

        public float RunSpeed = 5f;

        public int StunRow;

        public float MaxHealth = 350f;

        public float MaxEnergy = 60f;

        public float MaxCharge = 60f;

        public float DamageMultiplier = 1f;

        public string DeathEffect = "bloodsplat";

        public bool NonCombatant;

        public bool BothButtons;

        public string Hud;
    }
}
