/*
 * Template for a timed status effect: behaviour hooks, how copies stack, and overlay and cast bar
 * display. HasCastBar is true when either a tick count or a tuning name is set.
 */
namespace NoQuarter.Model
{
    public sealed class StatusDef
    {
        public string Id;

        public IStatusBehaviour Behaviour;

        public StatusStacking Stacking;

        public bool IsBuff;

        public SpriteSheetDef Overlay;

        public bool OverlayOnBody;

        public bool OverlayFollowsMovement;

        public float OverlayScale = 0.5f;

        public float OverlayAlpha = 0.5f;

        public bool TakesMountKey;

        public bool Replicated;

        public float CastBarTicks;

        public string CastBarTuning;

        public float[] CastBarColor;

        public bool HasCastBar => CastBarTicks > 0f || !string.IsNullOrEmpty(CastBarTuning);
    }
}
