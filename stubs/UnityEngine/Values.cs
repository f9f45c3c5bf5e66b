// Engine stand-in for the value types that UniTask's comparers and triggers name: fields only, no math.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public struct Vector4
    {
        public float x, y, z, w;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
    }

    public struct Color
    {
        public float r, g, b, a;
    }

    /// <summary>
    /// Unlike Unity's Color32, no implicit conversion to or from Color here.
    /// </summary>
    public struct Color32
    {
        public byte r, g, b, a;
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
    }

    public struct Vector2Int
    {
        public int x { get; set; }
        public int y { get; set; }
    }

    public struct Vector3Int
    {
        public int x { get; set; }
        public int y { get; set; }
        public int z { get; set; }
    }

    // named by UniTask's OnRenderImage trigger; nothing renders here
    public class RenderTexture : Object
    {
    }
}
