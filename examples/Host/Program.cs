// Example host: does the host's part and no more. Loads the plug-in as BepInEx does, starts a world hosted by its
// player with the world and config under <folder>, steps frames, and hands each line typed on standard input to the
// game's console, printing what the console and the log print. End of input shuts the world down.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "evnobex-host");
Directory.CreateDirectory(folder);
Paths.SetRoot(Path.Combine(folder, "BepInEx"));
ManualLogSource.EchoToConsole = true;
Debug.Echo = false;
Chainloader.LoadPlugin<EvnoBex.Plugin>(Path.Combine(Paths.PluginPath, "EvnoBex.dll"));
WorldHost.Start(WorldRole.Host, Path.Combine(folder, "worlds"), "HostWorld", "Host");
int printed = 0;
void Frames(int n)
{
    WorldHost.Run(n);
    var lines = global::Console.instance.m_lines;
    for (; printed < lines.Count; printed++) System.Console.WriteLine(lines[printed]);
}
Frames(30);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    global::Console.instance.TryRunCommand(line.Trim());
    Frames(90);
}
WorldHost.Stop();
