/*
 * Tests of the add-on's jobs as the example host runs it: each test builds the example's scene,
 * loads Plugin, runs frames from typed input lines and checks what the add-on changed. The
 * add-on's state is static and Harmony patches are process-wide, so tests run one at a time and
 * each destroys the plugin it loaded.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using ReviveOthersFix.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReviveOthersFix.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose wrap every test
    /// with a temporary config folder, console output captured in _log, and the manager destroyed
    /// at the end.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can restore the real console after the constructor sends console
        /// output into _log.
        /// </summary>
        private readonly TextWriter _stdout = Console.Out;
        /// <summary>
        /// Collects all console output during a test; the compat and hot-reload tests search it for
        /// log lines.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly string _configFile;
        private GameObject _manager;

        public PluginTests()
        {
            // Each test gets its own empty config folder, so the plugin writes its defaults afresh
            // into a file no other test touches.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            _configFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
            Console.SetOut(_log);
            // MenuVisible is static and outlives the previous test's plugin, so it is reset before
            // any frame runs.
            Plugin.MenuVisible = false;
        }

        public void Dispose()
        {
            // Destroying the manager also destroys its components, which runs the plugin's
            // OnDestroy if it has one, before the next test loads another plugin.
            UnityEngine.Object.Destroy(_manager);
            Console.SetOut(_stdout);
            Directory.Delete(Paths.ConfigPath, true);
        }

        /// <summary>Builds the scene, loads the add-on and runs its first frame.</summary>
        private void Start(params string[] players)
        {
            // Past any cooldown or hint left by an earlier scene.
            Time.time += 10f;
            Program.BuildScene(players);
            _manager = Program.Load(false);
            // This first frame runs the plugin's Start against the new scene, so every test begins
            // one frame in.
            Frame("");
        }

        private static void Frame(string line) => Program.RunFrame(line);

        /// <summary>
        /// Single throws unless exactly one character has the name, which also checks that the
        /// scene built one character per player argument.
        /// </summary>
        private static Character Get(string name) => Character.AllCharacters.Single(c => c.characterName == name);

        private static void AssertAt(Vector3 expected, Character character)
        {
            // The character must be within 0.001 of the expected spot, and none of its three down
            // flags may still be set.
            Assert.True(Vector3.Distance(expected, character.transform.position) < 1e-3f,
                $"{character.characterName} at {character.transform.position}, expected {expected}");
            Assert.False(character.data.dead || character.data.passedOut || character.data.fullyPassedOut);
        }

        [Fact]
        public void Load_WritesDefaultsDropsStaleKeyAndKeepsFileValues()
        {
            Start();
            string[] defaults =
            {
                "MenuKey = Home", "ReviveOffsetUp = 2", "SpreadRadius = 0.9", "Cooldown = 1.5",
                "ApplyPostReviveStatus = False", "IncludeHalfDowned = True", "DisableLegacyHost = True",
                "LogRevive = True",
            };
            // Only key lines are compared, in file order; section headers lack " = " and comments
            // start with #.
            Assert.Equal(defaults, File.ReadAllLines(_configFile).Where(l => l.Contains(" = ") && !l.StartsWith("#")));

            // The first plugin is destroyed before a second loads the edited file, in which
            // Cooldown is 4 and an appended [Compat] section holds a key the plugin does not
            // define.
            UnityEngine.Object.Destroy(_manager);
            File.WriteAllText(_configFile, File.ReadAllText(_configFile).Replace("Cooldown = 1.5", "Cooldown = 4")
                                           + "[Compat]\nSuppressHostMenuHint = true\n");
            _manager = Program.Load(false);

            string file = File.ReadAllText(_configFile);
            // The undefined key is expected to be gone from the rewritten file, while the edited
            // Cooldown stays in the file and in the loaded value.
            Assert.DoesNotContain("SuppressHostMenuHint", file);
            Assert.Contains("Cooldown = 4", file);
            Assert.Equal(4f, Plugin.Cooldown.Value);
        }

        [Fact]
        public void Menu_OpensWithSortedTargetsClosesAndRefuses()
        {
            Start("Bob:dead", "Alice:fullyPassedOut");
            Frame("Home");
            Assert.True(Plugin.MenuVisible);
            // Targets are expected to be sorted by name, so Alice comes first even though Bob was
            // listed first.
            Assert.Equal(new[] { "Alice", "Bob" }, Plugin.Targets.Select(c => c.characterName));
            Frame("Home");
            Assert.False(Plugin.MenuVisible);
            Frame("Home");
            // Home reopens the menu and Escape closes it again.
            Frame("Escape");
            Assert.False(Plugin.MenuVisible);

            var me = Character.localCharacter;
            // With no local character, Home must show a hint instead of opening the menu.
            Character.localCharacter = null;
            Frame("Home");
            Assert.Equal("本地角色尚未加载", Plugin.HintText);

            Character.localCharacter = me;
            me.data.dead = true;
            // With the sister add-on marked absent and the local player dead, Home gives the
            // stay-conscious hint.
            Plugin.SisterModPresent = false;
            Frame("Home");
            Assert.Equal("复活队友需要保持清醒（你当前已倒地或死亡）", Plugin.HintText);
            Plugin.SisterModPresent = true;
            // After the wait, the earlier hint has expired, and with the player still dead Home
            // still must not open the menu.
            Frame("wait=4 Home");
            Assert.True(Plugin.HintExpire < Time.time);
            Assert.False(Plugin.MenuVisible);

            me.data.dead = false;
            Get("Alice").data.fullyPassedOut = false;
            Get("Bob").data.dead = false;
            // With nobody downed, Home gives a hint instead of opening an empty menu.
            Frame("Home");
            Assert.Equal("没有需要救的队友", Plugin.HintText);
            Assert.False(Plugin.MenuVisible);
        }

        [Fact]
        public void ReviveOneByKey_LandsBesideYouOnItsSideThenCoolsDown()
        {
            Start("Alice:dead", "Bob:dead");
            // Alice lies 10 units away along -z, so she is expected at (0, 1, -2.5), on her own
            // side, instead of at the (2.5, 1, 0) spot that other tests expect.
            Get("Alice").transform.position = new Vector3(0f, 1f, -10f);
            Frame("Home");
            Frame("Alpha1");
            AssertAt(new Vector3(0f, 1f, -2.5f), Get("Alice"));
            Assert.False(Plugin.MenuVisible);

            // A second revive right after the first falls within the default 1.5-second cooldown,
            // so Bob stays dead.
            Frame("Home");
            Frame("Alpha1");
            Assert.StartsWith("冷却中", Plugin.HintText);
            Assert.True(Get("Bob").data.dead);
        }

        [Fact]
        public void ReviveAllByZero_SpreadsEveryoneRoundTheLandingPoint()
        {
            Start("A:dead", "B:fullyPassedOut", "C:passedOut");
            Frame("Home");
            Frame("Alpha0");
            // Three targets are expected evenly on a circle of SpreadRadius 0.9 around the landing
            // point, at 0, 120 and 240 degrees: A at (3.4, 1, 0), B at about (2.05, 1, 0.78) and C
            // at about (2.05, 1, -0.78).
            var landing = new Vector3(2.5f, 1f, 0f);
            for (int i = 0; i < 3; i++)
            {
                float angle = Mathf.PI * 2f / 3 * i;
                AssertAt(landing + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.9f, Get("ABC"[i].ToString()));
            }
            Assert.Equal("已复活全部 3 名队友", Plugin.HintText);
        }

        [Fact]
        public void MenuScreen_ShowsRowsAndAnswersClicks()
        {
            Start("Alice:dead", "Bob:fullyPassedOut", "Cara:dead");
            Frame("Home");
            // The row for Bob, the second target, must show his number, name, state tag and the
            // height and distance readings.
            Assert.Contains("<b>[2]</b>  Bob <color=#ffaa00>[昏迷]</color>  H:1m  距离:20m", Engine.Drawn);
            // Clicking the close button closes the menu without reviving anyone.
            Frame("click=关闭");
            Assert.False(Plugin.MenuVisible);

            Frame("Home");
            // Clicking a row by name revives that target at the default spot.
            Frame("click=Bob");
            AssertAt(new Vector3(2.5f, 1f, 0f), Get("Bob"));
            Assert.False(Plugin.MenuVisible);

            Frame("wait=2 Home");
            // Passing out while the menu is open must close the menu on the next frame.
            Character.localCharacter.data.passedOut = true;
            Frame("");
            Assert.False(Plugin.MenuVisible);

            Character.localCharacter.data.passedOut = false;
            Frame("Home");
            // Only Alice and Cara are still dead, because Bob was revived earlier, so revive-all
            // counts 2.
            Frame("click=复活全部");
            Assert.False(Get("Alice").data.dead || Get("Cara").data.dead);
            Assert.Equal("已复活全部 2 名队友", Plugin.HintText);
        }

        [Fact]
        public void Scroll_MovesByKeysAndWheelAndStopsAtTop()
        {
            Start(Enumerable.Range(1, 9).Select(i => $"P{i}:dead").ToArray());
            Frame("Home");
            // Worked steps: DownArrow +40 to 40, PageDown +200 to 240, wheel 1 -40 to 200, wheel
            // -2 +80 to 280, UpArrow -40 to 240, PageUp -200 to 40, and one more PageUp stops at 0
            // instead of going to -160.
            foreach (var (line, y) in new[]
                     {
                         ("DownArrow", 40f), ("PageDown", 240f), ("wheel=1", 200f), ("wheel=-2", 280f),
                         ("UpArrow", 240f), ("PageUp", 40f), ("PageUp", 0f),
                     })
            {
                Frame(line);
                Assert.Equal(y, Plugin.Scroll.y);
            }
        }

        [Fact]
        public void Cursor_IsFreeOnlyWhileTheMenuIsOpen()
        {
            Start("Alice:dead");
            Frame("Home");
            Frame("");
            // With the menu open, the cursor must stay free even though CursorHandler locks and
            // hides it every Update.
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            Frame("Escape");
            Frame("");
            // Once Escape closes the menu, the game's lock and hidden cursor are back.
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        }

        [Fact]
        public void Compat_StopsTheLegacyAddOnsUpdate()
        {
            // There is no Start here, so loading with true brings in the legacy add-on too; while
            // the plugin is alive, no Home press may produce the legacy add-on's log.
            Program.BuildScene("Alice:dead");
            _manager = Program.Load(true);
            Frame("Home");
            Frame("Home");
            Assert.DoesNotContain("[Info:SelfResurrection]", _log.ToString());

            // Destroying only the plugin component lets the legacy add-on's Update run again, so
            // the next Home is logged.
            UnityEngine.Object.Destroy(_manager.GetComponent<Plugin>());
            Frame("Home");
            Assert.Contains("[Info:SelfResurrection]", _log.ToString());
        }

        [Fact]
        public void HotReload_AppliesAnEditedFileAfterTheNextCheck()
        {
            Start("Alice:dead");
            File.WriteAllText(_configFile, File.ReadAllText(_configFile)
                .Replace("Cooldown = 1.5", "Cooldown = 7").Replace("MenuKey = Home", "MenuKey = PageUp"));
            Frame("");
            // The edit must not take effect on the next frame, only after two more seconds; after
            // that, the new menu key PageUp opens the menu.
            Assert.Equal(1.5f, Plugin.Cooldown.Value);
            Frame("wait=2");
            Assert.Equal(7f, Plugin.Cooldown.Value);
            Assert.Contains("[config] 检测到配置文件变化，已热重载。", _log.ToString());
            Frame("PageUp");
            Assert.True(Plugin.MenuVisible);
        }

        [Fact]
        public void Unload_RemovesThePatches()
        {
            Start("Alice:dead");
            UnityEngine.Object.Destroy(_manager);
            // With the plugin destroyed, setting MenuVisible no longer frees the cursor, and
            // CursorHandler's lock stays.
            Plugin.MenuVisible = true;
            Frame("");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void LandingPoint_TurnsFromWallsTakesBareSpotsAndFallsBackAboveYou()
        {
            Start("Alice:dead");
            // A Map wall over x 2..3 and z -0.5..0.5 blocks the default spot (2.5, 1, 0), so the
            // expected spot turns 45 degrees to about (1.77, 1, -1.77), still 2.5 away.
            Engine.AddBox(new Vector3(2f, 0f, -0.5f), new Vector3(3f, 3f, 0.5f), "Map");
            Frame("Home");
            Frame("Alpha1");
            float side = 2.5f / MathF.Sqrt(2f);
            AssertAt(new Vector3(side, 1f, -side), Get("Alice"));

            Start("Alice:dead");
            // Far above the ground, the default spot is still expected at the player's height of
            // 100.
            Character.localCharacter.transform.position = new Vector3(0f, 100f, 0f);
            Frame("Home");
            Frame("Alpha1");
            AssertAt(new Vector3(2.5f, 100f, 0f), Get("Alice"));

            Start("Alice:dead");
            // A solid box spanning -5..5 on x and z and 0..3 on y blocks every sideways spot, and
            // the expected fallback is (0, 1.25, 0).
            Engine.AddBox(new Vector3(-5f, 0f, -5f), new Vector3(5f, 3f, 5f), "Map");
            Frame("Home");
            Frame("Alpha1");
            AssertAt(new Vector3(0f, 1.25f, 0f), Get("Alice"));
        }

        [Fact]
        public void LandingPoint_WithoutTorsoUsesTheGroundUnderYouOrRefuses()
        {
            Start("Alice:dead");
            // Without a torso, Alice is expected at (0, 2, 0), which matches ground at height 0
            // plus the default ReviveOffsetUp of 2.
            Character.localCharacter.refs.ragdoll.partDict.Clear();
            Frame("Home");
            Frame("Alpha1");
            AssertAt(new Vector3(0f, 2f, 0f), Get("Alice"));

            Start("Alice:dead");
            Character.localCharacter.refs.ragdoll.partDict.Clear();
            // With no torso and no ground below at height 100, the revive must be refused and
            // Alice must stay dead.
            Character.localCharacter.transform.position = new Vector3(0f, 100f, 0f);
            Frame("Home");
            Frame("Alpha1");
            Assert.Equal("你脚下没有可站的地面，把队友拉过来会一起掉下去", Plugin.HintText);
            Assert.True(Get("Alice").data.dead);
        }

        [Fact]
        public void HalfDowned_CountOnlyWhileIncluded()
        {
            Start("Hal:passedOut", "Dee:dead");
            Frame("Home");
            Assert.Equal(new[] { "Dee", "Hal" }, Plugin.Targets.Select(c => c.characterName));
            // Once IncludeHalfDowned is off, reopening the menu must list only Dee, because Hal is
            // only passed out.
            Plugin.IncludeHalfDowned.Value = false;
            Frame("Escape");
            Frame("Home");
            Assert.Equal(new[] { "Dee" }, Plugin.Targets.Select(c => c.characterName));
        }
    }
}
