/*
 * Keeps a fixed ring of RGBA32 textures, each registered with the native plugin, so frame images
 * can be decoded into GPU textures without allocating per frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veltefen.Unity.Q3dPlayer
{
	class TexturePool : IDisposable
	{
	        private int currentIndex = 0;
	        private List<PooledTexture> textures = new List<PooledTexture>();

	        private int capacity = 2;

	        public TexturePool(int capacity, int textureWidth, int textureHeight)
	        {
	                this.capacity = capacity;
	                for (int i = 0; i < capacity; i++)
	                {
	                        PooledTexture texture = new PooledTexture(textureWidth, textureHeight);
	                        textures.Add(texture);
	                }
	        }

	        public void Dispose()
	        {
	                foreach (PooledTexture txt in textures)
	                {
	                        txt.Dispose();
	                }
	                textures.Clear();
	        }

	        /// <summary>
	        /// Round-robin that advances before returning, so with capacity 2 the calls give slots
	        /// 1, 0, 1, 0; a texture is reused two calls later.
	        /// </summary>
	        public PooledTexture GetPooledTexture()
	        {
	                currentIndex = (currentIndex + 1) % capacity;
	                return textures[currentIndex];
	        }

	        public class PooledTexture : IDisposable
	        {
	                private int pluginIndex = -1;
	                public int PluginIndex
	                {
	                        get { return pluginIndex; }
	                }
                        	
	                public UnityEngine.Texture Texture;

	                /// <summary>
	                /// Registers the new texture's native pointer with the plugin; PluginIndex is
	                /// the slot number passed to LoadCompressedTextureAtIndex.
	                /// </summary>
	                public PooledTexture(int width, int height)
	                {
	                        Texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
	                        pluginIndex = TextureLoader.RegisterTextureFromUnity(Texture.GetNativeTexturePtr(), width, height);
	                }

	                /// <summary>
	                /// Unregisters the plugin slot only if one was assigned, then destroys the
	                /// Unity texture.
	                /// </summary>
	                public void Dispose()
	                {
	                        if (pluginIndex != -1)
	                        {
	                                TextureLoader.UnregisterTextureFromUnity(pluginIndex);
	                        }
	                        UnityEngine.Object.Destroy(Texture);
	                }
	        }

	        
	}
}
