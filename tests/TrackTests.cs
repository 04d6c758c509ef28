/*
 * Tests playback through the player component: a textured recording, JPEG encoding with
 * TextureLoader.CompressTexture, and an audio track whose playback time decides which frame is
 * shown. Images are JPEG-encoded here and written into recordings with Q3dWriter. The tests then
 * compare what the player showed with the bytes that went in, allowing a small tolerance for lossy
 * compression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Veltefen.Unity.Q3dPlayer.Tests
{
    public class TrackTests
    {
        // a 32 x 32 RGB image of one colour, with a lighter left half (the reader takes JPEGs up to 3 bytes a pixel)
        private static byte[] Image(byte r, byte g, byte b)
        {
            // The largest base used here is 200, so adding 40 gives at most 240 and stays within a
            // byte.
            var image = new byte[32 * 32 * 3];
            for (int p = 0; p < 32 * 32; p++)
            {
                int light = p % 32 < 16 ? 40 : 0;
                image[3 * p] = (byte)(r + light);
                image[3 * p + 1] = (byte)(g + light);
                image[3 * p + 2] = (byte)(b + light);
            }
            return image;
        }

        private static byte[] Jpeg(byte[] image, int width, int height)
        {
            // The output buffer is 1024 bytes larger than the raw image, and quality 95 keeps the
            // decoded pixels within the tolerance that AssertImage allows; the result is cut to
            // the length that was returned.
            var jpeg = new byte[image.Length + 1024];
            int length = TextureLoader.CompressTexture(image, (ulong)image.Length, width, height, jpeg, jpeg.Length, 95);
            Assert.True(length > 0);
            return jpeg.Take(length).ToArray();
        }

        private static void AssertImage(byte[] rgb, byte[] rgba)
        {
            for (int p = 0; p < rgb.Length / 3; p++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Skips the fourth, alpha byte of each RGBA pixel and allows ±8 per channel
                    // for JPEG loss.
                    Assert.InRange(rgba[4 * p + c], rgb[3 * p + c] - 8, rgb[3 * p + c] + 8);
                }
            }
        }

        [Theory]
        [InlineData(0x06u)]
        [InlineData(0x02u)]
        public void PlaysATexturedRecording(uint flags)
        {
            // Flags 0x06 gives 10-byte records with colour and 0x02 gives 7-byte records: 3
            // position bytes and then two ushort texture coordinates.
            var writer = new Q3dWriter { Flags = flags, TextureWidth = 32, TextureHeight = 32 };
            var images = new[] { Image(200, 40, 40), Image(40, 160, 40) };
            var frames = new Frame[2];
            for (int f = 0; f < 2; f++)
            {
                var records = new List<byte>();
                foreach (var (u, v) in new (ushort, ushort)[] { (0, 0), (65535, 0), (0, 32768) })
                {
                    records.AddRange(new byte[] { 128, 0, 0 });
                    records.AddRange(BitConverter.GetBytes(u));
                    records.AddRange(BitConverter.GetBytes(v));
                    // The colour is (frame, 9, u >> 8), so u = 65535 gives a blue of 255 and u = 0
                    // gives 0.
                    records.AddRange(flags == 0x06 ? new byte[] { (byte)f, 9, (byte)(u >> 8) } : new byte[0]);
                }
                frames[f] = new Frame(0.2 * f, new[] { new Block(f, 0, 0, records.ToArray()) }, new ushort[] { 0, 1, 2 }, Jpeg(images[f], 32, 32));
            }
            var player = Host.Create(writer.Save(frames), p => p.repeat = false);

            var shown = Host.Run(player, 0.4);
            UnityEngine.Object.Destroy(player.gameObject);

            // Once the player is destroyed, its texture no longer has a native texture.
            Assert.Equal(IntPtr.Zero, player.TexturedMaterial.mainTexture.GetNativeTexturePtr());
            Assert.Equal(new[] { 0, 1 }, shown.Select(s => s.Number));
            foreach (var s in shown)
            {
                Assert.Same(player.TexturedMaterial, s.Material);
                // Texture coordinates are the ushorts divided by 65535, so 65535 becomes 1 and
                // 32768 becomes 32768 / 65535.
                Assert.Equal(new[] { 0f, 0f, 1f, 0f, 0f, 32768 / 65535f }, s.Uv.SelectMany(uv => new[] { uv.x, uv.y }));
                Assert.Equal(flags == 0x06 ? new[] { s.Number, 9, 0, s.Number, 9, 255, s.Number, 9, 0 } : new int[0],
                    s.Colors.SelectMany(c => new int[] { c.r, c.g, c.b }));
                AssertImage(images[s.Number], s.Texture);
            }
        }

        // that the JPEG decodes back to the image is seen above, through the player
        [Fact]
        public void CompressTextureEncodesRgbaOrFailsWhenTheBufferIsTooSmall()
        {
            var image = new byte[32 * 32 * 4];
            var jpeg = Jpeg(image, 32, 32);

            // A JPEG begins with the SOI marker FF D8 and ends with the EOI marker FF D9.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, jpeg.Take(2).Concat(jpeg.Skip(jpeg.Length - 2)));
            // A 32-byte output buffer cannot hold the JPEG, so the result is below 1.
            Assert.True(TextureLoader.CompressTexture(image, (ulong)image.Length, 32, 32, new byte[32], 32, 95) < 1);
        }

        [Fact]
        public void TheAudioTrackDrivesTheClock()
        {
            // 4000 samples at 8000 Hz make a 0.5 s clip, with values from -16000 to 15992, which
            // fit in a short.
            var writer = new Q3dWriter { Flags = 0x01, Audio = Enumerable.Range(0, 4000).Select(n => (short)(8 * n - 16000)).ToArray() };
            var player = Host.Create(writer.Save(
                Enumerable.Range(0, 5).Select(f => Host.Frame(f, 0.1 * f)).ToArray()));

            Host.Run(player, 0.05);
            var audio = player.audioSource;
            Assert.Equal((1, 8000, 4000), (audio.clip.channels, audio.clip.frequency, audio.clip.samples));
            var samples = new float[4000];
            audio.clip.GetData(samples, 0);
            Assert.Equal(writer.Audio.Select(s => s / 32768f), samples);
            Assert.Equal((1f, 0f), (audio.spatialBlend, audio.dopplerLevel));
            Assert.True(audio.isPlaying);

            var mesh = player.GetComponent<MeshFilter>().mesh;
            var held = mesh.vertices;
            // With audio.time pinned at 0.05 for 0.3 s, the same vertex array stays on the mesh,
            // so no later frame was shown.
            Program.Run(0.3, elapsed => audio.time = 0.05f);
            Assert.Same(held, mesh.vertices);

            player.Pause();
            Assert.False(audio.isPlaying);
            player.Play();
            Assert.True(audio.isPlaying);
            player.Stop();
            // Stop halts the audio and also resets its time to zero.
            Assert.Equal((false, 0f), (audio.isPlaying, audio.time));

            Host.Run(player, 0.15);
            player.Play();
            var times = new List<float>();
            Program.Run(0.7, elapsed => times.Add(audio.time));
            // At least one step sees the time drop by more than 0.2 s, meaning the 0.5 s clip
            // wrapped around, and it keeps playing afterwards.
            Assert.Contains(times.Zip(times.Skip(1)), pair => pair.Second < pair.First - 0.2f);
            Assert.True(audio.isPlaying);
            UnityEngine.Object.Destroy(player.gameObject);
        }
    }
}
