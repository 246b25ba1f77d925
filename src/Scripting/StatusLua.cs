using MoonSharp.Interpreter;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>`status` inside a status effect's hooks: where it is, the time and value it counts
    /// down, and a scratch table the script keeps for itself.</summary>
    public sealed class StatusLua
    {
        readonly StatusInstance status;

        StatusLua(StatusInstance status) { this.status = status; }

        [MoonSharpHidden]
        public static DynValue Box(StatusInstance s)
        {
            // The handle is cached on the instance, so every hook sees one userdata per status and
            // not a new one per call.
            if (!(s.ScriptHandle is DynValue d)) { d = UserData.Create(new StatusLua(s)); s.ScriptHandle = d; }
            return d;
        }

        public string id => status.Def.Id;
        public DynValue target => EntityLua.Box(status.Target);
        public DynValue source => EntityLua.Box(status.Source);
        /// <summary>Ticks left until the instance runs out.</summary>
        public int time { get => status.TicksLeft; set => status.TicksLeft = value; }
        public float value { get => status.Value; set => status.Value = value; }
        public bool expired => status.Expired;

        /// <summary>The instance's script scratchpad - created lazily, the first time it is read.</summary>
        public Table vars
        {
            get
            {
                if (status.ScriptState is Table t) return t;
                // The table is made on the host of the target's world, so a status needs a target
                // with a world before vars is read.
                t = LuaHost.Of(status.Target.World).NewTable();
                status.ScriptState = t;
                return t;
            }
        }
    }
}
