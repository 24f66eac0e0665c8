// Stand-in for the Unity engine (UnityEngine.dll), which is not on this machine: only the members
// that the plugin, the example and the tests call. It keeps the engine's state in plain fields and
// prints what GUI draws to the console; ImageConversion decodes through StbImageSharp.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using StbImageSharp;

namespace UnityEngine
{
    public enum ThreadPriority
    {
        Low = 0,
        BelowNormal = 1,
        Normal = 2,
        High = 4
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct ContactPoint2D
    {
    }

    public class Collision2D
    {
        public ContactPoint2D[] contacts = new ContactPoint2D[0];
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public static class QualitySettings
    {
        public static int asyncUploadBufferSize { get; set; } = 16;
        public static int asyncUploadTimeSlice { get; set; } = 2;
        public static bool asyncUploadPersistentBuffer { get; set; } = true;
    }

    public static class Application
    {
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, where there is no window to resize.
        /// </summary>
        public static int width { get; set; } = 1920;
    }

    public static class Time
    {
        /// <summary>
        /// The only level here starts with the engine's clock, at its first use.
        /// </summary>
        private static readonly Stopwatch levelClock = Stopwatch.StartNew();

        public static float timeSinceLevelLoad
        {
            get { return (float)levelClock.Elapsed.TotalSeconds; }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning:Unity] " + message);
        }
    }

    public static class GUI
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public static void Label(Rect position, string text)
        {
            Console.WriteLine($"[GUI.Label ({position.x}, {position.y}, {position.width}x{position.height})] {text}");
        }
    }

    /// <summary>
    /// Like the engine's objects, a destroyed one compares equal to null.
    /// </summary>
    public class Object
    {
        public string name;
        private bool destroyed;

        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) obj.destroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> live = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        /// <summary>
        /// Finds an active, not destroyed object by name.
        /// </summary>
        public static GameObject Find(string name)
        {
            return live.Find(go => go != null && go.activeSelf && go.name == name);
        }

        public void SetActive(bool value)
        {
            if (this == null) throw new MissingReferenceException($"The object '{name}' has been destroyed.");
            activeSelf = value;
        }

        /// <summary>
        /// Creates the component on this object and calls its Awake, as the engine does.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            Message(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Calls the method of that name on each component of this object that has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray()) Message(component, methodName);
        }

        private static void Message(Component component, string methodName)
        {
            System.Reflection.MethodInfo method = component.GetType().GetMethod(methodName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            method?.Invoke(component, null);
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Each call is a new engine lookup and gives a new Shader object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Shader Find(string name)
        {
            return string.IsNullOrEmpty(name) ? null : new Shader { name = name };
        }

        public static void WarmupAllShaders()
        {
        }
    }

    public class Texture2D : Object
    {
        private byte[] pixels;

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height)
        {
            Resize(width, height, TextureFormat.RGBA32, false);
        }

        public byte[] GetRawTextureData()
        {
            return (byte[])pixels.Clone();
        }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = new byte[width * height * 4];
            return true;
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < pixels.Length) throw new ArgumentException("Not enough data provided for the texture size.");
            pixels = (byte[])data.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public static class ImageConversion
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            return Decode(tex, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            return Decode(tex, data);
        }

        /// <summary>
        /// Decodes PNG or JPEG bytes into RGBA32 pixels; false, with the texture untouched, for
        /// bytes that are no such image.
        /// </summary>
        private static bool Decode(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch
            {
                return false;
            }
            tex.Resize(image.Width, image.Height, TextureFormat.RGBA32, false);
            tex.LoadRawTextureData(image.Data);
            return true;
        }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode
        {
            Disabled = 0,
            Enabled = 1
        }

        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}

namespace UnityEngine.Rendering
{
    public static class SplashScreen
    {
        /// <summary>
        /// False, as while the splash plays.
        /// </summary>
        public static bool isFinished
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return false; }
        }
    }
}
