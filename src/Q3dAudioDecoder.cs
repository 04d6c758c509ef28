/*
 * Reads the audio block that sits in a q3d header (channel count, sample rate, bit depth, byte
 * length, PCM bytes) and converts the PCM into float samples for a Unity AudioClip.
 */
using System;
using System.IO;

namespace Veltefen.Unity.Q3dPlayer
{
	class Q3dAudioDecoder
	{
	        public float[] SoundData;
	        public int NumberOfChannels;
	        public int SampleRate;
	        public int BitDepth;

	        public void DecodeAudio(BinaryReader reader)
	        {
	                NumberOfChannels = reader.ReadByte();
	                SampleRate = reader.ReadInt32();
	                BitDepth = reader.ReadByte();

	                var length = reader.ReadInt32();
	                var pcmArray = reader.ReadBytes(length);

	                SoundData = new float[length / 2];

	                for (int i = 0; i < length; i+=2)
	                {
	                        // Each byte pair is read as a signed 16-bit sample and scaled to
	                        // roughly -1..1, e.g. 16384 becomes 0.5.
	                        var value = BitConverter.ToInt16(pcmArray, i) / 32768.0f;
	                        SoundData[i / 2] = value;
	                }
	        }
	}
}
