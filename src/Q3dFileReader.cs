/*
 * Parses a q3d recording from a file stream. OpenFile reads the header in this order: version,
 * compressor, two strings, counts, extents, flags, an optional texture header and optional audio.
 * After that, frames follow until an Int32 -1 marker. GetNextFrame is the main entry point, and it
 * loops back to the first frame at the end. PeekNextFrameTime and SkipFrame let a caller drop late
 * frames without decoding them. Rewind, Seek and GetNextFrame take fileLock, so a seek from
 * another thread lands between whole frames rather than inside one. Texture images go from a
 * reused pinned buffer to the native plugin, which writes them into textures from a two-slot
 * TexturePool.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Veltefen.Unity.Q3dPlayer
{
	class Q3dFileReader
	{
	        /// <summary>
	        /// Raised from GetNextFrame on whatever thread calls it, when the end marker is read
	        /// and before the stream is rewound.
	        /// </summary>
	        public delegate void Q3dEventHandler(Q3dFileReader q3dFileReader);
	        public event Q3dEventHandler EndOfFile;

	        public int Q3dFileVersion;
	        public int CompressorType;
	        public string Title;
	        public string Author;
	        public int NumberOfFrames;
	        public double Duration;
	        public int MaximumNumberOfVertices;

	        // EXTENTS
	        public float MinX;
		public float MinY;
	        public float MinZ;
	        public float MaxX;
	        public float MaxY;
	        public float MaxZ;

	        public bool HasTexture;
                public bool HasColor;
                public bool HasAudio;
        
                /// <summary>
                /// When true, GetNextFrame logs the stream position and timestamp of every frame it
                /// returns.
                /// </summary>
                public bool DisplayOffset;

	        /// <summary>
	        /// Byte offset just past the header, texture header and audio, where the first frame
	        /// header begins; Rewind seeks here.
	        /// </summary>
	        private long frameStartPosition;

	        /// <summary>
	        /// Set by Center and added to each decoded vertex coordinate; zero until Center is
	        /// called.
	        /// </summary>
	        private float offsetX;
	        private float offsetY;
	        private float offsetZ;

	        /// <summary>
	        /// Filled by ReadHeader only when the audio flag is set; otherwise its fields keep
	        /// their defaults.
	        /// </summary>
	        public Q3dAudioDecoder AudioDecoder = new Q3dAudioDecoder();
	        /// <summary>
	        /// When true, GetNextFrame returns the first frame again after the end marker instead
	        /// of null.
	        /// </summary>
	        public bool Loop = true;

	        // TEXTURE
	        public ushort TextureWidth;
	        public ushort TextureHeight;

	        private byte[] compressedTextureBuffer; // image data that gets sent to the plugin
		/// <summary>
		/// Pins compressedTextureBuffer so the address handed to the native plugin stays fixed for
		/// every frame.
		/// </summary>
		private System.Runtime.InteropServices.GCHandle compressedTextureGCHandle;
	        private TexturePool texturePool;

	        protected MemoryStream memoryStream;
	        protected BinaryReader binaryReader;
	        protected FileStream fileStream;

	        /// <summary>
	        /// Stream position right after the last frame returned, which is the start of the next
	        /// frame header; a value from here can be passed back to Seek.
	        /// </summary>
	        public long CurrentStreamPosition;
                public double CurrentTimeStamp;

                /// <summary>
                /// Serialises frame reads with Rewind and Seek, which may be called from another
                /// thread than the reader thread.
                /// </summary>
                private object fileLock = new object();
                
	        /// <summary>
	        /// Throws FileNotFoundException for a missing path before touching any state. Otherwise
	        /// it releases any earlier file and leaves the stream positioned at the first frame.
	        /// </summary>
	        public void OpenFile(string fileName)
	        {
	                if(!File.Exists(fileName))
	                {
	                        throw new FileNotFoundException();
	                }

	                Close();

	                fileStream = File.OpenRead(fileName);
	                binaryReader = new BinaryReader(fileStream);

	                ReadHeader();
	        }

	        /// <summary>
	        /// Releases streams, the pinned handle and the texture pool, which unregisters its
	        /// textures with the plugin. Each resource is checked before release and nulled where
	        /// it is a reference, so a second call does nothing more.
	        /// </summary>
	        public void Close()
	        {
	                if (memoryStream != null)
	                {
	                        memoryStream.Close();
	                        memoryStream.Dispose();
	                        memoryStream = null;
	                }

	                if (binaryReader != null)
	                {
	                        binaryReader.Close();
	                        binaryReader = null;
	                }

	                if (fileStream != null)
	                {
	                        fileStream.Close();
	                        fileStream.Dispose();
	                        fileStream = null;
	                }

	                if (compressedTextureGCHandle.IsAllocated)
	                {
	                        compressedTextureGCHandle.Free();
	                }

	                if(texturePool != null)
	                {
	                        texturePool.Dispose();
	                        texturePool = null;
	                }
	        }


	        /// <summary>
	        /// Returns to the first frame. It does nothing before a file is opened.
	        /// </summary>
	        public void Rewind()
	        {
	                if (binaryReader != null)
	                {
	                        lock (fileLock)
	                        {
	                                this.binaryReader.BaseStream.Seek(frameStartPosition, SeekOrigin.Begin);
	                        }
	                }
	        }

	        /// <summary>
	        /// Reports the timestamp of the next frame without moving the stream. It returns 0.0 at
	        /// the end marker, and the player's skip loop treats that value as a stop.
	        /// </summary>
	        public double PeekNextFrameTime()
	        {
	                if (binaryReader.ReadInt32() == -1)
	                {
	                        binaryReader.BaseStream.Seek(-4, SeekOrigin.Current);
	                        return 0.0;
	                }
	                else
	                {
	                        var timestamp = binaryReader.ReadDouble();
	                        // Steps back over the 8-byte timestamp and the 4-byte frame number
	                        // just read.
	                        binaryReader.BaseStream.Seek(-8 - 4, SeekOrigin.Current);
	                        return timestamp;
	                }
	        }
	        
	        /// <summary>
	        /// Offset must be the start of a frame header, such as a saved CurrentStreamPosition;
	        /// any other value makes the following reads misparse.
	        /// </summary>
	        public void Seek(long offset)
	        {
	                if (binaryReader != null)
	                {
	                        lock (fileLock)
	                        {
	                                this.binaryReader.BaseStream.Seek(offset, SeekOrigin.Begin);
	                        }
	                }
	        }
  	
	        /// <summary>
	        /// The whole read, including end-of-file handling and looping, happens under fileLock
	        /// so a concurrent Seek or Rewind cannot split a frame.
	        /// </summary>
	        public Q3dFrame GetNextFrame()
	        {
	                Q3dFrame frame;
	                lock (fileLock)
	                {
	                        frame = this.ReadFrame();

	                        if (frame == null)
	                        {
	                                OnEndOfFile();
	                                // Rewinds even when Loop is false, so a later call starts
	                                // again from the first frame.
	                                Rewind();
	                                if (Loop)
	                                {
	                                        frame = this.ReadFrame();
	                                }
	                        }
                                
                                if (binaryReader != null && frame != null)
	                        {
                                        if (DisplayOffset)
                                        {
                                                Debug.Log(
                                                        string.Format("File offset: {0}, timestamp: {1}",
                                                                binaryReader.BaseStream.Position, frame.TimeStamp));
                                        }

                                        CurrentTimeStamp = frame.TimeStamp;
                                        // Recorded after the read, so this is where the following
                                        // frame starts.
                                        CurrentStreamPosition = binaryReader.BaseStream.Position;
	                        }
                        }
		
	                return frame;
	        }

	        private void OnEndOfFile()
	        {
	                if (EndOfFile != null)
	                {
	                        EndOfFile(this);
	                }
	        }

	        /// <summary>
	        /// X and Z offsets centre the extents around zero; the Y offset moves the lowest point
	        /// to -1. For example, MinX -1 and MaxX 3 give offsetX -1, and MinY 0.2 gives offsetY
	        /// -1.2.
	        /// </summary>
	        public void Center(bool centerX, bool centerY, bool centerZ)
	        {
	                offsetX = centerX ? -0.5f * (MinX + MaxX) : 0;
	                offsetY = centerY ? -1.0f - MinY : 0;
	                offsetZ = centerZ ? -0.5f * (MinZ + MaxZ) : 0;
	        }

	        /// <summary>
	        /// Field order here is the file layout; changing any read shifts every later field and
	        /// the frame start position.
	        /// </summary>
	        private void ReadHeader()
	        {
	                if (binaryReader == null)
	                {
	                        return;
	                }

	                Q3dFileVersion = binaryReader.ReadInt32();
	                CompressorType = binaryReader.ReadInt32();
                        
                        Title = binaryReader.ReadString();
	                // Author is the second string up to its last '#', e.g. "abc#1" gives "abc";
	                // without a '#' the whole string is kept.
	                string titleWithAuthor = binaryReader.ReadString();
	                if (titleWithAuthor.Contains("#"))
	                {
	                        Author = titleWithAuthor.Substring(0, titleWithAuthor.LastIndexOf('#'));
	                }
	                else
	                {
	                        Author = titleWithAuthor;
	                }

	                NumberOfFrames = binaryReader.ReadInt32();
	                Duration = binaryReader.ReadDouble();
	                MaximumNumberOfVertices = binaryReader.ReadInt32();

	                MinX = binaryReader.ReadSingle();
                        MinY = binaryReader.ReadSingle();
	                MinZ = binaryReader.ReadSingle();
	                MaxX = binaryReader.ReadSingle();
	                MaxY = binaryReader.ReadSingle();
	                MaxZ = binaryReader.ReadSingle();

	                // Bit 0x01 marks audio, 0x02 a texture and 0x04 per-vertex colour; the texture
	                // header is read before the audio block.
	                var flags = binaryReader.ReadUInt32();

	                HasTexture = (flags & 0x02) != 0;
	                HasColor = (flags & 0x04) != 0;
	                HasAudio = (flags & 0x01) != 0;

	                if (HasTexture)
	                {
	                        ReadTextureHeader();
	                }

	                if (HasAudio)
	                {
	                        ReadAudio();
	                }

	                // Must run after the texture header and audio are consumed, since Rewind
	                // relies on this offset.
	                frameStartPosition = binaryReader.BaseStream.Position;
	        }

	        private void ReadTextureHeader()
	        {
	                if (binaryReader == null)
	                {
	                        return;
	                }

	                // Texture size is fixed for the whole file, so the buffer, its pin and the
	                // pool are created once here.
	                TextureWidth = binaryReader.ReadUInt16();
	                TextureHeight = binaryReader.ReadUInt16();
                        
	                compressedTextureBuffer = new byte[TextureWidth * TextureHeight * 3]; // we're going to reuse this buffer
	                compressedTextureGCHandle = GCHandle.Alloc(compressedTextureBuffer, GCHandleType.Pinned);
	                texturePool = new TexturePool(2, TextureWidth, TextureHeight);
	        }

	        private void ReadAudio()
	        {
	                AudioDecoder.DecodeAudio(binaryReader);
	        }

	        /// <summary>
	        /// Returns null when the frame number is -1; the body is only read for real frames.
	        /// </summary>
	        private Q3dFrame ReadFrame()
	        {
	                Q3dFrame frame = new Q3dFrame();

	                ReadFrameHeader(frame);

	                // end of stream/file marker
	                if (frame.FrameNumber == -1)
	                {
	                        return null;
	                }

	                ReadFrameData(frame);

	                return frame;
	        }

	        /// <summary>
	        /// Stops after the frame number at the end marker, so no timestamp is read past it.
	        /// </summary>
	        private void ReadFrameHeader(Q3dFrame frame)
	        {
	                frame.FrameNumber = binaryReader.ReadInt32();

	                if (frame.FrameNumber == -1)
	                {
	                        return;
	                }

	                frame.TimeStamp = binaryReader.ReadDouble();
	        }

	        /// <summary>
	        /// Frame layout: vertex count, an unused Int32, cell resolution, vertex chunks, 16-bit
	        /// triangles, 32-bit triangles, then the optional compressed image.
	        /// </summary>
	        private void ReadFrameData(Q3dFrame frame)
	        {
                        int vertexCount = binaryReader.ReadInt32();
                        // Read only to advance past this field.
                        binaryReader.ReadInt32();
	                float resolution = binaryReader.ReadSingle();
                        
	                // Arrays hold at most 65535 vertices.
	                int maxVertices = Mathf.Min(ushort.MaxValue, vertexCount);

	                frame.Vertices = new Vector3[maxVertices];
	                // Colors stays null when there is a texture but no colour flag; Uvs stays null
	                // without a texture.
	                if (HasTexture)
	                {
	                        frame.Uvs = new Vector2[maxVertices];
	                        if (HasColor)
	                        {
	                                frame.Colors = new Color32[maxVertices];
	                        }
	                }
	                else
	                {
	                        frame.Colors = new Color32[maxVertices];
	                }

	                int vIndex = 0;
	                byte[] buffer = null;
                        
	                // 3 for position (delta compressed) + 3 for color + 4 if uv
	                int blockSize = 6;
	                // Bytes per vertex: 6 is position and colour, 7 is position and UV, and 10 is
	                // position, UV and colour.
	                if (HasTexture)
	                {
	                        if (HasColor)
	                        {
	                                blockSize = 10;
	                        }
	                        else
	                        {
	                                blockSize = 7;
	                        }
	                }

                        // Each position byte is a fraction of one cell. With resolution 0.01, cell
                        // index 10 and byte 128, the coordinate is 0.1 + 128 * 0.01 / 256 = 0.105.
                        float scale = resolution / 256;
                        
                        // Each chunk gives integer cell coordinates i, j, k and a count of
                        // vertices that share that cell, followed by count blocks of blockSize
                        // bytes.
                        while (vIndex < vertexCount)
	                {
	                        var i = binaryReader.ReadInt32();
	                        var j = binaryReader.ReadInt32();
	                        var k = binaryReader.ReadInt32();

	                        var count = binaryReader.ReadInt32();

	                        buffer = binaryReader.ReadBytes(blockSize * count);

	                        for (var v = 0; v < count; v++)
	                        {
	                                var bi = blockSize * v;
	                                // Vertices past the 65535 cap are still consumed from the
	                                // buffer but not stored, so the stream stays aligned.
	                                if (vIndex < maxVertices)
	                                {
	                                        // X is negated after its offset is added, which
	                                        // mirrors the model along X.
	                                        frame.Vertices[vIndex] = new Vector3(-(i * resolution + buffer[bi] * scale + offsetX),
	                                                                j * resolution + buffer[++bi] * scale + offsetY,
	                                                                k * resolution + buffer[++bi] * scale + offsetZ);
	                                        if (HasTexture)
	                                        {
	                                                // Within a block, bytes 0-2 are position, 3-4 are u,
	                                                // 5-6 are w, and bi ends at 6 so the colour reads
	                                                // take bytes 7-9.
	                                                ushort u = BitConverter.ToUInt16(buffer, ++bi);
	                                                bi += 2;
	                                                ushort w = BitConverter.ToUInt16(buffer, bi);
	                                                bi += 1;

	                                                frame.Uvs[vIndex] = new Vector2(u / 65535.0F, w / 65535.0F);

	                                                if (HasColor)
	                                                {
	                                                        // Alpha is written as 0.
	                                                        frame.Colors[vIndex] = new Color32(buffer[++bi], buffer[++bi], buffer[++bi], 0);
	                                                }
	                                        }
	                                        else
	                                        {
	                                                frame.Colors[vIndex] = new Color32(buffer[++bi], buffer[++bi], buffer[++bi], 0);
	                                        }
	                                }

	                                vIndex++;
	                        }
	                }
                        
                        // Each 16-bit triangle takes 6 bytes and each 32-bit triangle takes 12
                        // bytes.
                        var indexCount = binaryReader.ReadInt32();
	                var indexBuffer = new byte[6 * indexCount];
	                binaryReader.Read(indexBuffer, 0, indexBuffer.Length);

	                var longIndexCount = binaryReader.ReadInt32();
	                var longIndexBuffer = new byte[12 * longIndexCount];
	                binaryReader.Read(longIndexBuffer, 0, longIndexBuffer.Length);

	                frame.Indices = new int[3 * indexCount];
	                frame.IndicesLong = new int[3 * longIndexCount];

	                int ii = 0;
	                int bii = 0;
	                int iimax = indexCount * 3;
	                while (ii < iimax)
	                {
	                        // Two bytes become one little-endian index, e.g. 0x34 then 0x12 gives
	                        // 0x1234 (4660); C# evaluates the operands left to right, so the bii++
	                        // steps happen in order.
	                        frame.Indices[ii++] = indexBuffer[bii++] + (indexBuffer[bii++] << 8);
	                }

	                ii = 0;
	                bii = 0;
	                iimax = longIndexCount * 3;
	                while (ii < iimax)
	                {
	                        frame.IndicesLong[ii++] = longIndexBuffer[bii++] + (longIndexBuffer[bii++] << 8)
	                                                  + (longIndexBuffer[bii++] << 16) + (longIndexBuffer[bii++] << 24);
	                }

	                if (HasTexture)
	                {
	                        // The compressed size must fit the W*H*3 buffer allocated in
	                        // ReadTextureHeader.
	                        var compressedSize = binaryReader.ReadInt32();
	                        binaryReader.Read(compressedTextureBuffer, 0, compressedSize);

	                        // sends texture to the plugin for decompression and upload
	                        frame.PooledTexture = texturePool.GetPooledTexture();
	                        // The plugin gets the pinned address, the compressed length and the
	                        // RGBA32 size (W*H*4), and writes the image into the pooled texture's
	                        // plugin slot. The player then issues the plugin's render event at the
	                        // end of each frame.
	                        TextureLoader.LoadCompressedTextureAtIndex(compressedTextureGCHandle.AddrOfPinnedObject(), (ulong)compressedSize,
	                                (ulong)(TextureWidth * TextureHeight * 4),
		                        frame.PooledTexture.PluginIndex);
	                } 
	        }

	        /// <summary>
	        /// Walks one frame with the same layout as ReadFrameData but decodes nothing, and
	        /// returns its timestamp. At the end marker it returns -1 with the marker's 4 bytes
	        /// already consumed. It takes no lock.
	        /// </summary>
	        public double SkipFrame()
	        {
	                if (binaryReader.ReadInt32() == -1)
	                {
	                        return -1;
	                }

	                var timeStamp = binaryReader.ReadDouble();
                        
	                int vertexCount = binaryReader.ReadInt32();

	                binaryReader.ReadInt32();
	                binaryReader.ReadSingle();

	                int vIndex = 0;

	                // 3 for position (delta compressed) + 3 for color + 4 if uv
	                int blockSize = 6;
	                if (HasTexture)
	                {
	                        if (HasColor)
	                        {
	                                blockSize = 10;
	                        }
	                        else
	                        {
	                                blockSize = 7;
	                        }
	                }

	                while (vIndex < vertexCount)
	                {
	                        binaryReader.ReadInt32();
	                        binaryReader.ReadInt32();
	                        binaryReader.ReadInt32();

	                        var count = binaryReader.ReadInt32();

	                        // Counts whole chunks, matching how ReadFrameData advances vIndex per
	                        // vertex.
	                        vIndex += count;

	                        binaryReader.ReadBytes(blockSize * count);
	                }

	                var indexCount = binaryReader.ReadInt32();
	                binaryReader.ReadBytes(6 * indexCount);

	                var longIndexCount = binaryReader.ReadInt32();
	                binaryReader.ReadBytes(12 * longIndexCount);

	                if (HasTexture)
	                {
	                        var compressedSize = binaryReader.ReadInt32();
	                        binaryReader.ReadBytes(compressedSize);
	                }

	                return timeStamp;
	        }
	}
}
