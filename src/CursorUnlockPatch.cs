/*
 * Frees the mouse while the revive menu is open. It runs after the game's CursorHandler.Update
 * each frame and sets the cursor unlocked and visible, overriding whatever that Update chose. When
 * the type or method cannot be found, Prepare returns false and Harmony skips this patch.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ReviveOthersFix
{
    [HarmonyPatch]
    internal static class CursorUnlockPatch
    {
        private static MethodBase Resolve()
        {
            try
            {
                var cursorType = AccessTools.TypeByName("CursorHandler");
                if (cursorType == null)
                    return null;

                var method = AccessTools.Method(cursorType, "Update", Type.EmptyTypes);
                if (method == null)
                    Plugin.Log?.LogWarning("[cursor] CursorHandler.Update 未找到，鼠标解锁不可用。");
                return method;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[cursor] 解析 CursorHandler 失败: " + ex);
                return null;
            }
        }

        private static bool Prepare()
        {
            return Target != null;
        }

        /// <summary>
        /// Resolved when the type is initialized, the first time Prepare reads it, so the lookup
        /// and its logging happen only once.
        /// </summary>
        private static readonly MethodBase Target = Resolve();

        private static MethodBase TargetMethod()
        {
            return Target;
        }

        private static void Postfix()
        {
            if (!Plugin.MenuVisible)
                return;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
