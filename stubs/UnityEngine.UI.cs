// Stand-in for UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems and UnityEngine.Profiling; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        /// <summary>Calls every listener in the order added; a host simulates a click this way.</summary>
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class Selectable : Behaviour { public Graphic targetGraphic { get; set; } }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new();
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.Profiling
{
    /// <summary>The stand-in has no native profiler markers, so every recorder is invalid and records nothing.</summary>
    public class Recorder
    {
        public static Recorder Get(string samplerName) => new();
        public bool isValid => false;
        public bool enabled { get; set; }
        public int sampleBlockCount => 0;
        public long elapsedNanoseconds => 0;
    }
}
