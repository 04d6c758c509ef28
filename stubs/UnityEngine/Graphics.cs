// Stand-in for the Unity engine: meshes, renderers, materials and textures, kept in memory (no GPU).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Vector3[] normals { get; set; } = new Vector3[0];

        public void MarkDynamic()
        {
            // a hint for the GPU upload; nothing to do without a GPU
        }

        public void Clear(bool keepVertexLayout = true)
        {
            vertices = new Vector3[0];
            triangles = new int[0];
            uv = new Vector2[0];
            colors32 = new Color32[0];
            normals = new Vector3[0];
        }

        // each vertex's normal: the normalised sum of the (area weighted) normals of its triangles
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                Vector3 a = vertices[triangles[t]], b = vertices[triangles[t + 1]], c = vertices[triangles[t + 2]];
                float ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z;
                float vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
                var n = new Vector3(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
                for (int corner = 0; corner < 3; corner++)
                {
                    ref Vector3 sum = ref sums[triangles[t + corner]];
                    sum = new Vector3(sum.x + n.x, sum.y + n.y, sum.z + n.z);
                }
            }

            for (int v = 0; v < sums.Length; v++)
            {
                float length = MathF.Sqrt(sums[v].x * sums[v].x + sums[v].y * sums[v].y + sums[v].z * sums[v].z);
                sums[v] = length > 0 ? new Vector3(sums[v].x / length, sums[v].y / length, sums[v].z / length) : sums[v];
            }
            normals = sums;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // the mesh stays in memory: there is no GPU to upload it to
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; } = new Mesh();
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[1];

        public Material[] materials
        {
            get { return (Material[])shared.Clone(); }
            set { shared = (Material[])value.Clone(); }
        }

        /// <summary>
        /// In Unity, reading material gives this renderer its own instance of the shared material.
        /// This stub returns the shared material object itself, which is why a test can check that
        /// the shown material is the same object as ColoredMaterial.
        /// </summary>
        public Material material
        {
            get { return shared[0]; }
            set { shared[0] = value; }
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        protected IntPtr pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }

        /// <summary>
        /// This returns the address of the in-memory RGBA pixel block. Unity returns a handle of
        /// the graphics API, such as a texture object or pointer, and no CPU memory.
        /// </summary>
        public IntPtr GetNativeTexturePtr()
        {
            return pixels;
        }

        // Destroy frees the pixel memory; a destroyed texture has no native texture
        internal void Release()
        {
            Marshal.FreeHGlobal(pixels);
            pixels = IntPtr.Zero;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = Marshal.AllocHGlobal(width * height * 4);
            Marshal.Copy(new byte[width * height * 4], 0, pixels, width * height * 4);
        }

        public byte[] GetRawTextureData()
        {
            var data = new byte[width * height * 4];
            Marshal.Copy(pixels, data, 0, data.Length);
            return data;
        }
    }

    public static class GL
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RenderEvent(int eventID);

        // calls the native plug-in's render event function, as the render thread does at the end of a frame
        public static void IssuePluginEvent(IntPtr callback, int eventID)
        {
            // The callback runs at once on the calling thread, before this method returns. Unity
            // only queues the event for its render thread.
            Marshal.GetDelegateForFunctionPointer<RenderEvent>(callback)(eventID);
        }
    }
}
