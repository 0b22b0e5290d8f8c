/*
 * Performs revives. Both entry points first confirm that the local player is loaded, awake and off
 * cooldown. They then filter targets through CanRevive, find a landing point and send the revive
 * RPC to every client. Landing points come from AnchorSolver beside the local player; if that
 * fails, a downward ray under the player is used, raised by ReviveOffsetUp. In a batch, Spread
 * pushes each point onto a ring so revived players do not overlap. LastRevive is set only after at
 * least one RPC is sent, so refused or failed attempts do not start the cooldown.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace ReviveOthersFix
{
    internal static class ReviveLogic
    {
        /// <summary>
        /// Layer names are looked up on every read. This mask is used only by the fallback ground
        /// ray; AnchorSolver uses the game's terrainMapMask.
        /// </summary>
        private static LayerMask GroundMask => LayerMask.GetMask(
            "Terrain", "Map", "Default", "Prop");

        /// <summary>立刻复活单个目标。</summary>
        internal static void ReviveOne(Character target)
        {
            var local = ResolveSelf(out string reason);
            if (local == null)
            {
                Plugin.Hint(reason, true);
                return;
            }

            if (!CanRevive(target, out string blocked))
            {
                Plugin.Hint(blocked, true);
                return;
            }

            // Index 0 of a count of 1 makes Spread return the point unchanged, so a single revive
            // lands exactly at the resolved point.
            if (!TryResolvePosition(
                    local, target, 0, 1, out var position, out string posReason))
            {
                Plugin.Hint(posReason, true);
                Plugin.Log?.LogWarning($"[revive] 落点校验失败: {posReason}");
                return;
            }

            if (!Issue(target, position))
            {
                Plugin.Hint("复活请求发送失败，详见日志", true);
                return;
            }

            Plugin.LastRevive = Time.time;
            Plugin.Hint($"已把 [{target.characterName}] 拉回身边", false);
            if (Plugin.LogRevive.Value)
                Plugin.Log?.LogInfo($"[revive] 单目标完成: '{target.characterName}'");
        }

        /// <summary>
        /// 一键复活名单内所有可复活的队友(菜单会先重建名单)。
        /// </summary>
        internal static void ReviveAll(IReadOnlyList<Character> targets)
        {
            // The awake and cooldown checks run once for the whole batch, not per target.
            var local = ResolveSelf(out string reason);
            if (local == null)
            {
                Plugin.Hint(reason, true);
                return;
            }

            // Filtering comes before positions, so the count passed to Spread is the number of
            // targets actually placed around the ring.
            var eligible = new List<Character>();
            for (int i = 0; i < targets.Count; i++)
            {
                var candidate = targets[i];
                if (CanRevive(candidate, out _))
                    eligible.Add(candidate);
            }

            if (eligible.Count == 0)
            {
                Plugin.Hint("名单里没有可复活的队友", true);
                return;
            }

            int issued = 0;
            int skipped = 0;
            // Each eligible target keeps its own slot i on the ring; a skipped target leaves its
            // slot empty instead of handing it on.
            for (int i = 0; i < eligible.Count; i++)
            {
                if (!TryResolvePosition(local, eligible[i], i, eligible.Count,
                        out var position, out string posReason))
                {
                    skipped++;
                    Plugin.Log?.LogWarning(
                        $"[revive] '{eligible[i].characterName}' 落点校验失败: {posReason}");
                }
                else if (Issue(eligible[i], position))
                {
                    issued++;
                }
            }

            if (issued == 0)
            {
                Plugin.Hint("复活请求全部失败，详见日志", true);
                return;
            }

            Plugin.LastRevive = Time.time;
            // With eligible 5, skipped 1 and issued 4, the skipped-count text shows. With eligible
            // 5, skipped 0 and issued 4, one send threw. When all are issued, the all-revived text
            // shows.
            Plugin.Hint(skipped > 0
                    ? $"已复活 {issued}/{eligible.Count} 名队友（{skipped} 名因落点无效跳过）"
                    : issued == eligible.Count
                        ? $"已复活全部 {issued} 名队友"
                        : $"已复活 {issued}/{eligible.Count} 名队友（其余发送失败）",
                false);
            if (Plugin.LogRevive.Value)
                Plugin.Log?.LogInfo($"[revive] 批量完成: {issued}/{eligible.Count}");
        }

        private static Character ResolveSelf(out string reason)
        {
            reason = string.Empty;

            var local = Character.localCharacter;
            if (local == null || local.data == null)
            {
                reason = "本地角色尚未加载";
                return null;
            }

            if (!Plugin.IsAwake(local))
            {
                reason = "你当前处于倒地/昏迷/死亡状态，无法复活他人";
                return null;
            }

            // A negative Cooldown is treated as 0. For example, with Cooldown 1.5, a last revive
            // at t = 10 and a press at t = 10.6, elapsed is 0.6 < 1.5, so the player is told 0.9 s
            // remain.
            float cooldown = Mathf.Max(0f, Plugin.Cooldown.Value);
            float elapsed = Time.time - Plugin.LastRevive;
            if (elapsed < cooldown)
            {
                reason = $"冷却中，还需 {cooldown - elapsed:F1}s";
                return null;
            }

            return local;
        }

        /// <summary>
        /// Checks stop at the first failure and fill reason with text for the hint; the self check
        /// is skipped when there is no local character. The activeInHierarchy read is wrapped, and
        /// any exception there counts as not revivable.
        /// </summary>
        internal static bool CanRevive(Character target, out string reason)
        {
            reason = string.Empty;

            if (target == null)
            {
                reason = "目标已不存在";
                return false;
            }

            if (target.data == null)
            {
                reason = "目标数据尚未加载";
                return false;
            }

            var local = Character.localCharacter;
            if (local != null && target == local)
            {
                reason = "不能对自己使用";
                return false;
            }

            if (!target.IsPlayerControlled)
            {
                reason = "目标不是玩家角色";
                return false;
            }

            if (target.photonView == null)
            {
                reason = "目标没有 PhotonView";
                return false;
            }

            if (!TargetCollector.NeedsRevive(target))
            {
                reason = $"该队友当前无需复活（{target.characterName}）";
                return false;
            }

            try
            {
                if (!target.gameObject.activeInHierarchy)
                {
                    reason = "目标实例已失效，请重新打开菜单";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug($"[revive] activeInHierarchy 读取失败: {ex.Message}");
                reason = "目标实例异常";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 落点优先取 AnchorSolver 以自己为锚点的解算结果；
        /// 解析失败或越界时回退为自己脚下地面上方。
        /// </summary>
        private static bool TryResolvePosition(
            Character local, Character target, int index, int count,
            out Vector3 position, out string reason)
        {
            position = default;
            reason = string.Empty;

            // On the anchor path, ResolveArrivalPoint gets the target as mover and the local
            // player as anchor. Its result gets no ReviveOffsetUp lift, only Spread.
            if (AnchorSolver.TryGetAnchorPosition(local, out var anchorPosition, out string why))
            {
                Vector3 arrival = AnchorSolver.ResolveArrivalPoint(target, local, anchorPosition);
                if (IsFinite(arrival))
                {
                    position = Spread(arrival, index, count);
                    return true;
                }

                Plugin.Log?.LogWarning(
                    $"[revive] 锚点算出的落点越界 ({arrival.x:F1}, {arrival.y:F1}, {arrival.z:F1})，改走回退");
            }
            else
            {
                Plugin.Log?.LogWarning($"[revive] 锚点解析失败（{why}），改走回退");
            }

            // The fallback origin is Center if it can be read and is finite, otherwise the
            // transform position.
            Vector3 origin;
            try
            {
                origin = local.Center;
            }
            catch
            {
                origin = local.transform.position;
            }

            if (!IsFinite(origin))
                origin = local.transform.position;

            // The ray starts 2 m above the origin and reaches down 60 m, ignoring triggers, so it
            // can find a surface the origin sits on or just under. No hit refuses the revive.
            if (!Physics.Raycast(origin + Vector3.up * 2f, Vector3.down, out RaycastHit hit,
                    60f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                reason = "你脚下没有可站的地面，把队友拉过来会一起掉下去";
                return false;
            }

            origin = hit.point;
            if (!IsFinite(origin))
            {
                reason = "落点位置异常";
                return false;
            }

            // A negative ReviveOffsetUp is treated as 0, so the point never sits below the hit.
            position = Spread(origin + Vector3.up * Mathf.Max(0f, Plugin.ReviveOffsetUp.Value), index, count);
            return true;
        }

        /// <summary>
        /// Places entry index evenly on a horizontal circle of radius SpreadRadius around the
        /// point. With count 4 and radius 0.9, index 1 is at angle π/2 and lands 0.9 m along +z. A
        /// single target, or a radius of 0.01 or less, keeps the point as it is.
        /// </summary>
        private static Vector3 Spread(Vector3 basePoint, int index, int count)
        {
            if (count <= 1)
                return basePoint;

            float radius = Mathf.Max(0f, Plugin.SpreadRadius.Value);
            if (radius <= 0.01f)
                return basePoint;

            float angle = Mathf.PI * 2f / count * index;
            return basePoint + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// Returns true once the RPC call returns without throwing; that says nothing about whether
        /// clients applied the revive. The before-state string is built only when LogRevive is on,
        /// and its reads are guarded on their own so a failed read cannot cancel the send.
        /// </summary>
        private static bool Issue(Character target, Vector3 position)
        {
            try
            {
                var view = target.photonView;
                if (view == null)
                {
                    Plugin.Log?.LogWarning($"[revive] '{target.characterName}' 没有 PhotonView，跳过");
                    return false;
                }

                bool applyStatus = Plugin.ApplyPostReviveStatus.Value;
                if (Plugin.LogRevive.Value)
                {
                    string before;
                    try
                    {
                        before = $"Center={target.Center} Virtual={target.VirtualCenter} " +
                                 $"dead={target.data?.dead} ghost={target.IsGhost}";
                    }
                    catch
                    {
                        before = "(位置读取失败)";
                    }

                    Plugin.Log?.LogInfo(
                        $"[revive] → '{target.characterName}' pos=({position.x:F2}, {position.y:F2}, {position.z:F2}) " +
                        $"applyStatus={applyStatus} | 复活前 {before}");
                }

                view.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, applyStatus, -1);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[revive] 对 '{target.characterName}' 发送 RPC 失败: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Fails if any component is NaN or infinite, which keeps such values out of the raycasts
        /// and the RPC.
        /// </summary>
        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                   && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }
}
