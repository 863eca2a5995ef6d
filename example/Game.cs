// The host's part: the game running with BepInEx, on the stand-ins of stubs/. It loads the plugins of a game
// folder, then plays levels, frames and keys from commands read one a line on standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Constructing a Game loads the plugins at once, so each plugin's Awake has run before the
    /// first command. Their host objects are kept on level loads, so a "load" command clears the
    /// host's labels but never the plugins.
    /// </summary>
    public class Game
    {
        // The game's own font, which its levels were saved with.
        private readonly Font gameFont = new Font("GameFont");

        /// <summary>
        /// LoadPlugins creates gameDir/BepInEx/config if needed and loads every DLL under
        /// gameDir/BepInEx/plugins.
        /// </summary>
        public Game(string gameDir) => Chainloader.LoadPlugins(gameDir);

        /// <summary>
        /// args[0] is the game folder. A FormatException or ArgumentException from a command prints
        /// its message and reading goes on; any other exception ends the program.
        /// </summary>
        public static void Main(string[] args)
        {
            var game = new Game(args[0]);
            string line;
            // ReadLine returns null at the end of input, which ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                try { game.Run(line); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { Console.WriteLine(e.Message); }
            }
        }

        /// <summary>Runs one command: load, text, uitext, set, frames, key or show.</summary>
        public void Run(string line)
        {
            // Blank lines and lines starting with "#" are skipped, so a command file can hold
            // comments.
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                return;
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            // For example, "text GUI/A = New\nGame" gives path "GUI/A" and text "New", a real
            // newline, then "Game". Without '=', path is the whole argument and text is empty.
            int equals = argument.IndexOf('=');
            string path = equals < 0 ? argument : argument.Substring(0, equals).Trim();
            string text = equals < 0 ? "" : argument.Substring(equals + 1).Trim().Replace("\\n", "\n");

            switch (command)
            {
                case "load":
                    // Every object whose root GameObject is not kept on load is removed, so labels
                    // from earlier levels are gone.
                    Engine.LoadLevel(argument);
                    break;
                case "text":
                    GameObject labelObject = Find(path, true);
                    TextMesh mesh = labelObject.GetComponent<TextMesh>() ?? labelObject.AddComponent<TextMesh>();
                    // Writes the field, not the text setter, the way a level's saved text arrives,
                    // so a patch on set_text does not see this write.
                    mesh.m_Text = text;
                    mesh.font = gameFont;
                    (labelObject.GetComponent<MeshRenderer>() ?? labelObject.AddComponent<MeshRenderer>()).material = gameFont.material;
                    break;
                case "uitext":
                    GameObject uiObject = Find(path, true);
                    UnityEngine.UI.Text uiText = uiObject.GetComponent<UnityEngine.UI.Text>() ?? uiObject.AddComponent<UnityEngine.UI.Text>();
                    uiText.text = text;
                    uiText.font = gameFont;
                    break;
                case "set":
                    // Unlike "text", this never creates the path, and it assigns through the
                    // setter. A missing object or one without a TextMesh only prints a message.
                    TextMesh target = Find(path, false)?.GetComponent<TextMesh>();
                    if (target == null)
                        Console.WriteLine($"no TextMesh at {path}");
                    else
                        target.text = text;
                    break;
                case "frames":
                    // A count of zero or less runs no frame. A non-number throws FormatException,
                    // which Main reports.
                    for (int i = int.Parse(argument); i > 0; i--)
                        Engine.RunFrame();
                    break;
                case "key":
                    // Runs one frame with that key down. An unknown name such as "F7" throws
                    // ArgumentException.
                    Engine.RunFrame(Enum.Parse<KeyCode>(argument));
                    break;
                case "show":
                    // Newlines are shown again as "\n". A missing font or material prints "null".
                    foreach (TextMesh shown in Resources.FindObjectsOfTypeAll<TextMesh>())
                        Console.WriteLine($"{PathOf(shown.transform)} | {shown.text?.Replace("\n", "\\n")} | " +
                            $"{shown.font?.name ?? "null"} | {shown.GetComponent<MeshRenderer>()?.material?.name ?? "null"}");
                    break;
                default:
                    Console.WriteLine($"unknown command: {line}");
                    break;
            }
        }

        /// <summary>The object at PATH (names joined by '/'), its missing parents made when CREATE is set.</summary>
        private static GameObject Find(string path, bool create)
        {
            // Walks the names from the root. At each step it takes the first live object, in
            // creation order, with that name whose parent is the previous step's transform; the
            // first step's parent is null, so the search starts among the roots. For example,
            // "GUI/TV/A" with create set and none of them present makes GUI, then TV under it,
            // then A under TV.
            GameObject current = null;
            foreach (string name in path.Split('/'))
            {
                Transform parent = current?.transform;
                current = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => o.name == name && o.transform.parent == parent);
                if (current == null)
                {
                    if (!create)
                        return null;
                    current = new GameObject(name);
                    current.transform.parent = parent;
                }
            }
            return current;
        }

        /// <summary>
        /// Climbs the parents and inserts each name at the front, so the root comes first, as in
        /// "Menu/Title".
        /// </summary>
        private static string PathOf(Transform transform)
        {
            var names = new List<string>();
            for (Transform t = transform; t != null; t = t.parent)
                names.Insert(0, t.name);
            return string.Join("/", names);
        }
    }
}
