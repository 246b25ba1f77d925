/*
 * Central caps the simulation uses, plus helpers that keep floats and labels within them.
 */
using System.Text;
using UnityEngine;

namespace NoQuarter.Model
{
    public static class SimLimits
    {
        public const float BoundsMargin = 1600f;

        public const float MaxFinalSize = 16f;

        public const int MaxActors = 1000;

        public const int MaxEventsPerTick = 512;

        public const int MaxLabelBytes = 24;

        public const int MaxCellsPerEntity = 256;

        public const int MaxForces = 64;

        public const int MaxLoopCount = 600;

        public const int FirstProvisionalId = 1 << 30;

        public const int MaxSpawnKeyDepth = 8;

        public const int MaxNpcs = 96;

        /// <summary>
        /// True only for values that are neither NaN nor infinite.
        /// </summary>
        public static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// NaN maps to 1, negatives to 0, and anything above 600 to 600.
        /// </summary>
        public static float ClampTimeScale(float scale)
        {
            if (float.IsNaN(scale))
            {
                return 1f;
            }
            if (scale < 0f)
            {
                return 0f;
            }
            if (scale > 600f)
            {
                return 600f;
            }
            return scale;
        }

        /// <summary>
        /// Trims a label to at most MaxLabelBytes UTF-8 bytes without splitting a surrogate pair. A
        /// UTF-16 char takes at most 3 UTF-8 bytes, so a string of eight or fewer chars returns
        /// unchanged without counting.
        /// </summary>
        public static string CapLabel(string text)
        {
            if (text == null)
            {
                return null;
            }
            if (text.Length * 3 <= MaxLabelBytes)
            {
                return text;
            }
            if (Encoding.UTF8.GetByteCount(text) <= MaxLabelBytes)
            {
                return text;
            }
            int bytes = 0;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                bool pair = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
                // UTF-8 cost of each char: 1 byte below 128, 2 below 2048, 3 otherwise, and 4 for
                // a surrogate pair. Example: ten 3-byte chars stop after eight, at 24 bytes.
                int cost = pair ? 4 : (c < 128 ? 1 : c < 2048 ? 2 : 3);
                if (bytes + cost > MaxLabelBytes)
                {
                    break;
                }
                bytes += cost;
                i += pair ? 2 : 1;
            }
            return text.Substring(0, i);
        }
    }
}
