// Stand-in for BoneLib, the game's modding library: the in-game menu (BoneMenu) used by name as a
// player would, popups printed to the console, the level-loaded hook with the host's level load,
// the player's head, and crate spawning through the game's crate list.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action<string>? OnLevelLoaded;

        /// <summary>The host loads a level: the scene's objects go, then the hook fires.</summary>
        public static void LoadLevel(string level)
        {
            foreach (var root in Object.SceneRoots.ToArray()) Object.Destroy(root);
            OnLevelLoaded?.Invoke(level);
        }
    }

    public static class Player
    {
        /// <summary>The player's head, placed by the host.</summary>
        public static Transform? Head { get; set; }
    }

    public static class HelperMethods
    {
        /// <summary>Spawns a crate's object at a pose and hands it to spawnAction; an unknown barcode spawns nothing.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy, Action<GameObject> spawnAction)
        {
            var go = CrateList.Take(barcode);
            if (go == null)
            {
                Console.WriteLine($"[BoneLib] No crate with barcode {barcode}: nothing spawned.");
                return;
            }
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.transform.localScale = scale;
            go.SetActive(true);
            spawnAction(go);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public class Page : Element
    {
        public static Page Root { get; internal set; } = new("Root", Color.white);

        public Page(string name, Color color) : base(name, color) { }

        public List<Element> Elements { get; } = new();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));

        /// <summary>The first element of this page with the name and kind.</summary>
        public T Find<T>(string name) where T : Element
        {
            foreach (var e in Elements)
                if (e is T t && e.ElementName == name) return t;
            throw new KeyNotFoundException($"No {typeof(T).Name} named '{name}' on page '{ElementName}'.");
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;

        public void Press() => _callback();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public void Toggle()
        {
            Value = !Value;
            _callback(Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            Min = min;
            Max = max;
            _callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float Min { get; }
        public float Max { get; }

        /// <summary>One step up or down by the increment, kept within min and max.</summary>
        public void Step(bool up)
        {
            Value = Mathf.Clamp(Value + (up ? Increment : -Increment), Min, Max);
            _callback(Value);
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification) =>
            Console.WriteLine($"[Popup] {notification.Type}: {notification.Title} - {notification.Message}");
    }
}
