// Stand-in for the Unity engine (UnityEngine.dll, TextMeshPro): game objects with behaviours,
// coroutines and the real-time clock. The host runs frames with MonoBehaviour.StepFrame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
    }

    public class GameObject : Object
    {
        readonly List<MonoBehaviour> m_components = new List<MonoBehaviour>();

        public GameObject(string name) { this.name = name; }

        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            m_components.Add(component);
            MonoBehaviour.Live.Add(component);
            MonoBehaviour.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : MonoBehaviour { return m_components.OfType<T>().FirstOrDefault(); }

        public void SetActive(bool value) { activeSelf = value; }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        readonly List<IEnumerator> m_coroutines = new List<IEnumerator>();

        /// <summary>Runs the routine up to its first yield; `yield return null` resumes it next frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) m_coroutines.Add(routine);
        }

        /// <summary>One frame: every behaviour's Update, then one step of each of its coroutines.
        /// An exception is logged, as Unity does, and the frame goes on.</summary>
        public static void StepFrame()
        {
            foreach (MonoBehaviour behaviour in Live.ToArray())
            {
                try
                {
                    Call(behaviour, "Update");
                    foreach (IEnumerator routine in behaviour.m_coroutines.ToArray())
                    {
                        if (!routine.MoveNext()) behaviour.m_coroutines.Remove(routine);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Unity] " + behaviour.GetType().Name + ": " + (ex.InnerException ?? ex));
                }
            }
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(behaviour, null);
        }
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text = "";
    }
}
