// 代替品(stand-in):Unity 引擎的贴图、网格、材质与绘制调用的最小替身,不渲染任何东西。
// 贴图像素在内存里(与 Unity 相同,像素 (0,0) 与 v = 0 是最下一行);PNG/JPG 由 StbImageSharp 解码;
// Graphics.DrawMesh 只记下本帧画了什么,供宿主查看。
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }

    public class Texture : Object
    {
        public int width, height;
        internal Color32[] pixels;   // 最下一行在前
        public FilterMode filterMode;
        public int anisoLevel;
        public TextureWrapMode wrapModeU, wrapModeV;

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public Color GetPixel(int x, int y) => Texel(x, y);
        // 双线性:像素中心在 (i + 0.5) / 宽,边外按环绕模式取
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
            float tx = fx - x, ty = fy - y;
            return Color.Lerp(Color.Lerp(Texel(x, y), Texel(x + 1, y), tx), Color.Lerp(Texel(x, y + 1), Texel(x + 1, y + 1), tx), ty);
        }
        private Color Texel(int x, int y) => pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];
        private static int Wrap(int i, int n, TextureWrapMode mode) => mode == TextureWrapMode.Repeat ? (i % n + n) % n : Mathf.Clamp(i, 0, n - 1);
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Resize(width, height); }
        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Resize(img.Width, img.Height);
            // 解码结果首行在上,翻成 Unity 的首行在下
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
        /// <summary>
        /// Empty in this stub, while Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void Compress(bool highQuality) { }   // 替身不压缩,像素保持可读
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = src.pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        /// <summary>
        /// Always allocates a new texture and ignores the depth, format and read/write arguments,
        /// whereas Unity may reuse one from its pool of temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Never returns null in this stub, unlike Unity, which gives null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Texture mainTexture;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public Material(Shader shader) { name = shader.name; }
        public Material(Material source) { mainTexture = source.mainTexture; color = source.color; name = source.name; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv, uv2;
        public int[] triangles;
        public int subMeshCount = 1;
        public IndexFormat indexFormat;
        /// <summary>
        /// Ignores submesh and counts every triangle index, unlike Unity, which counts only the
        /// indices of that submesh.
        /// </summary>
        public uint GetIndexCount(int submesh) => (uint)triangles.Length;
    }

    public static class Graphics
    {
        // 本帧的绘制:网格、矩阵与绘制时材质的副本
        public static readonly List<(Mesh mesh, Matrix4x4 matrix, Material material)> drawn = new List<(Mesh, Matrix4x4, Material)>();
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) => drawn.Add((mesh, matrix, new Material(material)));
        // 按目标像素中心双线性采样源图:真实缩放
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.GetPixelBilinear((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }
}
