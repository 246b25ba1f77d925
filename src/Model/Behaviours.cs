using System.Collections.Generic;

namespace NoQuarter.Model
{
    /// <summary>The definitions a world is built from, by id; null for an unknown id.</summary>
    public interface IContent
    {
        FighterDef GetFighter(string id);

        ActorDef GetActor(string id);

        StatusDef GetStatus(string id);
    }

    /// <summary>A fighter class's hooks, called by the fighter and the world.</summary>
    public interface IFighterBehaviour
    {
        void OnInit(Fighter f);

        void OnPreTick(Fighter f);

        /// <summary>The fighter's turn to act, once per update while it can.</summary>
        void OnAct(Fighter f);

        void OnPostTick(Fighter f);

        void OnInterrupt(Fighter f);

        void OnHardInterrupt(Fighter f);

        void OnDeath(Fighter f);

        void OnRespawn(Fighter f);

        /// <summary>False turns a hit away before it lands.</summary>
        bool AllowHit(Fighter f, Entity other, Contact contact);

        /// <summary>The fighter pressed against something solid.</summary>
        void OnTouch(Fighter f, Entity other, Contact contact);

        /// <summary>The fighter overlaps something it collides with, each tick it does.</summary>
        void OnOverlap(Fighter f, Entity other, Contact contact);

        /// <summary>An attack landed on the fighter.</summary>
        void OnHit(Fighter f, Entity other, Contact contact);

        /// <summary>The class's HUD values for this fighter, or null.</summary>
        object GetHudState(Fighter f);
    }

    /// <summary>An actor definition's hooks, called by the actor and the world.</summary>
    public interface IActorBehaviour
    {
        void OnSpawn(Actor a, object args);

        void OnPreTick(Actor a);

        void OnTick(Actor a);

        void OnDeath(Actor a);

        bool AllowHit(Actor a, Entity other, Contact contact);

        void OnTouch(Actor a, Entity other, Contact contact);

        void OnOverlap(Actor a, Entity other, Contact contact);

        /// <summary>The actor's attack landed on the other entity.</summary>
        void OnHit(Actor a, Entity other, Contact contact);

        /// <summary>The actor is past the world's bounds on either axis (actors with BoundsCheck).</summary>
        void OnBounds(Actor a, bool hitX, bool hitY);
    }

    public interface IStatusBehaviour
    {
        void OnApply(StatusInstance s);

        void OnTick(StatusInstance s);

        void OnExpire(StatusInstance s);

        void ModifyInput(StatusInstance s, ref InputFrame input);
    }

    /// <summary>A custom mode's rules, run by the authoritative match.</summary>
    public interface IModeBehaviour
    {
        void OnStart(Match m);

        void OnTick(Match m);

        void OnSpawn(Match m, Fighter f);

        void OnDeath(Match m, Fighter victim, Fighter killer);

        void OnCommand(Match m, Fighter f, string command, string arg);

        object GetHudState(Match m, int team);
    }

    /// <summary>
    /// Where a fighter's body is tested against another entity: the live box, or (lag
    /// compensation) the one the other entity's shooter saw.
    /// </summary>
    public interface IHitBoxSource
    {
        /// <summary>How far a handed-out box may stand from the live one this tick.</summary>
        float Reach { get; }

        /// <summary>False, with the live box, when no other box applies.</summary>
        bool TryGetHitBox(Entity target, Entity other, out HitShape hitBox);
    }

    /// <summary>What the content teaches bots: tactics by fighter class, threat hints by actor id.</summary>
    public interface IBotKnowledge
    {
        IBotTactics Tactics(string classId);

        BotThreatHint Hint(string actorId);
    }

    /// <summary>One class's way of fighting.</summary>
    public interface IBotTactics
    {
        BotStyle Style { get; }

        /// <summary>A fresh life (round start or respawn).</summary>
        void Start(PlayerBot bot);

        /// <summary>The life ended.</summary>
        void Abort(PlayerBot bot);

        void Tick(PlayerBot bot);

        /// <summary>Adds the fighter's danger zones as an observer reads them; false when this class
        /// has no telegraph of its own.</summary>
        bool Telegraph(PlayerBot observer, Fighter f, List<BotZone> into);
    }
}
