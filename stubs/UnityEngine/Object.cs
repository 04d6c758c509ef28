// Stand-in for the Unity engine: objects, components and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Destruction happens at once here, and a behaviour's OnDestroy runs before Destroy
        /// returns. Unity delays the destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour)
                {
                    PlayerLoop.Remove(behaviour);
                    behaviour.SendMessage("OnDestroy");
                }
            }
            else if (obj is Texture texture)
            {
                texture.Release();
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.RequiredType) == null)
                {
                    AddComponent(required.RequiredType);
                }
            }

            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            // A new behaviour only joins the start list, so its Awake runs on the next
            // PlayerLoop.RunFrame. Unity calls Awake during AddComponent when the GameObject is
            // active.
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return components.Find(type.IsInstanceOfType);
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

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return PlayerLoop.Start(this, routine);
        }

        // calls the behaviour's message (Awake, Start, Update, OnDestroy) when it has one; as in Unity, an
        // exception that it throws is logged and the loop goes on
        internal object SendMessage(string methodName)
        {
            var method = GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                return method?.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogError(exception.InnerException);
                return null;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type RequiredType;

        public RequireComponent(Type requiredComponent)
        {
            RequiredType = requiredComponent;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class SerializeField : Attribute
    {
    }
}
