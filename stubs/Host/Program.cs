// Stand-in for the mod's host: plays the part of BepInEx (loads the plug-in, adds it to a GameObject) and of
// the game (loads its level, runs its frames at about 60 per second in real time, and runs each line typed
// on standard input through the game's developer console at the start of a frame).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using UnityEngine;

internal static class Program
{
    private const double FRAME_SECONDS = 1.0 / 60.0;
    // Frames run after standard input ends, so replies already under way can still show.
    private const int FRAMES_AFTER_EOF = 90;

    private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
    private static volatile bool inputEnded;

    private static int Main(string[] args)
    {
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        string pluginPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "SbgArchipelago.dll"));
        if (!File.Exists(pluginPath))
        {
            Console.Error.WriteLine($"No plug-in at {pluginPath}.");
            return 1;
        }

        // As BepInEx's chainloader: the plug-in class is the one carrying [BepInPlugin], added to its own object.
        Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(pluginPath);
        Type pluginType = assembly.GetTypes().FirstOrDefault(type =>
            typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null);
        if (pluginType == null)
        {
            Console.Error.WriteLine($"{pluginPath} holds no [BepInPlugin] class.");
            return 1;
        }
        var loader = new GameObject("BepInEx_Manager");
        loader.AddComponent(pluginType);

        // Then the game loads its level.
        GameWorld.Load();
        Console.WriteLine("Type help for the console commands; 'wait <seconds>' lets frames run before the next line; quit leaves.");

        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) Lines.Enqueue(line);
            inputEnded = true;
        }) { IsBackground = true };
        reader.Start();

        var clock = Stopwatch.StartNew();
        double waitUntil = 0;
        int framesLeft = FRAMES_AFTER_EOF;
        while (true)
        {
            // One line per frame, as typed; "wait <seconds>" holds the next lines while frames run.
            if (clock.Elapsed.TotalSeconds >= waitUntil && Lines.TryDequeue(out string line))
            {
                string command = line.Trim();
                if (command.Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
                if (command.StartsWith("wait", StringComparison.OrdinalIgnoreCase) && (command.Length == 4 || command[4] == ' '))
                    waitUntil = clock.Elapsed.TotalSeconds + Seconds(command.Substring(4));
                else
                    DevConsole.Run(command);
            }
            else if (inputEnded && Lines.IsEmpty && clock.Elapsed.TotalSeconds >= waitUntil && --framesLeft <= 0)
            {
                break;
            }

            double frameStart = clock.Elapsed.TotalSeconds;
            EngineLoop.RunFrame();
            double rest = FRAME_SECONDS - (clock.Elapsed.TotalSeconds - frameStart);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }

        // The game closes: every object is destroyed (the plug-in's OnDestroy disconnects).
        EngineLoop.Reset();
        return 0;
    }

    private static double Seconds(string text) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds > 0 ? seconds : 1;
}
