/*
 * Unity component that plays a q3d recording onto its MeshFilter. Start creates the file reader,
 * then either downloads and caches the file or opens a local one, and starts an end-of-frame
 * coroutine. Play starts PlayWorker on a background thread. That thread reads frames, waits until
 * the playback clock passes each timestamp, drops late frames and hands the due frame over under
 * frameLock. OnPostRender, called from the coroutine on the main thread, copies the handed-over
 * frame into the mesh. Update advances the clock from the AudioSource when it is playing, or from
 * frame time otherwise. The state field is shared between the two threads and ends the worker loop
 * when it leaves Playing or Paused.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Veltefen.Unity.Q3dPlayer
{
        [RequireComponent(typeof(MeshFilter))]
        public class Q3dPlayer : MonoBehaviour
        {
                /// <summary>
                /// Opened at Start when no download is requested; OpenFileFromStreamingAssets and
                /// downloads overwrite it.
                /// </summary>
                public string FileName = "recording.q3d";
                public string Q3dUrl = "";
                public bool DownloadQ3d = false;
                public bool ForceDownload = false;
                public bool autoStart = true;
                public bool repeat = true;
                public bool centerX = true;
                public bool centerY = true;
                public bool centerZ = true;
        
                public bool CalculateNormals;

                private object frameLock = new object(); // to avoid conflicts between the main thread and playthread

                public Material ColoredMaterial;
	        public Material TexturedMaterial;

                // AUDIO
                public AudioSource audioSource;

                public enum Q3DStateEnum
                {
                        Default,
                        Downloading,
                        Extracting,
                        ReadyToPlay,
                        Playing,
                        Paused
                }

                public Q3DStateEnum State
                {
                        get
                        {
                                return state;
                        }

                        private set
                        {
                                state = value;
                        }
                }

                /// <summary>
                /// Backed by the reader's Loop flag, so it reads false and ignores writes until
                /// Start creates the reader and copies repeat into it.
                /// </summary>
                [SerializeField]
                public bool Repeat
                {
                        get
                        {
                                return fileReader != null && fileReader.Loop;
                        }

                        set
                        {
                                if (fileReader != null)
                                {
                                        fileReader.Loop = value;
                                }
                        }
                }

                public int DownloadProgress
                {
                        get { return downloadProgress; }
                }

                /// <summary>
                /// Start of the frame after the one last read; pairs with Seek.
                /// </summary>
                internal long CurrentStreamPosition
                {
                        get
                        {
                                return fileReader != null ? fileReader.CurrentStreamPosition : 0;
                        }
                }

                public double CurrentTimeStamp
                {
                        get
                        {
                                return fileReader != null ? fileReader.CurrentTimeStamp : 0.0;
                        }
                }

                private Mesh mesh;

                /// <summary>
                /// Playback clock in seconds. Update, Stop, Seek and the end-of-file handler write
                /// it, and the play thread compares frame timestamps against it.
                /// </summary>
                private double currentTime = 0;

                private Q3dFileReader fileReader;

                private Thread playThread;

                /// <summary>
                /// Written by the play thread and consumed by OnPostRender, both under frameLock;
                /// newFrameReady stops the same frame from being applied twice.
                /// </summary>
                private Q3dFrame frameToDisplay;
                private bool newFrameReady = false;

                /// <summary>
                /// Set by the end-of-file callback on the play thread, so the clock and AudioSource
                /// are reset later in Update on the main thread.
                /// </summary>
                private bool shouldResetTime = false;

                private int downloadProgress;
                /// <summary>
                /// Set by Seek so the worker drops the frame it holds and reads again from the new
                /// position.
                /// </summary>
                private bool timeOffsetChanged = false;

	        private Q3DStateEnum state;

                private void Awake()
                {
                        
                }

                /// <summary>
                /// The reader must exist before Repeat is assigned and before OpenFile or
                /// DownloadFile run, because both use it.
                /// </summary>
                private IEnumerator Start()
                {
                        mesh = GetComponent<MeshFilter>().mesh;

                        mesh.MarkDynamic();
                        mesh.Clear();

                        if (audioSource == null)
                        {
                                audioSource = gameObject.AddComponent<AudioSource>();
                        }

                        fileReader = new Q3dFileReader();
                        fileReader.EndOfFile += FileReader_EndOfFile;

                        Repeat = repeat;
                        if (DownloadQ3d && !string.IsNullOrEmpty(Q3dUrl))
                        {
                                DownloadFile(Q3dUrl);
                        }
                        else if (!string.IsNullOrEmpty(FileName))
                        {
                                OpenFile(FileName);
                                if (autoStart)
                                {
                                        Play();
                                }
                        }
                	
                        // The coroutine loops forever, so Start never completes.
                        yield return StartCoroutine(CallPluginAtEndOfFrames());
                }

                void Update()
                {
                        // Follows the audio clock while audio plays, so video stays in sync with
                        // sound; otherwise it adds frame time. In Paused the clock does not
                        // advance.
                        if (State == Q3DStateEnum.Playing)
                        {
                                if (audioSource != null && audioSource.isPlaying)
                                {
                                        currentTime = audioSource.time;
                                }
                                else
                                {
                                        currentTime += Time.deltaTime;
                                }
                        }

                        if (shouldResetTime)
                        {
                                currentTime = 0.0;
                                if (audioSource != null && fileReader.HasAudio)
                                {
                                        audioSource.time = 0;
                                        // Audio restarts at the loop point only when repeating.
                                        if(Repeat) audioSource.Play();
                                }
                                shouldResetTime = false;
                        }
                }

                /// <summary>
                /// Stop sets the state to ReadyToPlay, which ends the worker loop; the thread gets
                /// 100 ms to finish before it is aborted.
                /// </summary>
                void OnDestroy()
                {
                        if (playThread != null && (State == Q3DStateEnum.Playing || State == Q3DStateEnum.Paused))
                        {
                                Stop();

                                if (!playThread.Join(100))
                                {
                                        playThread.Abort();
                                }
                        }

                        if (fileReader != null)
                        {
                                fileReader.Close();
                        }

                }

                /// <summary>
                /// Called on the play thread from GetNextFrame.
                /// </summary>
                private void FileReader_EndOfFile(Q3dFileReader q3dFileReader)
                {
                        currentTime = 0.0;
                        shouldResetTime = true;
                }

                /// <summary>
                /// Any exception from the reader, such as FileNotFoundException, propagates and the
                /// state stays unchanged.
                /// </summary>
                public void OpenFile(string fileName)
                {
                        if (State == Q3DStateEnum.Playing)
                        {
                                Stop();
                        }

	                fileReader.OpenFile(fileName);

                        fileReader.Center(centerX, centerY, centerZ);

                        if (fileReader.HasAudio)
                        {
                                // Builds a clip from the decoded samples with the header's channel
                                // count and sample rate.
                                audioSource.clip = AudioClip.Create("Q3D Audio", fileReader.AudioDecoder.SoundData.Length, fileReader.AudioDecoder.NumberOfChannels, fileReader.AudioDecoder.SampleRate, false);
                                audioSource.spatialBlend = 1; // 3D Sound
                                audioSource.dopplerLevel = 0; // Don't emulate doppler

                                audioSource.clip.SetData(fileReader.AudioDecoder.SoundData, 0);
                        }
                        	
                        // Material slot 0 is swapped only when the object has a Renderer.
                        Renderer renderer = GetComponent<Renderer>();
                        if (renderer != null)
                        {
                                Material[] materials = renderer.materials;
                                if (fileReader.HasTexture)
                                {
                                        materials[0] = TexturedMaterial;
                                }
                                else
                                {
                                        materials[0] = ColoredMaterial;
                                }

                                renderer.materials = materials;
                        }

		        State = Q3DStateEnum.ReadyToPlay;
                }

                public void OpenFileFromStreamingAssets(string fileName)
                {
                        FileName = Path.Combine(Application.streamingAssetsPath, fileName);
                        OpenFile(FileName);
                }

                public void CloseFile()
                {
                        Stop();
                        fileReader.Close();
                        State = Q3DStateEnum.Default;
                }

                public void DownloadFile(string Q3dFile)
                {
                        this.Q3dUrl = Q3dFile;
                        CheckDownloadFile();
                }

                /// <summary>
                /// From ReadyToPlay, it waits for any earlier worker to end before starting a new
                /// one. From Paused, it only resumes, and the existing worker continues. In any
                /// other state it does nothing.
                /// </summary>
                public void Play()
                {
                        if (state == Q3DStateEnum.ReadyToPlay) // begin playing
                        {
                                if (playThread != null)
                                {
                                        playThread.Join();
                                }

                                State = Q3DStateEnum.Playing;
                                if (fileReader.HasAudio && audioSource != null)
                                {
                                        audioSource.time = 0;
                                        audioSource.Play();
                                }

                                playThread = new Thread(PlayWorker);
                                playThread.Start();
                        }
                        else if (state == Q3DStateEnum.Paused) // resume if paused
                        {
                                if (audioSource != null)
                                {
                                        audioSource.Play();
                                }
                                State = Q3DStateEnum.Playing;
                        }
                }

                /// <summary>
                /// Leaving Playing or Paused ends the worker loop on its next check. The reader is
                /// rewound to the first frame and the mesh is cleared.
                /// </summary>
                public void Stop()
                {
                        if (audioSource != null)
                        {
                                audioSource.Pause();
                                audioSource.time = 0;
                        }

                        State = Q3DStateEnum.ReadyToPlay;
                        currentTime = 0.0;

                        if (fileReader != null)
                        {
                                fileReader.Rewind();
                        }

                        mesh.Clear();
                }

                public void Pause()
                {
			if (State == Q3DStateEnum.Playing)
                        {
                                State = Q3DStateEnum.Paused;

                                if (audioSource != null)
                                {
                                        audioSource.Pause();
                                }
                        }
                }

                /// <summary>
                /// Audio time and clock are set before the stream moves. The worker then sees
                /// timeOffsetChanged and reads its next frame from offset, which must be a frame
                /// start.
                /// </summary>
                internal void Seek(long offset, float time)
                {
                        if (fileReader != null)
                        {
                                if (audioSource != null)
                                {
                                        audioSource.time = time;
                                }
                                currentTime = time;
                                fileReader.Seek(offset);
                                timeOffsetChanged = true;
                        }
                }

                internal void EnableDisplayOffset(bool enabled)
                {
                        if (fileReader != null)
                        {
                                fileReader.DisplayOffset = enabled;
                        }
                }

                /// <summary>
                /// Downloads into persistentDataPath only if the cached file is missing or
                /// ForceDownload is set; otherwise it opens and plays the cached file at once.
                /// </summary>
                private void CheckDownloadFile()
                {
                        string fileName = Utils.GetFileNameWithoutPath(Q3dUrl, ".q3d");

                        if (!File.Exists(string.Format("{0}/{1}.q3d", Application.persistentDataPath, fileName)) ||
                                ForceDownload)
                        {
                                StartCoroutine(Download(fileName));
                        }
                        else
                        {
                                downloadProgress = 100;
                                FileName = string.Format("{0}/{1}.q3d", Application.persistentDataPath, fileName);
                                OpenFile(FileName);
                                Play();
                        }
                }

                /// <summary>
                /// Runs as a coroutine and yields each frame until the request finishes. On success
                /// it writes the bytes to persistentDataPath, then opens and plays them.
                /// </summary>
                private IEnumerator Download(string downloadedFilename)
                {
                        Debug.Log(string.Format("Starting Q3D download at {0}", Q3dUrl));	

                        downloadProgress = 0;
                        WWW www = new WWW(Q3dUrl);
                        State = Q3DStateEnum.Downloading;
                	
                        while (!www.isDone)
                        {
                                // Progress only moves upward in whole percent, e.g. progress 0.421
                                // gives 43, and each change is logged once.
                                if (Mathf.Ceil(www.progress * 100) > downloadProgress)
                                {
                                        downloadProgress = (int)Mathf.Ceil(www.progress * 100);
                                        Debug.Log("Download progress: " + downloadProgress + "%");
                                }
                                yield return null;
                        }

                        if (string.IsNullOrEmpty(www.error) && www.bytes.Length > 0)
                        {
                                downloadProgress = 100;
                                Debug.Log("Download .Q3D complete, saving...");
                                string saveFileTo = string.Format("{0}/{1}.q3d", Application.persistentDataPath,
                                        downloadedFilename);

                                File.WriteAllBytes(saveFileTo, www.bytes);

                                OpenFile(saveFileTo);
                                Play();
                        }
                        else
                        {
                                Debug.LogError(string.Format("Couldn't download Q3D from {0}.", Q3dUrl));
                        }

                        www.Dispose();
                }

                /// <summary>
                /// Runs on playThread until the state leaves Playing or Paused, or until no frame
                /// comes back.
                /// </summary>
                private void PlayWorker()
                {
                        try
                        {
                                var frame = fileReader.GetNextFrame();

                                while (state == Q3DStateEnum.Playing || state == Q3DStateEnum.Paused)
                                {
                                        // After a Seek, the held frame belongs to the old position
                                        // and is replaced.
                                        if (timeOffsetChanged)
                                        {
                                                timeOffsetChanged = false;
                                                frame = fileReader.GetNextFrame();
                                        }

                                        if (State == Q3DStateEnum.Paused)
                                        {
                                                Thread.Sleep(50);
                                                continue;
                                        }

                                        // read new frame, store frame and timestamp 
                                        if (frame != null)
                                        {
                                                // A frame is shown only once the clock passes its
                                                // timestamp.
                                                if (currentTime > frame.TimeStamp)
                                                {
                                                        // update frame data
                                                        lock (frameLock)
                                                        {
                                                                frameToDisplay = frame;
                                                                newFrameReady = true;
                                                        }

                                                        // skip ahead for slow devices
                                                        var nextFrameTimestamp = fileReader.PeekNextFrameTime();
                                                        // Drops frames that are already overdue; a peek
                                                        // result of 0.0 means the end marker, which stops
                                                        // the skipping.
                                                        while (currentTime > nextFrameTimestamp && nextFrameTimestamp > 0.0 )
                                                        {
                                                                fileReader.SkipFrame();
                                                                nextFrameTimestamp = fileReader.PeekNextFrameTime();
                                                        }

                                                        // get next frame
                                                        frame = fileReader.GetNextFrame();
                                                }
                                                else
                                                {
                                                        // Sleeps at most 50 ms so pauses, stops and seeks
                                                        // are noticed quickly, e.g. a frame 0.2 s ahead
                                                        // gives 200 ms but sleeps 50.
                                                        int msToWait = (int)(1000 * (frame.TimeStamp - currentTime));
                                                        if (msToWait > 0)
                                                        {
                                                                Thread.Sleep(Math.Min(msToWait, 50));
                                                        }
                                                }
                                        }
                                        else // no more data to read
                                        {
                                                // Reached when the reader hits the end and Loop is
                                                // false.
                                                break;
                                        }
                                }
                        }
                        catch (Exception ex)
                        {
                                // Any exception ends the worker and is only logged.
                                Debug.Log("Exiting play worker after exception " + ex.ToString());
                        }
                }

                /// <summary>
                /// Runs on the main thread, so Mesh and Renderer calls happen there; frame data is
                /// taken under frameLock.
                /// </summary>
                void OnPostRender()
                {
                        if (state == Q3DStateEnum.Playing)
                        {
                                lock (frameLock)
                                {
                                        if (newFrameReady)
                                        {
                                                // Clearing first keeps the old triangles from
                                                // referring to vertices the new array lacks.
                                                mesh.Clear(false);
                                                mesh.vertices = frameToDisplay.Vertices;
                                                mesh.triangles = frameToDisplay.Indices;
                                                if (fileReader.HasTexture)
                                                {
                                                        GetComponent<Renderer>().material.mainTexture =
                                                                frameToDisplay.PooledTexture.Texture;
                                                        mesh.uv = frameToDisplay.Uvs;
                                                        if (fileReader.HasColor) mesh.colors32 = frameToDisplay.Colors;
                                                }
                                                else
                                                {
                                                        mesh.colors32 = frameToDisplay.Colors;
                                                }

                                                if (CalculateNormals)
                                                {
                                                        mesh.RecalculateNormals();
                                                }

                                                mesh.UploadMeshData(false);

                                                newFrameReady = false;
                                        }
                                }
                        }
                }

                /// <summary>
                /// After each rendered frame, it triggers the plugin's render event so decompressed
                /// images reach their textures, then applies any pending mesh.
                /// </summary>
                private IEnumerator CallPluginAtEndOfFrames()
                {
                        while (true)
                        {
                                // Wait until all frame rendering is done
                                yield return new WaitForEndOfFrame();

                                if (fileReader != null && fileReader.HasTexture)
                                {
                                        // Issue a plugin event with arbitrary integer identifier.
                                        // The plugin can distinguish between different
                                        // things it needs to do based on this ID.
                                        // For our simple plugin, it does not matter which ID we pass here.
                                        GL.IssuePluginEvent(TextureLoader.GetRenderEventFunc(), 1);
                                }

                                OnPostRender();
                        }
                }
        }
}
