/*
 * The IMGUI widget kit behind the settings sheet, in the look of iOS Settings: grey section
 * headers and footers around rounded cards of rows split by hairlines, switches, a slider,
 * segmented controls, capsule and text buttons, text fields with a placeholder, and badges. Each
 * widget draws with GUI.Label and Gfx, reads clicks and drags from Event.current in the current
 * GUI space and uses the event it answers; disabled GUI (GUI.enabled off) takes no input. The
 * styles are built once, by Prepare or on first use of the class.
 */
using UnityEngine;

namespace LateJoin
{
    internal static class Ios
    {
        internal static GUIStyle Large, Body, BodyBold, Head, Value, Small, SmallWrap, CenterSmall;
        /// <summary>Set by Field while its field has keyboard focus; Panel clears it each frame.</summary>
        internal static bool FieldFocused;
        // Styles of the widgets' own texts; tint, chip, button and segment get their colour per call.
        private static GUIStyle tint, chip, button, segment, link, input, hint;

        static Ios()
        {
            Prepare();
        }

        internal static void Prepare()
        {
            if (Large != null)
            {
                return;
            }
            Large = Make(22, FontStyle.Bold, Gfx.Text, TextAnchor.MiddleLeft);
            Body = Make(15, FontStyle.Normal, Gfx.Text, TextAnchor.MiddleLeft);
            BodyBold = Make(15, FontStyle.Bold, Gfx.Text, TextAnchor.MiddleLeft);
            Head = Make(16, FontStyle.Bold, Gfx.Text, TextAnchor.MiddleLeft);
            Value = Make(15, FontStyle.Normal, Gfx.Sub, TextAnchor.MiddleRight);
            Small = Make(12, FontStyle.Normal, Gfx.Sub, TextAnchor.MiddleLeft);
            SmallWrap = Make(12, FontStyle.Normal, Gfx.Sub, TextAnchor.UpperLeft);
            SmallWrap.wordWrap = true;
            CenterSmall = Make(12, FontStyle.Normal, Gfx.Sub, TextAnchor.MiddleCenter);
            tint = Make(15, FontStyle.Normal, Gfx.Sub, TextAnchor.MiddleRight);
            chip = Make(12, FontStyle.Normal, Gfx.Text, TextAnchor.MiddleCenter);
            button = Make(15, FontStyle.Bold, Gfx.Text, TextAnchor.MiddleCenter);
            segment = Make(13, FontStyle.Bold, Gfx.Text, TextAnchor.MiddleCenter);
            link = Make(17, FontStyle.Bold, Gfx.Blue, TextAnchor.MiddleRight);
            input = Make(15, FontStyle.Normal, Gfx.Text, TextAnchor.MiddleLeft);
            hint = Make(15, FontStyle.Normal, Gfx.Faint, TextAnchor.MiddleLeft);
        }

        internal static GUIStyle Make(int size, FontStyle style, Color color, TextAnchor anchor)
        {
            var s = new GUIStyle
            {
                fontSize = size,
                fontStyle = style,
                alignment = anchor,
                clipping = TextClipping.Clip,
                richText = false,
            };
            s.normal.textColor = color;
            return s;
        }

        internal static void DropFocus()
        {
            GUI.FocusControl(null);
            GUIUtility.keyboardControl = 0;
        }

        internal static float Header(float x, float y, float w, string text)
        {
            GUI.Label(new Rect(x + 16, y + 12, w - 32, 18), text, Small);
            return y + 36;
        }

        internal static float Footer(float x, float y, float w, string text)
        {
            float h = SmallWrap.CalcHeight(new GUIContent(text), w - 32);
            GUI.Label(new Rect(x + 16, y + 6, w - 32, h), text, SmallWrap);
            return y + 6 + h + 10;
        }

        internal static Rect Group(float x, float y, float w, float[] heights)
        {
            float total = 0;
            foreach (float h in heights)
            {
                total += h;
            }
            var card = new Rect(x, y, w, total);
            Gfx.Fill(card, Gfx.Cell, 12);
            float line = y;
            for (int i = 0; i < heights.Length - 1; i++)
            {
                line += heights[i];
                Gfx.Flat(new Rect(x + 16, line, w - 16, 1), Gfx.Hair);
            }
            return card;
        }

        internal static Rect RowAt(Rect group, int index, float[] heights)
        {
            float y = group.y;
            for (int i = 0; i < index; i++)
            {
                y += heights[i];
            }
            return new Rect(group.x, y, group.width, heights[index]);
        }

        internal static void Label(Rect row, string text)
        {
            GUI.Label(new Rect(row.x + 16, row.y, row.width - 32, row.height), text, Body);
        }

        internal static void Right(Rect row, string text, Color color)
        {
            tint.normal.textColor = color;
            GUI.Label(new Rect(row.x + 16, row.y, row.width - 32, row.height), text, tint);
        }

        // The whole row is the hit target, as in iOS.
        internal static bool Switch(Rect row, string id, string label, bool value)
        {
            if (Clicked(row))
            {
                value = !value;
            }
            GUI.Label(new Rect(row.x + 16, row.y, row.width - 99, row.height), label, Body);
            var track = new Rect(row.xMax - 67, row.y + row.height * 0.5f - 15.5f, 51, 31);
            Gfx.Fill(track, value ? Gfx.Green : Gfx.Track, 15.5f);
            Gfx.Dot(new Rect(value ? track.xMax - 29 : track.x + 2, track.y + 2, 27, 27), Gfx.Thumb);
            return value;
        }

        // Label and value on top, the track below; a press or drag on the track sets the value.
        internal static float Slider(Rect row, string label, float value, float min, float max, float step, string shown)
        {
            var track = new Rect(row.x + 16, row.y + 44, row.width - 32, 4);
            var hit = new Rect(track.x - 12, track.y - 14, track.width + 24, 32);
            var e = Event.current;
            if (GUI.enabled && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
                && hit.Contains(e.mousePosition))
            {
                float v = min + Mathf.Clamp01((e.mousePosition.x - track.x) / track.width) * (max - min);
                if (step > 0)
                {
                    v = min + Mathf.Round((v - min) / step) * step;
                }
                value = Mathf.Clamp(v, min, max);
                e.Use();
            }
            GUI.Label(new Rect(row.x + 16, row.y + 6, row.width - 120, 26), label, Body);
            GUI.Label(new Rect(row.xMax - 116, row.y + 6, 100, 26), shown, Value);
            float knobX = track.x + track.width * (max > min ? Mathf.Clamp01((value - min) / (max - min)) : 0);
            Gfx.Fill(track, Gfx.Track, 2);
            Gfx.Fill(new Rect(track.x, track.y, knobX - track.x, track.height), Gfx.Blue, 2);
            Gfx.Dot(new Rect(knobX - 12, track.center.y - 12, 24, 24), Gfx.Thumb);
            return value;
        }

        internal static int Segmented(Rect r, string id, string first, string second, bool firstOn)
        {
            return SegmentedN(r, id, new[] { first, second }, firstOn ? 0 : 1);
        }

        internal static int SegmentedN(Rect r, string id, string[] items, int selected)
        {
            Gfx.Fill(r, Gfx.Track, 9);
            float w = r.width / items.Length;
            int picked = 0;
            for (int i = 0; i < items.Length; i++)
            {
                var seg = new Rect(r.x + i * w, r.y, w, r.height);
                if (i == selected)
                {
                    Gfx.Fill(new Rect(seg.x + 2, seg.y + 2, seg.width - 4, seg.height - 4), Gfx.Rim, 7);
                }
                segment.normal.textColor = i == selected ? Gfx.Text : Gfx.Sub;
                GUI.Label(seg, items[i], segment);
                if (Clicked(seg))
                {
                    picked = i + 1;
                }
            }
            return picked;
        }

        // Light fills get dark text; a disabled capsule is grey and ignores clicks.
        internal static bool Capsule(Rect r, string text, Color color, bool enabled = true)
        {
            bool on = enabled && GUI.enabled;
            Gfx.Fill(r, on ? color : Gfx.Track, r.height * 0.5f);
            float light = 0.299f * color.r + 0.587f * color.g + 0.114f * color.b;
            button.normal.textColor = !on ? Gfx.Sub : light > 0.6f ? Gfx.Sheet : Gfx.Text;
            button.fontSize = r.height < 30 ? 13 : 15;
            GUI.Label(r, text, button);
            return on && Clicked(r);
        }

        internal static bool TextButton(Rect r, string text)
        {
            GUI.Label(r, text, link);
            return Clicked(r);
        }

        internal static string Field(Rect r, string id, string value, int max, string placeholder)
        {
            Gfx.Fill(r, Gfx.Track, 8);
            var inner = new Rect(r.x + 10, r.y, r.width - 20, r.height);
            GUI.SetNextControlName("lj_" + id);
            value = GUI.TextField(inner, value ?? "", max, input);
            // Drawn on every pass, after the field, so later controls keep their ids.
            GUI.Label(inner, value.Length == 0 ? placeholder : "", hint);
            if (GUI.GetNameOfFocusedControl() == "lj_" + id)
            {
                FieldFocused = true;
            }
            return value;
        }

        internal static bool Clicked(Rect r)
        {
            var e = Event.current;
            if (GUI.enabled && e != null && e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            {
                e.Use();
                return true;
            }
            return false;
        }

        internal static float Badge(float x, float y, string text, Color color)
        {
            float w = CenterSmall.CalcSize(new GUIContent(text)).x + 20;
            var r = new Rect(x, y, w, 20);
            Gfx.Fill(r, new Color(color.r, color.g, color.b, 0.18f), 6);
            chip.normal.textColor = color;
            GUI.Label(r, text, chip);
            return w + 6;
        }
    }
}
