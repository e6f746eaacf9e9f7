// Stand-in for the Unity engine (UnityEngine): only the members this project calls, shaped like the real API.
// It runs no engine: a host program creates GameObjects and plays Start, FixedUpdate and Update with SendMessage.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// True for any non-null reference; Unity's conversion also gives false for a destroyed
        /// object.
        /// </summary>
        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in _components)
            {
                if (component is T found)
                    return found;
            }

            return default;
        }

        /// <summary>
        /// Components without the method are skipped silently, whereas Unity by default logs an
        /// error when nothing receives the message.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in _components)
            {
                if (component is MonoBehaviour)
                    component.GetType()
                        .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                        ?.Invoke(component, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        // Only shapes the inspector's slider.
        public RangeAttribute(float min, float max)
        {
        }
    }

    public static class Mathf
    {
        public static float Sign(float f)
        {
            return f >= 0f ? 1f : -1f;
        }
    }
}
