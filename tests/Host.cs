// Drives a player as the example does and keeps each mesh that it shows.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Veltefen.Unity.Q3dPlayer.Tests
{
    /// <summary>
    /// Shown is a snapshot of what the mesh and renderer held after one host frame. Texture holds
    /// the raw RGBA bytes of the main texture, or null when there is no Texture2D.
    /// </summary>
    internal record Shown(Vector3[] Vertices, int[] Triangles, Color32[] Colors, Vector2[] Uv, Vector3[] Normals, Material Material, byte[] Texture)
    {
        // the frames that Host.Frame writes sit in cell i = their number
        public int Number
        {
            // This inverts the x of the first vertex back to the frame's number. For example, x =
            // -0.75 gives 1.5 - 0.5 = 1, and rounding absorbs small float error.
            get { return (int)Math.Round(-Vertices[0].x / 0.5 - 0.5); }
        }
    }

    /// <summary>
    /// The player loop, Time and Application in the stubs are static, so the assembly attribute
    /// runs the tests one at a time.
    /// </summary>
    internal static class Host
    {
        public static Q3dPlayer Create(string fileName, Action<Q3dPlayer> setup = null)
        {
            var player = Program.CreatePlayer();
            // FileName is set before setup, so setup can override it. Both happen before any frame
            // runs, so the player's Awake and Start see these values.
            player.FileName = fileName;
            setup?.Invoke(player);
            return player;
        }

        public static List<Shown> Run(Q3dPlayer player, double seconds)
        {
            var mesh = player.GetComponent<MeshFilter>().mesh;
            var shown = new List<Shown>();
            var last = mesh.vertices;
            Program.Run(seconds, elapsed =>
            {
                // Changes are found by array reference, so any new vertex array counts even when
                // it holds the same values. An emptied mesh is not recorded, but it still updates
                // last, so the next mesh shown after it counts again.
                if (mesh.vertices != last && mesh.vertices.Length > 0)
                {
                    var material = player.GetComponent<Renderer>().material;
                    shown.Add(new Shown(mesh.vertices, mesh.triangles, mesh.colors32, mesh.uv, mesh.normals, material,
                        (material.mainTexture as Texture2D)?.GetRawTextureData()));
                }
                last = mesh.vertices;
            });
            return shown;
        }

        // a triangle in two blocks, in cell i = number, coloured (r, g, b) = (number, 1, 2), ...
        public static Frame Frame(int number, double time)
        {
            // The index list 0, 1, 2 makes a single triangle of the frame's three vertices.
            return new Frame(time, new[]
            {
                new Block(number, 2, 4, new byte[] { 128, 0, 64, (byte)number, 1, 2, 128, 64, 0, 3, 4, 5 }),
                new Block(number, 3, 4, new byte[] { 128, 128, 128, 6, 7, 8 })
            }, new ushort[] { 0, 1, 2 });
        }

        /// <summary>
        /// Frame f gets the number f and the time times[f]. For example, Recording(0, 0.1, 0.2)
        /// makes frames 0, 1 and 2 at those times. Save returns a path that the tests use as a
        /// FileName or read back.
        /// </summary>
        public static string Recording(params double[] times)
        {
            var frames = new Frame[times.Length];
            for (int f = 0; f < times.Length; f++)
            {
                frames[f] = Frame(f, times[f]);
            }
            return new Q3dWriter().Save(frames);
        }

        // what the action writes to the console
        public static string Log(Action action)
        {
            var log = new StringWriter();
            TextWriter output = Console.Out, error = Console.Error;
            // Output and errors both go into the same writer. Synchronized lets writes from more
            // than one thread share that writer.
            Console.SetOut(TextWriter.Synchronized(log));
            Console.SetError(TextWriter.Synchronized(log));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }
            return log.ToString();
        }
    }
}
