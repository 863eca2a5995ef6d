/*
 * Each test copies the two plugin assemblies into a new temporary game folder and can write a
 * translation file there. It sends the console to a StringWriter and then builds the example Game,
 * which loads the plugins. It plays commands through Run and checks live TextMeshes, the plugin's
 * static table, the files and the captured log. Dispose restores the console, clears every live
 * object and the clock, removes the Harmony patches owned by the plugin's id and deletes the
 * folder. Start must come before Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using LanguageFramework;
using TestPlugin;
using UnityEngine;
using Xunit;

// The plugins keep static state (the translation table, Instance), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test installs both plugins in a game folder of its own and plays it through the example host:
    /// the stand-in loader, levels, frames and keys.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so no test sees another's files.
        /// </summary>
        private readonly string gameDir = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The real console is kept here so Dispose can restore it after Start redirects it.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private Game game;

        private string Plugins => Path.Combine(gameDir, "BepInEx", "plugins");
        private string TranslateFile => Path.Combine(Plugins, "LanguageFramework", "Assets", "translate.txt");
        private string Untranslated => Path.Combine(Plugins, "untranslated.txt");

        /// <summary>
        /// Each plugin's DLL goes into a folder named after its assembly. A null translations
        /// argument writes no translation file and leaves its folder absent. The console is
        /// redirected before the Game is built, so the loader's and plugins' start-up logs land in
        /// log.
        /// </summary>
        private void Start(string translations = "New Game = 新游戏")
        {
            foreach (Type plugin in new[] { typeof(LanguageFrameworkPlugin), typeof(CheckUI) })
            {
                string folder = Directory.CreateDirectory(Path.Combine(Plugins, plugin.Assembly.GetName().Name)).FullName;
                File.Copy(plugin.Assembly.Location, Path.Combine(folder, Path.GetFileName(plugin.Assembly.Location)));
            }
            if (translations != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TranslateFile));
                File.WriteAllText(TranslateFile, translations);
            }
            Console.SetOut(log);
            game = new Game(gameDir);
        }

        private void Run(params string[] commands)
        {
            foreach (string command in commands)
                game.Run(command);
        }

        /// <summary>
        /// Single throws on zero or several matches, so every test gives its labels distinct names.
        /// </summary>
        private static TextMesh Mesh(string name) => Resources.FindObjectsOfTypeAll<TextMesh>().Single(m => m.name == name);

        /// <summary>
        /// Expects the swapped font, bold style and the font's own material on the renderer.
        /// </summary>
        private static void AssertChineseFont(TextMesh mesh)
        {
            Assert.Equal("Microsoft YaHei", mesh.font.name);
            Assert.Equal(FontStyle.Bold, mesh.fontStyle);
            Assert.Same(mesh.font.material, mesh.GetComponent<MeshRenderer>().material);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Engine.Quit();
            // Without this, patches applied by one test would stay in the process for the next.
            new Harmony("tests").UnpatchAll("com.mwc.languageframework");
            Directory.Delete(gameDir, true);
        }

        [Fact]
        public void StartUp_BindsSettingsClamped_CreatesAssets_LoadsConfiguredFont()
        {
            // The config is written before Start so the plugin's settings read it. The size 999
            // and scale 0.1 are expected to come back clamped to 256 and 0.5, and the missing
            // style key to be written with its default, Bold.
            string cfg = Path.Combine(Directory.CreateDirectory(Path.Combine(gameDir, "BepInEx", "config")).FullName, "com.mwc.languageframework.cfg");
            File.WriteAllText(cfg, "[字体设置]\n字体名称 = SimHei\n字体大小 = 999\n字体缩放 = 0.1\n");

            // With no translation folder, the plugin is expected to create it, warn, and load zero
            // entries.
            Start(translations: null);

            Assert.Contains("配置: 字体=SimHei, 大小=256, 样式=Bold, 缩放=0.5", log.ToString());
            Assert.Contains("字体样式 = Bold", File.ReadAllText(cfg));
            Assert.True(Directory.Exists(Path.GetDirectoryName(TranslateFile)));
            Assert.Contains("[Warning:LanguageFramework] 已创建 Assets 目录", log.ToString());
            Assert.Equal("SimHei", LanguageFrameworkPlugin.ChineseFont.name);
            Assert.Contains("LanguageFramework 已加载，共 0 条翻译", log.ToString());
        }

        [Fact]
        public void TranslationFile_Rules()
        {
            // Expected table: lines starting with "//" after trimming, blank lines, lines without
            // '=' and an empty key are dropped. Keys are upper-cased with spaces removed, the
            // first of two equal keys wins, a value keeps any later '=', and "\n" becomes a
            // newline in values.
            Start("// New Game = 注释\n  // Options = 注释\n\nOptions\n=Options = 无键\n" +
                  " New  game = 新游戏\nNEW GAME = 重复\nScore = 分=数\nHelp = 帮\\n助\nStart\\nGame = 开始\n");

            var expected = new Dictionary<string, string> { ["NEWGAME"] = "新游戏", ["SCORE"] = "分=数", ["HELP"] = "帮\n助", ["STARTGAME"] = "开始" };
            Assert.Equal(expected.OrderBy(e => e.Key), LanguageFrameworkPlugin.Translates.OrderBy(e => e.Key));
        }

        [Fact]
        public void SceneEntry_TranslatesLabelsAndSwapsFont_InMainMenuAndGame()
        {
            Start();
            // One frame after the level load lets the plugin scan. "NEW GAME" matches key NEWGAME.
            Run("load MainMenu", "text Interface/Buttons/New Game = NEW GAME", "frames 1");
            Assert.Equal("新游戏", Mesh("New Game").text);
            AssertChineseFont(Mesh("New Game"));

            // The newline in "New\nGame" is dropped from the lookup key too.
            Run("load GAME", "text GUI/Pause Menu/Label = New\\nGame", "frames 1");
            Assert.Equal("新游戏", Mesh("Label").text);
        }

        [Fact]
        public void Exclusions_WinOverAllowedRoots_AndOtherRootsAreLeftAlone()
        {
            Start();
            // GUI/TV and Interface/Big Display are expected to be excluded and Other to be outside
            // the allowed roots, whether the text comes from the level or from the setter.
            Run("load MainMenu", "text GUI/TV/A = NEW GAME", "text Interface/Big Display/B = NEW GAME", "text Other/C = NEW GAME",
                "frames 1", "set GUI/TV/A = NEW GAME", "set Other/C = NEW GAME");

            Assert.All(new[] { "A", "B", "C" }, name => Assert.Equal("NEW GAME", Mesh(name).text));
        }

        [Fact]
        public void SceneScan_SwapsFontOnlyWhereTheMeshHadOne()
        {
            Start();
            Run("load MainMenu", "text Interface/A = NEW GAME");
            // The font is cleared before the scan. The test expects the text translated while the
            // font and renderer material stay as they were.
            Mesh("A").font = null;
            Run("frames 1");

            Assert.Equal("新游戏", Mesh("A").text);
            Assert.Null(Mesh("A").font);
            Assert.Equal("GameFont Material", Mesh("A").GetComponent<MeshRenderer>().material.name);
        }

        [Fact]
        public void Untranslated_AppendedTwoFoldersAboveDll_OnceAcrossRuns()
        {
            Start();
            // The existing "Options = " line must not be written again; only Quit is appended.
            File.WriteAllText(Untranslated, "Options = \n");
            Run("load MainMenu", "text Interface/A = Options", "text Interface/B = Quit", "frames 1");

            Assert.Equal(new[] { "Options = ", "Quit = " }, File.ReadAllLines(Untranslated));
        }

        [Fact]
        public void Untranslated_Filters()
        {
            Start();
            // Of these, only the last two are expected in the file, and the "\n" stays escaped
            // there.
            string[] texts =
            {
                "12:30", "Valitse auto", string.Join(" ", Enumerable.Repeat("word", 20)), "One\\nTwo\\nThree",
                "Say \"hi\"", "Satsuma parts", "Code 12345 here", "Start\\nGame", "Options"
            };
            Run("load MainMenu");
            Run(texts.Select((t, i) => $"text Interface/L{i} = {t}").ToArray());
            Run("frames 1");

            Assert.Equal(new[] { "Start\\nGame = ", "Options = " }, File.ReadAllLines(Untranslated));
        }

        [Fact]
        public void Hud_TranslatedEveryHalfSecondInGame()
        {
            Start("Monday = 星期一");
            // The clock restarts at zero after each test's Quit, so five frames reach 0.5 s with
            // the label unchanged and the sixth, at 0.6 s, translates it.
            Run("load GAME", "text HUD/Day/Label = MONDAY", "frames 5");
            Assert.Equal("MONDAY", Mesh("Label").text);

            Run("frames 1");
            Assert.Equal("星期一", Mesh("Label").text);
            AssertChineseFont(Mesh("Label"));
        }

        [Fact]
        public void F9_TranslatesAgain_WhatTheOneScanPerEntryMissed()
        {
            Start();
            // The first frame after the load uses up the scan for this entry, so a label added
            // afterwards stays untranslated.
            Run("load MainMenu", "frames 1", "text Interface/A = NEW GAME", "frames 1");
            Assert.Equal("NEW GAME", Mesh("A").text);

            Run("key F9");
            Assert.Equal("新游戏", Mesh("A").text);
        }

        [Fact]
        public void F10_RereadsTranslateFile_ThenTranslatesAgain()
        {
            Start();
            Run("load MainMenu", "text Interface/A = Options", "frames 1");
            // The file is rewritten after start-up, so only the F10 reread can pick up the new
            // entry.
            File.WriteAllText(TranslateFile, "Options = 选项");
            Run("key F10");

            Assert.Equal("选项", Mesh("A").text);
        }

        [Fact]
        public void F10_WithTranslateFileGone_LeavesNoTranslations()
        {
            Start();
            File.Delete(TranslateFile);
            Run("key F10");

            Assert.Empty(LanguageFrameworkPlugin.Translates);
        }

        [Fact]
        public void SetText_UnderAllowedRoot_IsTranslatedOnAssignment()
        {
            Start();
            // Assigning through the setter under GUI translates at once and swaps the font.
            Run("load MainMenu", "text GUI/Status = Ready", "frames 1", "set GUI/Status = NEW GAME");

            Assert.Equal("新游戏", Mesh("Status").text);
            AssertChineseFont(Mesh("Status"));
        }

        [Fact]
        public void PublicCalls_TryTranslateTextAndTranslates()
        {
            Start();

            // The lookup ignores case and spaces; an unknown text comes back unchanged.
            Assert.Equal("新游戏", LanguageFrameworkPlugin.TryTranslateText(" new game "));
            Assert.Equal("Quit", LanguageFrameworkPlugin.TryTranslateText("Quit"));
            Assert.Equal("新游戏", LanguageFrameworkPlugin.Translates["NEWGAME"]);
        }

        [Fact]
        public void F8_LogsEveryTextMesh_Fonts_AndUiTextCount()
        {
            Start();
            Run("load MainMenu", "text Menu/Title = Line one\\nLine two", $"text Menu/Long = {string.Concat(Enumerable.Repeat("abcdefghij", 6))}",
                "uitext Canvas/Label = hi");
            // With its font cleared, this mesh is expected to log "null". Its 60-character text is
            // expected cut to 50 characters plus "...".
            Mesh("Long").font = null;
            Run("key F8");

            string[] expected =
            {
                "  [0] Menu/Title", "       内容: Line one\\nLine two", "       字体: GameFont",
                "  [1] Menu/Long", $"       内容: {string.Concat(Enumerable.Repeat("abcdefghij", 5))}...", "       字体: null",
                "========== 游戏使用的字体 ==========", "  字体: GameFont", "UI.Text 数量: 1"
            };
            // Only lines from the "Check UI Type" source count, and their first three are skipped.
            string[] logged = log.ToString().Split('\n').Where(l => l.StartsWith("[Info   :Check UI Type]"))
                .Select(l => l.Substring("[Info   :Check UI Type] ".Length)).ToArray();
            Assert.Equal(expected, logged.Skip(3).Take(expected.Length));
        }

        [Fact]
        public void F8_SecondPress_DoesNothing()
        {
            Start();
            Run("key F8");
            // The log is cleared so that only the second press's output is checked for the opening
            // message.
            log.GetStringBuilder().Clear();
            Run("key F8");

            Assert.DoesNotContain("开始检测", log.ToString());
        }
    }
}
