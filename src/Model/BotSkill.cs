using System;
using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    // Everything a difficulty level changes: reaction and thinking time, aim, leading, dodging,
    // how long keys are held, mistakes and aggression.
    public sealed class BotSkill
    {
        /// <summary>
        /// Lower reaction, think and key-hold ticks and higher turn rate, lead and dodge make a
        /// level harder; every field falls as a level rises except those and aggression.
        /// </summary>
        public static readonly BotSkill Easy = new BotSkill("Easy", level: 0.2f,
            reaction: 26, think: 16, turnRate: 0.09f, aimError: 0.15f,
            lead: 0.25f, dodge: 0.2f, keyHold: 12, mistakes: 0.3f, aggression: 0.35f);

        public static readonly BotSkill Medium = new BotSkill("Medium", level: 0.55f,
            reaction: 15, think: 9, turnRate: 0.17f, aimError: 0.075f,
            lead: 0.65f, dodge: 0.5f, keyHold: 7, mistakes: 0.12f, aggression: 0.5f);

        public static readonly BotSkill Hard = new BotSkill("Hard", level: 0.9f,
            reaction: 9, think: 4, turnRate: 0.3f, aimError: 0.035f,
            lead: 0.92f, dodge: 0.8f, keyHold: 4, mistakes: 0.03f, aggression: 0.62f);

        // The skill a bot lands on when nothing picked one. It is the middle one, whatever is in All.
        public static BotSkill Default => Medium;

        public static readonly IReadOnlyList<BotSkill> All = new[] { Easy, Medium, Hard };

        public static BotSkill Find(string name)
        {
            // Case-insensitive; an unknown name gives null rather than Default.
            foreach (BotSkill s in All) if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        // The next rung up the ladder. Cycles back to the bottom, so a settings screen needs no wrap
        // logic of its own.
        public BotSkill Next()
        {
            for (int i = 0; i < All.Count; i++)
                if (ReferenceEquals(All[i], this)) return All[(i + 1) % All.Count];
            return Default;
        }

        public override string ToString() => Name;

        public readonly string Name;
        public readonly float Level;

        public readonly int ReactionTicks;
        public readonly int ThinkTicks;
        public readonly float AimTurnRate;
        public readonly float AimError;
        public readonly float LeadAccuracy;
        public readonly float DodgeChance;
        public readonly int KeyHoldTicks;
        public readonly float Mistakes;
        public readonly float Aggression;

        private BotSkill(string name, float level, int reaction, int think, float turnRate,
            float aimError, float lead, float dodge, int keyHold, float mistakes, float aggression)
        {
            Name = name;
            Level = level;
            ReactionTicks = reaction;
            ThinkTicks = think;
            // The turn rate is a fraction per tick, between 0 and 1 for the shipped levels.
            AimTurnRate = turnRate;
            AimError = aimError;
            LeadAccuracy = lead;
            DodgeChance = dodge;
            KeyHoldTicks = keyHold;
            Mistakes = mistakes;
            Aggression = aggression;
        }
    }

    // A few knobs that make two bots on the same level feel different to fight.
    public sealed class BotPersonality
    {
        public float RangeScale = 1f;      // multiplies the preferred fighting distance
        public float Aggression;           // shifts the fight/loot balance
        public int StrafeSign = 1;         // which way it tends to circle
        public int StrafeMin = 40;         // ticks between flipping circle direction (min)
        public int StrafeMax = 130;        // ticks between flipping circle direction (max)
        public float Weave = 0.5f;         // 0..1: stays on the move rather than settling
        public float Patience = 0.5f;      // 0..1: holds fire for a better shot

        public static BotPersonality Roll(SimRandom rng)
        {
            return new BotPersonality
            {
                RangeScale = rng.Range(0.85f, 1.15f),
                Aggression = rng.Range(-0.12f, 0.12f),
                StrafeSign = rng.Chance() ? 1 : -1,
                StrafeMin = rng.Range(30, 60),
                StrafeMax = rng.Range(90, 170),
                Weave = rng.Range(0.25f, 0.85f),
                Patience = rng.Value(),
            };
        }
    }

    // How a particular fighter fights. Distances are in pixels from its own target.
    public sealed class BotStyle
    {
        public float Range = 280f;          // preferred separation
        public float MinRange = 160f;       // closer than this, back off
        public float MaxRange = 420f;       // further than this, close in
        public bool Melee;                  // get in and stay in
        public float Strafe = 0.6f;         // how much it circles
        public float Reach = 300f;          // how far its attack lands
        public float TelegraphWidth = 60f;  // how wide its attack's read is
        public float Lead = 0f;             // shoots at where the target will be, on a 0..1 scale
        /// <summary>
        /// A shallow copy; every field is a value type, so the clone is fully independent.
        /// </summary>
        public BotStyle Clone() => (BotStyle)MemberwiseClone();
    }

    public sealed class BotThreatHint
    {
        public static readonly BotThreatHint Default = new BotThreatHint();
        public bool Ignore;   // do not treat as a threat at all
        public float Blast;   // a blast radius around the body
        public bool Zone;     // dodge distance measured to the zone, not a projected path
        public bool FaceAway; // makes the bot more likely to dodge it
        public float MinSpeed; // does not count as a threat until it is actually moving that fast
        public bool FuseMs;   // its remaining time, in milliseconds, is a fuse counting down
        public bool Lasting;  // a zone that stays put rather than one to react to
        public bool Owner;    // also a threat to the fighter that owns it
        public float Weight = 1f; // scales urgency - how much the bot minds this one
    }

    // Where a threat's damage lands, and when it gets there.
    public sealed class BotZone
    {
        public bool Line;
        public Vector2 Origin;
        public Vector2 Direction;
        public float Length;       // down the line
        public float Width;        // across it
        public float Radius;       // circle around Origin
        public float Eta;          // ticks until it lands
        public bool FaceAway;
        public float Weight = 1f;  // scales urgency - how much the bot minds this one

        public float Gap(Vector2 p, float radius)
        {
            // A circle zone's gap is measured to its edge minus the body radius; negative means
            // overlap.
            if (!Line) return (p - Origin).magnitude - Radius - radius;
            // The point is clamped to the segment, so beyond either end the distance is to that
            // endpoint. Direction is assumed to be unit length.
            float along = Mathf.Clamp(Vector2.Dot(p - Origin, Direction), 0f, Length);
            Vector2 onLine = Origin + Direction * along;
            return (p - onLine).magnitude - Width * 0.5f - radius;
        }
    }
}
