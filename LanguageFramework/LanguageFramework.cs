/*
 * Replaces the text of Unity TextMesh objects with translations read from Assets/translate.txt
 * beside the plugin DLL, and can switch each translated mesh to a dynamic OS font named in the
 * BepInEx config. Translations are matched by a normalized key (FormatKey), and the match is
 * applied in three ways: a full sweep of every TextMesh when a watched scene is entered or a
 * hotkey is pressed, a half-second sweep of HUD-like meshes in the GAME scene, and a Harmony
 * prefix on the TextMesh text setter that rewrites new values as they are assigned. Every route
 * filters meshes by their slash-joined hierarchy path. The full sweep also appends text it could
 * not translate, once per distinct line, to untranslated.txt as ready-to-fill "text = " lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;

namespace LanguageFramework
{
    /// <summary>
    /// Plugin entry point; Awake loads config, font and translations, then installs the patches,
    /// and Update drives the scene-based and periodic sweeps.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class LanguageFrameworkPlugin : BaseUnityPlugin
    {
        private const string GUID = "com.mwc.languageframework";
        private const string NAME = "LanguageFramework";
        private const string VERSION = "1.0.0";

        private static ManualLogSource _logger;
        /// <summary>
        /// Keys are FormatKey output (trimmed, no spaces or line breaks, upper case); values are
        /// the translated text with real line breaks. Static so the Harmony prefix can read it
        /// through TryTranslateText.
        /// </summary>
        private static Dictionary<string, string> _translates = new Dictionary<string, string>();
        public static Dictionary<string, string> Translates => _translates;

        private string _assetsPath;
        /// <summary>
        /// Set once TranslateAll has run in the current visit to MainMenu; cleared when that scene
        /// is entered again.
        /// </summary>
        private bool _menuTranslated = false;
        /// <summary>
        /// Same as the menu flag, for the GAME scene.
        /// </summary>
        private bool _gameTranslated = false;
        /// <summary>
        /// Starts empty so the first Update always counts as a scene change and logs the scene
        /// name.
        /// </summary>
        private string _currentScene = "";
        private Font _chineseFont;
        private bool _fontsLoaded = false;
        private Dictionary<string, Font> _fontMap = new Dictionary<string, Font>();
        
        private static ConfigEntry<string> _configFontName;
        private static ConfigEntry<int> _configFontSize;
        private static ConfigEntry<FontStyle> _configFontStyle;
        private static ConfigEntry<float> _configFontScale;
        
        /// <summary>
        /// Null or false until Awake has set Instance.
        /// </summary>
        public static Font ChineseFont => Instance?._chineseFont;
        public static bool FontsLoaded => Instance?._fontsLoaded ?? false;
        /// <summary>
        /// Falls back to Bold and 1.0 if read before InitConfig has bound the entries.
        /// </summary>
        public static FontStyle ConfigFontStyle => _configFontStyle?.Value ?? FontStyle.Bold;
        public static float ConfigFontScale => _configFontScale?.Value ?? 1f;
        
        private float _lastTranslateTime = 0f;
        /// <summary>
        /// Seconds of Time.time between TranslateDynamic passes; with _lastTranslateTime starting
        /// at 0, the first pass comes once game time passes 0.5.
        /// </summary>
        private const float TRANSLATE_INTERVAL = 0.5f;
        
        private Dictionary<TextMesh, string> _trackedTexts = new Dictionary<TextMesh, string>();

        /// <summary>
        /// Set in Awake; the static font accessors read through it.
        /// </summary>
        public static LanguageFrameworkPlugin Instance;
        
        /// <summary>
        /// Order matters: InitConfig must run before LoadFonts, which reads the font name and size
        /// entries, and the translations are parsed before patching so the set_text prefix has a
        /// table to use from its first call.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _logger = Logger;
            // Info.Location is the plugin DLL path, so Assets sits in the same folder as the DLL.
            _assetsPath = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");

            InitConfig();

            if (!Directory.Exists(_assetsPath))
            {
                Directory.CreateDirectory(_assetsPath);
                _logger.LogWarning($"已创建 Assets 目录: {_assetsPath}");
                _logger.LogWarning("请将 translate.txt 放入该目录");
            }

            LoadFonts();

            ParseTranslateFile();

            new Harmony(GUID).PatchAll();

            _logger.LogInfo("Harmony patches 已应用");
            _logger.LogInfo($"LanguageFramework 已加载，共 {_translates.Count} 条翻译");
        }
        
        /// <summary>
        /// Binds four entries under one config section; BepInEx clamps the size to 16–256 and the
        /// scale to 0.5–2.0 through the AcceptableValueRange descriptions.
        /// </summary>
        private void InitConfig()
        {
            _configFontName = Config.Bind("字体设置", "字体名称", "Microsoft YaHei", 
                "系统字体名称，可选：Microsoft YaHei（微软雅黑）、SimHei（黑体）、SimSun（宋体）等");
            _configFontSize = Config.Bind("字体设置", "字体大小", 64, 
                new ConfigDescription("字体渲染大小，数值越大越清晰，建议 64-128", new AcceptableValueRange<int>(16, 256)));
            _configFontStyle = Config.Bind("字体设置", "字体样式", FontStyle.Bold, 
                "字体样式：Normal（普通）、Bold（粗体）、Italic（斜体）、BoldAndItalic（粗斜体）");
            _configFontScale = Config.Bind("字体设置", "字体缩放", 1.0f, 
                new ConfigDescription("字体显示缩放比例，1.0 为原始大小", new AcceptableValueRange<float>(0.5f, 2.0f)));
            
            _logger.LogInfo($"配置: 字体={_configFontName.Value}, 大小={_configFontSize.Value}, 样式={_configFontStyle.Value}, 缩放={_configFontScale.Value}");
        }
        
        /// <summary>
        /// Tries the configured font first, then each fallback name in order; the first font object
        /// returned becomes _chineseFont and stops the search. RequestCharactersInTexture adds the
        /// sample glyphs to the font texture straight away. If nothing loads or an exception is
        /// thrown, _fontsLoaded stays false, and the sweeps still replace text but keep each mesh's
        /// own font.
        /// </summary>
        private void LoadFonts()
        {
            _logger.LogInfo("尝试加载中文字体...");
            
            try
            {
                string fontNameToLoad = _configFontName.Value;
                int fontSizeToLoad = _configFontSize.Value;
                
                Font checkFont = Font.CreateDynamicFontFromOSFont(fontNameToLoad, fontSizeToLoad);
                if (checkFont != null)
                {
                    checkFont.RequestCharactersInTexture("测试中文", fontSizeToLoad);
                    _chineseFont = checkFont;
                    _fontsLoaded = true;
                    _fontMap[fontNameToLoad] = checkFont;
                    _logger.LogInfo($"加载配置字体成功: {fontNameToLoad}, 大小: {fontSizeToLoad}");
                    return;
                }
                
                string[] fontsToTry = new[] { "Microsoft YaHei", "SimHei", "SimSun", "Arial Unicode MS", "Arial" };
                foreach (string fontName in fontsToTry)
                {
                    checkFont = Font.CreateDynamicFontFromOSFont(fontName, fontSizeToLoad);
                    if (checkFont != null)
                    {
                        checkFont.RequestCharactersInTexture("测试中文", fontSizeToLoad);
                        _chineseFont = checkFont;
                        _fontsLoaded = true;
                        _fontMap[fontName] = checkFont;
                        _logger.LogInfo($"加载备选字体成功: {fontName}, 大小: {fontSizeToLoad}");
                        return;
                    }
                }
                
                _logger.LogWarning("未能加载任何中文字体");
            }
            catch (Exception ex)
            {
                _logger.LogError($"加载字体失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Runs every frame. Scene detection compares the loaded level name with the value seen on
        /// the previous frame.
        /// </summary>
        private void Update()
        {
            string currentScene = Application.loadedLevelName;

            if (currentScene != _currentScene)
            {
                _currentScene = currentScene;
                _logger.LogInfo($"场景切换: {currentScene}");
                
                // Clearing the flag on each new entry into the scene makes the one-time sweep
                // below run again for that visit.
                if (currentScene == "MainMenu")
                {
                    _menuTranslated = false;
                }
                else if (currentScene == "GAME")
                {
                    _gameTranslated = false;
                }
            }

            if (currentScene == "MainMenu" && !_menuTranslated)
            {
                TranslateAll();
                _menuTranslated = true;
            }

            if (currentScene == "GAME" && !_gameTranslated)
            {
                TranslateAll();
                _gameTranslated = true;
            }
            
            // Throttles the HUD sweep: with a 0.5 interval, a check at Time.time 10.3 after a pass
            // at 9.7 runs, while one at 10.1 waits.
            if (currentScene == "GAME" && Time.time - _lastTranslateTime > TRANSLATE_INTERVAL)
            {
                _lastTranslateTime = Time.time;
                TranslateDynamic();
            }

            if (Input.GetKeyDown(KeyCode.F9))
            {
                TranslateAll();
                _logger.LogInfo("手动翻译完成");
            }

            // Reloading clears the table first, so lines removed from the file stop matching, and
            // the sweep then applies the new table to every mesh.
            if (Input.GetKeyDown(KeyCode.F10))
            {
                ParseTranslateFile();
                TranslateAll();
                _logger.LogInfo("翻译文件已重新加载");
            }
        }

        /// <summary>
        /// Reads lines of the form "original = translation", splitting at the first '=', so the
        /// translation may contain '=' but the original cannot. Example: "Start game = 开始游戏" gives
        /// key "STARTGAME" and value "开始游戏". Lines starting with // after leading spaces are
        /// skipped, and so is a line whose '=' is at position 0. The table is cleared before the
        /// file check, so a missing file leaves no translations.
        /// </summary>
        private void ParseTranslateFile()
        {
            _translates.Clear();

            string filePath = Path.Combine(_assetsPath, "translate.txt");
            if (!File.Exists(filePath))
            {
                _logger.LogError($"翻译文件不存在: {filePath}");
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    // Lines that are blank but not empty hold no '=' and fall through the
                    // separator check below.
                    if (string.IsNullOrEmpty(line) || line.TrimStart().StartsWith("//"))
                        continue;

                    int separatorIndex = line.IndexOf('=');
                    if (separatorIndex > 0)
                    {
                        string original = FormatKey(line.Substring(0, separatorIndex).Replace("\\n", "\n"));
                        string translated = line.Substring(separatorIndex + 1).Trim();
                        // A literal backslash-n in the file becomes a real line break in the key
                        // and the translation. TranslateAll writes line breaks out as backslash-n
                        // when logging, so a copied untranslated line matches and keeps its layout.
                        translated = translated.Replace("\\n", "\n");

                        // On duplicate keys the first line in the file wins; later ones are
                        // ignored.
                        if (!_translates.ContainsKey(original))
                        {
                            _translates[original] = translated;
                        }
                    }
                }

                _logger.LogInfo($"加载了 {_translates.Count} 条翻译");
            }
            catch (Exception ex)
            {
                _logger.LogError($"读取翻译文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects, so meshes that are hidden
        /// now are translated before they are shown. Each mesh that passes the path filter is
        /// looked up by its FormatKey key; a hit replaces text and, if a font is loaded, swaps
        /// font, style and material. A miss with non-blank text that is not already some
        /// translation's value becomes a candidate for untranslated.txt.
        /// </summary>
        private void TranslateAll()
        {
            TextMesh[] allTextMeshes = Resources.FindObjectsOfTypeAll<TextMesh>();
            int successCount = 0;
            int fontReplaced = 0;
            
            List<string> newUntranslated = new List<string>();

            foreach (TextMesh textMesh in allTextMeshes)
            {
                string path = GetPath(textMesh.transform);
                string originalText = textMesh.text;
                
                if (!ShouldTranslate(path))
                {
                    continue;
                }

                string formattedText = FormatKey(originalText);
                if (_translates.TryGetValue(formattedText, out string translatedText))
                {
                    // This assignment also passes through the TextMeshTextPatch prefix, which
                    // looks the translated text up again and leaves it alone when it is not a key
                    // itself.
                    textMesh.text = translatedText;
                    successCount++;
                    
                    // Font swap needs a loaded font and a mesh that already has a font assigned.
                    if (_fontsLoaded && _chineseFont != null && textMesh.font != null)
                    {
                        // A TextMesh fontSize of 0 means the font's default size, so the
                        // configured size is used to fill the texture instead.
                        _chineseFont.RequestCharactersInTexture(translatedText, textMesh.fontSize > 0 ? textMesh.fontSize : _configFontSize.Value);
                        textMesh.font = _chineseFont;
                        textMesh.fontStyle = _configFontStyle.Value;
                        
                        MeshRenderer renderer = textMesh.GetComponent<MeshRenderer>();
                        if (renderer != null && _chineseFont.material != null)
                        {
                            // The TextMesh renders glyphs through the renderer material's texture,
                            // so it has to use the new font's material or the new characters would
                            // not draw correctly.
                            renderer.material = _chineseFont.material;
                        }
                        
                        fontReplaced++;
                    }
                }
                else if (!string.IsNullOrEmpty(originalText) && !string.IsNullOrEmpty(originalText.Trim()) && !_translates.ContainsValue(originalText))
                {
                    // Line breaks are written as backslash-n so each entry stays on one line, and
                    // carriage returns are dropped.
                    string textToRecord = originalText.Replace("\n", "\\n").Replace("\r", "");
                    if (ShouldRecordUntranslated(textToRecord, path))
                    {
                        newUntranslated.Add(textToRecord + " = ");
                    }
                }
            }

            _logger.LogInfo($"翻译完成: 成功 {successCount}, 字体替换 {fontReplaced}, 总计 {allTextMeshes.Length}");
            
            if (newUntranslated.Count > 0)
            {
                // Two GetDirectoryName calls step from the DLL to its folder and then to that
                // folder's parent, so this file is not placed beside translate.txt.
                string untransFile = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Info.Location)), "untranslated.txt");
                // Dedupes against lines already in the file and, since each added line goes into
                // the set too, against repeats within this sweep; new lines are appended, never
                // rewritten.
                HashSet<string> existing = new HashSet<string>();
                
                if (File.Exists(untransFile))
                {
                    foreach (string line in File.ReadAllLines(untransFile, Encoding.UTF8))
                    {
                        if (!string.IsNullOrEmpty(line))
                            existing.Add(line);
                    }
                }
                
                List<string> toAdd = new List<string>();
                foreach (string text in newUntranslated)
                {
                    if (!existing.Contains(text))
                    {
                        existing.Add(text);
                        toAdd.Add(text);
                    }
                }
                
                if (toAdd.Count > 0)
                {
                    using (StreamWriter writer = new StreamWriter(untransFile, true, Encoding.UTF8))
                    {
                        foreach (string text in toAdd)
                        {
                            writer.WriteLine(text);
                        }
                    }
                    _logger.LogInfo($"新增 {toAdd.Count} 条未翻译文本到 untranslated.txt");
                }
            }
        }
        
        /// <summary>
        /// Exclusions are checked first, so "GUI/Display/Price" is rejected even though it starts
        /// with an allowed root. A path must then start with one of the listed root names plus a
        /// slash; any other root is rejected. Paths come from GetPath, so names have no spaces.
        /// </summary>
        private bool ShouldTranslate(string path)
        {
            if (path.Contains("Teletext") || path.Contains("TV/") || 
                path.Contains("COMPUTER/") || path.Contains("TVGraphics"))
            {
                return false;
            }
            
            if (path.Contains("FuelPump") || path.Contains("CashRegister") ||
                path.Contains("GasPump") || path.Contains("Pump/") ||
                path.Contains("Register/") || path.Contains("Scale/") ||
                path.Contains("Display/"))
            {
                return false;
            }
            
            return path.StartsWith("Interface/") || 
                   path.StartsWith("Licence/") ||
                   path.StartsWith("Loading/") ||
                   path.StartsWith("GUI/") ||
                   path.StartsWith("Systems/") ||
                   path.StartsWith("Scene/") ||
                   path.StartsWith("PERAPORTTI/") ||
                   path.StartsWith("PERAJARVI/") ||
                   path.StartsWith("JOBS/") ||
                   path.StartsWith("RACES/") ||
                   path.StartsWith("Sheets/");
        }
        
        /// <summary>
        /// Returns true on any of the six listed accented letters, or when the lower-cased text
        /// contains any listed word as a substring, so a word inside a longer word also counts:
        /// "Lotto" matches "otto".
        /// </summary>
        private bool IsFinnishText(string text)
        {
            if (text.Contains("ä") || text.Contains("ö") || text.Contains("å") ||
                text.Contains("Ä") || text.Contains("Ö") || text.Contains("Å"))
            {
                return true;
            }
            
            string lower = text.ToLower();
            string[] finnishWords = { "vaaditaan", "poistettava", "vanteet", "pakoputki", 
                "spoileri", "panssari", "pelti", "kilpa", "turva", "lokasuoja", "helma",
                "puhelut", "lasku", "maksu", "tiedot", "tapahtumat", "saldo",
                "otto", "karsinta", "finaali", "semifinaali", "tulokset", "kierros",
                "kuljettaja", "ajoneuvo", "rikkomus", "ylinopeus", "rattijuopumus",
                "puhallus", "alivieska", "viikko", "tuntia", "maanantai",
                "valitse", "lopeta", "aloita", "varaus", "kortti", "kiitos",
                "mies", "kuoli", "hukkui" };
            
            foreach (string word in finnishWords)
            {
                if (lower.Contains(word))
                    return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Filter for untranslated.txt that takes the escaped text (line breaks as backslash-n) and
        /// rejects on the first failing test; only text that passes every test is recorded.
        /// </summary>
        private bool ShouldRecordUntranslated(string text, string path)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 3)
                return false;
            
            string lower = text.ToLower();
            
            // Strips the escaped line breaks, spaces and common punctuation. Example: "12:30"
            // becomes "1230", which is all digits and is rejected. Text made only of stripped
            // characters, such as "---", leaves an empty string, and All returns true on it, so it
            // is rejected too.
            string textOnly = text.Replace("\\n", "").Replace(" ", "").Replace("-", "")
                .Replace(".", "").Replace(":", "").Replace(",", "").Replace("+", "")
                .Replace("*", "").Replace("#", "").Replace("/", "").Replace("=", "").Replace("%", "");
            
            if (textOnly.All(c => char.IsDigit(c) || c == '\n'))
                return false;
            
            if (text.Length > 80)
                return false;
            
            // Each line break counts as one backslash after escaping, so text spanning three or
            // more lines is rejected.
            if (text.Count(c => c == '\\') > 1)
                return false;
            
            if (IsFinnishText(text))
                return false;
            
            if (lower.Contains(" mk") || lower.EndsWith("mk") || text.Contains(" MK") || text.EndsWith("MK"))
                return false;
            
            string[] englishConfigWords = { 
                "required", "violation", "penalty", "infraction", "offence", "offense",
                "laps:", "semifinal", "final", "pickup", "heat"
            };
            foreach (string word in englishConfigWords)
            {
                if (lower.Contains(word))
                    return false;
            }
            
            if (lower.Contains("dead") || lower.Contains("died") || lower.Contains("killed") || 
                lower.Contains("drowned") || lower.Contains("found"))
                return false;
            
            // A single upper-case word longer than five characters, such as "ENGINE", is rejected;
            // with a space, such as "ENGINE OFF", it goes on to the later tests.
            if (text == text.ToUpper() && text.Length > 5 && !text.Contains(" "))
                return false;
            
            if (text.Contains("\""))
                return false;
            
            string[] carNames = { "gifu", "satsuma", "hayosiko", "ferndale", "ruscko", "jonnez", "kekmet", "svoboda", "boat", "trailer", "traffic" };
            foreach (string name in carNames)
            {
                if (lower.Contains(name))
                    return false;
            }
            
            if (path.Contains("Magazine") || path.Contains("Products") || path.Contains("Sheets/"))
                return false;
            
            // Rejects any run of five or more digits, such as "Call 12345".
            if (Regex.IsMatch(text, @"\d{5}"))
                return false;
            
            return true;
        }
        
        /// <summary>
        /// Unlike ShouldTranslate, each fragment may match anywhere in the path, not just at the
        /// root.
        /// </summary>
        private bool IsDynamicText(string path)
        {
            return path.Contains("GUI/HUD/") || 
                   path.Contains("HUDValue") || 
                   path.Contains("HUDLabel") ||
                   path.Contains("Day/") ||
                   path.Contains("Time/") ||
                   path.Contains("Money/") ||
                   path.Contains("Indicators/");
        }

        /// <summary>
        /// Re-applies translations to HUD-like meshes whose text changes during play;
        /// ShouldTranslate is not applied here, only IsDynamicText. The font is swapped before the
        /// text is assigned, and an uncounted zero font size falls back to a fixed 64 rather than
        /// the configured size.
        /// </summary>
        private void TranslateDynamic()
        {
            TextMesh[] allTextMeshes = Resources.FindObjectsOfTypeAll<TextMesh>();
            
            foreach (TextMesh textMesh in allTextMeshes)
            {
                // Unity's overloaded equality also treats destroyed objects as null, so meshes
                // destroyed since the search are skipped.
                if (textMesh == null) continue;
                
                string path = GetPath(textMesh.transform);
                
                if (!IsDynamicText(path))
                    continue;
                
                string originalText = textMesh.text;
                if (string.IsNullOrEmpty(originalText))
                    continue;
                
                string formattedText = FormatKey(originalText);
                
                if (_translates.TryGetValue(formattedText, out string translatedText))
                {
                    // Skips assignment when the mesh already shows the translation, so text and
                    // font are not set again on every pass.
                    if (textMesh.text != translatedText)
                    {
                        if (_fontsLoaded && _chineseFont != null)
                        {
                            _chineseFont.RequestCharactersInTexture(translatedText, textMesh.fontSize > 0 ? textMesh.fontSize : 64);
                            textMesh.font = _chineseFont;
                            textMesh.fontStyle = ConfigFontStyle;
                            MeshRenderer renderer = textMesh.GetComponent<MeshRenderer>();
                            if (renderer != null && _chineseFont.material != null)
                            {
                                renderer.material = _chineseFont.material;
                            }
                        }
                        textMesh.text = translatedText;
                    }
                }
            }
        }

        private bool TryTranslate(TextMesh textMesh)
        {
            if (string.IsNullOrEmpty(textMesh.text))
                return false;

            string formattedText = FormatKey(textMesh.text);

            if (_translates.TryGetValue(formattedText, out string translatedText))
            {
                textMesh.text = translatedText;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a root-first path by walking parent links to the top. Example: "GUI" &gt; "HUD"
        /// &gt; "Money Value" gives "GUI/HUD/MoneyValue", because spaces are removed from each
        /// name.
        /// </summary>
        private string GetPath(Transform transform)
        {
            List<string> parts = new List<string>();

            Transform current = transform;
            while (current != null)
            {
                parts.Add(current.name.Replace(" ", ""));
                current = current.parent;
            }

            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Makes matching ignore spaces, line breaks, surrounding whitespace and case: "  Start
        /// game\n" and "START GAME" both give "STARTGAME". Texts that differ only in those ways
        /// share one translation. Null or empty gives "".
        /// </summary>
        private static string FormatKey(string original)
        {
            if (string.IsNullOrEmpty(original))
                return "";
            return original.Trim().Replace(" ", "").Replace("\n", "").Replace("\r", "").ToUpper();
        }
        
        /// <summary>
        /// Returns the input itself when there is no match, so callers can detect a translation by
        /// comparing the result with what they passed.
        /// </summary>
        public static string TryTranslateText(string original)
        {
            if (string.IsNullOrEmpty(original))
                return original;
            
            string formattedText = FormatKey(original);
            if (_translates.TryGetValue(formattedText, out string translatedText))
            {
                return translatedText;
            }
            return original;
        }
    }

    /// <summary>
    /// Harmony prefix on the TextMesh text property setter: it rewrites the incoming value through
    /// the ref parameter before the setter stores it, so every text assignment in the game, the
    /// plugin's own included, is checked.
    /// </summary>
    [HarmonyPatch(typeof(TextMesh), "set_text")]
    public static class TextMeshTextPatch
    {
        static void Prefix(TextMesh __instance, ref string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            
            string path = GetPath(__instance.transform);
            
            if (!ShouldTranslate(path))
                return;
            
            string translated = LanguageFrameworkPlugin.TryTranslateText(value);
            
            // The font is swapped only when the lookup produced a different string; text with no
            // match keeps its mesh's font.
            if (translated != value)
            {
                value = translated;
                
                if (LanguageFrameworkPlugin.FontsLoaded && LanguageFrameworkPlugin.ChineseFont != null)
                {
                    LanguageFrameworkPlugin.ChineseFont.RequestCharactersInTexture(translated, 
                        __instance.fontSize > 0 ? __instance.fontSize : 64);
                    __instance.font = LanguageFrameworkPlugin.ChineseFont;
                    __instance.fontStyle = LanguageFrameworkPlugin.ConfigFontStyle;
                    
                    MeshRenderer renderer = __instance.GetComponent<MeshRenderer>();
                    if (renderer != null && LanguageFrameworkPlugin.ChineseFont.material != null)
                    {
                        renderer.material = LanguageFrameworkPlugin.ChineseFont.material;
                    }
                }
            }
        }
        
        /// <summary>
        /// Same rules as LanguageFrameworkPlugin.ShouldTranslate; both lists must change together,
        /// or the sweeps and the setter prefix will disagree on which meshes to translate.
        /// </summary>
        private static bool ShouldTranslate(string path)
        {
            if (path.Contains("Teletext") || path.Contains("TV/") || 
                path.Contains("COMPUTER/") || path.Contains("TVGraphics"))
            {
                return false;
            }
            
            if (path.Contains("FuelPump") || path.Contains("CashRegister") ||
                path.Contains("GasPump") || path.Contains("Pump/") ||
                path.Contains("Register/") || path.Contains("Scale/") ||
                path.Contains("Display/"))
            {
                return false;
            }
            
            return path.StartsWith("Interface/") || 
                   path.StartsWith("Licence/") ||
                   path.StartsWith("Loading/") ||
                   path.StartsWith("GUI/") ||
                   path.StartsWith("Systems/") ||
                   path.StartsWith("Scene/") ||
                   path.StartsWith("PERAPORTTI/") ||
                   path.StartsWith("PERAJARVI/") ||
                   path.StartsWith("JOBS/") ||
                   path.StartsWith("RACES/") ||
                   path.StartsWith("Sheets/");
        }
        
        /// <summary>
        /// Same path format as LanguageFrameworkPlugin.GetPath, which the path filters rely on.
        /// </summary>
        private static string GetPath(Transform transform)
        {
            List<string> parts = new List<string>();
            Transform current = transform;
            
            while (current != null)
            {
                parts.Add(current.name.Replace(" ", ""));
                current = current.parent;
            }
            
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
    }
}
