using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Scripting
{
    // The authored content files as the loaders read them. Field names follow the JSON.

    /// <summary>A definition file's identity: the id is its file name, the path where it was read.</summary>
    public abstract class AssetJson
    {
        [JsonIgnore] public string id;
        [JsonIgnore] public string path;
    }

    /// <summary>What fighters and actors share: name, body and sprite.</summary>
    public class EntityJson : AssetJson
    {
        public string displayName;
        public float[] size;
        public string shape;
        public float? sizeMultiplier;
        public SpriteJson sprite;
        public bool shadow;
        public Dictionary<string, object> view;
    }

    /// <summary>classes/&lt;id&gt;.json, with its script classes/&lt;id&gt;.lua.</summary>
    public sealed class ClassJson : EntityJson
    {
        public string description;
        /// <summary>The tuning section the numbers default from; the class id when absent.</summary>
        public string tuning;
        public float? runSpeed;
        public float? maxHealth;
        public float? maxEnergy;
        public float? chargeTime;
        public float? damageMultiplier;
        public int stunRow;
        public bool nonCombatant;
        public bool bothButtons;
        public bool playable = true;
        public string deathEffect;
        public CollisionJson collision;
        public bool inheritBaseCollision = true;
    }

    /// <summary>actors/&lt;id&gt;.json, with an optional actors/&lt;id&gt;.lua.</summary>
    public sealed class ActorJson : EntityJson
    {
        public string tuning;
        /// <summary>"projectile", or anything else for an actor locked to its owner.</summary>
        public string movement;
        public float? damage, energy, force, forceDecay, time, speed;
        public int? immunityTime;
        public bool guardable = true;
        public bool reflectable;
        public string ownerSize;
        public bool boundsCheck;
        public bool persistentImmunity;
        public bool singleSidedSelfHit;
        public bool absoluteSize;
        public bool solid;
        public bool ghostVisible;
        public bool @static;
        public bool predictContact;
        public CollisionJson collision;
    }

    /// <summary>statuses/&lt;id&gt;.json, with its script statuses/&lt;id&gt;.lua.</summary>
    public sealed class StatusJson : AssetJson
    {
        public string stacking;
        public bool buff;
        public SpriteJson overlay;
        public string overlayAt;
        public float? overlayScale;
        public float? overlayAlpha;
        public string overlayTurn;
        public bool mountKey;
        public CastBarJson castBar;
        public bool replicate;

        public sealed class CastBarJson
        {
            /// <summary>A number of ticks, or a "section.key" tuning path.</summary>
            public JToken ticks;
            public float[] color;
        }
    }

    public sealed class SpriteJson
    {
        public string texture;
        public int frameWidth, frameHeight;
        public int columns, rows;
        public float[] origin;
        public float layer = 0.5f;
    }

    /// <summary>The tags a body wears, and the tags it collides with by team relation.</summary>
    public sealed class CollisionJson
    {
        public string[] tags;
        public string[] neutral;
        public string[] foe;
        public string[] friend;
    }

    /// <summary>arenas/&lt;id&gt;.json: the playing field, its spawns and placed objects, and the modes it offers.</summary>
    public sealed class ArenaJson : AssetJson
    {
        public string displayName;
        public int menuOrder;
        public bool selectable = true;
        /// <summary>x1, y1, x2, y2.</summary>
        public float[] bounds;
        /// <summary>One [x, y] per team, in team order.</summary>
        public float[][] spawns;
        /// <summary>Mode keys (built-in or this content's modes/&lt;id&gt;); none means the built-in modes.</summary>
        public string[] modes;
        public ArenaObjectJson[] objects;

        /// <summary>The field; 2400 by 1800 from the origin when the file gives no bounds.</summary>
        [JsonIgnore]
        public Rect Bounds => bounds is { Length: >= 4 }
            ? new Rect(bounds[0], bounds[1], bounds[2] - bounds[0], bounds[3] - bounds[1])
            : new Rect(0, 0, 2400, 1800);

        public List<Vector2> BuildSpawnPoints()
        {
            var points = new List<Vector2>();
            foreach (var s in spawns ?? Array.Empty<float[]>())
                if (s is { Length: >= 2 }) points.Add(new Vector2(s[0], s[1]));
            return points;
        }

        /// <summary>Whether the arena offers a built-in mode: all of them when it lists none.</summary>
        public bool Supports(MatchType type)
        {
            if (type == MatchType.Custom) return false;
            return modes == null || modes.Length == 0 || modes.Contains(MatchModes.Key(type), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Whether the arena offers this content mode: only when it lists it.</summary>
        public bool SupportsCustom(string modeId) =>
            modeId != null && modes != null && modes.Contains(modeId, StringComparer.OrdinalIgnoreCase);
    }

    public sealed class ArenaObjectJson
    {
        public string actor;
        public float x, y;
        public float rotation;
        /// <summary>Handed to the actor's onSpawn.</summary>
        public JToken args;
    }

    /// <summary>modes/&lt;id&gt;.json: a content mode's identity, rules and settings, with its script modes/&lt;id&gt;.lua.</summary>
    public sealed class ModeJson : AssetJson
    {
        public string displayName;
        public string description;
        public int menuOrder;
        public int teams;
        public bool killsScore;
        public bool lives;
        public int roundLives;
        public string lastStanding;
        public bool scoreEndsRound;
        public bool sides;
        public bool shuffleSpawns;
        public string respawn;
        public bool waitAtBase;
        public bool deathRing;
        public bool mounts = true;
        public bool bots = true;
        public int score = 1;
        public ModeSettingJson[] settings;
        public ClassHudJson hud;
        public ModeScreenJson[] screens;
        public JObject @lock;
    }

    /// <summary>One tunable number of a content mode: the room's value times factor sets (or scales) the tuning numbers it names.</summary>
    public sealed class ModeSettingJson
    {
        public string id;
        public string label;
        public int min, max, step = 1;
        public double factor = 1;
        public string[] set;
        public string[] scale;
        /// <summary>number, tenths or clock.</summary>
        public string format;

        /// <summary>A value as the room shows it.</summary>
        public string Shown(int value)
        {
            switch (format)
            {
                case "tenths": return (value / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
                case "clock": return (value / 60).ToString(CultureInfo.InvariantCulture) + ":" + (value % 60).ToString("00", CultureInfo.InvariantCulture);
                default: return value.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>A screen a mode opens on a hotkey.</summary>
    public sealed class ModeScreenJson
    {
        public string id;
        public string key;
        public string anchor;
        public float width, height;
        public float x, y;
        public HudWidgetJson[] widgets;
    }

    /// <summary>huds/&lt;class&gt;.json, or a mode's "hud": widgets fed by the hud() hook, and tooltips.</summary>
    public sealed class ClassHudJson
    {
        [JsonIgnore] public string id;
        [JsonIgnore] public string path;
        public string anchor;
        public HudWidgetJson[] widgets;
        public string[] abilities;
        public Dictionary<string, HudTooltipJson> tooltips;
    }

    public sealed class HudWidgetJson
    {
        public string type;
        /// <summary>The hud() key whose 0..1 number crops the widget.</summary>
        public string crop;
        /// <summary>A colour, or the hud() key that holds one.</summary>
        public JToken tint;
        /// <summary>The hud() key whose value the widget shows as text.</summary>
        public string text;
        public string tooltip;
        public string command;
        public string arg;
    }

    public sealed class HudTooltipJson
    {
        public string title;
        public string cooldown;
        public string key;
        public string description;
        public string description2;
    }

    public sealed class MenuJson : AssetJson { }

    /// <summary>A shell menu: its definition and the script that runs it.</summary>
    public sealed class MenuDef
    {
        public readonly MenuJson Json;
        public readonly MoonSharp.Interpreter.Table Module;
        public readonly LuaHost Lua;

        public MenuDef(MenuJson json, MoonSharp.Interpreter.Table module, LuaHost lua)
        {
            Json = json;
            Module = module;
            Lua = lua;
        }
    }

    public sealed class EffectJson { }

    public sealed class SoundJson { }
}
