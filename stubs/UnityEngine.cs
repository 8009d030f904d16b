// Stand-in for the engine (UnityEngine), written from how src/ and the game stand-in call it: objects,
// components, behaviours run frame by frame, and animators that only keep which clip each layer plays.
// There is no renderer, no scene and no pose.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj == null || obj.WasCollected) return;
            obj.WasCollected = true;
            if (obj is GameObject go)
            {
                go._parent?._children.Remove(go);
                foreach (var child in go._children.ToArray()) Destroy(child);
                foreach (var component in go._components.ToArray()) Destroy(component);
            }
            else if (obj is Component component)
            {
                component.gameObject._components.Remove(component);
                Engine._behaviours.Remove(component as MonoBehaviour);
            }
        }

        // there are no scene loads here, so every object already outlives them
        public static void DontDestroyOnLoad(Object obj) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<GameObject> _children = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal readonly GameObject _parent;

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            _parent = parent;
            parent?._children.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            if (!ClassInjector.IsKnown(typeof(T)))
                throw new InvalidOperationException($"type {typeof(T).FullName} is not registered in il2cpp");
            var component = (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.Allocate());
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        internal IEnumerable<T> InChildren<T>()
        {
            return _components.OfType<T>().Concat(_children.SelectMany(c => c.InChildren<T>()));
        }
    }

    public class Component : Object
    {
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }

        // there is no inactive object here, so includeInactive changes nothing
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            return new Il2CppArrayBase<T>(gameObject.InChildren<T>().ToArray());
        }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
            Engine._behaviours.Add(this);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            time = frameCount / 60f;
        }
    }

    // the engine's player loop
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();

        // live behaviours in the order they were created
        public static IReadOnlyList<MonoBehaviour> Behaviours => _behaviours;

        // one frame: time goes on by 1/60 s, then every Update, then every LateUpdate
        public static void RunFrame()
        {
            Time.Advance();
            var live = _behaviours.ToArray();
            Call(live, "Update");
            Call(live, "LateUpdate");
        }

        private static void Call(MonoBehaviour[] behaviours, string message)
        {
            foreach (var behaviour in behaviours)
            {
                if (behaviour.WasCollected) continue;
                MethodInfo method = null;
                for (var type = behaviour.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                try { method?.Invoke(behaviour, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"{message} of {behaviour.GetType().Name} failed: {e.InnerException}"); }
            }
        }
    }

    public sealed class AnimationClip : Object
    {
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    public sealed class Animator : Component
    {
        private AnimationClip[] _defaults = new AnimationClip[0];
        private AnimationClip[] _current = new AnimationClip[0];

        public Animator(IntPtr pointer) : base(pointer) { }

        public int layerCount => _current.Length;

        // the game's side: one layer for each default clip, each playing it
        public void SetLayers(params string[] defaultClips)
        {
            _defaults = defaultClips.Select(n => new AnimationClip { name = n }).ToArray();
            _current = (AnimationClip[])_defaults.Clone();
        }

        public void Play(int layer, AnimationClip clip)
        {
            _current[layer] = clip;
        }

        public Il2CppStructArray<AnimatorClipInfo> GetCurrentAnimatorClipInfo(int layerIndex)
        {
            return new Il2CppStructArray<AnimatorClipInfo>(new[] { new AnimatorClipInfo { clip = _current[layerIndex] } });
        }

        // every layer back to its default clip
        public void Rebind()
        {
            _current = (AnimationClip[])_defaults.Clone();
        }

        // evaluates the pose; there is none to evaluate here
        public void Update(float deltaTime) { }
    }
}
