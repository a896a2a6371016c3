// Stand-in for the game engine's core (UnityEngine): plain objects with only the members that the
// plugin calls and that the example and tests need to drive it. Nothing is rendered.
using System;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp }
    public enum FontStyle { Bold }
    public enum TextAnchor { MiddleCenter }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Sends a MonoBehaviour its OnDestroy, as the engine does when it destroys one.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour behaviour) behaviour.SendMessage("OnDestroy");
        }
    }

    public class MonoBehaviour : Object
    {
        /// <summary>Calls the behaviour's own method of that name, public or not, when it has one.</summary>
        internal void SendMessage(string methodName)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Creates the component and sends it Awake, as the engine does when the loader adds a plugin.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { name = name };
            component.SendMessage("Awake");
            return component;
        }
    }

    public sealed class Texture2D : Object
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Takes the pixels row by row from the bottom left, as the engine lays them out.</summary>
        public void SetPixels(Color[] colors) => colors.CopyTo(_pixels, 0);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public Color GetPixel(int x, int y) => _pixels[y * _width + x];
    }
}
