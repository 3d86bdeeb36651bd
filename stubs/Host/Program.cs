// Stand-in for the game started with its plugin loader: it builds the vanilla world, loads the
// plugins through the chainloader (Tidekeeper, and the other mods' stand-ins when named on the
// command line), lets the world wake, spawns the local player at the water's edge with a rod and
// bait, runs the frame loop for a few seconds while the player draws and casts, and prints the
// log and the text on screen.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        var plugins = new List<Assembly>();
        foreach (string a in args)
        {
            if (a != "RecipeBook" && a != "EquipmentSlots")
            {
                System.Console.Error.WriteLine("usage: dotnet run --project stubs/Host [RecipeBook] [EquipmentSlots]");
                return 2;
            }
            plugins.Add(Assembly.Load(a));
        }
        plugins.Add(Assembly.Load("Tidekeeper"));

        VanillaWorld.Build();
        Chainloader.Load(plugins.ToArray());
        VanillaWorld.Wake();
        VanillaWorld.SpawnPlayer(new Vector3(0f, VanillaWorld.LandHeight, -0.5f));
        VanillaWorld.SpawnFish("Fish1", new Vector3(0f, 28f, 9f));
        VanillaWorld.SpawnFish("Fish2", new Vector3(2f, 27f, 12f));
        Loop.Run(0.5f);

        // The player draws the rod for a while, looks at the screen, and lets the cast go.
        Input.Press(KeyCode.Mouse0);
        Loop.Run(1.5f);
        Show("while drawing");
        Input.Release(KeyCode.Mouse0);
        Loop.Run(4f);
        Show("after the cast");
        foreach (string m in MessageHud.Shown) System.Console.WriteLine("message: " + m);
        System.Console.WriteLine(Loop.Errors.Count + " error(s) in the frame loop");
        return Loop.Errors.Count == 0 ? 0 : 1;
    }

    private static void Show(string when)
    {
        System.Console.WriteLine("--- on screen " + when + " ---");
        System.Console.WriteLine(GUIRecord.Text());
    }
}
