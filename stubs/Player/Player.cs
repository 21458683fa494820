// Stands in for the Unity player: loads the game, calls its [RuntimeInitializeOnLoadMethod] methods as
// Unity does after the scene loads, runs the engine stand-in's frame loop and feeds it typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static class Driver
    {
        public static void Boot()
        {
            Host.Boot(Assembly.Load("Aldemex"));
        }

        /// <summary>Runs one typed command; false once the player should stop.</summary>
        public static bool Do(string line, TextWriter output)
        {
            string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            string arg = w.Length > 1 ? w[1].Trim() : "";
            switch (w[0])
            {
                case "wait":
                    Host.Seconds(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "press":
                    Host.KeyDown(Key(arg)); Host.Frame(); Host.KeyUp(Key(arg));
                    break;
                case "hold":
                    string[] h = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Host.KeyDown(Key(h[0]));
                    Host.Seconds(float.Parse(h[1], System.Globalization.CultureInfo.InvariantCulture));
                    Host.KeyUp(Key(h[0]));
                    break;
                case "click":
                    if (arg.Length == 0) { Host.MouseDown(0); Host.Frame(); Host.MouseUp(0); break; }
                    Button b = Find(arg);
                    if (b == null) { output.WriteLine("no button: " + arg); break; }
                    b.onClick.Invoke();
                    Host.Frame();
                    break;
                case "screen":
                    foreach (string s in Screen()) output.WriteLine(s);
                    break;
                case "quit":
                    return false;
                default:
                    output.WriteLine("unknown command: " + w[0]);
                    break;
            }
            return !Host.Quitting;
        }

        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>What the UI shows now, in hierarchy order: texts as lines, buttons as [label].</summary>
        public static List<string> Screen()
        {
            var lines = new List<string>();
            foreach (GameObject go in Host.Roots) Walk(go.transform, 1f, lines, null);
            return lines;
        }

        /// <summary>The shown, interactable button with that label, else the first with that text in it, or null.</summary>
        public static Button Find(string label)
        {
            var found = new List<(Button button, string text)>();
            foreach (GameObject go in Host.Roots) Walk(go.transform, 1f, null, found);
            return found.Find(f => f.text == label && Label(f.button) == label).button ?? found.Find(f => f.text == label).button;
        }

        static void Walk(Transform t, float alpha, List<string> lines, List<(Button, string)> texts, Button owner = null, Text label = null)
        {
            if (!t.gameObject.activeSelf) return;
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) alpha *= group.alpha;
            if (alpha <= 0f) return;
            var button = t.GetComponent<Button>();
            if (button != null && button.enabled && (label = button.GetComponentInChildren<Text>()) != null)
            {
                owner = button.interactable ? button : null;
                lines?.Add("[" + label.text + "]" + (button.interactable ? "" : " (not interactable)"));
            }
            var text = t.GetComponent<Text>();
            if (text != null && text.enabled && text.color.a * alpha > 0f && !string.IsNullOrWhiteSpace(text.text))
            {
                if (owner != null) texts?.Add((owner, text.text));
                if (text != label) lines?.Add(text.text.Replace('\n', ' '));
            }
            foreach (Transform child in t) Walk(child, alpha, lines, texts, owner, label);
        }

        static string Label(Button b) => b.GetComponentInChildren<Text>()?.text;
    }

    static class Program
    {
        static int Main(string[] args)
        {
            Driver.Boot();
            string line;
            while (!Host.Quitting && (line = Console.ReadLine()) != null)
                if (!Driver.Do(line, Console.Out)) return Host.QuitCode ?? 0;
            while (!Host.Quitting) Host.Frame();
            return Host.QuitCode ?? 0;
        }
    }
}
