// Stand-in for the Unity engine: the UnityEngine types the plug-in uses, doing the plain thing.
using System.Buffers.Binary;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    // Calls the object's OnDestroy, as Unity does.
    public static void Destroy(Object obj) => obj.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(obj, null);
}

public class MonoBehaviour : Object;

public record struct Vector2(float x, float y);

public record struct Rect(float x, float y, float width, float height);

public class Texture2D(int width, int height)
{
    public int width = width, height = height;
}

public static class ImageConversion
{
    // Takes the size from a PNG's header; the pixels are not decoded.
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        if (!data.AsSpan(1, 3).SequenceEqual("PNG"u8)) return false;
        tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        return true;
    }
}

public class Sprite : Object
{
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
}
