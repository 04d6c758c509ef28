/*
 * Tests of the reader's parsing rules: each case writes a recording with Q3dWriter, opens it
 * through Open and checks what Q3dFileReader reports. The cases cover header fields, audio
 * decoding, vertex, colour and index decoding, what the -1 end marker does with and without Loop,
 * and how Utils.GetFileNameWithoutPath names a downloaded file.
 */
using System.Linq;
using Xunit;

namespace Veltefen.Unity.Q3dPlayer.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Opens a fresh reader on the file; each test closes it itself.
        /// </summary>
        private static Q3dFileReader Open(string path)
        {
            var reader = new Q3dFileReader();
            reader.OpenFile(path);
            return reader;
        }

        [Fact]
        public void ReadsTheHeaderAndDecodesTheAudio()
        {
            var writer = new Q3dWriter { Flags = 0x01, Extents = new float[] { -1, -2, -3, 4, 5, 6 }, Audio = new short[] { short.MinValue, short.MaxValue, 256, -1 } };
            var reader = Open(writer.Save(Host.Frame(0, 0), Host.Frame(1, 0.25)));

            // The default Author "Author#2026" is read back as "Author" because the text after the
            // last hash is dropped.
            Assert.Equal((3, 1, "Title", "Author"), (reader.Q3dFileVersion, reader.CompressorType, reader.Title, reader.Author));
            Assert.Equal((2, 0.25, 3), (reader.NumberOfFrames, reader.Duration, reader.MaximumNumberOfVertices));
            Assert.Equal(new float[] { -1, -2, -3, 4, 5, 6 }, new[] { reader.MinX, reader.MinY, reader.MinZ, reader.MaxX, reader.MaxY, reader.MaxZ });
            Assert.Equal((true, false, false), (reader.HasAudio, reader.HasTexture, reader.HasColor));
            Assert.Equal((1, 8000, 16), (reader.AudioDecoder.NumberOfChannels, reader.AudioDecoder.SampleRate, reader.AudioDecoder.BitDepth));
            // Samples are divided by 32768, so short.MinValue maps exactly to -1 and
            // short.MaxValue to just under 1.
            Assert.Equal(new[] { -1f, 32767 / 32768f, 256 / 32768f, -1 / 32768f }, reader.AudioDecoder.SoundData);
            Assert.Equal(0, reader.GetNextFrame().FrameNumber);
            reader.Close();
        }

        [Theory]
        [InlineData("A#B#C", "A#B")]
        [InlineData("Ann", "Ann")]
        public void TheAuthorIsWhatStandsBeforeTheLastHash(string field, string author)
        {
            var reader = Open(new Q3dWriter { Author = field }.Save(Host.Frame(0, 0)));
            // The author is read before Close and is still readable afterwards.
            reader.Close();

            Assert.Equal(author, reader.Author);
        }

        [Fact]
        public void DecodesBlocksAndTrianglesAndKeepsAtMost65535Vertices()
        {
            // The blocks hold 65536 + 1 records, two more than the 65535 vertices the reader
            // keeps.
            var big = new Frame(0, new[]
            {
                new Block(1, 2, 3, new byte[] { 64, 128, 255, 10, 20, 30 }.Concat(new byte[6 * 65535]).ToArray()),
                new Block(0, 0, 0, new byte[6])
            }, new ushort[] { 0, 300, 65534 }, LongTriangles: new[] { 70000, 1, 2 });
            var reader = Open(new Q3dWriter().Save(big, Host.Frame(1, 0.5)));

            var frame = reader.GetNextFrame();
            Assert.Equal((65535, 65535), (frame.Vertices.Length, frame.Colors.Length));
            // Each value is the block index times the 0.5 resolution plus byte * 0.5 / 256: x is 1
            // * 0.5 + 64 / 512 = 0.625, then negated; y is 1 + 128 / 512 = 1.25; z is 1.5 + 255 /
            // 512.
            PlayerTests.AssertNear(new UnityEngine.Vector3(-0.625f, 1.25f, 1.5f + 255 / 512f), frame.Vertices[0]);
            Assert.Equal((10, 20, 30), (frame.Colors[0].r, frame.Colors[0].g, frame.Colors[0].b));
            Assert.Equal(new[] { 0, 300, 65534 }, frame.Indices);
            // Int indices come through unchanged even above the ushort range.
            Assert.Equal(new[] { 70000, 1, 2 }, frame.IndicesLong);
            Assert.Equal(1, reader.GetNextFrame().FrameNumber);
            reader.Close();
        }

        [Fact]
        public void TheEndMarkerEndsOrLoopsTheFile()
        {
            // The handler counts EndOfFile raises over the plain pass and the looping pass.
            var reader = Open(Host.Recording(0, 0.5));
            int ends = 0;
            reader.EndOfFile += r => ends++;

            Assert.Equal(0.0, reader.SkipFrame());
            Assert.Equal(0.5, reader.PeekNextFrameTime());
            Assert.Equal(1, reader.GetNextFrame().FrameNumber);
            // The tuple evaluates left to right: at the end, peeking gives 0.0 and then skipping
            // returns -1.
            Assert.Equal((0.0, -1.0), (reader.PeekNextFrameTime(), reader.SkipFrame()));
            reader.Rewind();

            // With Loop set, reading past the last frame wraps back to frame 0.
            reader.Loop = true;
            reader.SkipFrame();
            reader.SkipFrame();
            Assert.Equal(0, reader.GetNextFrame().FrameNumber);
            reader.Loop = false;
            reader.GetNextFrame();
            Assert.Null(reader.GetNextFrame());
            Assert.Equal(2, ends);
            reader.Close();
        }

        [Theory]
        [InlineData("http://127.0.0.1/clips/rec.q3d", "rec.q3d")]
        [InlineData("http://127.0.0.1/clips/rec", "rec")]
        [InlineData("http://127.0.0.1/rec.q3d?version=2", "rec.q3d")]
        [InlineData(@"C:\clips\rec.q3d", "rec.q3d")]
        public void NamesTheDownloadedFile(string url, string name)
        {
            // The query string is dropped, a name without the extension is kept as it is, and a
            // backslash path works the same as a URL.
            Assert.Equal(name, Utils.GetFileNameWithoutPath(url, ".q3d"));
        }
    }
}
