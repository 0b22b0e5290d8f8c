/*
 * Draws the centred revive panel with Unity IMGUI on each GUI pass: a dark backdrop, a title, a
 * scrollable target list, key hints and a close button, plus a separate outlined hint label in the
 * top-left. Draw hides the menu by clearing Plugin.MenuVisible whenever the local character is
 * missing or not awake. The caller owns the scroll position and passes it by ref, so it survives
 * between frames. The top button calls Plugin.DoReviveAll, and a row click hides the menu and
 * calls ReviveLogic.ReviveOne for that character. Rows recheck NeedsRevive, so a teammate who
 * recovered since the list was built drops out without a rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReviveOthersFix;

/// <summary>
/// 复活菜单视图，居中显示。
///
/// 这里只做显示；点选后交给 Plugin / ReviveLogic 去复活。
/// </summary>
internal static partial class ReviveMenu
{
    private const float PanelWidth = 400f;
    private const float PanelHeight = 430f;
    private const float ListHeight = 250f;

    internal static void Draw(List<Character> targets, ref Vector2 scroll)
    {
        Character self = Character.localCharacter;
        if (self == null || self.data == null || !Plugin.IsAwake(self))
        {
            // 本人角色不存在或不清醒时，菜单没有意义。关掉。
            Plugin.MenuVisible = false;
            return;
        }

        // Example: on a 1920x1080 screen the 400x430 panel starts at (760, 325).
        Rect panel = new((Screen.width - PanelWidth) / 2f, (Screen.height - PanelHeight) / 2f, PanelWidth, PanelHeight);

        // 自绘背景取代游戏自己的菜单皮肤，文字一直是白色、背景一直是黑色。
        Color prevColor = GUI.color;
        // GUI.color tints the white texture into a black panel at 0.88 alpha. The previous color
        // is restored so later widgets are not tinted.
        GUI.color = new Color(0f, 0f, 0f, 0.88f);
        GUI.DrawTexture(panel, Texture2D.whiteTexture);
        GUI.color = prevColor;

        GUILayout.BeginArea(panel);
        // EndArea sits in the finally block, so a throw while drawing still closes the area opened
        // by BeginArea.
        try
        {
            GUILayout.Space(6f);
            GUILayout.Label("<b>复活队友</b>", Style(18));
            GUILayout.Label("选中的人会复活到 <color=#8ee8ff>你</color> 身边", Style(12));

            // Unity 的 Space 参数是「像素」，GUI 要原始像素尺寸。
            GUILayout.Space(4f);

            DrawList(targets, self, ref scroll);

            GUILayout.Space(4f);
            GUILayout.Label("<size=10>选择：点击列表项 或 按数字/字母键 [1-9 Q-P]</size>", Style(10));
            GUILayout.Label("<size=10>翻页：↑↓ 逐行 / PageUp Down 大幅 / 鼠标滚轮</size>", Style(10));
            GUILayout.Label("<size=10>H=高度 距离=直线距离 关闭：ESC 或再次按菜单键</size>", Style(10));
            GUILayout.Space(2f);

            if (GUILayout.Button("关闭 (ESC)", Style(12), GUILayout.Height(26f)))
            {
                Plugin.MenuVisible = false;
            }
        }
        finally
        {
            GUILayout.EndArea();
        }
    }

    private static void DrawList(List<Character> targets, Character local, ref Vector2 scroll)
    {
        if (targets.Count == 0)
        {
            GUILayout.Label("没有可复活的目标", Style(14));
            return;
        }

        // The list area is fixed at ListHeight, and the finally block keeps BeginScrollView and
        // EndScrollView paired even on the early return after revive-all.
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(ListHeight));
        try
        {
            // 每帧枚举一份快照，不要在枚举另一个随时被 Photon 清理的池时调用它——
            // 按钮回调会执行 RPC，RPC 可能触发池变更，所以这里先把列表冻住。
            Character[] snapshot = targets.ToArray();

            // The count uses the same NeedsRevive filter as the rows, so the number on the button
            // matches the rows drawn below it.
            int revivableCount = CountRevivable(snapshot);
            // 一键全复活，放在最顶端，不用滚动就能找到。
            if (GUILayout.Button($"<b>[0]</b>  <color=#9fe8a8>复活全部</color>  <size=11><color=#c8c8c8>（{revivableCount} 人）</color></size>", Style(14), GUILayout.Height(32f)))
            {
                Plugin.DoReviveAll();
                // No row buttons are drawn on the pass where revive-all was clicked. The menu is
                // not hidden here.
                return;
            }
            GUILayout.Space(2f);

            for (int i = 0; i < snapshot.Length; i++)
            {
                Character c = snapshot[i];
                if (c == null || c.data == null || !TargetCollector.NeedsRevive(c))
                {
                    continue;
                }

                // The label comes from the snapshot index, so skipped rows leave gaps in the
                // numbering, and rows past the end of SelectKeys show '-'. The Alpha prefix is
                // stripped, so a name such as Alpha1 displays as 1.
                string key = i < Plugin.SelectKeys.Length ? Plugin.SelectKeys[i].ToString().Replace("Alpha", string.Empty) : "-";
                string name = c.characterName ?? "(未知)";
                string status = TargetCollector.StatusLabel(c);
                string extra = Describe(c, local);

                // 按钮里带编号：鼠标和键盘指的都是同一个编号。
                if (GUILayout.Button($"<b>[{key}]</b>  {name}{status}{extra}", Style(14), GUILayout.Height(32f)))
                {
                    // The menu is hidden before the revive call, so it is already closed whatever
                    // ReviveOne does.
                    Plugin.MenuVisible = false;
                    ReviveLogic.ReviveOne(c);
                }

                GUILayout.Space(2f);
            }
        }
        finally
        {
            GUILayout.EndScrollView();
        }
    }

    private static int CountRevivable(Character[] snapshot)
    {
        int count = 0;
        for (int i = 0; i < snapshot.Length; i++)
        {
            Character c = snapshot[i];
            if (c != null && c.data != null && TargetCollector.NeedsRevive(c))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Height and distance are rounded to whole metres by F0. An invalid target position gets a
    /// grey unknown tag, and if only the local position is invalid the distance is left out. Any
    /// exception returns the text built so far.
    /// </summary>
    private static string Describe(Character c, Character local)
    {
        string extra = string.Empty;
        try
        {
            Vector3 p = c.VirtualCenter;
            if (IsSane(p))
            {
                extra += $"  H:{p.y:F0}m";
                Vector3 lp = local.VirtualCenter;
                if (IsSane(lp))
                {
                    extra += $"  距离:{Vector3.Distance(lp, p):F0}m";
                }
            }
            else
            {
                extra += "  <color=#8a8a8a>位置未知</color>";
            }
        }
        catch
        {
        }

        return extra;
    }

    /// <summary>
    /// Rejects NaN, infinite or below -50 positions, and anything within 500 units of the listed
    /// coordinate. Example: (0, 4800, -4900) is about 224 away from it, so it is rejected.
    /// </summary>
    private static bool IsSane(Vector3 v)
    {
        if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z))
        {
            return false;
        }

        if (float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))
        {
            return false;
        }

        if (v.y < -50f)
        {
            return false;
        }

        // (0,5000,-5000) 这种常见默认/异常坐标视为无效。
        if (Vector3.Distance(v, new Vector3(0f, 5000f, -5000f)) < 500f)
        {
            return false;
        }

        return true;
    }

    /// <summary>左上角的提示文字（复活成功/失败），带黑色描边。</summary>
    internal static void DrawHint(string text, bool isError)
    {
        // The style is rebuilt on every call, and every label uses a 1200x60 rect so long messages
        // are not clipped.
        GUIStyle style = new(GUI.skin.label) { fontSize = 32, fontStyle = FontStyle.Bold };
        Color main = isError ? new Color(1f, 0.5f, 0.5f) : new Color(0.6f, 1f, 0.6f);

        // 黑色描边 + 彩色正文：不论背景亮暗都清楚。
        Color prev = GUI.color;
        // Two black copies, offset two pixels down-right and up-left, sit under the colored text
        // drawn at the middle position, which makes the outline.
        GUI.color = Color.black;
        GUI.Label(new Rect(22f, 22f, 1200f, 60f), text, style);
        GUI.Label(new Rect(18f, 18f, 1200f, 60f), text, style);
        GUI.color = main;
        GUI.Label(new Rect(20f, 20f, 1200f, 60f), text, style);
        GUI.color = prev;
    }

    /// <summary>
    /// Only the font size varies between calls. Hover text turns yellow under the pointer.
    /// </summary>
    private static GUIStyle Style(int size)
    {
        // 每次自己建样式（不走 skin 默认值）：别人的界面换了，
        // 这块始终是白字。richText 打开，<b> 生效。
        return new GUIStyle(GUI.skin.label)
        {
            fontSize = size,
            fontStyle = FontStyle.Bold,
            richText = true,
            normal = { textColor = Color.white },
            hover = { textColor = Color.yellow }
        };
    }
}
