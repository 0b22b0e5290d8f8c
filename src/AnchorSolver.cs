/*
 * Finds a spot beside a standing player where another player can arrive. TryGetAnchorPosition
 * checks that the anchor's ragdoll has a torso entry and then takes its spectate position.
 * ResolveArrivalPoint tries points 2.5 m from the anchor, turning 45° at a time from a preferred
 * direction, until one is unobstructed. Only physics queries are made; no game state is changed.
 */
using System;
using UnityEngine;

namespace ReviveOthersFix
{
    /// <summary>
    /// 「把队友拉到我身边」的落点求解。
    /// </summary>
    internal static class AnchorSolver
    {
        private const float ArrivalOffset = 2.5f;
        private const float ClearanceRadius = 0.35f;
        private const float AngleStep = 45f;
        private const float GroundProbeDepth = 4f;

        internal static bool TryGetAnchorPosition(Character anchor, out Vector3 position)
        {
            return TryGetAnchorPosition(anchor, out position, out _);
        }

        /// <summary>
        /// Fails with a reason in why at the first missing link in the chain anchor, refs, ragdoll,
        /// partDict, torso entry, or when GetSpectatePosition throws.
        /// </summary>
        internal static bool TryGetAnchorPosition(Character anchor, out Vector3 position, out string why)
        {
            position = Vector3.zero;
            why = string.Empty;

            if (anchor == null)
            {
                why = "anchor 为空";
                return false;
            }

            if (anchor.refs == null)
            {
                why = "refs 为空";
                return false;
            }

            var ragdoll = anchor.refs.ragdoll;
            if (ragdoll == null)
            {
                why = "ragdoll 为空";
                return false;
            }

            // 只读，绝不调 InitRefs。
            if (ragdoll.partDict == null)
            {
                why = "partDict 为空";
                return false;
            }

            if (!ragdoll.partDict.ContainsKey(BodypartType.Torso))
            {
                why = $"骨骼字典缺少 Torso（共 {ragdoll.partDict.Count} 项）";
                return false;
            }

            try
            {
                position = anchor.GetSpectatePosition();
            }
            catch (Exception ex)
            {
                why = $"GetSpectatePosition 异常: {ex.Message}";
                return false;
            }

            // 读不到可信原点，就不敢说自己能复活。
            if (anchor.data != null && anchor.data.dead)
            {
                // Only a dead anchor gets this range check: a position within 1 m of the world
                // origin, or above 3000 m, is refused.
                if (position.sqrMagnitude < 1f || position.y > 3000f)
                {
                    why = $"死亡且位置异常 ({position.x:F1}, {position.y:F1}, {position.z:F1})";
                    return false;
                }
            }

            return true;
        }

        internal static Vector3 ResolveArrivalPoint(
            Character mover, Character anchor, Vector3 anchorPosition)
        {
            // The clamp keeps the distance within 0.5-6 m; with the 2.5 constant it stays 2.5.
            float offset = Mathf.Clamp(ArrivalOffset, 0.5f, 6f);

            Vector3 preferred = PreferredDirection(mover, anchor, anchorPosition);

            // 落点须满足：
            //   1. 锚点到落点的连线与落点本身都没有实心碰撞体；
            //   2. 第一轮还要求落点之下有可站立的表面。
            // 不成立就换方向继续找，找遍即止。
            bool[] requireGround = { true, false };
            for (int pass = 0; pass < requireGround.Length; pass++)
            {
                bool groundRequired = requireGround[pass];

                // Eight tries per pass: turn 0 is the preferred direction itself, turn 2 is 90°
                // from it and turn 7 is 315°. Ground is required only in the first pass, so a
                // clear spot without ground below is taken only when no clear spot with ground
                // exists.
                for (int turn = 0; turn < 8; turn++)
                {
                    Vector3 direction =
                        Quaternion.AngleAxis(AngleStep * turn, Vector3.up) * preferred;

                    Vector3 candidate = anchorPosition + direction * offset;

                    if (!IsClear(anchorPosition, candidate))
                        continue;

                    if (groundRequired && !HasGroundBelow(candidate))
                        continue;

                    return candidate;
                }
            }

            // If all sixteen tries fail, the mover lands 0.25 m above the anchor position itself.
            return anchorPosition + (Vector3.up * 0.25f);
        }

        private static bool IsPositionReady(Character character)
        {
            if (character == null || character.refs == null)
                return false;

            var ragdoll = character.refs.ragdoll;
            if (ragdoll == null || ragdoll.partDict == null)
                return false;

            return ragdoll.partDict.ContainsKey(BodypartType.Torso);
        }

        /// <summary>
        /// Prefers the horizontal direction from the anchor toward the mover's current position, so
        /// the mover arrives on the side it is coming from. If the two are at the same spot, it
        /// uses the anchor's horizontal look direction, then world forward.
        /// </summary>
        private static Vector3 PreferredDirection(
            Character mover, Character anchor, Vector3 anchorPosition)
        {
            Vector3 toMover = mover.GetSpectatePosition() - anchorPosition;
            toMover.y = 0f;
            if (toMover.sqrMagnitude > 0.0001f)
                return toMover.normalized;

            if (anchor.data != null)
            {
                Vector3 facing = anchor.data.lookDirection;
                facing.y = 0f;
                if (facing.sqrMagnitude > 0.0001f)
                    return facing.normalized;
            }

            return Vector3.forward;
        }

        /// <summary>
        /// 落点本身没有实心碰撞体压着，且从锚点到落点的连线没有实心碰撞体穿过。
        /// </summary>
        private static bool IsClear(
            Vector3 anchorPosition, Vector3 candidate)
        {
            // A 0.35 m sphere at the candidate must touch no collider on this mask, and a ray from
            // the anchor must reach the candidate unblocked; both ignore triggers. A candidate
            // closer than 0.01 m counts as blocked.
            var mask = HelperFunctions.terrainMapMask;

            if (Physics.CheckSphere(candidate, ClearanceRadius, mask, QueryTriggerInteraction.Ignore))
                return false;

            Vector3 toCandidate = candidate - anchorPosition;
            float distance = toCandidate.magnitude;
            if (distance < 0.01f)
                return false;

            if (Physics.Raycast(anchorPosition, toCandidate / distance,
                distance, mask, QueryTriggerInteraction.Ignore))
                return false;

            return true;
        }

        /// <summary>
        /// 落点下方 4m 内有没有可站立的表面。
        /// </summary>
        private static bool HasGroundBelow(Vector3 candidate)
        {
            return Physics.Raycast(candidate, Vector3.down, GroundProbeDepth,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }
    }
}
