using MoonSharp.Interpreter;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// <summary>UserData for a script's `input` table during a brain(f) update: read from an input
    /// frame and written back to one.</summary>
    public sealed class InputLua
    {
        public float moveX, moveY;
        public int action;
        public float aimX, aimY;
        public float facing;

        /// <summary>
        /// Hidden from Lua: only the host copies a frame in before brain(f) and out after it.
        /// </summary>
        [MoonSharpHidden]
        public static InputLua From(in InputFrame f) => new InputLua
        {
            moveX = f.MoveX, moveY = f.MoveY, action = f.Action,
            aimX = f.Aim.x, aimY = f.Aim.y, facing = f.Facing,
        };

        [MoonSharpHidden]
        public void WriteTo(ref InputFrame f)
        {
            f.MoveX = moveX; f.MoveY = moveY; f.Action = action;
            // Script changes reach the frame only through this call; without it, edits to `input`
            // are lost.
            f.Aim = new UnityEngine.Vector2(aimX, aimY); f.Facing = facing;
        }
    }
}
