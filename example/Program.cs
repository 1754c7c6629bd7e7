// The start as the game would do it: the stand-in host builds the server world, loads the plugin
// the way BepInEx does, loads the world, steps frames for the seconds given and shuts down.
using System;
using System.Globalization;
using System.IO;
using StandIn;
using Wonderland;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 20f;
string configRoot = Path.Combine(Path.GetTempPath(), "wonderland-example", "config");
Console.WriteLine("[host] config folder " + configRoot);

var host = new StandInHost(configRoot);
host.LoadPlugin<WonderlandPlugin>();
host.LoadWorld();
for (float t = 0f; t < seconds; t += 5f)
{
    host.Run(Math.Min(5f, seconds - t));
    Console.WriteLine($"[host] {UnityEngine.Time.time:0} s, frame {UnityEngine.Time.frameCount}");
}
host.Shutdown();
Console.WriteLine(host.Errors.Count == 0 ? "[host] clean shutdown" : "[host] " + host.Errors.Count + " error(s) in frames");
