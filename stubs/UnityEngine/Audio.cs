// Stand-in for the Unity engine's audio: no sound device here, so the source keeps the clip's playing clock.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// The stream argument of Create is ignored here: the clip always gets a zeroed buffer of
    /// samples times channels floats in memory. In Unity a streamed clip is filled through reader
    /// callbacks instead.
    /// </summary>
    public class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public float length
        {
            get { return (float)samples / frequency; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Component
    {
        private readonly Stopwatch clock = new Stopwatch();
        private float startTime;

        public AudioClip clip { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;

        // the playing position in seconds: runs with the wall clock while playing, up to the clip's end
        public float time
        {
            get { return clip == null ? 0 : Math.Min(startTime + (float)clock.Elapsed.TotalSeconds, clip.length); }
            set
            {
                bool playing = isPlaying;
                startTime = value;
                if (playing)
                {
                    clock.Restart();
                }
                else
                {
                    clock.Reset();
                }
            }
        }

        public bool isPlaying
        {
            get { return clock.IsRunning && clip != null && time < clip.length; }
        }

        public void Play()
        {
            clock.Start();
        }

        public void Pause()
        {
            startTime = time;
            clock.Reset();
        }
    }
}
