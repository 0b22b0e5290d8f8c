/*
 * Draws a paged revive menu and a short centered hint line with Unity's immediate-mode GUI, beside
 * the layout menu that Plugin.OnGUI draws. DrawPaged lays out a centered panel whose height
 * follows the row count. It shows at most twelve rows, starting from a row derived from the scroll
 * offset, and adds a footer for the revive-all action. Row labels number characters by their index
 * in the shared list, which is the same index the selection keys use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ReviveOthersFix
{
    internal static partial class ReviveMenu
    {
        private const float Width = 360f;
        private const float Pad = 12f;
        private const float RowHeight = 30f;
        /// <summary>
        /// Rows past this limit are reached only by scrolling.
        /// </summary>
        private const int MaxVisibleRows = 12;

        private static GUIStyle _title;
        private static GUIStyle _rowOn;
        private static GUIStyle _rowOff;
        private static GUIStyle _detail;
        private static GUIStyle _hint;

        private static Texture2D _bg;
        private static Texture2D _border;
        private static Texture2D _rowBg;
        private static Texture2D _allBg;

        internal static void DrawPaged(List<Character> targets, ref Vector2 scroll)
        {
            EnsureStyles();

            int count = targets.Count;
            int visible = Mathf.Min(count, MaxVisibleRows);
            float listH = visible * RowHeight;

            // Sums top and bottom padding, title, key hint, gap, rows, bottom hint and footer. With
            // 3 targets that is 24 + 28 + 22 + 6 + 90 + 24 + 30 = 224 px; with 15 targets the rows
            // stop at 12 (360 px) and 14 px more make 508 px.
            float height = Pad * 2f + 28f + 22f + 6f + listH + 24f + 30f;
            if (count > MaxVisibleRows)
                height += 14f;

            // Recentered on every draw, so it follows the current screen size.
            float x = (Screen.width - Width) * 0.5f;
            float y = (Screen.height - height) * 0.5f;

            GUI.color = new Color(0f, 0f, 0f, 0.92f);
            GUI.Box(new Rect(x, y, Width, height), GUIContent.none);
            GUI.color = Color.white;

            var bg = Solid(ref _bg, new Color(0.06f, 0.06f, 0.12f, 0.96f));
            var border = Solid(ref _border, new Color(0.78f, 0.56f, 0.18f, 1f));

            GUI.DrawTexture(new Rect(x - 2f, y - 2f, Width + 4f, height + 4f), border);
            GUI.DrawTexture(new Rect(x, y, Width, height), bg);

            float cx = x + Pad;
            float cy = y + Pad;

            GUI.Label(new Rect(cx, cy, Width - Pad * 2f, 28f), "复活队友", _title);
            cy += 28f;

            if (count > 0)
            {
                GUI.Label(new Rect(cx, cy, Width - Pad * 2f, 22f),
                          $"按数字键 1-{visible} 快速选择；点击或按键均可",
                          _hint);
                cy += 22f;
            }
            cy += 6f;

            if (count == 0)
            {
                GUI.Label(new Rect(cx, cy, Width - Pad * 2f, 24f), "（没有需要复活的队友）", _rowOff);
                cy += 30f;
            }
            else
            {
                // The first shown row is scroll.y / RowHeight rounded down, clamped so the window
                // never runs past the end. With 15 targets and scroll.y = 130, the floor is 4,
                // which clamps to 15 - 12 = 3, showing entries 4 to 15.
                int first = Mathf.Clamp(Mathf.FloorToInt(scroll.y / RowHeight), 0, Mathf.Max(0, count - visible));
                for (int n = 0; n < visible; n++)
                {
                    int i = first + n;
                    var character = targets[i];

                    var row = new Rect(cx, cy, Width - Pad * 2f, RowHeight - 2f);

                    var rowBg = Solid(ref _rowBg, new Color(0.09f, 0.09f, 0.16f, 0.6f));
                    GUI.DrawTexture(row, rowBg);

                    // The number is the index into targets plus one, not the visible position, so
                    // it stays tied to the same character while the list scrolls.
                    string label = $"{i + 1}. {Clean(character.characterName)}  [{Describe(character)}]";
                    GUI.Label(new Rect(cx + 6f, cy + 5f, Width - Pad * 2f - 12f, RowHeight), label, _rowOn);

                    cy += RowHeight;
                }
            }

            // 菜单底部一键批量按钮，绑定数字键 0。
            // Uses the bright style when at least one target passes CanRevive. An empty list
            // passes null, which CanRevive rejects; HasAny also finds nothing, so the footer stays
            // dim.
            bool any = ReviveLogic.CanRevive(
                count > 0 ? targets[0] : null, out _) || HasAny(targets);
            var allText = count > 0 ? "一键复活全部  〔0〕" : "（没有需要复活的队友）";
            var allRect = new Rect(cx, y + height - Pad - 30f, Width - Pad * 2f, 30f);
            var allStyle = any ? _rowOn : _rowOff;
            var allBg = Solid(ref _allBg, new Color(0.15f, 0.5f, 0.2f, 0.35f));
            GUI.DrawTexture(allRect, allBg);
            GUI.Label(new Rect(allRect.x + 8f, allRect.y + 6f, allRect.width - 16f, 24f),
                      allText, allStyle);

            var hint = "Home 打开/关闭菜单    ESC 关闭菜单    ↑↓ 滚动列表    0 一键复活全部";
            var hintRect = new Rect(cx, y + height - Pad - 54f, Width - Pad * 2f, 24f);
            GUI.Label(hintRect, hint, _hint);
        }

        /// <summary>名单里至少有一个可复活的人时，「一键全部」才值得点。</summary>
        private static bool HasAny(List<Character> targets)
        {
            for (int i = 0; i < targets.Count; i++)
                if (ReviveLogic.CanRevive(targets[i], out _))
                    return true;
            return false;
        }

        /// <summary>
        /// Makes the one-pixel texture of this color on the first draw and reuses it afterwards, so
        /// drawing allocates no new texture.
        /// </summary>
        private static Texture2D Solid(ref Texture2D texture, Color color)
        {
            if (texture == null)
            {
                texture = new Texture2D(1, 1);
                texture.SetPixel(0, 0, color);
                texture.Apply();
            }
            return texture;
        }

        internal static void DrawCenteredHint(string text, bool isError)
        {
            EnsureStyles();

            var prefix = isError ? "【注意】" : "【提示】";
            var style = isError ? _detail : _hint;
            GUI.Label(new Rect((Screen.width - 800f) * 0.5f, 24f, 800f, 26f), prefix + text, style);
        }

        /// <summary>
        /// Built once, on the first draw, by copying GUI.skin.label. A non-null _title marks all
        /// five styles as ready, so they must all be assigned together.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_title != null)
                return;

            _title = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
            };
            _title.normal.textColor = new Color(0.95f, 0.8f, 0.35f);

            _rowOn = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                clipping = TextClipping.Clip,
            };
            _rowOn.normal.textColor = new Color(0.9f, 0.92f, 1f);

            _rowOff = new GUIStyle(_rowOn)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleCenter,
            };
            _rowOff.normal.textColor = new Color(0.55f, 0.55f, 0.62f);

            _detail = new GUIStyle(_rowOff)
            {
                fontSize = 12,
                fontStyle = FontStyle.Italic,
            };

            _hint = new GUIStyle(_rowOff)
            {
                fontSize = 12,
                fontStyle = FontStyle.Italic,
            };
        }

        /// <summary>
        /// Names of up to 14 characters show whole; longer ones keep the first 14 and gain a dot,
        /// so a 20-character name becomes 15 characters. Null or empty gives a fixed placeholder.
        /// </summary>
        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "无名";
            return name.Length <= 14 ? name : name.Substring(0, 14) + ".";
        }

        /// <summary>
        /// Checks run from dead to passedOut, so a character flagged both dead and passedOut reads
        /// as dead. Only when none apply does IsGhost choose between ghost and alive.
        /// </summary>
        internal static string Describe(Character character)
        {
            var data = character.data;
            if (data == null)
                return "data missing";

            if (data.dead)
                return "dead";

            if (data.fullyPassedOut)
                return "fullyPassedOut";

            if (data.passedOut)
                return "passedOut";

            return character.IsGhost ? "ghost" : "alive";
        }
    }
}
