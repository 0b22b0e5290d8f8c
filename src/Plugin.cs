/*
 * Runs the add-on. It binds the settings and applies Harmony patches, and each frame it polls the
 * config file and the keyboard. When an awake player presses the menu key, the shared Targets list
 * is filled and the menu opens; digit and letter keys, or 0, then pass one entry or all of them to
 * ReviveLogic, which reads LastRevive for the cooldown and reports back through Hint. Update and
 * OnGUI share MenuVisible, Targets, Scroll and the hint fields, and OnGUI draws the menu and hint
 * from them. Start looks up the other add-ons' types once and may hand one of them to HostCompat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ReviveOthersFix
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("PEAK.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.meow.reviveothersfix";
        public const string Name = "ReviveOthersFix";
        public const string Version = "1.0.0";

        // 显示版本解析自 AssemblyInformationalVersion；读不到时回退到 Version 常量。
        internal static readonly string DisplayVersion = ResolveDisplayVersion();

        /// <summary>
        /// Reads the assembly's informational version once, when the type is initialized. A missing
        /// or blank attribute, or any exception while reading it, yields the Version constant.
        /// </summary>
        private static string ResolveDisplayVersion()
        {
            try
            {
                var attr = typeof(Plugin).Assembly.GetCustomAttribute<
                    AssemblyInformationalVersionAttribute>();
                if (attr != null && !string.IsNullOrWhiteSpace(attr.InformationalVersion))
                    return attr.InformationalVersion;
            }
            catch
            {
                // 解析失败时退回硬编码常量，绝不能让读版本号这件事把插件挡在门外。
            }
            return Version;
        }

        /// <summary>
        /// Assigned first in Awake, before any binding or patching, so code reached from Awake
        /// onward can log through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Every entry is read through .Value at the moment of use, so a hot reload from
        /// CheckConfigReload takes effect on the next key press or revive. DisableLegacyHost is the
        /// exception: it is read only once, in Start.
        /// </summary>
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<float> ReviveOffsetUp;
        internal static ConfigEntry<float> SpreadRadius;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<bool> ApplyPostReviveStatus;
        internal static ConfigEntry<bool> IncludeHalfDowned;
        internal static ConfigEntry<bool> DisableLegacyHost;
        internal static ConfigEntry<bool> LogRevive;

        internal static Harmony HarmonyInstance;

        /// <summary>
        /// Shared candidate list, rebuilt before the menu opens and again before a revive-all. It
        /// is indexed both by SelectKeys position and by ReviveMenu row number, so row i+1 and
        /// SelectKeys[i] name the same character.
        /// </summary>
        internal static readonly List<Character> Targets = new List<Character>();

        /// <summary>
        /// Time of the last revive that sent at least one request. Starting at -999 means elapsed
        /// time exceeds any Cooldown below 999 s, so the first revive is not held back.
        /// </summary>
        internal static float LastRevive = -999f;
        /// <summary>
        /// Hint state read by OnGUI. A hint shows while HintExpire is not below Time.time, so the
        /// initial -1 shows nothing until Hint is called.
        /// </summary>
        internal static string HintText = string.Empty;
        internal static float HintExpire = -1f;

        /// <summary>
        /// Set once in Start. When true, TryOpenMenu stays silent for a player who is not awake.
        /// </summary>
        internal static bool SisterModPresent;
        internal static bool MenuVisible;

        internal static Vector2 Scroll;
        internal static bool HintIsError;

        // 批量「一键复活全部」绑在数字键 0。
        internal const KeyCode ReviveAllKey = KeyCode.Alpha0;

        /// <summary>
        /// Index i selects Targets[i]. Keys 1-9 cover the first nine entries and Q through P the
        /// next ten, so at most 19 targets can be picked by key; 0 is left out because it is
        /// ReviveAllKey.
        /// </summary>
        internal static readonly KeyCode[] SelectKeys =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,
            KeyCode.Q, KeyCode.W, KeyCode.E, KeyCode.R, KeyCode.T,
            KeyCode.Y, KeyCode.U, KeyCode.I, KeyCode.O, KeyCode.P,
        };

        // 配置文件监视：每 2 秒比一次配置文件的 LastWriteTimeUtc，变了就 Reload() 并记一行日志。
        private DateTime _lastConfigWrite;
        /// <summary>
        /// Time.time of the next allowed file check. It starts at 0, so the first frame checks at
        /// once.
        /// </summary>
        private float _nextConfigCheck;

        private void Awake()
        {
            Log = Logger;

            MenuKey = Config.Bind(
                "Key",
                "MenuKey",
                KeyCode.Home,
                "打开「复活队友」菜单的按键。仅在你完全清醒时生效；死亡或昏迷时按键留给原版 Self Resurrection。");

            ReviveOffsetUp = Config.Bind(
                "Revive",
                "ReviveOffsetUp",
                2.0f,
                "被复活者落点相对你所在位置的抬升高度（米）。用于避免落点卡进身体或地形。");

            SpreadRadius = Config.Bind(
                "Revive",
                "SpreadRadius",
                0.9f,
                "一次复活多人时的水平散开半径（米），避免所有人叠在同一点。0 = 全部叠在一起。");

            Cooldown = Config.Bind(
                "Revive",
                "Cooldown",
                1.5f,
                "两次复活之间的冷却秒数。批量复活同样受此冷却限制。");

            ApplyPostReviveStatus = Config.Bind(
                "Revive",
                "ApplyPostReviveStatus",
                false,
                "复活后是否施加原版复活惩罚（诅咒 + 饥饿）。关闭时与童军雕像复活一致，不附加任何惩罚。");

            IncludeHalfDowned = Config.Bind(
                "Revive",
                "IncludeHalfDowned",
                true,
                "是否把半昏迷（passedOut）也算作可复活。关闭后只救死亡与完全昏迷，与童军雕像判据一致。");

            DisableLegacyHost = Config.Bind(
                "Compat",
                "DisableLegacyHost",
                true,
                "检测到原版 Self Resurrection 时，直接停用它的 Update。原版会在 Home 键上与本模组冲突；停用后清醒的复活由本模组负责，死亡/昏迷的复活由 SelfResurrectionFix 1.1.0 负责。");

            LogRevive = Config.Bind(
                "Diagnostics",
                "LogRevive",
                true,
                "每次复活时输出一行 [revive] 诊断日志。");

            // Writes the config file so every bound key is present in it with its current value.
            Config.Save();
            RemoveStaleKeys();

            HarmonyInstance = new Harmony(Guid);
            // Applies the [HarmonyPatch] classes in this assembly, CursorUnlockPatch among them.
            // The HostCompat prefix is added later, from Start, through this same instance.
            HarmonyInstance.PatchAll(Assembly.GetExecutingAssembly());

            Log.LogInfo($"{Name} {DisplayVersion} loaded. " +
                        $"menuKey={MenuKey.Value}; applyStatus={ApplyPostReviveStatus.Value}; " +
                        $"includeHalfDowned={IncludeHalfDowned.Value}; cooldown={Cooldown.Value}s.");
        }

        private void Start()
        {
            // Each detection catches its own exceptions, so a failure in the first does not skip
            // the second.
            DetectLegacyHost();
            DetectSisterMod();
        }

        private void DetectLegacyHost()
        {
            try
            {
                bool hostPresent = AccessTools.TypeByName("SelfResurrection.Plugin") != null;
                Log.LogInfo($"{Name} 探测原版: host(SelfResurrection)={hostPresent}");
                if (!hostPresent)
                    return;

                // The patch is installed only when the type exists and DisableLegacyHost is on at
                // this moment. A later config change neither installs nor removes it.
                if (DisableLegacyHost.Value)
                    HostCompat.TryInstall(HarmonyInstance);
            }
            catch (Exception ex)
            {
                Log.LogWarning("原版共存协调安装失败: " + ex.Message);
            }
        }

        // 判断姊妹模组 SelfResurrectionFix 是否在场。
        // 在场时它占了 Home 键，本模组不该再弹那个「按 Home」提示。探测失败时视为不在场，
        // 至少已倒地/死亡的玩家还能收到提示。
        private void DetectSisterMod()
        {
            try
            {
                SisterModPresent = AccessTools.TypeByName("SelfResurrectionFix.Plugin") != null;
                if (SisterModPresent)
                    Log.LogInfo("检测到姊妹模组 SelfResurrectionFix：死亡/昏迷的 Home 交给它，本模组不再弹提示。");
            }
            catch (Exception ex)
            {
                Log.LogWarning("姊妹模组探测失败: " + ex.Message);
            }
        }

        // 清除已被收起的孤儿配置键 Compat/SuppressHostMenuHint，无人再读它。
        private void RemoveStaleKeys()
        {
            try
            {
                // Exceptions are logged at debug level only and do not stop Awake.
                Config.Remove(new ConfigDefinition("Compat", "SuppressHostMenuHint"));
            }
            catch (Exception ex)
            {
                Log.LogDebug("清理旧配置键失败: " + ex.Message);
            }
        }

        // 每 2 秒轮询一次配置文件的写入时间戳，变了就热重载。
        private void CheckConfigReload()
        {
            if (Time.time < _nextConfigCheck)
                return;
            // The next check is scheduled before the file is touched, so a check that throws still
            // waits 2 s before retrying.
            _nextConfigCheck = Time.time + 2f;

            try
            {
                var cfg = Config;
                if (cfg == null)
                    return;

                string path = cfg.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return;

                DateTime stamp = File.GetLastWriteTimeUtc(path);
                // The first readable stamp becomes the baseline without a reload; only later
                // changes to the stamp reload.
                if (_lastConfigWrite == default(DateTime))
                {
                    _lastConfigWrite = stamp;
                    return;
                }

                if (stamp == _lastConfigWrite)
                    return;

                // The stamp is stored before Reload, so a reload that throws is not retried for
                // the same write.
                _lastConfigWrite = stamp;
                cfg.Reload();
                Log?.LogInfo("[config] 检测到配置文件变化，已热重载。");
            }
            catch (Exception ex)
            {
                Log?.LogDebug("[config] 热重载失败: " + ex.Message);
            }
        }

        private void Update()
        {
            CheckConfigReload();

            try
            {
                // The menu key toggles the menu and ends this frame's input handling, so the same
                // press never also selects, revives or scrolls.
                if (Input.GetKeyDown(MenuKey.Value))
                {
                    if (MenuVisible) MenuVisible = false;
                    else TryOpenMenu();
                    return;
                }

                if (!MenuVisible)
                    return;

                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    MenuVisible = false;
                    return;
                }

                // 批量优先于单键选择。
                if (Input.GetKeyDown(ReviveAllKey))
                {
                    DoReviveAll();
                    return;
                }

                if (TrySelectByKey())
                    return;

                HandleScroll();
            }
            catch (Exception ex)
            {
                Log.LogError("Update 异常: " + ex);
            }
        }

        /// <summary>
        /// Closes the menu, then rebuilds Targets right before reviving instead of reusing the list
        /// built when the menu opened.
        /// </summary>
        internal static void DoReviveAll()
        {
            MenuVisible = false;
            TargetCollector.Rebuild(Targets);
            ReviveLogic.ReviveAll(Targets);
        }

        private bool TrySelectByKey()
        {
            // Keeps the key index inside both arrays. With 4 targets only keys 1-4 are tested;
            // with 25 targets only the 19 SelectKeys are. If several keys are pressed, the first
            // in array order wins.
            int limit = Mathf.Min(SelectKeys.Length, Targets.Count);
            for (int i = 0; i < limit; i++)
            {
                if (!Input.GetKeyDown(SelectKeys[i]))
                    continue;

                var target = Targets[i];
                // The menu closes before the revive runs, so it also closes when ReviveOne refuses
                // and shows a hint instead.
                MenuVisible = false;
                ReviveLogic.ReviveOne(target);
                return true;
            }
            return false;
        }

        private void HandleScroll()
        {
            // Arrow keys move 40 px and Page keys 200 px. Any wheel movement replaces the key
            // delta, and wheel up (positive y) scrolls toward the top, so y = 1 gives -40.
            // Scroll.y is floored at 0 here; its upper end is clamped by ReviveMenu.Draw when it
            // picks the first row.
            float delta = 0f;
            if (Input.GetKeyDown(KeyCode.UpArrow)) delta = -40f;
            else if (Input.GetKeyDown(KeyCode.DownArrow)) delta = 40f;
            else if (Input.GetKeyDown(KeyCode.PageUp)) delta = -200f;
            else if (Input.GetKeyDown(KeyCode.PageDown)) delta = 200f;

            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f)
                delta = -wheel * 40f;

            if (Mathf.Abs(delta) > 0.01f)
                Scroll.y = Mathf.Max(0f, Scroll.y + delta);
        }

        /// <summary>
        /// Opens the menu only for a loaded, awake local player with at least one target. Each
        /// refusal reports through Hint, except the silent case when SisterModPresent is set.
        /// </summary>
        private void TryOpenMenu()
        {
            var local = Character.localCharacter;
            if (local == null || local.data == null)
            {
                Hint("本地角色尚未加载", true);
                return;
            }

            if (!IsAwake(local))
            {
                // 已倒地/死亡时 Home 交给姊妹模组，本模组静默跳过，不报任何提示。
                if (SisterModPresent)
                    return;

                Hint("复活队友需要保持清醒（你当前已倒地或死亡）", true);
                return;
            }

            TargetCollector.Rebuild(Targets);
            if (Targets.Count == 0)
            {
                Hint("没有需要救的队友", false);
                return;
            }

            MenuVisible = true;
            // The scroll offset resets, so a reopened menu starts at the first row.
            Scroll = Vector2.zero;
            Log.LogInfo($"[menu] 已打开，可选目标 {Targets.Count} 个");
        }

        private void OnGUI()
        {
            try
            {
                // Exceptions here are logged and swallowed, so a failing draw does not stop later
                // GUI events.
                if (MenuVisible)
                    ReviveMenu.Draw(Targets, ref Scroll);

                if (HintExpire >= Time.time)
                    ReviveMenu.DrawHint(HintText, HintIsError);
            }
            catch (Exception ex)
            {
                Log.LogError("OnGUI 异常: " + ex);
            }
        }

        private void OnDestroy()
        {
            try
            {
                // Removes every patch made under this Harmony id, including the HostCompat prefix,
                // which was installed through the same instance.
                HarmonyInstance?.UnpatchSelf();
            }
            catch (Exception ex)
            {
                Log?.LogWarning("UnpatchSelf failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Awake means none of dead, passedOut or fullyPassedOut is set. Missing data counts as not
        /// awake, so callers refuse instead of guessing.
        /// </summary>
        internal static bool IsAwake(Character character)
        {
            var data = character.data;
            if (data == null)
                return false;

            return !data.dead && !data.passedOut && !data.fullyPassedOut;
        }

        /// <summary>
        /// Replaces any hint still showing; the new one stays for 3 seconds of Time.time.
        /// </summary>
        internal static void Hint(string text, bool isError = false)
        {
            HintText = text;
            HintExpire = Time.time + 3f;
            HintIsError = isError;
        }
    }
}
