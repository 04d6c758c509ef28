// Writes .q3d recordings for the tests, in the layout that Q3dFileReader reads.
using System.IO;
using System.Linq;

namespace Veltefen.Unity.Q3dPlayer.Tests
{
    /// <summary>
    /// Grid coordinates and the raw vertex records of one block; the record count is Records.Length
    /// / BlockSize in whole records, so the length should be a multiple of BlockSize.
    /// </summary>
    internal record Block(int I, int J, int K, byte[] Records);

    /// <summary>
    /// Jpeg is written only when Flags has bit 0x02, and a null LongTriangles is written as an
    /// empty list.
    /// </summary>
    internal record Frame(double Time, Block[] Blocks, ushort[] Triangles, byte[] Jpeg = null, int[] LongTriangles = null);

    internal class Q3dWriter
    {
        /// <summary>
        /// Bit 0x01 adds an audio section to the header, and bit 0x02 adds a texture size and a
        /// JPEG for each frame; BlockSize reads 0x04 only together with 0x02.
        /// </summary>
        public uint Flags;
        public string Author = "Author#2026";
        public float Resolution = 0.5f;
        public float[] Extents = new float[6];
        public ushort TextureWidth, TextureHeight;
        public short[] Audio;
        public int SampleRate = 8000;

        public int BlockSize
        {
            // Record size in bytes: 6 without 0x02, 7 with 0x02 alone and 10 with 0x02 and 0x04,
            // so Flags 0x06 gives 10-byte records.
            get { return (Flags & 0x02) == 0 ? 6 : (Flags & 0x04) != 0 ? 10 : 7; }
        }

        /// <summary>
        /// Writes the header, then each frame, then the end marker to a new temporary file and
        /// returns its path for the caller to open. At least one frame is needed, since Max throws
        /// on an empty sequence.
        /// </summary>
        public string Save(params Frame[] frames)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".q3d");
            using var writer = new BinaryWriter(File.Create(path));
            // RulesTests reads these two ints back as Q3dFileVersion 3 and CompressorType 1.
            writer.Write(3);
            writer.Write(1);
            writer.Write("Title");
            writer.Write(Author);
            writer.Write(frames.Length);
            writer.Write(frames.Length > 0 ? frames[^1].Time : 0.0);
            // The vertex maximum is the largest frame's total record bytes divided by BlockSize;
            // with two blocks of 6 + 6 * 65535 and 6 bytes at size 6, this gives 65537.
            writer.Write(frames.Max(frame => frame.Blocks.Sum(block => block.Records.Length)) / BlockSize);
            foreach (var extent in Extents)
            {
                writer.Write(extent);
            }
            writer.Write(Flags);
            if ((Flags & 0x02) != 0)
            {
                writer.Write(TextureWidth);
                writer.Write(TextureHeight);
            }
            // The audio header is one channel, the sample rate, 16 bits and then the data length
            // in bytes, which is two per sample.
            if ((Flags & 0x01) != 0)
            {
                writer.Write((byte)1);
                writer.Write(SampleRate);
                writer.Write((byte)16);
                writer.Write(Audio.Length * 2);
                foreach (var sample in Audio)
                {
                    writer.Write(sample);
                }
            }

            for (int f = 0; f < frames.Length; f++)
            {
                var frame = frames[f];
                writer.Write(f);
                writer.Write(frame.Time);
                writer.Write(frame.Blocks.Sum(block => block.Records.Length) / BlockSize);
                writer.Write(1);
                writer.Write(Resolution);
                foreach (var block in frame.Blocks)
                {
                    writer.Write(block.I);
                    writer.Write(block.J);
                    writer.Write(block.K);
                    writer.Write(block.Records.Length / BlockSize);
                    writer.Write(block.Records);
                }
                // Counts are written as whole triangles, so there are three indices per triangle,
                // first as ushorts and then as ints.
                writer.Write(frame.Triangles.Length / 3);
                foreach (var index in frame.Triangles)
                {
                    writer.Write(index);
                }
                var longTriangles = frame.LongTriangles ?? new int[0];
                writer.Write(longTriangles.Length / 3);
                foreach (var index in longTriangles)
                {
                    writer.Write(index);
                }
                if ((Flags & 0x02) != 0)
                {
                    // Jpeg must be set on every frame when bit 0x02 is set.
                    writer.Write(frame.Jpeg.Length);
                    writer.Write(frame.Jpeg);
                }
            }
            // A -1 where the next frame index would be marks the end of the recording.
            writer.Write(-1);
            return path;
        }
    }
}
