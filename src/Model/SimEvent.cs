using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    /// <summary>What happened; the server maps each type to its wire event.</summary>
    public enum SimEventType
    {
        Sound,
        CombatNumber,
        Blood,
        Smoke,
        Effect,
        FighterDied,
        Scored,
        MatchState,
        Hit,
    }

    /// <summary>
    /// One thing the simulation tells its viewers about. A and B carry the type's two numbers
    /// (pitch and volume, amount, power and size, rotation and scale...), Id its name (a sound, an
    /// effect, a state). EntityId is the emitter, TargetId the entity it happened to, ContextId the
    /// entity whose script was running.
    /// </summary>
    public struct SimEvent
    {
        public SimEventType Type;

        public Vector2 Position;

        public Vector2 Direction;

        public float A;

        public float B;

        public Team Team;

        public int EntityId;

        public int TargetId;

        public int ContextId;

        public string Id;

        /// <summary>Heard only by the player whose entity emitted it.</summary>
        public bool LocalOnly;
    }

    /// <summary>
    /// The events of the ticks not yet drained, at most SimLimits.MaxEventsPerTick between drains,
    /// and the context the running script stamps on them.
    /// </summary>
    public sealed class SimEventQueue
    {
        private readonly List<SimEvent> events = new List<SimEvent>();

        /// <summary>The entity whose script is running; 0 when none is.</summary>
        public int ContextId { get; set; }

        /// <summary>An event without a context of its own takes the running one.</summary>
        public void Push(SimEvent e)
        {
            if (events.Count >= SimLimits.MaxEventsPerTick) return;
            if (e.ContextId == 0)
            {
                e.ContextId = ContextId;
            }
            events.Add(e);
        }

        public void Sound(string id, float pitchDelta, float volumeScale, Vector2 position)
        {
            Push(new SimEvent { Type = SimEventType.Sound, Id = id, A = pitchDelta, B = volumeScale, Position = position, EntityId = ContextId });
        }

        public void Effect(string id, Vector2 position, float rotation, float scale, Team team, int entityId)
        {
            Push(new SimEvent { Type = SimEventType.Effect, Id = id, Position = position, A = rotation, B = scale, Team = team, EntityId = entityId });
        }

        /// <summary>Hands every pending event over, oldest first.</summary>
        public void Drain(List<SimEvent> into)
        {
            into.AddRange(events);
            events.Clear();
        }
    }
}
