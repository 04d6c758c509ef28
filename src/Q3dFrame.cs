/*
 * Holds one decoded frame: number, timestamp, vertices, UVs, colours, triangle indices and its
 * pooled texture.
 */
using UnityEngine;

namespace Veltefen.Unity.Q3dPlayer
{
	class Q3dFrame
	{
	        public int FrameNumber;
	        public double TimeStamp;
	        public Vector3[] Vertices;
	        public Vector2[] Uvs;
	        public Color32[] Colors;
	        public int[] Indices;
	        public int[] IndicesLong;

	        public byte[] TextureBuffer;
	        public TexturePool.PooledTexture PooledTexture;
	}
}
