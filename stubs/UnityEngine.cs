// Stand-in for UnityEngine, the Unity engine: the members ZoomyEyes calls, with no rendering, audio or devices.
// The scene is the list of live GameObjects; Frame.Step runs one frame of Unity's player loop over it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Takes a GameObject out of the scene once the delay has passed
        public static void Destroy(Object obj, float t = 0f)
        {
            Frame.destroys.Add((obj as GameObject, Time.time + t));
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.all.SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        public string tag { get; set; } = "Untagged";
        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // As in Unity, the new component's Awake runs at once
        internal Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            Frame.SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // The stand-in's objects have no children: the object's own components are searched, as Unity does first
        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // As in Unity, the coroutine runs at once up to its first yield, then once a frame
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (routine.MoveNext())
            {
                Frame.coroutines.Add(coroutine);
            }
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            Frame.coroutines.Remove(routine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator routine;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }
    }

    // The player loop of this stand-in: the example and tests run the game one frame at a time
    public static class Frame
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(GameObject Target, float Due)> destroys = new List<(GameObject, float)>();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            List<MonoBehaviour> behaviours = Object.FindObjectsOfType<MonoBehaviour>().Where(behaviour => behaviour.enabled).ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => !behaviour.started))
            {
                behaviour.started = true;
                SendMessage(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                SendMessage(behaviour, "Update");
            }
            // Each running coroutine goes on to its next yield; a finished or stopped one is dropped
            foreach (Coroutine coroutine in coroutines.ToList())
            {
                if (coroutines.Contains(coroutine) && !coroutine.routine.MoveNext())
                {
                    coroutines.Remove(coroutine);
                }
            }
            Time.time += deltaTime;
            foreach (var destroy in destroys.Where(destroy => destroy.Due <= Time.time).ToList())
            {
                GameObject.all.Remove(destroy.Target);
                destroys.Remove(destroy);
            }
        }

        // Unity calls its messages by name, whatever their access; through reflection Harmony's patches run too
        internal static void SendMessage(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // The keyboard and mouse: the example and tests say which keys are held and how far the wheel turned this frame
    public static class Input
    {
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();
        public static float ScrollWheel;

        public static bool GetKey(KeyCode key)
        {
            return HeldKeys.Contains(key);
        }

        public static float GetAxis(string axisName)
        {
            return axisName == "Mouse ScrollWheel" ? ScrollWheel : 0f;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.enabled && camera.gameObject.tag == "MainCamera");
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public enum AudioType
    {
        WAV = 20
    }

    public enum AudioRolloffMode
    {
        Linear = 1
    }

    // No audio device here: the source keeps what it is told and plays nothing
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; }
        public float pitch { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }

        public void Play()
        {
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
        }
    }

    // Unity's formulas
    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }
    }

    // Unity's codes for the letter keys
    public enum KeyCode
    {
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }
}

namespace UnityEngine.Networking
{
    // The request is done when sent: the file:// WAV is read through NAudio, and a missing or unreadable file is an error
    public class UnityWebRequest
    {
        public enum Result
        {
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly string url;
        internal AudioClip clip;

        internal UnityWebRequest(string url)
        {
            this.url = url;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(url).LocalPath;
            try
            {
                using (NAudio.Wave.WaveFileReader reader = new NAudio.Wave.WaveFileReader(path))
                {
                    clip = new AudioClip { length = (float)reader.TotalTime.TotalSeconds };
                }
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = System.IO.File.Exists(path) ? Result.DataProcessingError : Result.ConnectionError;
                error = ex.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }
    }

    public class UnityWebRequestAsyncOperation
    {
        public bool isDone => true;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www.clip;
        }
    }
}
