/*
 * Plays recordings written with Q3dWriter through Host and checks the meshes shown, which are told
 * apart by Shown.Number. One group covers order, centring, colours, normals and material. Another
 * covers how play time chooses frames: skipping past ones, the speed of showing them, looping or
 * stopping at the end, and seeking. A third covers state changes for play, pause, stop, reopen,
 * close and destroy, plus opening a missing file. Each test destroys its player, which takes it
 * out of the static player loop before the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Veltefen.Unity.Q3dPlayer.Tests
{
    public class PlayerTests
    {
        internal static void AssertNear(float expected, float actual, float tolerance = 1e-4f)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }

        internal static void AssertNear(Vector3 expected, Vector3 actual)
        {
            AssertNear(expected.x, actual.x);
            AssertNear(expected.y, actual.y);
            AssertNear(expected.z, actual.z);
        }

        [Theory]
        [InlineData("sample.q3d", "6 vertices, 8 triangles")]
        [InlineData("textured.q3d", "4 vertices, 2 triangles")]
        public void TheExamplePrintsTheSamplesFrames(string sample, string mesh)
        {
            // This runs the example's Main with a sample next to the test binaries for 0.5 s and
            // captures everything it prints.
            var log = Host.Log(() => Program.Main(new[] { "FileName=" + Path.Combine(AppContext.BaseDirectory, sample), "0.5" }));

            // At least three printed lines must show the expected counts, so several frames of the
            // sample were shown within half a second.
            Assert.True(log.Split('\n').Count(line => line.Contains(mesh)) >= 3, log);
        }

        [Fact]
        public void PlaysAColouredRecordingCentredInTimeOrder()
        {
            // From these extents the player centres the vertices. The expected positions below
            // depend on them together with the bytes of Host.Frame.
            var writer = new Q3dWriter { Extents = new float[] { 1, 2, 3, 5, 6, 7 } };
            // With repeat off, each of the four frames shows only once. CalculateNormals is what
            // makes the shown normals equal (1, 0, 0) below.
            var player = Host.Create(writer.Save(Host.Frame(0, 0), Host.Frame(1, 0.1), Host.Frame(2, 0.2), Host.Frame(3, 0.3)),
                p => { p.repeat = false; p.CalculateNormals = true; });

            var shown = Host.Run(player, 0.6);
            UnityEngine.Object.Destroy(player.gameObject);

            // The red of the first colour equals the frame's number, so this checks that the four
            // frames appeared once each and in time order.
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, shown.Select(s => s.Colors[0].r));
            var first = shown[0];
            AssertNear(new Vector3(2.75f, -2, -2.875f), first.Vertices[0]);
            AssertNear(new Vector3(2.75f, -1.875f, -3), first.Vertices[1]);
            AssertNear(new Vector3(2.75f, -1.25f, -2.75f), first.Vertices[2]);
            // The other two vertices keep the colours given in Host.Frame.
            Assert.Equal(new[] { 3, 4, 5, 6, 7, 8 }, first.Colors.Skip(1).SelectMany(c => new int[] { c.r, c.g, c.b }));
            Assert.Equal(new[] { 0, 1, 2 }, first.Triangles);
            Assert.All(first.Normals, normal => AssertNear(new Vector3(1, 0, 0), normal));
            // A recording without a texture is shown with ColoredMaterial.
            Assert.Same(player.ColoredMaterial, first.Material);
        }

        [Fact]
        public void SkipsTheFramesThatTheTimeHasPassed()
        {
            // Frames 0 to 4 are 0.1 s apart, and frame 5 comes at 1.0 s.
            var player = Host.Create(Host.Recording(0, 0.1, 0.2, 0.3, 0.4, 1.0), p => p.repeat = false);

            var shown = Host.Run(player, 0.05);
            // A single frame of 0.5 s moves play time to about 0.55 s, past frames 1 to 4. The
            // expected sequence 0, 1, 5 means frames 2 to 4 are never shown.
            Time.deltaTime = 0.5f;
            PlayerLoop.RunFrame();
            shown.AddRange(Host.Run(player, 0.8));
            UnityEngine.Object.Destroy(player.gameObject);

            Assert.Equal(new[] { 0, 1, 5 }, shown.Select(s => s.Number));
        }

        [Fact]
        public void PlayPauseResumeStopAndClose()
        {
            // With autoStart off, nothing is shown and the player waits in ReadyToPlay.
            var player = Host.Create(Host.Recording(0, 0.1, 0.2, 0.3, 0.4), p => p.autoStart = false);
            Assert.Empty(Host.Run(player, 0.2));
            Assert.Equal(Q3dPlayer.Q3DStateEnum.ReadyToPlay, player.State);

            player.Play();
            var before = Host.Run(player, 0.15);
            Assert.Equal(0, before[0].Number);
            player.Pause();
            Assert.Equal(Q3dPlayer.Q3DStateEnum.Paused, player.State);
            // While paused no new mesh appears, and after Play a later frame than the last one
            // before the pause comes first. Playback resumes rather than starting over.
            Assert.Empty(Host.Run(player, 0.3));
            player.Play();
            Assert.True(Host.Run(player, 0.15)[0].Number > before[^1].Number);

            // Stop clears the mesh and returns to ReadyToPlay. The next Play starts again at frame
            // 0.
            player.Stop();
            Assert.Equal(Q3dPlayer.Q3DStateEnum.ReadyToPlay, player.State);
            Assert.Empty(player.GetComponent<MeshFilter>().mesh.vertices);
            Assert.Empty(Host.Run(player, 0.15));
            player.Play();
            Assert.Equal(0, Host.Run(player, 0.1)[0].Number);

            // the worker still waiting for a frame of the file before doesn't go on beside the new one
            player.OpenFile(new Q3dWriter().Save(Host.Frame(5, 0), Host.Frame(6, 0.3)));
            player.Play();
            // Only the first two shown are checked, so a later loop back to frame 5 doesn't
            // matter.
            Assert.Equal(new[] { 5, 6 }, Host.Run(player, 0.4).Select(s => s.Number).Take(2));

            // CloseFile brings the player back to the Default state, as before any file was
            // opened.
            player.CloseFile();
            Assert.Equal(Q3dPlayer.Q3DStateEnum.Default, player.State);
            UnityEngine.Object.Destroy(player.gameObject);
        }

        [Fact]
        public void ShowsFramesDueSoonerThanFiftyMillisecondsOnTime()
        {
            // This makes 120 frames 10 ms apart. Host.Run sleeps 16 ms a frame, so at most about
            // 60 meshes can appear in the one second, and at least 30 distinct frames are
            // required.
            var player = Host.Create(Host.Recording(Enumerable.Range(0, 120).Select(f => f * 0.01).ToArray()), p => p.repeat = false);

            var shown = Host.Run(player, 1);
            UnityEngine.Object.Destroy(player.gameObject);

            // a worker that waited 50 ms for each frame would show 21 at most
            Assert.InRange(shown.Select(s => s.Number).Distinct().Count(), 30, 100);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DestroyingAReadyOrPausedPlayerClosesTheFile(bool paused)
        {
            var recording = Host.Recording(0, 0.1);
            // When paused is false, autoStart is off, so Pause is called on a player that is still
            // ReadyToPlay. When it is true, playback starts and Pause leaves it Paused.
            var player = Host.Create(recording, p => p.autoStart = paused);
            Host.Run(player, 0.05);
            player.Pause();

            UnityEngine.Object.Destroy(player.gameObject);

            // This asks for sole read-write access to the recording and expects that to succeed
            // once the destroyed player has closed it.
            File.Open(recording, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheEndOfTheFileLoopsOrStays(bool repeat)
        {
            var player = Host.Create(Host.Recording(0, 0.1, 0.2), p => p.repeat = repeat);

            // Three frames at 0, 0.1 and 0.2 s fit well inside the 0.6 s run.
            var shown = Host.Run(player, 0.6).Select(s => s.Number).ToList();
            var last = player.GetComponent<MeshFilter>().mesh.vertices;
            UnityEngine.Object.Destroy(player.gameObject);

            Assert.Equal(new[] { 0, 1, 2 }, shown.Take(3));
            if (repeat)
            {
                // With repeat on, the fourth mesh shown is frame 0 again.
                Assert.Equal(0, shown[3]);
            }
            else
            {
                // With repeat off, exactly three meshes appear, and the three vertices of the last
                // frame stay on the mesh after the end.
                Assert.Equal(3, shown.Count);
                Assert.Equal(3, last.Length);
            }
        }

        [Fact]
        public void SeeksToARememberedPositionAndLogsOffsets()
        {
            var player = Host.Create(Host.Recording(0, 0.2, 0.4, 0.6, 0.8));
            // After 0.1 s frame 0 is shown, and CurrentTimeStamp already reads 0.2, the time of
            // frame 1. The stream position is read at that same moment.
            Assert.Equal(0, Host.Run(player, 0.1)[0].Number);
            long position = player.CurrentStreamPosition;
            Assert.Equal(0.2, player.CurrentTimeStamp);

            player.EnableDisplayOffset(true);
            var log = Host.Log(() => Host.Run(player, 0.5));
            // Seeking to the remembered position and time must make frame 2 the first one shown
            // afterwards.
            player.Seek(position, 0.2f);
            var shown = Host.Run(player, 0.3);
            UnityEngine.Object.Destroy(player.gameObject);

            // While offsets are enabled, a log line gives the file offset and timestamp of a frame
            // at 0.4 s.
            Assert.Matches(new Regex(@"File offset: \d+, timestamp: 0\.4"), log);
            Assert.Equal(2, shown[0].Number);
        }

        [Fact]
        public void OpeningAMissingFileThrows()
        {
            var player = Host.Create("");
            Host.Run(player, 0.02);

            // The exception reaches the caller of OpenFile, and the state stays Default, as before
            // the call.
            Assert.Throws<FileNotFoundException>(() => player.OpenFile(Path.Combine(Path.GetTempPath(), "missing.q3d")));
            Assert.Equal(Q3dPlayer.Q3DStateEnum.Default, player.State);
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }
}
