/*
 * Tests the player's download path against a local HttpListener. A first download plays, reaches
 * 100 percent and is cached in the persistent data folder. A second player uses that copy without
 * a new request, and a forced download fetches the file again. A 404 is logged and leaves no file,
 * and a name under the streaming assets folder opens ready to play. The download tests point
 * Application.persistentDataPath at a new temporary folder, so a copy cached by an earlier test
 * can't stand in for a download.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Veltefen.Unity.Q3dPlayer.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// This counts the requests that this test's listener has answered. xUnit makes a new class
        /// instance for each test, so the count starts at zero in each test.
        /// </summary>
        private int requests;

        // serves the recording at /rec.q3d on 127.0.0.1, and 404 with a page for anything else
        private string Serve(byte[] recording)
        {
            // A TcpListener on port 0 gets a free port from the system. It is stopped again so
            // that the HttpListener can use that port in its prefix.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // This loop never ends, so the listener keeps serving for the rest of the test run.
            // Only the path /rec.q3d gets status 200 and the recording; any other path gets 404
            // with a short text body.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    Interlocked.Increment(ref requests);
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/rec.q3d" ? 200 : 404;
                    context.Response.OutputStream.Write(context.Response.StatusCode == 200 ? recording : Encoding.ASCII.GetBytes("Not found"));
                    context.Response.Close();
                }
            });
            return prefix;
        }

        /// <summary>
        /// An empty FileName gives the player no local file, so it has to fetch url. The force flag
        /// is what makes the third player in DownloadsCachesAndPlays send a second request even
        /// though a cached copy exists.
        /// </summary>
        private static Q3dPlayer Download(string url, bool force = false)
        {
            return Host.Create("", p => { p.Q3dUrl = url; p.DownloadQ3d = true; p.ForceDownload = force; });
        }

        // runs the player loop until a mesh is shown, for 5 seconds at most
        private static List<Shown> Play(Q3dPlayer player)
        {
            var shown = new List<Shown>();
            // This runs up to 50 slices of 0.1 s and stops after the first slice in which a mesh
            // was shown.
            for (int i = 0; i < 50 && shown.Count == 0; i++)
            {
                shown.AddRange(Host.Run(player, 0.1));
            }
            return shown;
        }

        [Fact]
        public void DownloadsCachesAndPlays()
        {
            // A new empty folder means the first player can't find a cached copy and has to
            // download.
            Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
            var url = Serve(File.ReadAllBytes(Host.Recording(0, 0.1))) + "rec.q3d";

            var player = Download(url);
            Assert.NotEmpty(Play(player));
            Assert.Equal(100, player.DownloadProgress);
            // The cached copy is named after the last part of the URL with ".q3d" added, so
            // rec.q3d becomes rec.q3d.q3d.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "rec.q3d.q3d")));
            UnityEngine.Object.Destroy(player.gameObject);

            // The second player plays within one 0.1 s run and the request count stays at 1, so it
            // played the cached file without a download.
            player = Download(url);
            Assert.NotEmpty(Host.Run(player, 0.1));
            UnityEngine.Object.Destroy(player.gameObject);
            Assert.Equal(1, requests);

            // Forcing the download sends the second request even though the cached copy is still
            // there.
            player = Download(url, force: true);
            Assert.NotEmpty(Play(player));
            UnityEngine.Object.Destroy(player.gameObject);
            Assert.Equal(2, requests);
        }

        [Fact]
        public void AFailedDownloadIsLogged()
        {
            Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
            // The path missing.q3d gets a 404, so the recording bytes passed to Serve are never
            // sent.
            var url = Serve(new byte[0]) + "missing.q3d";
            var player = Download(url);

            var log = Host.Log(() => Host.Run(player, 1));
            UnityEngine.Object.Destroy(player.gameObject);

            Assert.Contains($"Couldn't download Q3D from {url}.", log);
            // After the failure the state stays Downloading, and no error state is reached.
            Assert.Equal(Q3dPlayer.Q3DStateEnum.Downloading, player.State);
            Assert.Empty(Directory.GetFiles(Application.persistentDataPath));
        }

        [Fact]
        public void OpensAFileFromStreamingAssets()
        {
            var recording = Host.Recording(0);
            // The recording's own folder becomes the streaming assets folder, so its bare file
            // name is enough to open it. Running 0.02 s first gives the player its Awake and Start
            // before the call.
            Application.streamingAssetsPath = Path.GetDirectoryName(recording);
            var player = Host.Create("");
            Host.Run(player, 0.02);

            player.OpenFileFromStreamingAssets(Path.GetFileName(recording));

            Assert.Equal(Q3dPlayer.Q3DStateEnum.ReadyToPlay, player.State);
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }
}
