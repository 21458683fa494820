// Stands in for the Unity player: loads the game, calls its [RuntimeInitializeOnLoadMethod] methods as
// Unity does after the scene loads, runs the engine stand-in's frame loop and feeds it typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
                case "drag":
                    int cut = arg.LastIndexOf(' ');
                    Slider slider = cut < 0 ? null : Find<Slider>(arg.Substring(0, cut));
                    if (slider == null) { output.WriteLine("no slider: " + arg); break; }
                    // As a drag does: the value goes to where the handle is let go, and a change reaches onValueChanged.
                    slider.value = float.Parse(arg.Substring(cut + 1), System.Globalization.CultureInfo.InvariantCulture);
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

        /// <summary>
        /// What the UI shows now, in hierarchy order: texts as lines, buttons as [label], sliders as
        /// &lt;name value&gt;. A control with no text of its own is named by its object's name and its
        /// place among the shown ones of that name, from 1: [Skill 2], &lt;Slider 1 0.50&gt;.
        /// </summary>
        public static List<string> Screen()
        {
            var lines = new List<string>();
            var places = new Dictionary<string, int>();
            foreach (GameObject go in Host.Roots) Walk(go.transform, 1f, lines, null, places);
            return lines;
        }

        /// <summary>The shown, interactable button with that label, else the first with that text in it, or null.</summary>
        public static Button Find(string label) => Find<Button>(label);

        static T Find<T>(string label) where T : Selectable
        {
            var found = new List<(Selectable control, string text)>();
            var places = new Dictionary<string, int>();
            foreach (GameObject go in Host.Roots) Walk(go.transform, 1f, null, found, places);
            found.RemoveAll(f => !(f.control is T) || f.text != label);
            return (T)(found.Find(f => Label(f.control) == label).control ?? found.FirstOrDefault().control);
        }

        static void Walk(Transform t, float alpha, List<string> lines, List<(Selectable, string)> texts, Dictionary<string, int> places, Button owner = null, Text label = null)
        {
            if (!t.gameObject.activeSelf) return;
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) alpha *= group.alpha;
            if (alpha <= 0f) return;
            var button = t.GetComponent<Button>();
            if (button != null && button.enabled)
            {
                label = button.GetComponentInChildren<Text>();
                owner = button.interactable ? button : null;
                string name = label != null ? label.text : Place(button, places);
                lines?.Add("[" + name + "]" + (button.interactable ? "" : " (not interactable)"));
                if (label == null && owner != null) texts?.Add((owner, name));
            }
            var slider = t.GetComponent<Slider>();
            if (slider != null && slider.enabled)
            {
                string name = Place(slider, places);
                lines?.Add("<" + name + " " + slider.value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ">");
                if (slider.interactable) texts?.Add((slider, name));
            }
            var text = t.GetComponent<Text>();
            if (text != null && text.enabled && text.color.a * alpha > 0f && !string.IsNullOrWhiteSpace(text.text))
            {
                if (owner != null) texts?.Add((owner, text.text));
                if (text != label) lines?.Add(text.text.Replace('\n', ' '));
            }
            foreach (Transform child in t) Walk(child, alpha, lines, texts, places, owner, label);
        }

        /// <summary>The next place among the shown controls of this name, as "Name N".</summary>
        static string Place(Selectable control, Dictionary<string, int> places)
        {
            places.TryGetValue(control.name, out int n);
            places[control.name] = ++n;
            return control.name + " " + n;
        }

        static string Label(Selectable c) => c.GetComponentInChildren<Text>()?.text;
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
