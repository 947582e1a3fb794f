/*
 * The start: plays the host's part. BepInEx's stand-in loads the plug-in as the game's loader does,
 * then the game runs: a room is hosted from the menu, the run starts, a level loads and a remote
 * player enters mid-level. Prints the config file and the patched members, the plug-in's log (as it
 * goes), the RPCs and events sent to that player alone and the text on screen.
 */
using System;
using System.Linq;
using Stand;

Game.Boot();
Loader.Load<LateJoin.Plugin>();
Frames.Run(0.5f);

// What loading left behind: the config file with every entry, and the patched members.
string cfg = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, LateJoin.Plugin.Guid + ".cfg");
Console.WriteLine("Config file " + cfg + ":");
foreach (var line in System.IO.File.ReadAllLines(cfg).Where(l => l.StartsWith("[") || l.Contains(" = ")))
{
    Console.WriteLine("  " + line);
}
Console.WriteLine("Patched by " + LateJoin.Plugin.Guid + ":");
foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
{
    Console.WriteLine("  " + method.DeclaringType.Name + "." + method.Name);
}
Console.WriteLine();

// The host opens the sheet (F1), names a public room on its host tab and creates it.
Frames.Press(UnityEngine.KeyCode.F1);
Frames.Run(0.5f);
ClickOn("Create Room", 0);
Frames.Run(1f);
ClickOn("Room name", 0);
Frames.Type("Friday run");
Frames.Run(0.2f);
ClickOn("Create Room", 1);
Frames.Run(1f);
Game.StartRun();
Frames.Run(6f);

var joiner = Cloud.Enter("Remote");
Frames.Run(12f);

Console.WriteLine();
Console.WriteLine("Sent to " + joiner.NickName + " alone:");
foreach (var sent in Cloud.To(joiner))
{
    Console.WriteLine(sent.Kind == "rpc" ? "  rpc " + sent.Method + " (view " + sent.ViewID + ")" : "  event " + sent.Code);
}

Console.WriteLine();
Console.WriteLine("On screen:");
foreach (var text in Frames.Texts.Select(d => d.Text).Where(t => t.Trim().Length > 0))
{
    Console.WriteLine("  " + text);
}

// Clicks the nth text on screen that reads exactly so: the tab and the button share a text.
static void ClickOn(string text, int nth)
{
    var rect = Frames.Texts.Where(d => d.Text == text).ElementAt(nth).Screen;
    Frames.Click(rect.center.x, rect.center.y);
}
