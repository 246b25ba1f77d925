/*
 * Layout of a sprite sheet texture as a grid of equal frames, with a draw layer and an optional
 * origin.
 */
using UnityEngine;

namespace NoQuarter.Model
{
    public sealed class SpriteSheetDef
    {
        public string Texture;

        public int FrameWidth;

        public int FrameHeight;

        public int Columns = 1;

        public int Rows = 1;

        public float Layer = 0.5f;

        public Vector2? Origin;
    }
}
