// Stand-in for the game's Zorro libraries (Zorro.Core, Zorro.UI): scene singletons, asset singletons,
// Optionable<T> and the modal dialog. Plain value holders.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>A behaviour of which the scene holds one; Instance is the live one (set in Awake).</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance => _instance;

        protected virtual void Awake() { if (_instance == null) _instance = (T)this; }

        protected virtual void OnDestroy() { if (ReferenceEquals(_instance, this)) _instance = null; }
    }

    /// <summary>An asset of which the game ships one; Instance makes it on first use.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>, new()
    {
        private static T _instance;

        public static T Instance => _instance ??= CreateInstance<T>();
    }

    /// <summary>A behaviour made on first use and kept across scenes.</summary>
    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : RetrievableResourceSingleton<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<T>();
                }
                return _instance;
            }
        }

        public static T GetInstanceWithoutCreating() => _instance;

        protected virtual void Awake() { if (_instance == null) _instance = (T)this; }
    }

    /// <summary>A value that may be absent.</summary>
    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;

        public bool IsNone => !IsSome;

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };

        public override string ToString() => IsSome ? "Some(" + Value + ")" : "None";
    }
}

namespace Zorro.UI.Modal
{
    public abstract class ModalOption { }

    public class DefaultHeaderModalOption : ModalOption
    {
        public string Title;
        public string Body;

        public DefaultHeaderModalOption(string title, string body) { Title = title; Body = body; }
    }

    public class ModalButtonsOption : ModalOption
    {
        public Option[] Options;

        public ModalButtonsOption(Option[] options) { Options = options; }

        public class Option
        {
            public string Text;
            public Action OnClick;

            public Option(string text, Action onClick) { Text = text; OnClick = onClick; }
        }
    }

    /// <summary>The game's modal dialog: remembers what is open; nothing is drawn.</summary>
    public static class Modal
    {
        public static readonly List<ModalOption[]> Open = new List<ModalOption[]>();

        public static void OpenModal(ModalOption header, ModalOption content, Action onClosed)
        {
            Open.Add(new[] { header, content });
            Debug.Log("[Modal] " + (header is DefaultHeaderModalOption h ? h.Title + ": " + h.Body : "dialog"));
        }
    }
}
