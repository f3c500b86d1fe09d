// The host's part, as the game and the BepInEx loader would do it: loads the level, adds the plug-in, then runs
// one command a line from stdin and prints what is on screen. All previewing is the plug-in's own code.
using System;
using System.Globalization;
using System.Linq;
using RopePreview;
using UnityEngine;
using Object = UnityEngine.Object;

// Runs the session: each input line splits on spaces into a command word and its values, and only
// wait advances the engine, stepping 1/60 s frames and then printing the screen. A value that
// fails to parse prints a complaint and the loop goes on. Quit, or the end of input, destroys the
// scene and prints once more.
Level.Load();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    var values = words.Skip(1).ToArray();
    try
    {
        switch (words[0])
        {
            // Any other item name, or a count other than one, falls through to the unknown-command
            // branch; none empties the hands.
            case "hold" when values.Length == 1 && values[0] is "rope" or "vine" or "none":
                Level.Hold(values[0] == "rope" ? Level.RopeShooterItem : values[0] == "vine" ? Level.VineShooterItem : null);
                break;
            case "aim" when values.Length == 3:
                var dir = new Vector3(Number(values[0]), Number(values[1]), Number(values[2]));
                Camera.main.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                break;
            case "press":
                Input.HeldKeys.Clear();
                // This replaces the whole held set, so press with no names releases everything. An
                // unknown key name makes Enum.Parse throw ArgumentException, which the catch below
                // reports.
                Input.HeldKeys.UnionWith(values.Select(Enum.Parse<KeyCode>));
                break;
            case "release":
                Input.HeldKeys.Clear();
                break;
            case "wait" when values.Length == 1:
                // The number of frames is the seconds times 60, rounded: wait 0.5 runs 30 steps,
                // while 0 or a negative time runs none but still prints.
                for (int frames = (int)Math.Round(Number(values[0]) * 60); frames > 0; frames--)
                    Application.Step(1f / 60f);
                PrintScreen();
                break;
            case "quit":
                Quit();
                return;
            default:
                Console.WriteLine($"unknown command: {line}");
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException)
    {
        Console.WriteLine($"bad value in: {line}");
    }
}
// The end of input tears down just as quit does.
Quit();

static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

static void Quit()
{
    // Every object is destroyed first, so the closing print lists 0 renderers at t=0.00s.
    Application.Quit();
    PrintScreen();
}

static void PrintScreen()
{
    var renderers = Object.FindObjectsOfType<Renderer>().Where(r => r.enabled).ToList();
    Console.WriteLine($"--- screen at t={Time.time:F2}s: {renderers.Count} renderers");
    foreach (var r in renderers)
    {
        var text = $"  {r.gameObject.name} at {r.transform.position}";
        if (r is LineRenderer l)
            text += l.positionCount == 0 ? " line: 0 points"
                : $" line: {l.positionCount} points from {l.GetPosition(0)} to {l.GetPosition(l.positionCount - 1)}";
        else
            text += $" colour ({r.material.color.r:F2}, {r.material.color.g:F2}, {r.material.color.b:F2}, {r.material.color.a:F2}) scale {r.transform.localScale}";
        Console.WriteLine(text);
    }
}
