// Example host (stubs/): loads the TORMERO plugins built beside it on the Unity stand-in, runs
// frames for a set time, presses a button of the V window, and prints what they wrote.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExampleHost
{
    static class Program
    {
        /// <summary>Arguments: seconds to run (default 6), the game folder (default ./game).</summary>
        static int Main(string[] args)
        {
            float seconds = args.Length > 0 ? float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 6f;
            string root = Path.GetFullPath(args.Length > 1 ? args[1] : "game");
            var host = new GameHost(root);
            var assemblies = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(TryLoad).Where(a => a != null);
            var plugins = host.Load(assemblies);
            Console.WriteLine($"{plugins.Count} plugin(s) loaded; running {seconds} s of frames at 60 fps");
            Engine.Run(seconds);
            // The player opens the V window and presses one of its buttons in the next frame.
            UnityEngine.InputSystem.Keyboard.current.vKey.Press(); GUILayout.Press("Save current to slot");
            Engine.Step(1f / 60f);
            string config = Path.Combine(root, "BepInEx", "config", "com.tormero.deskfix.cfg");
            Console.WriteLine("V window, \"Save current to slot\": " + (File.Exists(config) ? File.ReadLines(config).FirstOrDefault(l => l.StartsWith("Profile 1 = ")) : "no config"));
            Console.WriteLine();
            Console.WriteLine("Files under " + root + ":");
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f))
                Console.WriteLine($"  {Path.GetRelativePath(root, file)}  ({new FileInfo(file).Length} bytes)");
            foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderBy(d => d))
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Console.WriteLine($"  {Path.GetRelativePath(root, dir)}/");
            var desk = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "TORMERO desk");
            Console.WriteLine(desk == null ? "No desk was built." : $"Desk at {desk.position}, yaw {desk.eulerAngles.y:F1}");
            Console.WriteLine($"{Engine.Errors.Count} script error(s)");
            return Engine.Errors.Count == 0 ? 0 : 1;
        }

        static Assembly TryLoad(string path)
        {
            try { return Assembly.LoadFrom(path); }
            catch (BadImageFormatException) { return null; }
        }
    }
}
