/*
 * Registers the fixed set of CLR wrapper types that scripts may see, once per process under a
 * lock. Registration is refused when MoonSharp's policy would auto-register plain objects.
 * ActorLua exposes an actor's state, motion and parry fields to scripts as lowercase properties
 * that read and write the actor directly. It also adds methods for direction, rotation, reflection
 * and ownership, while hiding the actor object itself.
 */
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// Registers the CLR types a script may touch, once per process. Automatic registration must
    /// stay off, so no other CLR object reaches the scripts.
    /// </summary>
    public static class LuaTypes
    {
        /// <summary>
        /// A single lock shared by every host, so hosts created on different threads register the
        /// types only once between them.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool registered;

        public static void RegisterOnce()
        {
            lock (Gate)
            {
                if (registered)
                    return;
                // Automatic registration would hand every CLR object to scripts; only the types
                // below are registered.
                if (global::MoonSharp.Interpreter.UserData.RegistrationPolicy.AllowTypeAutoRegistration(typeof(object)))
                    throw new System.InvalidOperationException(
                        "MoonSharp automatic type registration must stay off: it exposes every CLR object to scripts");

                UserData.RegisterType<EntityLua>(InteropAccessMode.Default);
                UserData.RegisterType<FighterLua>(InteropAccessMode.Default);
                UserData.RegisterType<ActorLua>(InteropAccessMode.Default);
                UserData.RegisterType<StatusLua>(InteropAccessMode.Default);
                UserData.RegisterType<ContactLua>(InteropAccessMode.Default);
                UserData.RegisterType<WorldLua>(InteropAccessMode.Default);
                UserData.RegisterType<InputLua>(InteropAccessMode.Default);
                UserData.RegisterType<ModeLua>(InteropAccessMode.Default);
                UserData.RegisterType<BotLua>(InteropAccessMode.Default);
                UserData.RegisterType<BotFighterView>(InteropAccessMode.Default);
                UserData.RegisterType<BotActorView>(InteropAccessMode.Default);
                UserData.RegisterType<BotWorldView>(InteropAccessMode.Default);
                UserData.RegisterType<ReadOnlyTable>(InteropAccessMode.Default);

                // Set only after every RegisterType call has returned; if the policy check throws,
                // the flag stays false and the next call checks again.
                registered = true;
            }
        }

    }

    /// <summary>
    /// Registered in RegisterOnce, so scripts reach its public members under these lowercase names,
    /// alongside the members it inherits from EntityLua.
    /// </summary>
    public sealed class ActorLua : EntityLua
    {
        private readonly Actor actor;

        public ActorLua(Actor actor) : base(actor)
        {
            this.actor = actor;
        }

        // Hidden: the engine object behind a projection; a script reaching it would act on the
        // simulation directly instead of through the declarations.
        [global::MoonSharp.Interpreter.MoonSharpHidden]
        public Actor Actor
        {
            get { return actor; }
        }

        // ---- state -----------------------------------------------------------------------

        public float damage { get { return actor.Damage; } set { actor.Damage = value; } }
        /// <summary>
        /// These setters write straight into the actor with no range check in this class, so a
        /// script can assign any float.
        /// </summary>
        public float energy { get { return actor.Energy; } set { actor.Energy = value; } }
        public float force { get { return actor.Force; } set { actor.Force = value; } }
        public float forceDecay { get { return actor.ForceDecay; } set { actor.ForceDecay = value; } }
        public float time { get { return actor.Time; } set { actor.Time = value; } }
        /// <summary>
        /// totalTime has no setter, so scripts can read it but never assign it.
        /// </summary>
        public float totalTime { get { return actor.TotalTime; } }

        // ---- motion ----------------------------------------------------------------------

        public float speed { get { return actor.Speed; } set { actor.Speed = value; } }
        public float acceleration { get { return actor.Acceleration; } set { actor.Acceleration = value; } }
        public float deceleration { get { return actor.Deceleration; } set { actor.Deceleration = value; } }
        public float followRate { get { return actor.FollowCursorRate; } set { actor.FollowCursorRate = value; } }
        public float dirX { get { return actor.Direction.x; } set { actor.Direction.x = value; } }
        public float dirY { get { return actor.Direction.y; } set { actor.Direction.y = value; } }

        /// <summary>
        /// Goes through actor.SetDirection, whereas dirX and dirY assign a single component of
        /// Direction directly.
        /// </summary>
        public void setDirection(float x, float y)
        {
            actor.SetDirection(new UnityEngine.Vector2(x, y));
        }

        public void setRotation(float r)
        {
            actor.SetRotation(r);
        }

        /// <summary>Reflects the velocity about an axis (a unit normal): <c>reflect(0, -1)</c> bounces a shot off a floor.</summary>
        public void reflect(float nx, float ny)
        {
            actor.SetDirection(SimMath.Reflect(actor.Direction, new UnityEngine.Vector2(nx, ny)));
        }

        // ---- parry -----------------------------------------------------------------------

        public bool guardable { get { return actor.Guardable; } set { actor.Guardable = value; } }
        public bool reflectable { get { return actor.Reflectable; } set { actor.Reflectable = value; } }
        public bool reflected { get { return actor.Reflected; } set { actor.Reflected = value; } }
        public bool moving { get { return actor.Moving; } set { actor.Moving = value; } }
        public bool levelObject { get { return actor.IsLevelObject; } }

        public void setOwner(FighterLua f)
        {
            // The External call runs first. Passing nil clears the owner and keeps the current
            // team; a non-nil fighter also gives the actor that fighter's team.
            External(ExtCause.Ownership);
            actor.Owner = f?.Fighter;
            if (f != null)
                actor.Team = f.Fighter.Team;
        }
    }
}
