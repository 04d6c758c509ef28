using System;
using System.Runtime.InteropServices;

namespace Veltefen.Unity.Q3dPlayer
{
	/// <summary>
	/// P/Invoke bindings to the native plugin. The first call throws DllNotFoundException if the
	/// library is missing for the platform.
	/// </summary>
	class TextureLoader
	{
	        /* Plugin function declarations */

	        // Registers a texture created on the Unity side with the plugin for post-processing
	        [DllImport("VeltefenUnityPlugin")]
	        public static extern int RegisterTextureFromUnity(System.IntPtr texturePtr, int textureWidth, int textureHeight);

	        /// <summary>
	        /// Releases a slot returned by RegisterTextureFromUnity. PooledTexture.Dispose skips
	        /// the index -1.
	        /// </summary>
	        [DllImport("VeltefenUnityPlugin")]
	        public static extern void UnregisterTextureFromUnity(int textureIndex);

	        // loads the compressed image in memory
	        [DllImport("VeltefenUnityPlugin")]
	        public static extern int LoadCompressedTextureAtIndex(System.IntPtr compressedImage, ulong size, ulong decompressedSize, int textureIndex);

	        // returns function to call to update textures on the GPU after decompression is complete
	        [DllImport("VeltefenUnityPlugin")]
	        public static extern System.IntPtr GetRenderEventFunc();



	        /// <summary>
	        /// Not used by the playback path.
	        /// </summary>
	        [DllImport("VeltefenUnityPlugin")]
	        public static extern int CompressTexture(byte[] uncompressedImage, ulong size, int width, int height, byte[] compressedImage, int bufferSize, int jpegQuality);
	}
}
