// Stand-in for the Unity engine: the application's folders and the WWW download, done with HttpClient.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Application
    {
        private static string persistentData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "Q3dPlayer");

        // the stand-in has no player settings: the host may set both folders
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string persistentDataPath
        {
            get { return Directory.CreateDirectory(persistentData).FullName; }
            set { persistentData = value; }
        }
    }

    public class WWW : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Task<byte[]> download;
        private long received;
        private long expected = -1;
        private string status;

        public WWW(string url)
        {
            download = Task.Run(() => Download(url));
        }

        public bool isDone
        {
            get { return download.IsCompleted; }
        }

        public float progress
        {
            get { return isDone ? 1 : expected > 0 ? (float)Interlocked.Read(ref received) / expected : 0; }
        }

        // the response's body, also for an HTTP error status; empty when no response came
        public byte[] bytes
        {
            get { return download.IsCompletedSuccessfully ? download.Result : new byte[0]; }
        }

        // null when the download succeeded, else the HTTP status or the reason that no response came
        public string error
        {
            get { return download.IsFaulted ? download.Exception.InnerException.Message : status; }
        }

        private async Task<byte[]> Download(string url)
        {
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
            {
                if (!response.IsSuccessStatusCode)
                {
                    status = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                expected = response.Content.Headers.ContentLength ?? -1;
                var body = new MemoryStream();
                var stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                var buffer = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(buffer, cancel.Token)) > 0)
                {
                    body.Write(buffer, 0, read);
                    Interlocked.Add(ref received, read);
                }
                return body.ToArray();
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
        }
    }
}
