/*
 * Once per game session, on the first F8 press, a BepInEx plugin logs every TextMesh that Unity
 * has loaded, with its hierarchy path, shortened text and font name. It then logs the distinct
 * font names and a count of UI.Text components. Awake stores the plugin's logger, Update waits for
 * the key press, and the scan builds each path by walking up the parent transforms.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI; // 添加UI命名空间

namespace TestPlugin
{
    [BepInPlugin("com.test.checkui", "Check UI Type", "1.0.0")]
    public class CheckUI : BaseUnityPlugin
    {
        private ManualLogSource _log;
        /// <summary>
        /// Set before the scan starts, so the dump runs at most once and later F8 presses do
        /// nothing.
        /// </summary>
        private bool _checked = false;

        private void Awake()
        {
            _log = Logger;
            _log.LogInfo("CheckUI 插件已加载！");
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F8) && !_checked)
            {
                _checked = true;
                CheckUITypes();
            }
        }

        private void CheckUITypes()
        {
            _log.LogInfo("========== 开始检测 UI 类型 ==========");
            
            // 检查所有 TextMesh
            var textMeshes = Resources.FindObjectsOfTypeAll<TextMesh>();
            // FindObjectsOfTypeAll also returns inactive and non-scene objects, so this count can
            // be higher than what is visible.
            _log.LogInfo($"TextMesh 数量: {textMeshes.Length}");
            
            // 收集所有使用的字体
            var fontNames = new HashSet<string>();
            int count = 0;
            foreach (var tm in textMeshes)
            {
                // Fonts are collected by name, so two fonts that share a name are listed once.
                if (tm.font != null && !fontNames.Contains(tm.font.name))
                {
                    fontNames.Add(tm.font.name);
                }
                
                string path = GetGameObjectPath(tm.gameObject);
                string text = tm.text;
                
                // 处理空文本
                if (string.IsNullOrEmpty(text))
                {
                    text = "(空)";
                }
                else
                {
                    // 把换行符替换成可见格式
                    text = text.Replace("\n", "\\n");
                    // Truncation runs after newline escaping, so each newline counts as two
                    // characters; a 60-character text becomes its first 50 plus "...".
                    if (text.Length > 50)
                        text = text.Substring(0, 50) + "...";
                }
                
                _log.LogInfo($"  [{count}] {path}");
                _log.LogInfo($"       内容: {text}");
                _log.LogInfo($"       字体: {(tm.font != null ? tm.font.name : "null")}");
                count++;
            }
            
            // 列出所有使用的字体
            _log.LogInfo("========== 游戏使用的字体 ==========");
            foreach (var fontName in fontNames)
            {
                _log.LogInfo($"  字体: {fontName}");
            }
            
            // 检查 UI.Text
            var uiTexts = Resources.FindObjectsOfTypeAll<Text>();
            _log.LogInfo($"UI.Text 数量: {uiTexts.Length}");
            
            _log.LogInfo("========== 检测完成 ==========");
        }

        private string GetGameObjectPath(GameObject obj)
        {
            string path = obj.name;
            Transform parent = obj.transform.parent;
            // Prepends each ancestor up to the root, giving a path such as Canvas/Panel/Label with
            // no leading slash.
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }
    }
}
