/*
 * Rebuilds a caller-owned list of teammates who need reviving from a snapshot of all character
 * instances. Each instance goes through a chain of checks, and the ones that pass are sorted by
 * name, ignoring case. NeedsRevive decides which down states count, and the half-downed passedOut
 * state counts only when IncludeHalfDowned is on. The menu also calls it and StatusLabel on every
 * row. With LogRevive on, each instance other than self gets a logged accept or skip line with a
 * state summary. Read failures are caught and logged, so the list ends up partial or empty instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReviveOthersFix;

/// <summary>
/// 收集当前「需要复活」的队友。
///
/// 读的是游戏本身的数据定义（dead / fullyPassedOut / passedOut / IsGhost），
/// 读不到就失败安全：跳过该角色，而不是瞎复活。
/// </summary>
internal static class TargetCollector
{
    /// <summary>
    /// The list is cleared first, so an early return (no local character, or a failed snapshot)
    /// leaves the caller with an empty list rather than stale targets.
    /// </summary>
    internal static void Rebuild(List<Character> into)
    {
        into.Clear();
        Character self = Character.localCharacter;
        if (self == null || self.data == null)
        {
            return;
        }

        // AllCharacters 是静态属性，枚举前先快照一份——Photon 对象池在收集时可能因为断线/清理而修改实例列表。
        Character[] snapshot;
        try
        {
            snapshot = Character.AllCharacters.ToArray();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[target] 读取 AllCharacters 失败: " + ex.Message);
            return;
        }

        try
        {
            if (Plugin.LogRevive.Value)
            {
                int reported = 0;
                // The room player count only feeds the log line, and any failure reading the room
                // falls back to 0.
                try { reported = Photon.Pun.PhotonNetwork.CurrentRoom?.PlayerCount ?? 0; } catch { }
                Plugin.Log?.LogInfo($"[target] 扫描 {snapshot.Length} 个角色实例，房间玩家数 {reported}（含自己）");
            }

            foreach (Character c in snapshot)
            {
                if (!IsUsableTarget(c, self, out string reason))
                {
                    // Null instances and self are skipped silently, so the log lists only other
                    // characters.
                    if (Plugin.LogRevive.Value && c != null && c != self)
                    {
                        Plugin.Log?.LogInfo("[target] 跳过 " + Describe(c) + ": " + reason);
                    }
                    continue;
                }

                if (Plugin.LogRevive.Value)
                {
                    Plugin.Log?.LogInfo("[target] 收录 " + Describe(c));
                }
                into.Add(c);
            }

            // A null name sorts as an empty string, so unnamed characters come first. The menu's
            // key labels follow this order.
            into.Sort((a, b) => string.Compare(a.characterName ?? string.Empty, b.characterName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            if (Plugin.LogRevive.Value)
            {
                Plugin.Log?.LogInfo($"[target] 收集到 {into.Count} 名待救队友");
            }
        }
        catch (Exception ex)
        {
            // An exception part-way leaves the targets added so far in the list, possibly
            // unsorted.
            Plugin.Log?.LogError("[target] 收集目标失败: " + ex);
        }
    }

    /// <summary>
    /// The first failing check sets the reason and returns false, so each skipped character reports
    /// exactly one reason. The reason stays empty only on success.
    /// </summary>
    private static bool IsUsableTarget(Character c, Character local, out string reason)
    {
        reason = string.Empty;

        if (c == null)
        {
            reason = "实例为空";
            return false;
        }

        if (c.data == null)
        {
            reason = "数据未加载";
            return false;
        }

        if (c == local)
        {
            reason = "是自己";
            return false;
        }

        if (!c.IsPlayerControlled)
        {
            reason = "不是玩家角色";
            return false;
        }

        if (c.photonView == null)
        {
            reason = "没有 PhotonView";
            return false;
        }

        // The down-state check runs before the active check, so a character that is both healthy
        // and inactive is reported as not needing revival.
        if (!NeedsRevive(c))
        {
            reason = "当前无需复活（不在 dead / 昏迷列表里）";
            return false;
        }

        // 不查 activeSelf：某些房间状态下角色会被临时藏起来，但数据里仍然有效。
        try
        {
            if (!c.gameObject.activeInHierarchy)
            {
                reason = "实例未激活";
                return false;
            }
        }
        catch
        {
            reason = "读取 activeInHierarchy 失败";
            return false;
        }

        return true;
    }

    private static string Describe(Character c)
    {
        try
        {
            CharacterData d = c.data;
            string name = c.characterName ?? "(未命名)";
            if (d == null)
            {
                return name + "(data=null)";
            }

            // photonView / IsGhost 可能会因为角色正在被 destroy 而抛异常，降级处理。
            string ghost;
            // Each risky read has its own try, so one failure shows as ? instead of losing the
            // whole summary line.
            try { ghost = c.IsGhost ? "Y" : "N"; } catch { ghost = "?"; }
            string owner;
            try { owner = c.photonView?.Owner != null ? "Y" : "N"; } catch { owner = "?"; }
            return $"{name} dead={d.dead} fpo={d.fullyPassedOut} po={d.passedOut} " +
                   $"ctl={c.IsPlayerControlled} ghost={ghost} owner={owner}";
        }
        catch (Exception ex)
        {
            return "(读状态失败: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// Example: dead=false, fullyPassedOut=false and passedOut=true returns true only when
    /// IncludeHalfDowned is on. Dead or fullyPassedOut alone always returns true.
    /// </summary>
    internal static bool NeedsRevive(Character c)
    {
        if (c == null || c.data == null)
        {
            return false;
        }

        CharacterData d = c.data;
        if (d.dead)
        {
            return true;
        }

        if (d.fullyPassedOut)
        {
            return true;
        }

        return d.passedOut && Plugin.IncludeHalfDowned.Value;
    }

    /// <summary>
    /// The ghost tag wins over every other state. A character in none of the states, or whose data
    /// read throws (including null data), gets an empty string.
    /// </summary>
    internal static string StatusLabel(Character c)
    {
        try
        {
            CharacterData d = c.data;
            try
            {
                if (c.IsGhost)
                {
                    return " <color=#b39ddb>[幽灵]</color>";
                }
            }
            catch
            {
            }

            if (d.dead)
            {
                return " <color=#ff6b6b>[死亡]</color>";
            }

            if (d.fullyPassedOut)
            {
                return " <color=#ffaa00>[昏迷]</color>";
            }

            if (d.passedOut)
            {
                return " <color=#ffd93d>[半昏迷]</color>";
            }
        }
        catch
        {
            // 菜单里每帧会调用一次，这里不要因为读状态失败就让整个 UI 抛异常。
        }

        return string.Empty;
    }
}
