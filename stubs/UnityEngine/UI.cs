// Stand-in for UnityEngine's UI and events (Canvas, Graphic, Image, UnityEvent, UnityAction): settings holders, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.WorldSpace;
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.Events
{
    /// The interop delegate type: built from a managed Action.
    public sealed class UnityAction : Il2CppSystem.Object
    {
        readonly Action action;
        UnityAction(Action action) { this.action = action; }
        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
        public void Invoke() => action();
    }

    public class UnityEvent : Il2CppSystem.Object, Cloner.ICloneOnInstantiate
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) { if (call != null) listeners.Add(call); }
        public void Invoke() { foreach (var l in listeners.ToArray()) l.Invoke(); }
        // Listeners added from code are not serialized, so a copy starts without them.
        object Cloner.ICloneOnInstantiate.CloneForInstantiate(Func<object, object> copy) => new UnityEvent();
    }
}
