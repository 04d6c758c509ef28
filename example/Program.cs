// The host's part, as a Unity scene and the engine would do it: builds the player's GameObject, sets its
// public fields from Field=value arguments, runs the player loop for the given seconds and prints each mesh
// that is shown.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using Veltefen.Unity.Q3dPlayer;

public static class Program
{
    public static void Main(string[] args)
    {
        var player = CreatePlayer();
        double seconds = 3;
        foreach (var arg in args)
        {
            var parts = arg.Split('=', 2);
            if (parts.Length == 1)
            {
                seconds = double.Parse(arg, CultureInfo.InvariantCulture);
                continue;
            }
            var field = typeof(Q3dPlayer).GetField(parts[0]) ?? throw new ArgumentException("No field " + parts[0]);
            field.SetValue(player, Convert.ChangeType(parts[1], field.FieldType, CultureInfo.InvariantCulture));
        }

        var mesh = player.GetComponent<MeshFilter>().mesh;
        Vector3[] shown = mesh.vertices;
        Run(seconds, elapsed =>
        {
            if (mesh.vertices != shown)
            {
                shown = mesh.vertices;
                Console.WriteLine(FormattableString.Invariant(
                    $"{elapsed:F2}s: {shown.Length} vertices, {mesh.triangles.Length / 3} triangles, first vertex {(shown.Length > 0 ? shown[0].ToString() : "-")}"));
            }
        });

        UnityEngine.Object.Destroy(player.gameObject);
    }

    // the scene: a GameObject with a MeshFilter, a Renderer and the player, which has its two materials
    public static Q3dPlayer CreatePlayer()
    {
        var gameObject = new GameObject("Q3D Player");
        gameObject.AddComponent<MeshFilter>();
        gameObject.AddComponent<Renderer>();
        var player = gameObject.AddComponent<Q3dPlayer>();
        player.ColoredMaterial = new Material { name = "Colored" };
        player.TexturedMaterial = new Material { name = "Textured" };
        return player;
    }

    // the engine: runs the player loop at about 60 frames a second, calling afterFrame with the seconds passed
    public static void Run(double seconds, Action<double> afterFrame)
    {
        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed;
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Time.deltaTime = (float)(clock.Elapsed - last).TotalSeconds;
            last = clock.Elapsed;
            PlayerLoop.RunFrame();
            afterFrame(clock.Elapsed.TotalSeconds);
            Thread.Sleep(16);
        }
    }
}
