/*
 * Shared template for entity kinds. Entity.InitFromDef copies BaseSize, Shape and SizeMultiplier
 * from it, and Sanitize falls back to these values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    public abstract class EntityDef
    {
        public string Id;

        public string DisplayName;

        public Vector2 BaseSize;

        public ShapeKind Shape;

        public SpriteSheetDef Sprite;

        public bool Shadow;

        public CollisionProfile Collision = CollisionProfile.None;

        public float SizeMultiplier = 1f;

        public Dictionary<string, object> ViewHints = new Dictionary<string, object>();
    }
}
