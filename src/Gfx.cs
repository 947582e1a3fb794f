/*
 * The sheet's palette, after iOS's dark grouped look (an elevated sheet, lighter cards, system
 * tints), and the few shapes it is painted with: rounded, flat and round fills and a soft shadow.
 * Each shape is the white texture drawn tinted through Unity's rounded DrawTexture; its alpha is
 * multiplied by GUI.color.a, so the sheet's fade-in fades the paint too, and halved while
 * GUI.enabled is off.
 */
using UnityEngine;

namespace LateJoin
{
    internal static class Gfx
    {
        internal static readonly Color Rim = new Color(0.36f, 0.36f, 0.38f);
        internal static readonly Color Sheet = new Color(0.11f, 0.11f, 0.12f);
        internal static readonly Color Hair = new Color(0.24f, 0.24f, 0.26f);
        internal static readonly Color Sub = new Color(0.56f, 0.56f, 0.58f);
        internal static readonly Color Text = new Color(1f, 1f, 1f);
        internal static readonly Color Faint = new Color(0.92f, 0.92f, 0.96f, 0.3f);
        internal static readonly Color Green = new Color(0.19f, 0.82f, 0.35f);
        internal static readonly Color Red = new Color(1f, 0.27f, 0.23f);
        internal static readonly Color Yellow = new Color(1f, 0.84f, 0.04f);
        internal static readonly Color Orange = new Color(1f, 0.62f, 0.04f);
        internal static readonly Color Blue = new Color(0.04f, 0.52f, 1f);
        internal static readonly Color Pink = new Color(1f, 0.22f, 0.37f);
        internal static readonly Color Cell = new Color(0.17f, 0.17f, 0.18f);
        internal static readonly Color Track = new Color(0.28f, 0.28f, 0.3f);
        internal static readonly Color Thumb = new Color(1f, 1f, 1f);

        internal static void Fill(Rect r, Color color, float radius)
        {
            color.a *= GUI.color.a * (GUI.enabled ? 1f : 0.5f);
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, radius);
        }

        internal static void Flat(Rect r, Color color)
        {
            Fill(r, color, 0f);
        }

        internal static void Dot(Rect r, Color color)
        {
            Fill(r, color, r.width * 0.5f);
        }

        // Four black layers, each 3 px wider and a little lower, stacking darker toward the edge.
        internal static void Shadow(Rect r, float radius, float strength)
        {
            var black = new Color(0f, 0f, 0f, 0.06f * strength);
            for (int i = 1; i <= 4; i++)
            {
                float g = i * 3f;
                Fill(new Rect(r.x - g, r.y - g + 4, r.width + 2 * g, r.height + 2 * g), black, radius + g);
            }
        }
    }
}
