/*
 * Returns an idle input that keeps the fighter where it stands, aimed at the centre of the world's
 * configured bounds.
 */
using UnityEngine;

namespace NoQuarter.Model
{
    /// The practice dummy: stands still, never fires.
    public sealed class DummyBrain : BotBrain
    {
        public override InputFrame Think(Fighter self, World world)
        {
            var center = world.Config.Bounds.center;
            return InputFrame.Idle(self.Position, SimMath.Angle(center - self.Position));
        }
    }
}
