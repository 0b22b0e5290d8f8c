/*
 * Stops another add-on's per-frame logic. It patches the Update method of the type
 * SelfResurrection.Plugin with a prefix that always returns false, so Harmony skips the original
 * body every frame while the patch stays in place.
 */
using System;
using HarmonyLib;

namespace ReviveOthersFix
{
    /// <summary>
    /// 强制接管原版 Self Resurrection 的协调层。
    /// 通过 Harmony Prefix 直接跳过原版 Plugin.Update()（返回 false = 停止执行）。
    /// </summary>
    internal static class HostCompat
    {
        internal const string HostGuid = "examplecreator.peak.selfresurrection";

        /// <summary>
        /// Looks up the parameterless Update by reflection and patches it through the caller's
        /// Harmony instance. A missing type returns quietly, a missing method or prefix only logs a
        /// warning, and any exception is caught so Start carries on.
        /// </summary>
        internal static void TryInstall(Harmony harmony)
        {
            try
            {
                Type t = AccessTools.TypeByName("SelfResurrection.Plugin");
                if (t == null)
                    return;

                var target = AccessTools.Method(t, "Update", Type.EmptyTypes, null);
                if (target == null)
                {
                    Plugin.Log?.LogWarning("[compat] 未找到 SelfResurrection.Plugin.Update，无法接管原版。");
                    return;
                }

                var prefix = AccessTools.Method(typeof(HostCompat), nameof(UpdatePrefix));
                if (prefix == null)
                {
                    Plugin.Log?.LogWarning("[compat] 取不到 UpdatePrefix，无法接管原版。");
                    return;
                }

                harmony.Patch(target,
                    prefix: new HarmonyMethod(prefix));

                Plugin.Log?.LogInfo("[compat] 已强制接管原版 Self Resurrection（其 Update 已停用）");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[compat] 接管原版失败: " + ex.Message);
            }
        }

        /// <summary>返回 false 表示跳过原版 Update。</summary>
        private static bool UpdatePrefix()
        {
            return false;
        }
    }
}
